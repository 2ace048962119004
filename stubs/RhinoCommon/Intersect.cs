// Stand-in for RhinoCommon's curve intersections, which Rhino3dm lacks: Intersection.CurveCurve and
// Intersection.CurveSelf returning CurveIntersections. Candidates come from the curves' sampled
// polylines and are refined on the curves themselves; runs of hits along both curves become overlaps.
using System.Reflection;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry.Intersect
{
    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> _events;
        internal CurveIntersections(List<IntersectionEvent> events) => _events = events;
        public int Count => _events.Count;
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Geometry
{
    public static partial class RhinoCommonExtensions
    {
        extension(Intersection)
        {
            /// <summary>Points (and overlaps) where the two curves come within tolerance of each other.</summary>
            public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance) =>
                curveA is null || curveB is null ? null : new CurveIntersections(Intersect(curveA, curveB, tolerance, overlapTolerance, false));

            /// <summary>Places where the curve meets itself away from its own neighbourhood.</summary>
            public static CurveIntersections CurveSelf(Curve curve, double tolerance) =>
                curve is null ? null : new CurveIntersections(Intersect(curve, curve, tolerance, tolerance, true));
        }

        static List<IntersectionEvent> Intersect(Curve a, Curve b, double tol, double overlapTol, bool self)
        {
            if (tol <= 0) tol = 1e-6;
            if (overlapTol <= 0) overlapTol = tol;
            var pa = SampleParams(a); var qa = pa.Select(a.PointAt).ToList();
            var pb = self ? pa : SampleParams(b); var qb = self ? qa : pb.Select(b.PointAt).ToList();
            // how far each sampled chord may stray from its curve
            double[] da = Sag(a, pa, qa), db = self ? da : Sag(b, pb, qb);
            int na = qa.Count - 1, nb = qb.Count - 1;
            bool closed = a.IsClosed;

            var hits = new List<(double ta, double tb)>();
            for (int i = 0; i < na; i++)
                for (int j = self ? i + 2 : 0; j < nb; j++)
                {
                    if (self && closed && i == 0 && j == nb - 1) continue;
                    var (s, u) = SegSeg(qa[i], qa[i + 1], qb[j], qb[j + 1]);
                    if (Lerp(qa[i], qa[i + 1], s).DistanceTo(Lerp(qb[j], qb[j + 1], u)) > tol + da[i] + db[j]) continue;
                    // the chords' closest pair, and each chord end against the other chord (ends of overlaps)
                    var seeds = new List<(double, double)> { (s, u) };
                    foreach (int e in new[] { 0, 1 })
                    {
                        seeds.Add((e, SegSeg(qa[i + e], qa[i + e], qb[j], qb[j + 1]).t));
                        seeds.Add((SegSeg(qa[i], qa[i + 1], qb[j + e], qb[j + e]).s, e));
                    }
                    foreach (var (s0, u0) in seeds)
                    {
                        double ta = pa[i] + s0 * (pa[i + 1] - pa[i]), tb = pb[j] + u0 * (pb[j + 1] - pb[j]);
                        for (int k = 0; k < 40; k++)
                        {
                            double nbt = Nearest(b, pb, j, a.PointAt(ta)), nat = Nearest(a, pa, i, b.PointAt(nbt));
                            bool done = Math.Abs(nat - ta) + Math.Abs(nbt - tb) < 1e-13 * (1 + Math.Abs(ta) + Math.Abs(tb));
                            ta = nat; tb = nbt;
                            if (done) break;
                        }
                        if (a.PointAt(ta).DistanceTo(b.PointAt(tb)) > tol) continue;
                        // on one curve, a hit must join two separate places, not a point to itself
                        if (self)
                        {
                            double between = a.GetLength(new Interval(Math.Min(ta, tb), Math.Max(ta, tb)));
                            if (between <= 2 * tol || (closed && a.GetLength() - between <= 2 * tol)) continue;
                        }
                        if (hits.Any(h => a.PointAt(h.ta).DistanceTo(a.PointAt(ta)) <= tol && b.PointAt(h.tb).DistanceTo(b.PointAt(tb)) <= tol)) continue;
                        hits.Add((ta, tb));
                    }
                }
            hits.Sort((x, y) => x.ta.CompareTo(y.ta));

            // consecutive hits whose stretch between stays within overlapTolerance of the other curve form an overlap
            var events = new List<IntersectionEvent>();
            for (int i = 0; i < hits.Count; i++)
            {
                int j = i;
                while (j + 1 < hits.Count && Overlaps(a, b, hits[j], hits[j + 1], overlapTol)) j++;
                var h0 = hits[i]; var h1 = hits[j];
                events.Add(j == i
                    ? MakeEvent(1, a.PointAt(h0.ta), a.PointAt(h0.ta), b.PointAt(h0.tb), b.PointAt(h0.tb), h0.ta, h0.ta, h0.tb, h0.tb)
                    : MakeEvent(2, a.PointAt(h0.ta), a.PointAt(h1.ta), b.PointAt(h0.tb), b.PointAt(h1.tb), h0.ta, h1.ta, h0.tb, h1.tb));
                i = j;
            }
            return events;
        }

        static double[] Sag(Curve c, List<double> ps, List<Point3d> qs)
        {
            var s = new double[qs.Count - 1];
            if (IsStraightSpans(c)) return s;
            for (int i = 0; i < s.Length; i++) s[i] = PointSegment(c.PointAt(0.5 * (ps[i] + ps[i + 1])), qs[i], qs[i + 1]) * 2;
            return s;
        }

        static bool Overlaps(Curve a, Curve b, (double ta, double tb) h0, (double ta, double tb) h1, double tol)
        {
            if (a.PointAt(h0.ta).DistanceTo(a.PointAt(h1.ta)) <= tol) return false;
            foreach (double u in new[] { 0.25, 0.5, 0.75 })
            {
                var p = a.PointAt(h0.ta + u * (h1.ta - h0.ta));
                b.ClosestPoint(p, out double t);
                if (b.PointAt(t).DistanceTo(p) > tol) return false;
            }
            return true;
        }

        static readonly Dictionary<string, FieldInfo> EventFields = typeof(IntersectionEvent)
            .GetFields(BindingFlags.NonPublic | BindingFlags.Instance).ToDictionary(f => f.Name);

        /// <summary>
        /// Rhino3dm's IntersectionEvent has read-only properties over private fields, so the stand-in fills
        /// those fields (type 1 = point, 2 = overlap).
        /// </summary>
        static IntersectionEvent MakeEvent(int type, Point3d a0, Point3d a1, Point3d b0, Point3d b1, double ta0, double ta1, double tb0, double tb1)
        {
            var e = new IntersectionEvent();
            object[] values = { type, a0, a1, b0, b1, ta0, ta1, tb0, tb1 };
            string[] names = { "m_type", "m_A0", "m_A1", "m_B0", "m_B1", "m_a0", "m_a1", "m_b0", "m_b1" };
            for (int i = 0; i < names.Length; i++) EventFields[names[i]].SetValue(e, values[i]);
            return e;
        }
    }
}
