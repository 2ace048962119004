using System;
using System.Collections.Generic;
using GH_Bridge.Classes.Rebar;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Curves
{
    /// <summary>
    /// Rays cast in the UV space of a reference plane: points and curves are remapped onto the
    /// plane, the ray is tested there against the target's polyline, and the hit is mapped back.
    /// </summary>
    internal static class PlanarRay
    {
        /// <summary>
        /// A polyline keeps its own vertices. Any other curve is sampled at segments even parameter
        /// steps, doubled until every chord's midpoint is within tol of the curve, up to 64 times
        /// the first count.
        /// </summary>
        public static List<Point2d> ToUvPolyline(Curve curve, Plane plane, double tol, int segments)
        {
            var pts = new List<Point3d>();
            if (curve.TryGetPolyline(out Polyline poly))
                pts.AddRange(poly);
            else
            {
                for (int n = Math.Max(1, segments); ; n *= 2)
                {
                    pts.Clear();
                    for (int i = 0; i <= n; i++) pts.Add(curve.PointAt(curve.Domain.ParameterAt(i / (double)n)));
                    bool fine = true;
                    for (int i = 0; i < n && fine; i++)
                        fine = curve.PointAt(curve.Domain.ParameterAt((i + 0.5) / n)).DistanceTo(0.5 * (pts[i] + pts[i + 1])) <= tol;
                    if (fine || n >= 64 * segments) break;
                }
            }

            var uv = new List<Point2d>(pts.Count);
            foreach (Point3d p in pts)
                if (TryRemapUv(plane, p, out Point2d q)) uv.Add(q);
            return uv;
        }

        /// <summary>The point's plane coordinates; its height off the plane is dropped.</summary>
        public static bool TryRemapUv(Plane plane, Point3d point, out Point2d uv)
        {
            bool ok = plane.RemapToPlaneSpace(point, out Point3d local);
            uv = new Point2d(local.X, local.Y);
            return ok;
        }

        public static Point3d UvToXyz(Plane plane, Point2d uv) => plane.PointAt(uv.X, uv.Y);

        /// <summary>
        /// The hit nearest to origin of the forward ray along dir on any segment of poly, and its
        /// distance from origin. False when every segment is missed.
        /// </summary>
        public static bool RayHit(Point2d origin, Vector2d dir, List<Point2d> poly, out Point2d hit, out double distance)
        {
            hit = Point2d.Unset;
            distance = double.MaxValue;
            for (int i = 0; i + 1 < poly.Count; i++)
            {
                if (!RebarHookGeometry.TryRaySegmentIntersect(origin, dir, poly[i], poly[i + 1], out Point2d h)) continue;
                double d = origin.DistanceTo(h);
                if (d < distance)
                {
                    distance = d;
                    hit = h;
                }
            }
            return distance < double.MaxValue;
        }

        /// <summary>
        /// The tangent at one end in plane UV, unitized and pointing out of the curve: along it at
        /// the end, against it at the start. False when its in-plane part is no longer than tol,
        /// i.e. the curve leaves the plane head-on.
        /// </summary>
        public static bool TryTangentDirUv(Curve curve, bool fromStart, Plane plane, double tol, out Vector2d dir)
        {
            Vector3d tangent = curve.TangentAt(fromStart ? curve.Domain.T0 : curve.Domain.T1);
            if (fromStart) tangent.Reverse();
            dir = new Vector2d(tangent * plane.XAxis, tangent * plane.YAxis);
            return dir.Length > tol && dir.Unitize();
        }
    }
}
