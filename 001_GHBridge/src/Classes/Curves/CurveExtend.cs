/*
 * Lengthens or shortens a curve at one end. ExtendEnd grows a curve by a distance. A straight
 * curve is rebuilt as a LineCurve whose direction is worked out in the given plane's coordinates;
 * other curves use RhinoCommon's line-style extension. TrimExtendToPoint extends far past the
 * chosen end, projects a target point onto the result and trims there, so one call can either
 * lengthen or cut back. Both methods return the input curve unchanged when a step fails.
 */
using Rhino.Geometry;

namespace GH_Bridge.Classes.Curves
{
    internal static class CurveExtend
    {
        public static Curve ExtendEnd(Curve c, CurveEnd end, double dist, Plane pl)
        {
            if (c == null || !c.IsValid || dist <= 0.0) return c;

            if (c.IsLinear(1e-9))
            {
                var p0 = c.PointAtStart;
                var p1 = c.PointAtEnd;

                // Map both endpoints into the reference plane (the 2-D frame the line is lengthened in).
                bool s0 = pl.RemapToPlaneSpace(p0, out Point3d q0);
                bool s1 = pl.RemapToPlaneSpace(p1, out Point3d q1);

                if (!s0 || !s1)
                {
                    // Plane frame is degenerate (an invalid plane);
                    // fall back to a direction taken straight from the endpoints.
                    var fallbackDir = p1 - p0;
                    if (fallbackDir.IsTiny()) return c;
                    fallbackDir.Unitize();
                    if (end == CurveEnd.Start) p0 -= fallbackDir * dist; else p1 += fallbackDir * dist;
                    return new LineCurve(p0, p1);
                }

                // Only plane X and Y are used, so the rebuilt line lies in the plane even if the
                // input endpoints were off it.
                double x0 = q0.X, y0 = q0.Y, x1 = q1.X, y1 = q1.Y;
                double dx = x1 - x0, dy = y1 - y0;
                double planeLen = System.Math.Sqrt(dx * dx + dy * dy);
                // A line perpendicular to the plane has no in-plane length and is returned as is.
                if (planeLen < 1e-12) return c;
                dx /= planeLen; dy /= planeLen;

                if (end == CurveEnd.Start) { x0 -= dx * dist; y0 -= dy * dist; }
                else { x1 += dx * dist; y1 += dy * dist; }

                var s = pl.PointAt(x0, y0);
                var e = pl.PointAt(x1, y1);
                return new LineCurve(s, e);
            }

            var extended = c.Extend(end, dist, CurveExtensionStyle.Line);
            if (extended == null || !extended.IsValid) return c;
            return extended;
        }

        public static Curve TrimExtendToPoint(Curve crv, bool fromStart, Point3d hitPt, double tol)
        {
            if (crv == null || !crv.IsValid) return crv;
            var side = fromStart ? CurveEnd.Start : CurveEnd.End;
            // The curve is extended by at least 100 units or 200 times its own length, so the
            // target can lie far beyond the end. A 2-unit curve, for example, is extended by 400.
            double ext = System.Math.Max(100.0, crv.GetLength() * 200.0);
            var extended = crv.Extend(side, ext, CurveExtensionStyle.Line);
            if (extended == null || !extended.IsValid) return crv;

            // Find the hit point on the extended curve.  Guard against projection
            // failure — the extension could be clamped or degenerate.
            if (!extended.ClosestPoint(hitPt, out double tHit)) return crv;

            var domain = extended.Domain;
            double t0, t1;
            // From the start, the kept part runs from the hit to the extended end. tHit is capped
            // at the domain end so the trim interval stays inside the domain.
            if (fromStart)
            {
                t0 = System.Math.Min(tHit, domain.T1);
                t1 = domain.T1;
            }
            else
            {
                t0 = domain.T0;
                t1 = System.Math.Max(tHit, domain.T0);
            }
            // Swapping keeps the interval ordered for Trim.
            if (t0 > t1) { var tmp = t1; t1 = t0; t0 = tmp; }
            var trimmed = extended.Trim(t0, t1);
            if (trimmed == null || !trimmed.IsValid) return crv;
            return trimmed;
        }
    }
}
