/*
 * How a bubble moves, stored as an int on its ZDO under the mode key. Config is 0: a bubble with
 * no mode key reads 0 and follows the ShieldMode setting, and SpawnBubble writes the key only for
 * a mode other than Config.
 */
namespace ManaShield.Shield
{
    public enum BubbleMode
    {
        Config = 0,
        Stationary = 1,
        Mobile = 2
    }
}
