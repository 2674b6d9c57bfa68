/*
 * How a bubble moves, stored as an int on its ZDO under the mode key. Default and Config are the
 * same value, 0: a bubble with no mode key reads 0 and follows the ShieldMode setting, and
 * SpawnBubble writes the key only for a mode other than Config.
 */
namespace ManaShield.Shield
{
    public enum BubbleMode
    {
        Default = 0,
        Config = 0,
        Stationary = 1,
        Mobile = 2
    }
}
