/*
 * Reads and writes two per-staff settings kept as strings in the item's custom data: a size pick
 * and a walk-through flag. StaffSettings handles their text form. The pick is combined with the
 * staff's level into the size level that selects bubble and disc diameters from settings.
 */
using ManaShield.Core;

namespace ManaShield.Shield
{
    /// <summary>
    /// Settings a staff carries with it in its custom data: its size pick and
    /// whether its shields let shots through. Parsing and clamps are in the Core
    /// class.
    /// </summary>
    internal static class StaffOptions
    {
        private const string SizeKey = "ValvoVex.ManaShield.sizelevel";
        private const string OpenKey = "ValvoVex.ManaShield.walkthrough";

        /// <summary>The staff's pick, 0 when unset.</summary>
        public static int SizePick(ItemDrop.ItemData staff)
        {
            // A missing dictionary or key gives 0, the unset pick.
            return staff != null && staff.m_customData != null
                && staff.m_customData.TryGetValue(SizeKey, out string value)
                ? StaffSettings.ParseLevel(value)
                : 0;
        }

        public static void SetSizePick(ItemDrop.ItemData staff, int pick)
        {
            // When there is no custom data dictionary, nothing is stored.
            if (staff != null && staff.m_customData != null)
            {
                staff.m_customData[SizeKey] = StaffSettings.FormatLevel(pick);
            }
        }

        /// <summary>The staff's own flag; anything but a set one is closed.</summary>
        public static bool WalkThrough(ItemDrop.ItemData staff)
        {
            // A missing dictionary or key reads as closed.
            return staff != null && staff.m_customData != null
                && staff.m_customData.TryGetValue(OpenKey, out string value)
                && StaffSettings.ParseFlag(value);
        }

        public static void SetWalkThrough(ItemDrop.ItemData staff, bool on)
        {
            if (staff != null && staff.m_customData != null)
            {
                staff.m_customData[OpenKey] = StaffSettings.FormatFlag(on);
            }
        }

        /// <summary>Its quality with its pick, 1..5.</summary>
        public static int SizeLevel(ItemDrop.ItemData staff)
        {
            // LevelOf gives 1 for any item that is not the staff, so only the pick can change its
            // size.
            return StaffSettings.EffectiveLevel(ManaShieldItem.LevelOf(staff), SizePick(staff));
        }

        public static float BubbleDiameter(ItemDrop.ItemData staff) => PluginConfig.BubbleDiameterFor(SizeLevel(staff));

        public static float DiskDiameter(ItemDrop.ItemData staff) => PluginConfig.DiskDiameterFor(SizeLevel(staff));
    }
}
