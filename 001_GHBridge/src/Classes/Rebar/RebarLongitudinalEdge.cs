using Rhino;
using Rhino.Geometry;
using GH_Bridge.Classes.Section;

namespace GH_Bridge.Classes.Rebar
{
    internal static class RebarLongitudinalEdge
    {
        /// <summary>Length of the rail edge between two adjacent named points on the same
        /// single rail of <paramref name="section"/> (in model units). Throws
        /// InvalidOperationException if no single rail has the two points as neighbours.</summary>
        public static Double ResolveLength(Section.Section section, String fromId, String toId, Double offset,
            Action<String>? warn)
        {
            // Scale section coordinates to model units so the resolved length stays in the
            // model's coordinate system even when Section.Unit differs from model units.
            Double scale = 1.0;
            // Without an active document the scale stays 1, and section coordinates are used as
            // they are.
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                scale = RhinoMath.UnitScale(
                    SectionUnits.Parse(section.Unit),
                    doc.ModelUnitSystem);
            }

            // Point ids are matched case-insensitively.
            Dictionary<String, Point2d> points = new SectionGeometryResolver(section)
                .ResolveAll()
                .ToDictionary(kv => kv.Key,
                    kv => new Point2d(kv.Value.X * scale, kv.Value.Y * scale),
                    StringComparer.OrdinalIgnoreCase);

            foreach (SectionLoop loop in section.Loops)
            {
                RebarRail rail;
                try
                {
                    // The offset is passed to the builder, so the length is measured on the offset
                    // rail, not on the raw loop.
                    rail = RebarRailBuilder.Build(loop, points, offset, warn);
                }
                catch (InvalidOperationException)
                {
                    continue; // this rail's loop didn't resolve - try the next one
                }

                if (RebarAnchorResolver.TryIndexOf(rail, fromId, out Int32 fromIdx) &&
                    RebarAnchorResolver.TryIndexOf(rail, toId, out Int32 toIdx))
                {
                    Int32 n = rail.Points.Count;
                    // The modulo makes the last and first points neighbours. Example: with 4
                    // points, from 3 and to 0 are adjacent.
                    Boolean fromIsPrev = toIdx == (fromIdx + 1) % n;    // "To" is the edge after "From"
                    Boolean fromIsNext = fromIdx == (toIdx + 1) % n;    // "From" is the edge after "To"
                    if (fromIsPrev || fromIsNext)
                    {
                        Point2d a = rail.Points[fromIdx].Position;
                        Point2d b = rail.Points[toIdx].Position;
                        // The first loop in section order with the pair adjacent decides the
                        // length.
                        return a.DistanceTo(b);
                    }
                }
            }

            throw new InvalidOperationException(
                $"\"{fromId}\" and \"{toId}\" are not adjacent on any single rail of this Section.");
        }
    }
}
