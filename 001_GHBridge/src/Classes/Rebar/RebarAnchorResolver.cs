using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Resolves a <see cref="RebarAnchor"/> into a 2-D rail coordinate (arc-length along the rail's
    /// perimeter + the point's 2-D position on the rail plane) and, for two anchors, the walk
    /// along the rail from one to the other.
    /// </summary>
    static class RebarAnchorResolver
    {
        /// <summary>
        /// Shared slack for zero-length edges, coincident ends and the strict "between" tests of
        /// the walk.
        /// </summary>
        const double Tol = 1e-9;

        /// <summary>
        /// Ids match case-insensitively, and the first match wins if a rail repeats an Id; index is
        /// -1 on a miss.
        /// </summary>
        public static bool TryIndexOf(RebarRail rail, string id, out int index)
        {
            for (int i = 0; i < rail.Points.Count; i++)
            {
                if (string.Equals(rail.Points[i].Id, id, StringComparison.OrdinalIgnoreCase)) { index = i; return true; }
            }
            index = -1;
            return false;
        }

        /// <summary>True if both the anchor's point Id, and (for edge modes) its paired neighbour Id,
        /// exist on this rail.</summary>
        public static bool RailHasAnchor(RebarRail rail, RebarAnchor anchor)
        {
            if (!TryIndexOf(rail, anchor.PointId, out _)) return false;
            if (anchor.Mode != RebarAnchorMode.Vertex && !TryIndexOf(rail, anchor.EdgeToId, out _)) return false;
            return true;
        }

        /// <summary>Cumulative arc-length of the cycle's forward walk: <c>cum[i]</c> = arc-length
        /// from rail vertex 0 to rail vertex <c>i</c>, measured along straight edges.</summary>
        static double[] CumulativeForward(RebarRail rail, out double perimeter)
        {
            // Holds n+1 entries so the closing edge (n-1 -> 0) is counted. For a square of side 2,
            // cum = 0,2,4,6,8 and the perimeter is 8. An empty rail gives perimeter 0, and every
            // later Mod by it yields NaN.
            int n = rail.Points.Count;
            var cum = new double[n + 1];
            for (int i = 0; i < n; i++) cum[i + 1] = cum[i] + rail.Points[i].Position.DistanceTo(rail.Points[(i + 1) % n].Position);
            perimeter = cum[n];
            return cum;
        }

        /// <summary>
        /// C#'s % keeps the dividend's sign, so adding p maps negatives into [0, p): Mod(-1, 8) =
        /// 7.
        /// </summary>
        static double Mod(double v, double p) => ((v % p) + p) % p;

        /// <summary>Resolves one anchor to (cumulative arc-length-from-rail-vertex-0, planar point).</summary>
        static (double U, Point2d P) Resolve(RebarRail rail, double[] cum, RebarAnchor anchor)
        {
            int n = rail.Points.Count;
            switch (anchor.Mode)
            {
                case RebarAnchorMode.Vertex:
                {
                    if (!TryIndexOf(rail, anchor.PointId, out int i)) throw new InvalidOperationException($"Anchor point \"{anchor.PointId}\" is not on this rail.");
                    return (cum[i], rail.Points[i].Position);
                }
                default:
                {
                    if (!TryIndexOf(rail, anchor.PointId, out int i)) throw new InvalidOperationException($"Anchor point \"{anchor.PointId}\" is not on this rail.");
                    if (!TryIndexOf(rail, anchor.EdgeToId, out int j)) throw new InvalidOperationException($"Anchor point \"{anchor.EdgeToId}\" is not on this rail.");
                    Point2d p1 = rail.Points[i].Position, p2 = rail.Points[j].Position;

                    // Forward neighbour (i -> i+1): the direction the rail walk already runs.
                    if (j == (i + 1) % n)
                    {
                        // When i is the last vertex, cum[i + 1] is the perimeter, so this also
                        // covers the closing edge.
                        double edgeLen = cum[i + 1] - cum[i];
                        double t = FractionOf(anchor, edgeLen);
                        // Wrapping keeps U in [0, perimeter) even for an extended t that runs past
                        // vertex 0.
                        return (Mod(cum[i] + (t * edgeLen), cum[n]), Lerp(p1, p2, t));
                    }
                    // Backward neighbour (i is j's forward successor): the position is measured
                    // back from i along the edge towards j.
                    if (i == (j + 1) % n)
                    {
                        double edgeLen = cum[j + 1] - cum[j];
                        double t = FractionOf(anchor, edgeLen);
                        // U counts back from vertex i, which sits at cum[j + 1]. For i = 0, j =
                        // n-1 that is the perimeter, and Mod turns t = 0 back into 0. The point
                        // still runs from i toward j.
                        return (Mod(cum[j + 1] - (t * edgeLen), cum[n]), Lerp(p1, p2, t));
                    }
                    throw new InvalidOperationException($"\"{anchor.PointId}\" and \"{anchor.EdgeToId}\" are not adjacent on this rail.");
                }
            }
        }

        /// <summary>Converts an edge anchor (<see cref="RebarAnchorMode.EdgeFraction"/>/<see cref="RebarAnchorMode.EdgeDistance"/>/<see cref="RebarAnchorMode.EdgeDistanceExtended"/>) to its planar fraction <c>t</c>.</summary>
        static double FractionOf(RebarAnchor anchor, double edgeLen)
        {
            // The fraction is used as given; the token parser is what keeps it within 0..1.
            if (anchor.Mode == RebarAnchorMode.EdgeFraction) return anchor.Value;
            if (edgeLen < Tol) throw new InvalidOperationException($"Edge \"{anchor.PointId}:{anchor.EdgeToId}\" has (nearly) zero length.");
            double t = anchor.Value / edgeLen;
            // t may fall below 0 or above 1, which puts the point on the edge's line beyond an
            // end.
            if (anchor.Mode == RebarAnchorMode.EdgeDistanceExtended) return t; // raw, unclamped
            // The 1e-6 slack absorbs round-off on a distance equal to the edge length, and t is
            // then clamped to [0, 1].
            if (t < -1e-6 || t > 1.000001) throw new InvalidOperationException($"Anchor \"{anchor.PointId}:{anchor.EdgeToId}@{anchor.Value}\": distance exceeds the edge's length ({edgeLen:0.###}).");
            return Math.Max(0, Math.Min(1, t));
        }

        static Point2d Lerp(Point2d a, Point2d b, double t) => new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

        /// <summary>Resolves an anchor to just its planar point.</summary>
        public static Point2d ResolveAnchorPoint(RebarRail rail, RebarAnchor anchor)
        {
            double[] cum = CumulativeForward(rail, out _);
            return Resolve(rail, cum, anchor).P;
        }

        /// <summary>
        /// Walks the cycle from <paramref name="start"/> to <paramref name="end"/>, either forward
        /// (increasing arc-length) or backward, as a list of planar points whose first and last are
        /// the resolved start/end and whose middle are the rail vertices passed on the way.
        /// <para/>
        /// If <paramref name="waypointId"/> is empty the walk takes the shorter of the
        /// forward/backward options. Otherwise the walk goes the direction on which the waypoint lies
        /// strictly between start and end; if that doesn't single out one direction, an error is raised.
        /// If start and end coincide, the walk is a full circuit in the rail's own direction.
        /// </summary>
        public static List<Point2d> ResolvePath(RebarRail rail, RebarAnchor start, string waypointId, RebarAnchor end)
        {
            double[] cum = CumulativeForward(rail, out double perimeter);
            (double sU, Point2d sP) = Resolve(rail, cum, start);
            (double eU, Point2d eP) = Resolve(rail, cum, end);

            // Distances from start to end going forward / backward, both in [0, perimeter).
            double dFwd = Mod(eU - sU, perimeter), dBwd = Mod(sU - eU, perimeter);
            // The ends are compared by position, not by arc-length, so any two anchors that land
            // on the same point give a full circuit.
            if (sP.DistanceTo(eP) <= Tol)
            {
                // Same point both ends: a full circuit, following the rail's own direction.
                var circuit = new List<Point2d> { sP };
                // Vertices at the start itself (du near 0 or near the perimeter) are skipped
                // because sP already opens and closes the list.
                circuit.AddRange(Enumerable.Range(0, rail.Points.Count)
                    .Select(i => { double du = Mod(cum[i] - sU, perimeter); return (U: du, P: rail.Points[i].Position); })
                    .Where(x => x.U > Tol && x.U < perimeter - Tol)
                    .OrderBy(x => x.U).Select(x => x.P));
                circuit.Add(sP);
                return circuit;
            }

            bool goForward;
            // On equal lengths the forward walk wins.
            if (string.IsNullOrWhiteSpace(waypointId)) goForward = dFwd <= dBwd;
            else
            {
                if (!TryIndexOf(rail, waypointId, out int w)) throw new InvalidOperationException($"Waypoint \"{waypointId}\" is not on this rail.");
                // A waypoint is always a vertex, so its arc-length is cum[w].
                double uW = cum[w];
                double wFwd = Mod(uW - sU, perimeter), wBwd = Mod(sU - uW, perimeter);
                // Both tests need the waypoint strictly inside the span. A waypoint on the start
                // or end passes neither, so it raises the error.
                bool fwdAllowed = dFwd > Tol && wFwd > Tol && wFwd < dFwd - Tol;
                bool bwdAllowed = dBwd > Tol && wBwd > Tol && wBwd < dBwd - Tol;
                if (fwdAllowed == bwdAllowed) throw new InvalidOperationException($"Waypoint \"{waypointId}\" doesn't disambiguate a single direction between Start and End - pick a point strictly between them on one side of the rail, or leave Waypoint empty to just take the shorter path.");
                goForward = fwdAllowed;
            }

            double d = goForward ? dFwd : dBwd;
            var middle = new List<(double Along, Point2d P)>();
            for (int i = 0; i < rail.Points.Count; i++)
            {
                // The distance is measured in the chosen direction. Vertices at the start or end
                // are dropped so the resolved endpoints are not doubled.
                double along = goForward ? Mod(cum[i] - sU, perimeter) : Mod(sU - cum[i], perimeter);
                if (along > Tol && along < d - Tol) middle.Add((along, rail.Points[i].Position));
            }
            // Sorting by distance from the start keeps walk order even when the walk wraps past
            // vertex 0.
            middle.Sort((x, y) => x.Along.CompareTo(y.Along));

            var path = new List<Point2d> { sP };
            path.AddRange(middle.Select(x => x.P));
            path.Add(eP);
            return path;
        }
    }
}
