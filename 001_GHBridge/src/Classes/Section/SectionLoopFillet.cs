using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Section
{
    /// <summary>
    /// Builds a closed outline's 3D curve from its resolved corner points plus the
    /// per-corner radii: each corner with a nonzero radius R is rounded by an arc,
    /// one with a nonzero size F is chamfered by a short straight cut, and the
    /// other corners stay sharp.
    /// </summary>
    public static class SectionLoopFillet
    {
        /// <summary>warning is set when a radius or chamfer had to be shortened to fit its corner</summary>
        public static Curve BuildLoopCurve(
            IReadOnlyList<Point3d> corners,
            IReadOnlyList<double> radius,
            IReadOnlyList<double> chamfer,
            out string? warning)
        {
            warning = null;
            var n = corners.Count;
            // Fewer than three corners are returned as a closed polyline with no rounding.
            if (n < 3) return new PolylineCurve(ClosedCopy(corners));

            // The setback corner j asks for before any capping: R / tan(angle / 2) for a radius,
            // F for a chamfer, 0 for a sharp, degenerate or straight corner.
            double Setback(int j)
            {
                var toPrev = corners[(j - 1 + n) % n] - corners[j];
                var toNext = corners[(j + 1) % n] - corners[j];
                if (toPrev.Length < 1e-9 || toNext.Length < 1e-9) return 0.0;
                if (radius[j] <= 1e-9) return chamfer[j] > 1e-9 ? chamfer[j] : 0.0;
                var angle = Vector3d.VectorAngle(toPrev, toNext);
                return angle < 1e-6 || angle > Math.PI - 1e-6 ? 0.0 : radius[j] / Math.Tan(angle / 2.0);
            }

            // Both start as the corner itself, so sharp corners join their two edges directly.
            var trimmedStart = new Point3d[n];
            var trimmedEnd = new Point3d[n];
            var filletCurves = new Curve?[n];
            for (var i = 0; i < n; i++)
            {
                var corner = corners[i];
                trimmedStart[i] = corner;
                trimmedEnd[i] = corner;
                // radius and chamfer are indexed like corners and need at least as many entries. A
                // radius wins over a chamfer at the same corner.
                var r = radius[i];
                var f = chamfer[i];
                if (r <= 1e-9 && f <= 1e-9) continue;

                var prev = corners[(i - 1 + n) % n];
                var next = corners[(i + 1) % n];
                var toPrev = prev - corner;
                var toNext = next - corner;
                var prevLen = toPrev.Length;
                var nextLen = toNext.Length;
                if (prevLen < 1e-9 || nextLen < 1e-9) continue; // degenerate segment
                var uPrev = toPrev / prevLen;
                var uNext = toNext / nextLen;

                var tangentLen = 0.0;
                if (r > 1e-9)
                {
                    var angle = Vector3d.VectorAngle(uPrev, uNext);
                    if (angle < 1e-6 || angle > Math.PI - 1e-6) continue; // collinear/reversed - nothing to round
                    // Distance from the corner to each tangent point. Example: a 90° corner with r
                    // = 1 gives 1 / tan(45°) = 1.
                    tangentLen = r / Math.Tan(angle / 2.0);
                }
                else
                {
                    // A chamfer is the setback along each edge, not the cut length. At 90°, F = 1
                    // gives a cut of about 1.414.
                    tangentLen = f;
                }

                // Capped at 99.9% of the shorter adjacent edge. Where this corner and its
                // neighbour together want more than their shared edge, the edge is split between
                // them in proportion, so the two setbacks do not overlap.
                var wantPrev = Setback((i - 1 + n) % n);
                var wantNext = Setback((i + 1) % n);
                var prevCap = tangentLen + wantPrev > prevLen ? prevLen * tangentLen / (tangentLen + wantPrev) : prevLen;
                var nextCap = tangentLen + wantNext > nextLen ? nextLen * tangentLen / (tangentLen + wantNext) : nextLen;
                var maxTangent = 0.999 * Math.Min(prevCap, nextCap);
                if (tangentLen > maxTangent)
                {
                    // One shared message for all corners. It does not name which corner was
                    // clamped.
                    warning = "One or more corner R/F values are too large for their adjacent segment length(s) - clamped to fit.";
                    tangentLen = maxTangent;
                }

                var start = corner + uPrev * tangentLen;
                var end = corner + uNext * tangentLen;
                trimmedStart[i] = start;
                trimmedEnd[i] = end;
                // The arc starts along -uPrev, the direction of travel into the corner, so it is
                // tangent to the incoming edge.
                filletCurves[i] = r > 1e-9
                    ? (Curve)new ArcCurve(new Arc(start, -uPrev, end))
                    : new LineCurve(start, end);
            }

            var pieces = new List<Curve>();
            for (var i = 0; i < n; i++)
            {
                var prevEnd = trimmedEnd[(i - 1 + n) % n];
                var curStart = trimmedStart[i];
                // Avoids a zero-length edge where the trims of two corners meet.
                if (prevEnd.DistanceTo(curStart) > 1e-9)
                    pieces.Add(new LineCurve(prevEnd, curStart));
                if (filletCurves[i] != null)
                    pieces.Add(filletCurves[i]!);
            }

            var joined = Curve.JoinCurves(pieces, 1e-6);
            if (joined == null || joined.Length == 0)
                throw new InvalidOperationException("Could not join the loop's outline pieces into a single closed curve.");
            return joined[0];
        }

        private static List<Point3d> ClosedCopy(IReadOnlyList<Point3d> corners)
        {
            var list = new List<Point3d>(corners);
            if (list.Count > 0) list.Add(list[0]);
            return list;
        }
    }
}
