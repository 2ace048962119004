/*
 * Builds a rebar rail from a section loop. Each loop point id is resolved to a 2-D position, and
 * the polygon is then offset by the cover distance. Build offsets the vertices both ways with
 * OffsetVertices and compares the absolute shoelace areas. It keeps the smaller polygon for an
 * outer loop and the larger one for an inner loop, so the loop's winding direction does not
 * matter. Rail points keep the loop's point ids in loop order. PointInPolygon is a standalone
 * even-odd crossing test.
 */
using System;
using System.Collections.Generic;
using GH_Bridge.Classes.Section;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Rebar
{
    internal static class RebarRailBuilder
    {
        public static RebarRail Build(SectionLoop loop, IReadOnlyDictionary<string, Point2d> resolved, double cover, Action<string> warn)
        {
            var polygon = new List<Point2d>(loop.Points.Count);
            foreach (var sp in loop.Points)
            {
                // Every loop point must be present in resolved; a missing id throws.
                if (!resolved.TryGetValue(sp.Id, out var p))
                    throw new InvalidOperationException($"Point \"{sp.Id}\" in loop \"{loop.Id ?? loop.Type.ToString()}\" did not resolve.");
                polygon.Add(p);
            }

            int n = polygon.Count;
            if (n < 3)
                throw new InvalidOperationException($"Loop \"{loop.Id ?? loop.Type.ToString()}\" needs at least 3 points to build a rail.");
            if (cover < 0) throw new InvalidOperationException("Cover must be >= 0.");
            List<Point2d> rail;
            // With near-zero cover, the resolved polygon list itself becomes the rail.
            if (cover < 1e-9)
                rail = polygon;
            else
            {
                var inward = OffsetVertices(polygon, cover, +1, warn);   // cover * left
                var outward = OffsetVertices(polygon, cover, -1, warn);  // cover * right
                // For a counterclockwise 10x10 square with cover 1, the +1 offset gives an 8x8
                // polygon (area 64) and the -1 offset a 12x12 one (area 144). An outer loop takes
                // the 64.
                double aIn = Math.Abs(ShoelaceArea(inward)), aOut = Math.Abs(ShoelaceArea(outward));
                rail = loop.Type == LoopType.Outer
                    ? (aIn <= aOut ? inward : outward)   // outer: SHRUNK rail (smaller polygon)
                    : (aIn >= aOut ? inward : outward);  // inner: EXPANDED rail (larger polygon)
            }

            var result = new RebarRail { Type = loop.Type };
            for (int i = 0; i < n; i++)
                result.Points.Add(new RebarRailPoint { Id = loop.Points[i].Id, Position = rail[i] });
            return result;
        }

        private static List<Point2d> OffsetVertices(List<Point2d> pts, double cover, double sign, Action<string> warn)
        {
            int n = pts.Count;
            var rail = new List<Point2d>(n);
            for (int i = 0; i < n; i++)
            {
                var prev = pts[(i - 1 + n) % n];
                var cur = pts[i];
                var next = pts[(i + 1) % n];
                var dIn = Unit(cur - prev);
                var dOut = Unit(next - cur);
                var nIn = Left(dIn);
                var nOut = Left(dOut);
                // The sum of the two unit edge normals points along the corner bisector. It is
                // near zero only where the edges reverse direction.
                var miter = nIn + nOut;
                Vector2d offset;
                if (miter.Length < 1e-9)
                    offset = nIn * (cover * sign);   // 180 degree turn: push perpendicular to incoming edge
                else
                {
                    var miterUnit = miter; miterUnit.Unitize();
                    // cosHalf is the cosine of half the turn angle. Dividing cover by it keeps
                    // both offset edges at distance cover; at a 90 degree corner cosHalf is 0.707,
                    // so the vertex moves 1.414 times cover.
                    double cosHalf = nIn.X * miterUnit.X + nIn.Y * miterUnit.Y;
                    if (cosHalf < 0.05)
                    {
                        warn?.Invoke($"Very sharp corner at rail vertex index {i} - offset clamped to avoid an extreme miter point.");
                        // The clamp caps the miter at 20 times cover.
                        cosHalf = 0.05;
                    }
                    double miterLen = cover / cosHalf;
                    offset = miterUnit * (miterLen * sign);
                }
                rail.Add(cur + offset);
            }
            return rail;
        }

        private static Vector2d Unit(Vector2d v) { var u = v; u.Unitize(); return u; }
        private static Vector2d Left(Vector2d v) => new Vector2d(-v.Y, v.X);

        public static double ShoelaceArea(List<Point2d> pts)
        {
            double sum = 0;
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                // The sum is positive for counterclockwise vertex order; Build uses only its
                // absolute value.
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum / 2.0;
        }

        public static bool PointInPolygon(Point2d pt, List<Point2d> poly)
        {
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                // Only edges that straddle the horizontal line through pt are counted, which also
                // skips horizontal edges and so avoids a zero divisor.
                if ((pi.Y > pt.Y) != (pj.Y > pt.Y))
                {
                    double xInt = pj.X + (pt.Y - pj.Y) / (pi.Y - pj.Y) * (pi.X - pj.X);
                    // Each crossing to the right of pt toggles the result, so an odd number of
                    // crossings means inside.
                    if (pt.X < xInt) inside = !inside;
                }
            }
            return inside;
        }
    }
}
