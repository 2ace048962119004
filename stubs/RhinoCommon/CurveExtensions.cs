// Stand-in for RhinoCommon: the Curve members the project calls that Rhino3dm lacks (length and
// length parameters, closest points, division, segments, extension, planar offset, conversion to
// polylines and to arcs and lines, point containment, interpolation). Everything is computed from the
// curve's own evaluation in Rhino3dm (PointAt, DerivativeAt, spans, kinks).
namespace Rhino.Geometry;

public static partial class RhinoCommonExtensions
{
    // ---------------------------------------------------------------- length

    public static double GetLength(this Curve curve) => Length(curve, curve.Domain.T0, curve.Domain.T1);

    public static double GetLength(this Curve curve, Interval subdomain) =>
        Length(curve, Math.Max(curve.Domain.T0, subdomain.Min), Math.Min(curve.Domain.T1, subdomain.Max));

    /// <summary>Parameter at arc length segmentLength from the start; false outside [0, length].</summary>
    public static bool LengthParameter(this Curve curve, double segmentLength, out double t)
    {
        var br = Breaks(curve, curve.Domain.T0, curve.Domain.T1);
        var lens = new double[br.Count - 1];
        double total = 0;
        for (int i = 0; i < lens.Length; i++) total += lens[i] = Piece(curve, br[i], br[i + 1]);
        t = curve.Domain.T0;
        double slack = 1e-8 * Math.Max(1.0, total);
        if (double.IsNaN(segmentLength) || segmentLength < -slack || segmentLength > total + slack) return false;
        double s = Math.Clamp(segmentLength, 0.0, total);
        for (int i = 0; i < lens.Length; i++)
        {
            if (s > lens[i] && i < lens.Length - 1) { s -= lens[i]; continue; }
            t = Solve(curve, br[i], br[i + 1], Math.Min(s, lens[i]), lens[i]);
            break;
        }
        return true;
    }

    public static bool NormalizedLengthParameter(this Curve curve, double s, out double t)
    {
        t = curve.Domain.T0;
        if (double.IsNaN(s) || s < -1e-8 || s > 1.0 + 1e-8) return false;
        return curve.LengthParameter(Math.Clamp(s, 0.0, 1.0) * curve.GetLength(), out t);
    }

    public static Point3d PointAtLength(this Curve curve, double length) =>
        curve.LengthParameter(length, out double t) ? curve.PointAt(t) : Point3d.Unset;

    public static Point3d PointAtNormalizedLength(this Curve curve, double length) =>
        curve.NormalizedLengthParameter(length, out double t) ? curve.PointAt(t) : Point3d.Unset;

    /// <summary>Parameters splitting the curve into segmentCount pieces of equal length (a closed curve's end repeats its start and is left out).</summary>
    public static double[]? DivideByCount(this Curve curve, int segmentCount, bool includeEnds)
    {
        if (segmentCount < 1) return null;
        double total = curve.GetLength();
        int first = includeEnds ? 0 : 1, last = includeEnds && !curve.IsClosed ? segmentCount : segmentCount - 1;
        var ts = new List<double>();
        for (int i = first; i <= last; i++)
            if (curve.LengthParameter(total * i / segmentCount, out double t)) ts.Add(t);
        return ts.ToArray();
    }

    static double Length(Curve c, double a, double b)
    {
        var br = Breaks(c, a, b);
        double sum = 0;
        for (int i = 0; i + 1 < br.Count; i++) sum += Piece(c, br[i], br[i + 1]);
        return sum;
    }

    /// <summary>a, the span boundaries strictly inside (a, b), and b.</summary>
    static List<double> Breaks(Curve c, double a, double b)
    {
        var list = new List<double> { a };
        if (b <= a) return list;
        double eps = 1e-12 * Math.Max(1.0, c.Domain.Length);
        // Curve.SpanVector has no entry point in Rhino3dm's native library; span domains do.
        for (int i = 1; i < c.SpanCount; i++)
        {
            double s = c.SpanDomain(i).T0;
            if (s > a + eps && s < b - eps) list.Add(s);
        }
        list.Add(b);
        return list;
    }

    /// <summary>Degree 1 and not rational: position moves linearly with the parameter inside a span.</summary>
    static bool IsStraightSpans(Curve c) => c.Degree == 1 && !(c is NurbsCurve { IsRational: true });

    /// <summary>Length of [a, b] lying in one span: exact for straight spans, else adaptive Gauss-Legendre.</summary>
    static double Piece(Curve c, double a, double b)
    {
        if (b <= a) return 0.0;
        if (IsStraightSpans(c)) return c.PointAt(a).DistanceTo(c.PointAt(b));
        return Adaptive(c, a, b, Gauss(c, a, b), 0);
    }

    static double Speed(Curve c, double t) => c.DerivativeAt(t, 1)[1].Length;

    static readonly double[] GaussX = { 0.0, -0.5384693101056831, 0.5384693101056831, -0.9061798459386640, 0.9061798459386640 };
    static readonly double[] GaussW = { 0.5688888888888889, 0.4786286704993665, 0.4786286704993665, 0.2369268850561891, 0.2369268850561891 };

    static double Gauss(Curve c, double a, double b)
    {
        double m = 0.5 * (a + b), h = 0.5 * (b - a), s = 0;
        for (int i = 0; i < 5; i++) s += GaussW[i] * Speed(c, m + h * GaussX[i]);
        return s * h;
    }

    static double Adaptive(Curve c, double a, double b, double whole, int depth)
    {
        double m = 0.5 * (a + b), l = Gauss(c, a, m), r = Gauss(c, m, b);
        if (depth >= 12 || Math.Abs(l + r - whole) <= 1e-11 * Math.Max(1e-6, l + r)) return l + r;
        return Adaptive(c, a, m, l, depth + 1) + Adaptive(c, m, b, r, depth + 1);
    }

    /// <summary>Parameter in [a, b] (one span of length len) at arc length r from a: Newton safeguarded by bisection.</summary>
    static double Solve(Curve c, double a, double b, double r, double len)
    {
        if (len <= 0 || r <= 0) return a;
        if (r >= len) return b;
        double x = a + (b - a) * r / len;
        if (IsStraightSpans(c)) return x;
        double lo = a, hi = b;
        for (int k = 0; k < 60; k++)
        {
            double f = Piece(c, a, x) - r;
            if (Math.Abs(f) <= 1e-12 * Math.Max(1.0, len)) break;
            if (f > 0) hi = x; else lo = x;
            double v = Speed(c, x), nx = v > 0 ? x - f / v : double.NaN;
            x = nx > lo && nx < hi ? nx : 0.5 * (lo + hi);
        }
        return x;
    }

    // ---------------------------------------------------------------- closest points

    public static bool ClosestPoint(this Curve curve, Point3d testPoint, out double t)
    {
        t = curve.Domain.T0;
        if (!testPoint.IsValid) return false;
        var ps = SampleParams(curve);
        var pts = ps.Select(curve.PointAt).ToList();
        int best = 0; double bestD = double.MaxValue;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            double d = PointSegment(testPoint, pts[i], pts[i + 1]);
            if (d < bestD) { bestD = d; best = i; }
        }
        t = Nearest(curve, ps, best, testPoint);
        return true;
    }

    /// <summary>The closest pair of points between this curve and another.</summary>
    public static bool ClosestPoints(this Curve curve, Curve other, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
    {
        pointOnThisCurve = pointOnOtherCurve = Point3d.Unset;
        if (curve is null || other is null) return false;
        var pa = SampleParams(curve); var qa = pa.Select(curve.PointAt).ToList();
        var pb = SampleParams(other); var qb = pb.Select(other.PointAt).ToList();
        int bi = 0, bj = 0; double bestD = double.MaxValue, bs = 0, bt = 0;
        for (int i = 0; i + 1 < qa.Count; i++)
            for (int j = 0; j + 1 < qb.Count; j++)
            {
                var (s, u) = SegSeg(qa[i], qa[i + 1], qb[j], qb[j + 1]);
                double d = Lerp(qa[i], qa[i + 1], s).DistanceTo(Lerp(qb[j], qb[j + 1], u));
                if (d < bestD) { bestD = d; bi = i; bj = j; bs = s; bt = u; }
            }
        double ta = pa[bi] + bs * (pa[bi + 1] - pa[bi]), tb = pb[bj] + bt * (pb[bj + 1] - pb[bj]);
        for (int k = 0; k < 40; k++)
        {
            double nb = Nearest(other, pb, bj, curve.PointAt(ta));
            double na = Nearest(curve, pa, bi, other.PointAt(nb));
            bool done = Math.Abs(na - ta) + Math.Abs(nb - tb) < 1e-13 * (1 + Math.Abs(ta) + Math.Abs(tb));
            ta = na; tb = nb;
            if (done) break;
        }
        pointOnThisCurve = curve.PointAt(ta);
        pointOnOtherCurve = other.PointAt(tb);
        return true;
    }

    /// <summary>Span boundaries, with 16 even steps inside each curved span.</summary>
    internal static List<double> SampleParams(Curve c)
    {
        var br = Breaks(c, c.Domain.T0, c.Domain.T1);
        int n = IsStraightSpans(c) ? 1 : 16;
        var ps = new List<double>();
        for (int i = 0; i + 1 < br.Count; i++)
            for (int k = 0; k < n; k++) ps.Add(br[i] + (br[i + 1] - br[i]) * k / n);
        ps.Add(br[^1]);
        return ps;
    }

    /// <summary>Parameter of the point of c nearest p, searched around sample interval i.</summary>
    internal static double Nearest(Curve c, List<double> ps, int i, Point3d p)
    {
        if (IsStraightSpans(c))
        {
            Point3d a = c.PointAt(ps[i]), b = c.PointAt(ps[i + 1]);
            Vector3d ab = b - a;
            double l2 = Dot(ab, ab);
            return ps[i] + (l2 > 0 ? Math.Clamp(Dot(p - a, ab) / l2, 0, 1) : 0) * (ps[i + 1] - ps[i]);
        }
        double lo = ps[Math.Max(0, i - 1)], hi = ps[Math.Min(ps.Count - 1, i + 2)];
        double t = Golden(c, lo, hi, p);
        // Newton on (C - p)·C' = 0 sharpens the golden search, kept only while it gets closer
        for (int k = 0; k < 4; k++)
        {
            var d = c.DerivativeAt(t, 2);
            Vector3d r = (Point3d)d[0] - p;
            double f = Dot(r, d[1]), df = Dot(d[1], d[1]) + Dot(r, d[2]);
            if (df <= 0) break;
            double nt = Math.Clamp(t - f / df, lo, hi);
            if (c.PointAt(nt).DistanceToSquared(p) > c.PointAt(t).DistanceToSquared(p)) break;
            t = nt;
        }
        return t;
    }

    /// <summary>Golden-section search for the minimum distance to p on [lo, hi].</summary>
    static double Golden(Curve c, double lo, double hi, Point3d p)
    {
        const double g = 0.6180339887498949;
        double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
        double f1 = c.PointAt(x1).DistanceToSquared(p), f2 = c.PointAt(x2).DistanceToSquared(p);
        for (int k = 0; k < 80 && hi - lo > 1e-15 * (1 + Math.Abs(lo)); k++)
        {
            if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = c.PointAt(x1).DistanceToSquared(p); }
            else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = c.PointAt(x2).DistanceToSquared(p); }
        }
        return 0.5 * (lo + hi);
    }

    static Point3d Lerp(Point3d a, Point3d b, double s) => a + (b - a) * s;

    static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    static double PointSegment(Point3d p, Point3d a, Point3d b)
    {
        Vector3d ab = b - a;
        double l2 = Dot(ab, ab), s = l2 > 0 ? Math.Clamp(Dot(p - a, ab) / l2, 0, 1) : 0;
        return p.DistanceTo(a + ab * s);
    }

    /// <summary>Segment parameters of the closest points of segments p1q1 and p2q2.</summary>
    internal static (double s, double t) SegSeg(Point3d p1, Point3d q1, Point3d p2, Point3d q2)
    {
        Vector3d d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        double a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r);
        if (a <= 1e-300 && e <= 1e-300) return (0, 0);
        if (a <= 1e-300) return (0, Math.Clamp(f / e, 0, 1));
        double c = Dot(d1, r);
        if (e <= 1e-300) return (Math.Clamp(-c / a, 0, 1), 0);
        double b = Dot(d1, d2), den = a * e - b * b;
        double s = den > 1e-300 ? Math.Clamp((b * f - c * e) / den, 0, 1) : 0;
        double t = (b * s + f) / e;
        if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
        else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
        return (s, t);
    }

    // ---------------------------------------------------------------- segments and polylines

    /// <summary>Polycurves and polylines exploded into their segments; any other curve as one copy.</summary>
    public static Curve[] DuplicateSegments(this Curve curve)
    {
        if (curve is PolyCurve pc)
            return Enumerable.Range(0, pc.SegmentCount).SelectMany(i => pc.SegmentCurve(i).DuplicateSegments()).ToArray();
        if ((curve is PolylineCurve || curve is NurbsCurve { Degree: 1 }) && curve.TryGetPolyline(out Polyline pl))
            return pl.GetSegments().Where(l => l.Length > 0).Select(l => (Curve)new LineCurve(l)).ToArray();
        return new[] { curve.DuplicateCurve() };
    }

    /// <summary>
    /// Polyline through the curve: split at kinks and curvature breaks, straight pieces kept as their ends, arcs stepped evenly by
    /// angle, other pieces halved until the chord deviation, the tangent turn (when angleTolerance &gt; 0) and
    /// the edge length (when maximumLength &gt; 0) are met, never below minimumLength.
    /// </summary>
    public static PolylineCurve ToPolyline(this Curve curve, double tolerance, double angleTolerance, double minimumLength, double maximumLength)
    {
        var pts = Discretize(curve, tolerance, angleTolerance, minimumLength, maximumLength);
        return pts.Count >= 2 ? new PolylineCurve(pts) : null;
    }

    internal static List<Point3d> Discretize(Curve c, double tol, double angTol = 0, double minLen = 0, double maxLen = 0)
    {
        if (tol <= 0) tol = 1e-3 * Math.Max(1e-9, c.GetBoundingBox(false).Diagonal.Length);
        var pts = new List<Point3d> { c.PointAtStart };
        double a = c.Domain.T0, end = c.Domain.T1;
        while (a < end)
        {
            double b = c.GetNextDiscontinuity(Continuity.G2_locus_continuous, a, end, out double td) && td > a ? td : end;
            var piece = c.Trim(a, b) ?? c;
            Point3d pa = c.PointAt(a), pb = c.PointAt(b);
            // rounding scales with the coordinates' size
            double exact = 1e-9 * pa.DistanceTo(pb) + 1e-13 * new[] { pa.X, pa.Y, pa.Z, pb.X, pb.Y, pb.Z }.Max(Math.Abs) + 1e-12;
            if (piece.IsLinear(exact)) Add(pts, pb);
            else if (piece.TryGetArc(out Arc arc, exact))
            {
                double step = arc.Radius > tol ? 2 * Math.Acos(1 - tol / arc.Radius) : Math.PI / 2;
                if (angTol > 0) step = Math.Min(step, angTol);
                if (maxLen > 0) step = Math.Min(step, maxLen / arc.Radius);
                if (minLen > 0) step = Math.Max(step, Math.Min(arc.Angle, minLen / arc.Radius));
                int n = Math.Max(1, (int)Math.Ceiling(arc.Angle / step - 1e-9));
                var start = piece.PointAtStart;
                for (int k = 1; k < n; k++)
                {
                    var p = start;
                    p.Transform(Transform.Rotation(arc.Angle * k / n, arc.Plane.Normal, arc.Center));
                    Add(pts, p);
                }
                Add(pts, c.PointAt(b));
            }
            else Halve(c, a, b, tol, angTol, minLen, maxLen, pts, 0);
            a = b;
        }
        return pts;
    }

    static void Add(List<Point3d> pts, Point3d p) { if (pts[^1].DistanceTo(p) > 1e-12) pts.Add(p); }

    static void Halve(Curve c, double a, double b, double tol, double angTol, double minLen, double maxLen, List<Point3d> pts, int depth)
    {
        Point3d pa = c.PointAt(a), pb = c.PointAt(b);
        double chord = pa.DistanceTo(pb), dev = 0;
        foreach (double u in new[] { 0.25, 0.5, 0.75 }) dev = Math.Max(dev, PointSegment(c.PointAt(a + u * (b - a)), pa, pb));
        bool split = dev > tol
                     || (angTol > 0 && Vector3d.VectorAngle(c.TangentAt(a), c.TangentAt(b)) > angTol)
                     || (maxLen > 0 && chord > maxLen);
        if (split && depth < 20 && (minLen <= 0 || chord > 2 * minLen))
        {
            double m = 0.5 * (a + b);
            Halve(c, a, m, tol, angTol, minLen, maxLen, pts, depth + 1);
            Halve(c, m, b, tol, angTol, minLen, maxLen, pts, depth + 1);
        }
        else Add(pts, pb);
    }

    /// <summary>
    /// Lines and arcs within tolerance of the curve, joined into a polycurve: the curve is sampled finely,
    /// then each arc or line takes as many consecutive samples as stay within tolerance of it.
    /// </summary>
    public static PolyCurve ToArcsAndLines(this Curve curve, double tolerance, double angleTolerance, double minimumLength, double maximumLength)
    {
        if (tolerance <= 0) return null;
        var pts = Discretize(curve, tolerance * 0.1, angleTolerance, 0, maximumLength);
        if (pts.Count < 2) return null;
        var result = new PolyCurve();
        int i = 0;
        while (i < pts.Count - 1)
        {
            int j = i + 1;
            Curve? best = new LineCurve(pts[i], pts[j]);
            for (int k = i + 2; k < pts.Count; k++)
            {
                Curve? cand = FitPiece(pts, i, k, tolerance);
                if (cand is null) break;
                best = cand; j = k;
            }
            result.Append(best);
            i = j;
        }
        return result;
    }

    /// <summary>A line or arc from pts[i] to pts[k] that every sample between lies within tol of; null if none.</summary>
    static Curve? FitPiece(List<Point3d> pts, int i, int k, double tol)
    {
        var line = new Line(pts[i], pts[k]);
        if (Enumerable.Range(i + 1, k - i - 1).All(m => line.DistanceTo(pts[m], true) <= tol)) return new LineCurve(line);
        var arc = new Arc(pts[i], pts[(i + k) / 2], pts[k]);
        if (!arc.IsValid) return null;
        var circle = new Circle(arc);
        for (int m = i + 1; m < k; m++)
        {
            if (Math.Abs(pts[m].DistanceTo(circle.Center) - circle.Radius) > tol) return null;
            if (arc.ClosestPoint(pts[m]).DistanceTo(pts[m]) > tol) return null;
        }
        return new ArcCurve(arc);
    }

    // ---------------------------------------------------------------- containment

    /// <summary>Where a point lies against this closed curve, both seen in the plane.</summary>
    public static PointContainment Contains(this Curve curve, Point3d testPoint, Plane plane, double tolerance)
    {
        if (!curve.IsClosed || !testPoint.IsValid) return PointContainment.Unset;
        var poly = Discretize(curve, Math.Max(tolerance * 0.01, 1e-9)).Select(p => ToPlane(plane, p)).ToList();
        var q = ToPlane(plane, testPoint);
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            if (PointSegment(q, poly[j], poly[i]) <= tolerance) return PointContainment.Coincident;
            if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y)
                && q.X < poly[j].X + (q.Y - poly[j].Y) * (poly[i].X - poly[j].X) / (poly[i].Y - poly[j].Y))
                inside = !inside;
        }
        return inside ? PointContainment.Inside : PointContainment.Outside;
    }

    /// <summary>The point in plane coordinates, dropped onto the plane (z = 0).</summary>
    internal static Point3d ToPlane(Plane plane, Point3d p)
    {
        plane.ClosestParameter(p, out double u, out double v);
        return new Point3d(u, v, 0);
    }

    // ---------------------------------------------------------------- extension

    /// <summary>
    /// The curve lengthened at the given end by length with a tangent line (the Line style; a line or
    /// polyline just moves its end point).
    /// </summary>
    public static Curve? Extend(this Curve curve, CurveEnd side, double length, CurveExtensionStyle style)
    {
        if (curve is null || curve.IsClosed || length < 0 || side == CurveEnd.None) return null;
        if (length == 0) return curve.DuplicateCurve();
        bool atStart = side == CurveEnd.Start, atEnd = side == CurveEnd.End;
        if (curve.TryGetPolyline(out Polyline pl) && pl.Count >= 2)
        {
            if (atStart) { var d = pl[0] - pl[1]; d.Unitize(); pl[0] += d * length; }
            if (atEnd) { var d = pl[^1] - pl[^2]; d.Unitize(); pl[^1] += d * length; }
            return curve is LineCurve ? new LineCurve(pl[0], pl[^1]) : new PolylineCurve(pl);
        }
        var result = new PolyCurve();
        if (atStart)
        {
            var ext = EndPiece(curve, curve.Domain.T0, -curve.TangentAtStart, length);
            ext.Reverse();
            result.Append(ext);
        }
        result.Append(curve.DuplicateCurve());
        if (atEnd) result.Append(EndPiece(curve, curve.Domain.T1, curve.TangentAtEnd, length));
        return result;
    }

    /// <summary>A piece of the given length leaving the curve at t in direction dir.</summary>
    static Curve EndPiece(Curve c, double t, Vector3d dir, double length)
    {
        var p = c.PointAt(t);
        return new LineCurve(p, p + dir * length);
    }

    // ---------------------------------------------------------------- offset

    /// <summary>
    /// The curve offset in the plane by distance, to the right of its direction seen down the plane's
    /// normal (negative: to the left). Lines stay lines and arcs concentric arcs; other pieces go
    /// through a polyline within tolerance. Line corners are met sharply, pieces that reverse are
    /// dropped; other gaps are bridged by a line. Null when nothing is left.
    /// </summary>
    public static Curve[]? Offset(this Curve curve, Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
    {
        if (curve is null || !plane.IsValid) return null;
        if (tolerance <= 0) tolerance = 1e-6;
        var toXY = Transform.PlaneToPlane(plane, Plane.WorldXY);
        var flat = curve.DuplicateCurve();
        flat.Transform(toXY);
        bool closed = curve.IsClosed;

        // each piece as a line (a, b) or an arc (center, radius, start angle, sweep; counter-clockwise when sweep > 0)
        var pieces = new List<OffsetPiece>();
        foreach (var seg in flat.DuplicateSegments())
        {
            if (seg.GetLength() <= tolerance * 1e-3) continue;
            if (!seg.IsLinear(tolerance * 1e-3) && seg.TryGetArc(out Arc arc, tolerance * 1e-3) && !arc.IsCircle)
            {
                var c = Flat(arc.Center);
                double a0 = Math.Atan2(seg.PointAtStart.Y - c.Y, seg.PointAtStart.X - c.X);
                double sweep = arc.Angle * Math.Sign(arc.Plane.Normal.Z);
                pieces.Add(new OffsetPiece { Arc = true, A = c, R = arc.Radius, A0 = a0, Sweep = sweep });
            }
            else if (seg.TryGetCircle(out Circle circ, tolerance * 1e-3))
            {
                var c = Flat(circ.Center);
                double a0 = Math.Atan2(seg.PointAtStart.Y - c.Y, seg.PointAtStart.X - c.X);
                pieces.Add(new OffsetPiece { Arc = true, A = c, R = circ.Radius, A0 = a0, Sweep = 2 * Math.PI * Math.Sign(circ.Normal.Z) });
            }
            else
            {
                var pts = seg.IsLinear(tolerance * 1e-3) ? new List<Point3d> { seg.PointAtStart, seg.PointAtEnd } : Discretize(seg, tolerance);
                for (int i = 0; i + 1 < pts.Count; i++) pieces.Add(new OffsetPiece { A = Flat(pts[i]), B = Flat(pts[i + 1]) });
            }
        }

        // move every piece; drop arcs that collapse
        var moved = new List<OffsetPiece>();
        foreach (var p in pieces)
        {
            if (p.Arc)
            {
                double r = p.R + distance * Math.Sign(p.Sweep);
                if (r > tolerance) moved.Add(p with { R = r });
            }
            else
            {
                var d = p.B - p.A; d.Unitize();
                var n = new Vector3d(d.Y, -d.X, 0) * distance;
                moved.Add(p with { A = p.A + n, B = p.B + n, Dir = d });
            }
        }

        // meet consecutive pieces; a line that ends up reversed is dropped and the corners are met again
        for (int pass = 0; pass < 1000 && moved.Count > 0; pass++)
        {
            var met = new List<OffsetPiece>(moved);
            int count = met.Count, last = closed ? count : count - 1;
            for (int i = 0; i < last; i++)
            {
                int j = (i + 1) % count;
                if (i == j) break;
                var e = met[i].End; var s = met[j].Start;
                if (e.DistanceTo(s) <= tolerance) continue;
                if (!met[i].Arc && !met[j].Arc && LineLine2d(met[i].A, met[i].B, met[j].A, met[j].B, out Point3d x))
                {
                    met[i] = met[i] with { B = x };
                    met[j] = met[j] with { A = x };
                }
            }
            int bad = met.FindIndex(m => !m.Arc && Dot(m.B - m.A, m.Dir) <= 0);
            if (bad < 0) { moved = met; break; }
            moved.RemoveAt(bad);
        }
        if (moved.Count == 0) return null;

        var result = new PolyCurve();
        var prev = Point3d.Unset;
        for (int i = 0; i < moved.Count; i++)
        {
            var m = moved[i];
            if (prev.IsValid && prev.DistanceTo(m.Start) > tolerance) result.Append(new LineCurve(prev, m.Start));
            if (m.Arc)
            {
                var circle = new Circle(new Plane(m.A, m.Sweep > 0 ? Vector3d.ZAxis : -Vector3d.ZAxis), m.R);
                var arcCurve = new ArcCurve(new Arc(m.Start, m.Mid, m.End));
                result.Append(Math.Abs(m.Sweep) >= 2 * Math.PI - 1e-9 ? new ArcCurve(circle) : arcCurve);
            }
            else result.Append(new LineCurve(prev.IsValid && prev.DistanceTo(m.A) <= tolerance ? prev : m.A, m.B));
            prev = result.PointAtEnd;
        }
        if (closed && result.PointAtEnd.DistanceTo(result.PointAtStart) > tolerance) result.Append(new LineCurve(result.PointAtEnd, result.PointAtStart));
        Curve output = result;
        if (result.TryGetPolyline(out Polyline poly))
        {
            if (closed) poly[^1] = poly[0];
            output = new PolylineCurve(poly);
        }
        else if (closed) result.SetEndPoint(result.PointAtStart);
        output.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane));
        return new[] { output };
    }

    static Point3d Flat(Point3d p) => new(p.X, p.Y, 0);

    static bool LineLine2d(Point3d a0, Point3d a1, Point3d b0, Point3d b1, out Point3d x)
    {
        x = Point3d.Unset;
        double dax = a1.X - a0.X, day = a1.Y - a0.Y, dbx = b1.X - b0.X, dby = b1.Y - b0.Y;
        double den = dax * dby - day * dbx;
        if (Math.Abs(den) <= 1e-12 * Math.Sqrt((dax * dax + day * day) * (dbx * dbx + dby * dby))) return false;
        double s = ((b0.X - a0.X) * dby - (b0.Y - a0.Y) * dbx) / den;
        x = new Point3d(a0.X + s * dax, a0.Y + s * day, 0);
        return true;
    }

    record OffsetPiece
    {
        public bool Arc;
        public Point3d A, B;   // line ends, or the arc's center in A
        public Vector3d Dir;   // a line's original direction
        public double R, A0, Sweep;
        Point3d At(double ang) => new(A.X + R * Math.Cos(ang), A.Y + R * Math.Sin(ang), 0);
        public Point3d Start => Arc ? At(A0) : A;
        public Point3d Mid => Arc ? At(A0 + Sweep / 2) : A + (B - A) * 0.5;
        public Point3d End => Arc ? At(A0 + Sweep) : B;
    }

    // ---------------------------------------------------------------- interpolation

    extension(Curve)
    {
        public static Curve? CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) =>
            Curve.CreateInterpolatedCurve(points, degree, CurveKnotStyle.Chord);

        /// <summary>
        /// A NURBS curve through the points (global interpolation): parameters by chord length (the
        /// Chord knot style), knots by averaging them, control points from the linear system that
        /// makes the curve pass through every point.
        /// </summary>
        public static Curve? CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots)
        {
            var q = new List<Point3d>();
            foreach (var p in points ?? Enumerable.Empty<Point3d>())
                if (q.Count == 0 || q[^1].DistanceTo(p) > 1e-12) q.Add(p);
            int n = q.Count;
            if (n < 2 || degree < 1) return null;
            int d = Math.Min(degree, n - 1);
            if (d == 1) return new PolylineCurve(q);

            var u = new double[n];
            for (int i = 1; i < n; i++) u[i] = u[i - 1] + q[i].DistanceTo(q[i - 1]);
            // full knot vector: d+1 zeros, averaged interior knots, d+1 ends
            var kv = new double[n + d + 1];
            for (int i = 0; i <= d; i++) { kv[i] = u[0]; kv[n + i] = u[n - 1]; }
            for (int j = 1; j < n - d; j++)
            {
                double s = 0;
                for (int i = j; i < j + d; i++) s += u[i];
                kv[j + d] = s / d;
            }
            var a = new double[n, n];
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++) a[r, c] = Basis(kv, d, c, u[r], n);
            var ctrl = SolveLinear(a, q);
            if (ctrl is null) return null;
            var nc = new NurbsCurve(3, false, d + 1, n);
            for (int i = 1; i < kv.Length - 1; i++) nc.Knots[i - 1] = kv[i];
            for (int i = 0; i < n; i++) nc.Points.SetPoint(i, ctrl[i]);
            return nc;
        }
    }

    /// <summary>B-spline basis N(i, d) at t (Cox-de Boor), with the curve's end counted in its last span.</summary>
    static double Basis(double[] kv, int d, int i, double t, int n)
    {
        if (d == 0)
        {
            if (t >= kv[i] && t < kv[i + 1]) return 1;
            return i == n - 1 && t == kv[i + 1] ? 1 : 0;
        }
        double left = kv[i + d] > kv[i] ? (t - kv[i]) / (kv[i + d] - kv[i]) * Basis(kv, d - 1, i, t, n) : 0;
        double right = kv[i + d + 1] > kv[i + 1] ? (kv[i + d + 1] - t) / (kv[i + d + 1] - kv[i + 1]) * Basis(kv, d - 1, i + 1, t, n) : 0;
        return left + right;
    }

    /// <summary>Gaussian elimination with partial pivoting for A x = b, with 3-D points as right-hand sides.</summary>
    static Point3d[]? SolveLinear(double[,] a, List<Point3d> b)
    {
        int n = b.Count;
        var x = b.Select(p => new double[] { p.X, p.Y, p.Z }).ToArray();
        for (int c = 0; c < n; c++)
        {
            int piv = c;
            for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
            if (Math.Abs(a[piv, c]) < 1e-14) return null;
            if (piv != c)
            {
                for (int k = 0; k < n; k++) (a[c, k], a[piv, k]) = (a[piv, k], a[c, k]);
                (x[c], x[piv]) = (x[piv], x[c]);
            }
            for (int r = c + 1; r < n; r++)
            {
                double f = a[r, c] / a[c, c];
                if (f == 0) continue;
                for (int k = c; k < n; k++) a[r, k] -= f * a[c, k];
                for (int k = 0; k < 3; k++) x[r][k] -= f * x[c][k];
            }
        }
        for (int r = n - 1; r >= 0; r--)
        {
            for (int k = r + 1; k < n; k++)
                for (int m = 0; m < 3; m++) x[r][m] -= a[r, k] * x[k][m];
            for (int m = 0; m < 3; m++) x[r][m] /= a[r, r];
        }
        return x.Select(v => new Point3d(v[0], v[1], v[2])).ToArray();
    }
}
