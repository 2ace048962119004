/*
 * Turns hook directive strings into RebarHookToken values and formats them back. Parse tries the
 * Dir, Ray, Fwd and Ext patterns in that order, case-insensitively, and validates ids and lengths,
 * throwing FormatException on bad input. Anything else is kept as a catalog tag. Numbers are
 * parsed and written with the invariant culture, so "." is always the decimal separator. Only the
 * fields that belong to Mode are set; the others keep their defaults.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>One decoded hook directive (one end of one rebar). Carries every hook form the
    /// RebarHook(s) input accepts - a registered Hooks catalog tag OR one of the four
    /// self-contained extensions: Straight, Directional, RayExtend, Forward (see RebarHookMode).</summary>
    public class RebarHookToken
    {
        /// <summary>Token patterns for the Dir, Ray, Fwd and Ext forms.</summary>
        private static readonly Regex DirRe = new Regex(@"^\s*Dir\s*:\s*([^:@\s]+)\s*:\s*([^:@\s]+)\s*@\s*([-+]?[0-9]*\.?[0-9]+)\s*:\s*([-+]?[0-9]*\.?[0-9]+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Ids match [^:@\s]+, so they cannot contain a colon, '@' or whitespace. Numbers allow a
        /// sign and a decimal part but no exponent: "12", ".5" and "-3.0" match, while "1e3" does
        /// not. The Ray length is optional.
        /// </summary>
        private static readonly Regex RayRe = new Regex(@"^\s*Ray\s*:\s*([^:@\s]+)\s*:\s*([^:@\s]+)\s*(?:@\s*([-+]?[0-9]*\.?[0-9]+)\s*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex FwdRe = new Regex(@"^\s*Fwd\s*:\s*([^:@\s]+)\s*:\s*([^:@\s]+)\s*@\s*([-+]?[0-9]*\.?[0-9]+)\s*:\s*([-+]?[0-9]*\.?[0-9]+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A signed length such as "Ext:-5" still matches here, so it is rejected by the length
        /// check rather than being taken as a catalog tag.
        /// </summary>
        private static readonly Regex ExtRe = new Regex(@"^\s*Ext\s*:\s*([-+]?[0-9]*\.?[0-9]+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        /// <summary>
        /// A new token defaults to Catalog with an empty id and zero legs.
        /// </summary>
        public RebarHookMode Mode { get; set; } = RebarHookMode.Catalog;

        public String CatalogId { get; set; } = String.Empty;

        //For Dir:A:B@l1:l2, Ray:A:B[@l2] or Fwd:A:B@l1:l2
        public String RefFromId { get; set; } = String.Empty;
        /// <summary>
        /// These hold the reference ids A and B.
        /// </summary>
        public String RefToId { get; set; } = String.Empty;

        //For Dir:A:B@l1:l2, Fwd:A:B@l1:l2 or Ext:len
        public Double Leg1 { get; set; }

        //For Dir:A:B@l1:l2, Fwd:A:B@l1:l2 or Ray:A:B@l2
        public Double Leg2 { get; set; }

        /// <summary>Parse: "Dir:A:B@l1:l2", "Ray:A:B[@l2]", "Fwd:A:B@l1:l2", "Ext:<length>", else treated as a
        /// catalog tag (no parse validation here - an unknown tag is caught at resolve time).</summary>
        public static RebarHookToken Parse(String raw)
        {
            // Null, empty and whitespace-only input all throw here rather than producing an empty
            // catalog tag.
            string token = (raw ?? String.Empty).Trim();
            if (token.Length == 0) throw new FormatException("Hook token is empty.");

            // Text that nearly matches falls through to a catalog tag. For example, "Dir:A:B@5"
            // (missing its second leg) becomes catalog id "Dir:A:B@5" and only fails later, when
            // the lookup in Hooks misses.
            Match dirMatch = DirRe.Match(token);
            if (dirMatch.Success)
            {
                string refA = dirMatch.Groups[1].Value;
                string refB = dirMatch.Groups[2].Value;
                double leg1 = double.Parse(dirMatch.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                double leg2 = double.Parse(dirMatch.Groups[4].Value, NumberStyles.Float, CultureInfo.InvariantCulture);

                // Ids that differ only in case, such as "a" and "A", count as the same point and
                // are rejected.
                if (string.Equals(refA, refB, StringComparison.OrdinalIgnoreCase))
                    throw new FormatException($"Hook \"{raw}\" references the same point (\"{refA}\") at both ends of the reference edge.");
                if (leg1 < 0 || leg2 < 0)
                    throw new FormatException($"Hook \"{raw}\": leg lengths must be >= 0.");

                return new RebarHookToken { Mode = RebarHookMode.Directional, RefFromId = refA, RefToId = refB, Leg1 = leg1, Leg2 = leg2 };
            }
            
            Match rayMatch = RayRe.Match(token);
            if (rayMatch.Success)
            {
                string refA = rayMatch.Groups[1].Value;
                string refB = rayMatch.Groups[2].Value;
                // Without "@len", Leg2 is 0, so the ray hook adds only the hit point.
                double leg2 = rayMatch.Groups[3].Success
                    ? double.Parse(rayMatch.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : 0.0;

                if (string.Equals(refA, refB, StringComparison.OrdinalIgnoreCase))
                    throw new FormatException($"Hook \"{raw}\" references the same point (\"{refA}\") at both ends of the reference edge.");
                if (leg2 < 0)
                    throw new FormatException($"Hook \"{raw}\": leg length must be >= 0.");

                return new RebarHookToken { Mode = RebarHookMode.RayExtend, RefFromId = refA, RefToId = refB, Leg2 = leg2 };
            }
            
            Match fwdMatch = FwdRe.Match(token);
            if (fwdMatch.Success)
            {
                string refA = fwdMatch.Groups[1].Value;
                string refB = fwdMatch.Groups[2].Value;
                double leg1 = double.Parse(fwdMatch.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                double leg2 = double.Parse(fwdMatch.Groups[4].Value, NumberStyles.Float, CultureInfo.InvariantCulture);

                if (string.Equals(refA, refB, StringComparison.OrdinalIgnoreCase))
                    throw new FormatException($"Hook \"{raw}\" references the same point (\"{refA}\") at both ends of the reference edge.");
                if (leg1 < 0 || leg2 < 0)
                    throw new FormatException($"Hook \"{raw}\": leg lengths must be >= 0.");

                return new RebarHookToken { Mode = RebarHookMode.Forward, RefFromId = refA, RefToId = refB, Leg1 = leg1, Leg2 = leg2 };
            }
            
            Match extMatch = ExtRe.Match(token);
            if (extMatch.Success)
            {
                double length = double.Parse(extMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);

                if (length < 0)
                    throw new FormatException($"Hook \"{raw}\": length must be >= 0.");

                // Ext maps to Straight mode, with its length stored in Leg1.
                return new RebarHookToken { Mode = RebarHookMode.Straight, Leg1 = length };
            }
            
            // The stored catalog id is the trimmed input.
            return new RebarHookToken { Mode = RebarHookMode.Catalog, CatalogId = token };
        }

        public override String ToString() => Mode switch
        {
            RebarHookMode.Directional => $"Dir:{RefFromId}:{RefToId}@{Leg1.ToString(CultureInfo.InvariantCulture)}:{Leg2.ToString(CultureInfo.InvariantCulture)}",
            RebarHookMode.RayExtend   => $"Ray:{RefFromId}:{RefToId}@{Leg2.ToString(CultureInfo.InvariantCulture)}",
            RebarHookMode.Forward     => $"Fwd:{RefFromId}:{RefToId}@{Leg1.ToString(CultureInfo.InvariantCulture)}:{Leg2.ToString(CultureInfo.InvariantCulture)}",
            RebarHookMode.Straight    => $"Ext:{Leg1.ToString(CultureInfo.InvariantCulture)}",
            _                         => CatalogId,
        };
    }
}
