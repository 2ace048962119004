using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Checks that each segment of a rebar polyline is long enough to hold the tangent lengths
    /// (<c>r * tan(half the turn angle)</c>) of the bends at both its ends, where <c>r</c> is half
    /// the bend diameter plus half the bar diameter. Reports, it doesn't fix.
    /// </summary>
    public static class RebarBendChecker
    {
        /// <summary>
        /// A null polyline, or one with fewer than 3 points, has no bends and yields no issues.
        /// </summary>
        public static List<RebarBendIssue> Check(Polyline pts, double barDiameter, double bendDiameter)
        {
            var issues = new List<RebarBendIssue>();
            int n = pts?.Count ?? 0;
            if (n < 3) return issues;

            double effectiveRadius = (bendDiameter / 2.0) + (barDiameter / 2.0);
            // Two ends that leave the same corner (a stirrup hooked at both ends, whose hook tips
            // meet) make an open bar, not a loop.
            bool closed = pts[0].DistanceTo(pts[n - 1]) < 1e-9 && pts[1].DistanceTo(pts[n - 2]) >= 1e-9;
            var tanLen = new double[n];
            // On an open polyline tanLen[0] and tanLen[n-1] stay 0, since bar ends carry no bend.
            for (int i = 1; i < n - 1; i++) tanLen[i] = TangentLengthAt(pts[i - 1], pts[i], pts[i + 1], effectiveRadius);
            // Closed means the last point repeats the first, so the corner there uses pts[n-2] as
            // its predecessor. It is stored at both ends so the first and last segments each
            // account for it.
            if (closed && n > 3)
            {
                double t = TangentLengthAt(pts[n - 2], pts[0], pts[1], effectiveRadius);
                tanLen[0] = t;
                tanLen[n - 1] = t;
            }

            for (int s = 0; s < n - 1; s++)
            {
                double segLen = pts[s].DistanceTo(pts[s + 1]);
                // A 90° turn gives tan(45°) = 1, so the tangent equals r. A Ø12 bar on a 48 bend
                // has r = 30, and a segment between two such bends needs 60.
                double required = tanLen[s] + tanLen[s + 1];
                if (required > segLen) issues.Add(new RebarBendIssue
                {
                    SegmentIndex = s,
                    MidPoint = (pts[s] + pts[s + 1]) / 2.0,
                    RequiredLength = required,
                    AvailableLength = segLen,
                });
            }
            return issues;
        }

        static double TangentLengthAt(Point3d prev, Point3d vertex, Point3d next, double effectiveRadius)
        {
            var prevDir = vertex - prev;
            var nextDir = next - vertex;
            // A zero-length neighbour contributes no bend instead of dividing by zero.
            if (prevDir.IsTiny() || nextDir.IsTiny()) return 0.0;
            prevDir.Unitize();
            nextDir.Unitize();
            // Round-off can push the dot product past ±1, where Acos returns NaN. Near a 180°
            // reversal the tangent grows without bound.
            double turn = Math.Acos(Math.Max(-1.0, Math.Min(1.0, prevDir * nextDir)));
            return effectiveRadius * Math.Tan(turn / 2.0);
        }
    }
}
