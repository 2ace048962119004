/*
 * Orders strings the way people read numbered labels: runs of digits compare by numeric value and
 * other characters compare case-insensitively, so "bar2" sorts before "Bar10".
 */
using System.Collections.Generic;

namespace GH_Bridge.Classes.Rebar
{
    internal sealed class NaturalOrder : IComparer<string>
    {
        public static readonly NaturalOrder Instance = new NaturalOrder();

        public int Compare(string? x, string? y)
        {
            // A null string sorts like an empty one.
            x = x ?? string.Empty;
            y = y ?? string.Empty;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                var ai = x[i];
                var bj = y[j];
                if (char.IsDigit(ai) && char.IsDigit(bj))
                {
                    var si = i;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    var sj = j;
                    while (j < y.Length && char.IsDigit(y[j])) j++;

                    // Equal values such as "02" and "2" count as a tie, and the scan moves on past
                    // both runs.
                    var na = decimal.Parse(x.Substring(si, i - si));
                    var nb = decimal.Parse(y.Substring(sj, j - sj));
                    var numCompare = na.CompareTo(nb);
                    if (numCompare != 0) return numCompare;
                    continue;
                }

                var cmp = char.ToUpperInvariant(ai).CompareTo(char.ToUpperInvariant(bj));
                if (cmp != 0) return cmp;
                i++;
                j++;
            }
            // When one side runs out of characters, the side with characters left sorts after.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
