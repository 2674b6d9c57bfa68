/*
 * Stand-in for Unity's KeyCode: the keys the plug-ins read, with Unity's values.
 */
namespace UnityEngine
{
    public enum KeyCode
    {
        Escape = 27,
        F6 = 287, F7, F8, F9, F10,
    }
}
