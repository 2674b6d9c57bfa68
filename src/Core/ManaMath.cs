/*
 * Mana arithmetic: per-level scaling of a base value, the maximum a player's gear gives, the
 * prefab-to-mana table built from the staff and the extra items, and the fuel a point of damage
 * costs. ManaBonus is one (prefab, mana) entry of that table.
 */
using System;
using System.Collections.Generic;

namespace ManaShield.Core
{
    public sealed class ManaBonus
    {
        public ManaBonus(string prefab, float mana)
        {
            Prefab = prefab;
            Mana = mana;
        }

        public string Prefab { get; }
        public float Mana { get; }
    }

    public static class ManaMath
    {
        /// <summary>base + perLevel per level above 1; a level below 1 counts as 1.</summary>
        public static float ForLevel(float baseValue, float perLevel, int level)
        {
            return baseValue + perLevel * (Math.Max(level, 1) - 1);
        }

        /// <summary>Sum over prefabs of each prefab's best bonus, so each item type counts once.</summary>
        public static float MaxMana(IEnumerable<KeyValuePair<string, float>> readings)
        {
            var best = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in readings)
            {
                if (!best.TryGetValue(r.Key, out float b) || r.Value > b) best[r.Key] = r.Value;
            }
            float sum = 0f;
            foreach (float v in best.Values) sum += v;
            return sum;
        }

        /// <summary>The staff first, then the extras in order; a later entry replaces an earlier one.</summary>
        public static Dictionary<string, float> BonusTable(string staffPrefab, float staffMana, IEnumerable<ManaBonus> extras)
        {
            var table = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase) { [staffPrefab] = staffMana };
            foreach (ManaBonus e in extras) table[e.Prefab] = e.Mana;
            return table;
        }

        /// <summary>Fuel (mana) per point of damage; 0 when damagePerMana is not positive.</summary>
        public static float FuelPerDamage(float damagePerMana)
        {
            return damagePerMana > 0f ? 1f / damagePerMana : 0f;
        }
    }
}
