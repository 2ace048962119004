using System;
using System.Globalization;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// A human-readable way to pin one end of a bar to a specific piece of a rail: a point by its
    /// Id, optionally along the edge to a neighbouring point, at a distance or a fraction of that edge,
    /// or a fixed Y/Z point.
    /// </summary>
    public class RebarAnchor
    {
        public string PointId { get; set; } = string.Empty;
        /// <summary>
        /// An Id containing ':' or '@' cannot be written as a bare token, because Parse treats it
        /// as an edge token.
        /// </summary>
        public string EdgeToId { get; set; } = string.Empty; // empty => not an edge anchor
        public RebarAnchorMode Mode { get; set; } = RebarAnchorMode.Vertex;

        /// <summary><see cref="RebarAnchorMode.EdgeFraction"/>: 0..1 along the edge; <see cref="RebarAnchorMode.EdgeDistance"/>: distance along the edge.</summary>
        public double Value { get; set; }

        /// <summary><see cref="RebarAnchorMode.FixedPoint"/> only: the end's Y and Z coordinates.</summary>
        public double FixedY { get; set; }
        public double FixedZ { get; set; }

        /// <summary>
        /// Mirrors the token syntax with invariant formatting, so the decimal separator is always
        /// '.'. A fraction prints as a percent: 0.25 gives "25%".
        /// </summary>
        public override string ToString() => Mode switch
        {
            RebarAnchorMode.Vertex => PointId,
            RebarAnchorMode.EdgeDistance => $"{PointId}:{EdgeToId}@{Value.ToString(CultureInfo.InvariantCulture)}",
            RebarAnchorMode.EdgeDistanceExtended => $"{PointId}:{EdgeToId}@{Value.ToString(CultureInfo.InvariantCulture)}~",
            RebarAnchorMode.EdgeFraction => $"{PointId}:{EdgeToId}@{(Value * 100.0).ToString(CultureInfo.InvariantCulture)}%",
            RebarAnchorMode.FixedPoint => $"(Y={FixedY.ToString(CultureInfo.InvariantCulture)}, Z={FixedZ.ToString(CultureInfo.InvariantCulture)})",
            _ => string.Empty,
        };
    }

    internal static class RebarAnchorToken
    {
        /// <summary>
        /// Groups: from Id, to Id, number, optional '%'. Ids exclude ':', '@' and whitespace. The
        /// number takes an optional sign and decimal point but no exponent.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex EdgeRe = new(@"^\s*([^:@\s]+)\s*:\s*([^:@\s]+)\s*@\s*([-+]?[0-9]*\.?[0-9]+)\s*(%)?\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>Parses one rebar-spec anchor/waypoint token: a bare point Id, <c>"From:To@123.4"</c>
        /// (distance along the edge, must not be negative), or <c>"From:To@20%"</c> (fraction).</summary>
        public static RebarAnchor Parse(string raw)
        {
            string s = (raw ?? string.Empty).Trim();
            if (s.Length == 0) throw new FormatException("Anchor token is empty.");
            if (!s.Contains(':') && !s.Contains('@')) return new RebarAnchor { Mode = RebarAnchorMode.Vertex, PointId = s };

            var m = EdgeRe.Match(s);
            if (!m.Success) throw new FormatException($"Could not parse anchor \"{raw}\" - expected a point Id, \"From:To@dist\", or \"From:To@pct%\".");
            string a = m.Groups[1].Value, b = m.Groups[2].Value;
            // The invariant culture makes "1.5" parse the same under any system locale.
            double v = double.Parse(m.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            bool percent = m.Groups[4].Success;
            // Rejected case-insensitively, the same way the resolver matches Ids.
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) throw new FormatException($"Anchor \"{raw}\" references the same point (\"{a}\") at both ends of the edge.");

            if (percent)
            {
                // Bounds are inclusive and the value is stored as a fraction: "20%" gives 0.2.
                if (v < 0 || v > 100) throw new FormatException($"Anchor \"{raw}\": fraction must be between 0% and 100%.");
                return new RebarAnchor { Mode = RebarAnchorMode.EdgeFraction, PointId = a, EdgeToId = b, Value = v / 100.0 };
            }
            // Parse only ever yields Vertex, EdgeFraction or EdgeDistance anchors.
            if (v < 0) throw new FormatException($"Anchor \"{raw}\": distance must be >= 0.");
            return new RebarAnchor { Mode = RebarAnchorMode.EdgeDistance, PointId = a, EdgeToId = b, Value = v };
        }
    }
}
