/*
 * The shield mode setting and the text form of the two settings a staff carries in its custom
 * data (size pick and walk-through flag), with the rule that turns a pick into a size level.
 */
using System.Globalization;

namespace ManaShield.Core
{
    /// <summary>Stationary: the bubble stays where it was cast. Mobile: it follows the caster.</summary>
    public enum ShieldMode
    {
        Stationary,
        Mobile
    }

    public static class StaffSettings
    {
        private const string On = "1";
        private const string Off = "0";

        /// <summary>Invariant integer text; unreadable or negative reads 0, the unset pick (MAX).</summary>
        public static int ParseLevel(string text)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int level) && level > 0 ? level : 0;
        }

        public static string FormatLevel(int pick)
        {
            return pick.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Only what FormatFlag(true) writes reads true.</summary>
        public static bool ParseFlag(string text)
        {
            return text == On;
        }

        public static string FormatFlag(bool on)
        {
            return on ? On : Off;
        }

        /// <summary>No pick (0), or a pick above the staff's level, gives the staff's level.</summary>
        public static int EffectiveLevel(int staffLevel, int pick)
        {
            return pick <= 0 || pick > staffLevel ? staffLevel : pick;
        }
    }
}
