/*
 * Parses one override entry of the form "StationName: Var=Value, ..." and returns the station name
 * with its assignments in a case-insensitive dictionary. For example, "S1: b=0.3, h=1.2e-1" yields
 * ("S1", b=0.3, h=0.12).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GH_Bridge.Classes.Section
{
    internal static class SectionVariableOverrides
    {
        /// <summary>
        /// Accepts an identifier and a plain decimal number with an optional sign and exponent;
        /// "1." does not match.
        /// </summary>
        private static readonly Regex AssignRe = new Regex(
            @"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*=\s*([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)\s*$",
            RegexOptions.Compiled);

        public static (string StationName, Dictionary<string, double> Assignments) ParseEntry(string? raw)
        {
            var text = raw ?? string.Empty;
            // Only the first colon splits, so any later colon lands in an assignment and fails the
            // pattern.
            var colon = text.IndexOf(':');
            if (colon < 0)
                throw new FormatException($"Override entry \"{raw}\" is missing \"StationName: Var=Value\" syntax (no ':').");

            var stationName = text[..colon].Trim();
            if (stationName.Length == 0)
                throw new FormatException($"Override entry \"{raw}\" has an empty station name before ':'.");

            var assignments = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var piece in text[(colon + 1)..].Split(','))
            {
                var part = piece.Trim();
                // Empty pieces are skipped, so a trailing comma is allowed.
                if (part.Length == 0) continue;
                var m = AssignRe.Match(part);
                if (!m.Success)
                    throw new FormatException($"Could not parse assignment \"{part}\" in override entry \"{raw}\" - expected \"Var=Value\".");
                var name = m.Groups[1].Value;
                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale.
                var value = double.Parse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                // Because the dictionary ignores case, "B" and "b" count as the same variable.
                if (assignments.ContainsKey(name))
                    throw new FormatException($"Variable \"{name}\" is assigned twice in override entry \"{raw}\".");
                assignments[name] = value;
            }

            if (assignments.Count == 0)
                throw new FormatException($"Override entry \"{raw}\" has no Var=Value assignments after \"{stationName}:\".");

            return (stationName, assignments);
        }
    }
}
