using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GH_Bridge.Classes.Axis
{
    /// <summary>
    /// Station distribution tokens, read start to end: "N@val" lays N gaps of val, "R@val" (at most
    /// one) fills what the N@ tokens leave with the fewest equal gaps no longer than val. On a
    /// domain of 10, "3@0.5", "R@2.0", "3@0.5" gives 3 gaps of 0.5, 4 of 1.75 and 3 of 0.5.
    /// </summary>
    public static class StationDistributionTokens
    {
        // Groups: count or R, value. The value takes no sign and no exponent.
        private static readonly Regex TokenRe =
            new Regex(@"^\s*([0-9]+|[Rr])\s*@\s*([0-9]*\.?[0-9]+)\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Entries keep the token order. The R token stays among them as n = 0, and its value is
        /// also returned as remainder (null without one). Throws FormatException on a malformed
        /// token, a count below 1, a value of 0 or a second R.
        /// </summary>
        public static void Parse(IEnumerable<string> tokens, out List<(int n, double r)> entries, out double? remainder)
        {
            entries = new List<(int n, double r)>();
            remainder = null;
            foreach (var item in tokens)
            {
                var m = TokenRe.Match(item ?? string.Empty);
                if (!m.Success)
                    throw new FormatException($"Invalid token '{item}'. Expected N@val or R@val.");
                double val = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (val <= 0)
                    throw new FormatException($"Token '{item}': the value must be > 0.");

                if (char.ToUpperInvariant(m.Groups[1].Value[0]) == 'R')
                {
                    if (remainder.HasValue)
                        throw new FormatException("Only one R@val token is allowed.");
                    remainder = val;
                    entries.Add((0, val));
                    continue;
                }

                if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n < 1)
                    throw new FormatException($"Token '{item}': the count must be a whole number >= 1.");
                entries.Add((n, val));
            }
        }

        /// <summary>
        /// Domain-local distances, from exactly 0 to exactly domain. Gaps are laid in token order;
        /// a distance that would reach or pass the domain end is dropped and the end itself closes
        /// the list. Without R, "2@3" on 10 gives 0, 3, 6, 10 and "5@3" gives 0, 3, 6, 9, 10.
        /// </summary>
        public static List<double> BuildDistances(double domain, List<(int n, double r)> entries, double? remainder)
        {
            // The R entry has n = 0, so it adds nothing here.
            double fixedLength = entries.Sum(e => e.n * e.r);
            var distances = new List<double> { 0.0 };
            double s = 0.0;
            foreach (var (n, r) in entries)
            {
                int count = n;
                double gap = r;
                if (n == 0)
                {
                    // Nothing is left for R when the N@ tokens already fill the domain.
                    double left = domain - fixedLength;
                    if (left <= 1e-9) continue;
                    count = Math.Max(1, (int)Math.Ceiling(left / remainder.Value - 1e-9));
                    gap = left / count;
                }
                for (int i = 0; i < count && s < domain; i++)
                {
                    s += gap;
                    if (s < domain - 1e-6) distances.Add(s);
                }
            }
            distances.Add(domain);
            return distances;
        }
    }
}
