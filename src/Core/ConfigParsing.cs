/*
 * Reads the list settings: ExtraManaItems ("Prefab:mana, ...") into ManaBonus entries and
 * Requirements / UpgradeRequirements ("Prefab:amount, ...") into Requirement entries. A bad entry
 * is left out and reported, once, in the caller's message list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ManaShield.Core
{
    public sealed class Requirement
    {
        public Requirement(string prefab, int amount)
        {
            Prefab = prefab;
            Amount = amount;
        }

        public string Prefab { get; }
        public int Amount { get; }
    }

    public static class ConfigParsing
    {
        public static List<ManaBonus> ParseManaBonuses(string text, List<string> warnings)
        {
            return Parse(text, warnings, "mana", (name, number) =>
                float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float mana) && mana > 0f
                    ? new ManaBonus(name, mana)
                    : null);
        }

        public static List<Requirement> ParseRequirements(string text, List<string> errors)
        {
            return Parse(text, errors, "amount", (name, number) =>
                int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) && amount > 0
                    ? new Requirement(name, amount)
                    : null);
        }

        /// <summary>
        /// Splits on commas and each entry at its first colon; make returns null for a number it
        /// cannot take. Empty text and empty entries give nothing and no message.
        /// </summary>
        private static List<T> Parse<T>(string text, List<string> messages, string what, Func<string, string, T> make) where T : class
        {
            var result = new List<T>();
            if (string.IsNullOrWhiteSpace(text)) return result;
            foreach (string raw in text.Split(','))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                int colon = entry.IndexOf(':');
                string problem = null;
                if (colon < 0)
                {
                    problem = $"'{entry}' has no ':' (expected Prefab:{what}); skipped";
                }
                else if (entry.Substring(0, colon).Trim().Length == 0)
                {
                    problem = $"'{entry}' has no prefab name; skipped";
                }
                else
                {
                    T item = make(entry.Substring(0, colon).Trim(), entry.Substring(colon + 1).Trim());
                    if (item != null) result.Add(item);
                    else problem = $"'{entry}': {what} must be a positive number; skipped";
                }
                if (problem != null) messages?.Add(problem);
            }
            return result;
        }
    }
}
