/*
 * Approximates an ordered point list with a chain of line and arc segments that each stay within a
 * tolerance. Fit walks the points greedily. From each run start it asks Piece for a line or,
 * failing that, a three-point arc reaching ever further ahead, and it keeps the last span that
 * passed. AllWithin is the shared test of the interior points against a distance function. Runs
 * are joined into a PolyCurve unless there is only one.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Curves
{
    internal static class ArcFit
    {
        public static Curve Fit(IList<Point3d> pts, double tol)
        {
            if (pts == null || pts.Count < 2) return null;
            if (pts.Count == 2) return new LineCurve(pts[0], pts[1]);

            var runs = new List<Curve>();
            int j;
            for (int i = 0; i < pts.Count - 1; i = j)
            {
                j = i + 1;
                Curve fit = new LineCurve(pts[i], pts[i + 1]);
                for (int k = i + 2; k < pts.Count; k++)
                {
                    // The first failing span ends the search, so a longer span that might fit
                    // again is never tried. j holds the furthest accepted end index, and the next
                    // run starts there.
                    var piece = Piece(pts, i, k, tol);
                    if (piece == null) break;
                    j = k; fit = piece;
                }
                runs.Add(fit);
            }
            if (runs.Count == 1) return runs[0];
            var pc = new PolyCurve();
            foreach (var r in runs) pc.AppendSegment(r);
            return pc;
        }

        private static Curve Piece(IList<Point3d> pts, int i, int j, double tol)
        {
            var line = new Line(pts[i], pts[j]);
            if (AllWithin(pts, i, j, p => line.DistanceTo(p, limitToFiniteSegment: true), tol))
                return new LineCurve(line);

            // The arc passes through the run's first point, its middle-index point and its last
            // point.
            var arc = new Arc(pts[i], pts[(i + j) / 2], pts[j]);
            if (!arc.IsValid) return null;
            var circle = new Circle(arc.Plane, arc.Center, arc.Radius);
            // Points are measured against the whole circle, not just the arc span.
            if (!AllWithin(pts, i, j, p => p.DistanceTo(circle.ClosestPoint(p)), tol))
                return null;
            return new ArcCurve(arc);
        }

        private static bool AllWithin(IList<Point3d> pts, int i, int j, System.Func<Point3d, double> dist, double tol)
        {
            for (int k = i + 1; k < j; k++)
                if (dist(pts[k]) > tol) return false;
            return true;
        }
    }
}
