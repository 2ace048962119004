using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// A fixed, high-contrast display palette keyed off a bar's nominal diameter class (the nearest
    /// size class in mm, trying inch, mm and metre inputs), so the same bar size shows up in the
    /// same colour throughout the design; individual marks within a class get lighter/darker shades.
    /// </summary>
    public static class RebarColors
    {
        /// <summary>The fixed size classes, in mm.</summary>
        static readonly (double Size, Color Color)[] Classes =
        {
            (6, Color.FromArgb(255, 105, 180)),
            (8, Color.FromArgb(148, 103, 189)),
            (9.8, Color.FromArgb(240, 190, 0)),
            (12.4, Color.FromArgb(245, 124, 0)),
            (15.9, Color.FromArgb(215, 35, 35)),
            (19.5, Color.FromArgb(200, 0, 140)),
            (22.1, Color.FromArgb(110, 50, 170)),
            (25.2, Color.FromArgb( 25,  90, 215)),
            (28.3, Color.FromArgb(  0, 160, 225)),
            (31.9, Color.FromArgb(  0, 150, 135)),
            (35.5, Color.FromArgb( 40, 160,  60)),
            (39, Color.FromArgb(140, 160,  20)),
            (44.5, Color.FromArgb(140,  80,  30)),
            (57.2, Color.FromArgb( 70,  70,  70)),
        };

        /// <summary>Factors converting a diameter to mm from the candidate input units (in, mm, m).</summary>
        static readonly double[] UnitToMm = { 25.4, 1, 1000 };

        /// <summary>Per-mark blend steps: positive = toward white, negative = toward black.</summary>
        static readonly double[] MarkSteps = { 0, 0.4, -0.35, 0.65, -0.55, 0.2, -0.18, 0.8 };

        public static Color ForDiameter(double diameter) => Classes[ClassIndex(diameter)].Color;

        public static double ClassMm(double diameter) => Classes[ClassIndex(diameter)].Size;

        /// <summary>A bar's class colour, blended toward white or black according to
        /// <paramref name="markIndex"/>'s entry in <see cref="MarkSteps"/>, so bars of the same size
        /// get visibly different shades.</summary>
        public static Color ForMark(double diameter, int markIndex)
        {
            Color baseColor = ForDiameter(diameter);
            // Math.Abs lets negative indices map too (int.MinValue throws). Past eight marks the
            // shades repeat, so a ninth mark matches the first.
            double t = MarkSteps[Math.Abs(markIndex) % MarkSteps.Length];
            return t >= 0
                ? Blend(baseColor, Color.White, t)
                : Blend(baseColor, Color.Black, -t);
        }

        /// <summary>
        /// Assigns each mark a colour via <see cref="ForMark"/>, numbering the marks within each
        /// size class in natural order; a mark already assigned keeps its first colour.
        /// </summary>
        public static Dictionary<string, Color> ForMarks(IEnumerable<(string Mark, double Diameter)> marks)
        {
            var result = new Dictionary<string, Color>();
            // Groups by size class, not raw value, so 16 (mm) and 0.625 (in, 15.875 mm) share one
            // numbering.
            foreach (var group in marks.GroupBy(m => ClassIndex(m.Diameter)))
            {
                int i = 0;
                foreach (string mark in group.Select(x => x.Mark).Distinct().OrderBy(x => x, NaturalOrder.Instance))
                {
                    // A mark listed under two classes keeps the colour from the first group
                    // enumerated.
                    if (result.ContainsKey(mark)) continue;
                    // Every entry in a group shares its class, so the first entry's diameter gives
                    // the right base colour.
                    result[mark] = ForMark(group.First().Diameter, i++);
                }
            }
            return result;
        }

        /// <summary>
        /// <paramref name="diameter"/> converted to mm, using the unit whose conversion lands
        /// closest to a size class.
        /// </summary>
        public static double DiameterMm(double diameter) => diameter * Resolve(diameter).UnitScale;

        static int ClassIndex(double diameter) => Resolve(diameter).ClassIndex;

        /// <summary>
        /// The nearest (class, unit) combination by log-ratio of the converted diameter to the class
        /// size; on a tie the first unit listed in <see cref="UnitToMm"/> wins.
        /// </summary>
        static (int ClassIndex, double UnitScale) Resolve(double diameter)
        {
            // Non-positive diameters fall back to the first class with no unit scaling.
            if (diameter <= 0) return (0, 1);

            int bestClass = 0; double bestScale = 1, bestScore = double.MaxValue;
            foreach (double scale in UnitToMm)
            {
                double diameterMm = diameter * scale;
                for (int i = 0; i < Classes.Length; i++)
                {
                    // The log ratio scores being too large and too small alike. 0.5 read as inches
                    // is 12.7 mm against 12.4, a score of about 0.024, which beats any mm or metre
                    // reading, so it resolves to inches.
                    double score = Math.Abs(Math.Log(diameterMm / Classes[i].Size));
                    // The strict < makes the earlier unit, then the earlier class, win a tie.
                    if (score < bestScore) { bestScore = score; bestClass = i; bestScale = scale; }
                }
            }
            return (bestClass, bestScale);
        }

        /// <summary>
        /// With t in [0, 1] the channels stay within 0..255. The three-argument FromArgb yields an
        /// opaque colour.
        /// </summary>
        static Color Blend(Color a, Color b, double t) => Color.FromArgb(
            (int)Math.Round(a.R + ((b.R - a.R) * t)),
            (int)Math.Round(a.G + ((b.G - a.G) * t)),
            (int)Math.Round(a.B + ((b.B - a.B) * t)));
    }
}
