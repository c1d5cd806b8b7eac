using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using LethalLib.Modules;

namespace MutantEndermanV81
{
    /// <summary>
    /// Reads the Moon Rules setting: entries "name:weight" separated by commas or " | ". all,
    /// vanilla and modded are groups, any other name is a moon, and "none" adds nothing.
    /// </summary>
    internal static class MoonRuleParser
    {
        internal sealed class Rules
        {
            internal readonly Dictionary<Levels.LevelTypes, int> Groups = new Dictionary<Levels.LevelTypes, int>();
            internal readonly Dictionary<string, int> Named = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        internal static Rules Parse(string value, ManualLogSource log)
        {
            var rules = new Rules();
            foreach (string raw in (value ?? "").Split(',', '|'))
            {
                string entry = raw.Trim();
                if (entry.Length == 0 || entry.Equals("none", StringComparison.OrdinalIgnoreCase)) continue;
                int colon = entry.LastIndexOf(':');
                string name = colon > 0 ? entry.Substring(0, colon).Trim() : "";
                // A weight is a whole number of 0 or more; anything else skips the entry.
                if (name.Length == 0 || !int.TryParse(entry.Substring(colon + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int weight))
                {
                    log?.LogWarning("Moon Rules: skipped malformed entry '" + entry + "'. Use name:weight, for example all:30.");
                    continue;
                }
                if (name.Equals("all", StringComparison.OrdinalIgnoreCase)) rules.Groups[Levels.LevelTypes.All] = weight;
                else if (name.Equals("vanilla", StringComparison.OrdinalIgnoreCase)) rules.Groups[Levels.LevelTypes.Vanilla] = weight;
                else if (name.Equals("modded", StringComparison.OrdinalIgnoreCase)) rules.Groups[Levels.LevelTypes.Modded] = weight;
                else rules.Named[name] = weight;
            }
            return rules;
        }

        /// <summary>
        /// Each moon weight times the pool weight / 100, rounded. 0 stays 0, and a positive
        /// product never drops below 1: all:30 with Inside Weight 20 gives 6.
        /// </summary>
        internal static Dictionary<T, int> Scale<T>(Dictionary<T, int> weights, int poolWeight)
        {
            var scaled = new Dictionary<T, int>(weights.Comparer);
            foreach (var pair in weights)
            {
                int product = pair.Value * poolWeight;
                scaled[pair.Key] = product <= 0 ? 0 : Math.Max(1, (int)Math.Round(product / 100.0, MidpointRounding.AwayFromZero));
            }
            return scaled;
        }
    }
}
