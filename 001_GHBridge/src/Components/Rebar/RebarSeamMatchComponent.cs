/*
 * Makes a set of closed station curves correspond point-for-point by giving them a common winding
 * direction and a comparable starting vertex. Each curve is first reduced to its corner polygon by
 * RepairToVertices, which tries C1 discontinuities and then a polyline fit, with SimplifyCollinear
 * cleaning both results. The polygon is reversed when its signed area in the stabilized reference
 * plane disagrees with the requested direction. The seam is then set at the shortest edge on the
 * requested side of the plane's u range, shifted by the integer offset. Outputs are rebuilt
 * polylines plus a Bad flag list that stays index-aligned with the input curves.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    public class RebarSeamMatchComponent : GH_Component
    {
        public RebarSeamMatchComponent()
            : base("Seam Match", "RbSeam",
                  "Normalizes winding direction and seam vertex across a set of closed curves for station-to-station correspondence",
                  "Bridge", "5. Transversal") { }

        // Inputs ---------------------------------------------------------

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Closed curves to normalize (one per station)", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Planes", "Pl", "Reference plane per curve (single plane reused for all if only one given)",
                                       GH_ParamAccess.list);
            pManager.AddBooleanParameter("Flip", "Flip", "Flip the winding direction", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Right", "Right", "Seam on the right side (false: left side)", GH_ParamAccess.item, true);
            pManager.AddIntegerParameter("Segments", "Nseg", "Advance the seam by this many extra vertices (can be negative)",
                                         GH_ParamAccess.item, 0);
            // Only Curves is required; when Planes is empty GetPlaneForIndex falls back to
            // WorldXY, and the three flags keep the defaults given at registration.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        // Outputs --------------------------------------------------------

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Seam-matched curves, same order as input", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Bad", "Bad", "True where the curve needed a fallback repair", GH_ParamAccess.list);
        }

        // Solve ----------------------------------------------------------

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            var planes = new List<Plane>();
            // Without curves the solve stops and no outputs are set.
            if (!DA.GetDataList(0, curves)) return;
            DA.GetDataList(1, planes);

            bool flip = false; DA.GetData(2, ref flip);
            bool right = true; DA.GetData(3, ref right);
            int segments = 0; DA.GetData(4, ref segments);

            // With no active document the tolerance is 1e-3. epsLen is the tie window for shortest
            // edges: tol 0.001 gives 0.005, with a floor of 1e-6.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3;
            double epsLen = Math.Max(tol * 5, 1e-6);

            // Positive UV signed area means counter-clockwise about the plane normal, so Flip=true
            // targets clockwise.
            bool targetCCW = !flip;   // requested direction

            var outCurves = new List<Curve>(curves.Count);
            var bads = new List<bool>(curves.Count);

            for (int i = 0; i < curves.Count; i++)
            {
                Plane pl = GetPlaneForIndex(planes, i);
                pl = StabilizePlane(pl);

                var crv = curves[i];
                // Unusable curves still get an entry (null, Bad=true) so both outputs stay aligned
                // with the input list.
                if (crv is null || !crv.IsValid || !crv.IsClosed)
                {
                    outCurves.Add(null!);
                    bads.Add(true);
                    continue;
                }

                // --- normalize to edge-vertex polygon -------------------
                bool fellBack;
                // A null result means neither the discontinuity route nor the polyline fit gave a
                // usable polygon; the raw curve is then used and reported as Bad.
                var vertexCrv = RepairToVertices(crv, tol);
                if (vertexCrv is null)
                {
                    vertexCrv = crv.DuplicateCurve();
                    fellBack = true;
                }
                else
                {
                    fellBack = false;
                }

                // work on a duplicate so the original stays intact
                var work = vertexCrv.DuplicateCurve();
                // If work is already a PolylineCurve its exact vertices are read; otherwise it is
                // approximated with a 0.05 radian angle tolerance.
                var poly = TryPolylineClosedFromCurve(work, tol, 0.05);
                if (poly is null)
                {
                    outCurves.Add(work);
                    bads.Add(true);
                    continue;
                }

                // --- winding --------------------------------------------
                double signedArea = SignedAreaUv(poly, pl);
                // Zero area, from a degenerate curve or one seen edge-on from the plane, counts as
                // clockwise and is reversed when CCW is requested.
                bool isCCW = signedArea > 0.0;
                if (targetCCW != isCCW)
                {
                    poly = ReversePoly(poly);
                    work.Reverse();     // keep the 3D curve in sync
                }

                // --- seam vertex ----------------------------------------
                var ptsUnique = poly.Take(poly.Count - 1).ToList();
                int n = ptsUnique.Count;
                if (n < 3)
                {
                    outCurves.Add(work);
                    bads.Add(true);
                    continue;
                }

                // Per-edge length, u extent and mean v in the plane frame drive the side split and
                // the seam tie-breaks.
                var lens = new double[n];
                var uMin = new double[n];
                var uMax = new double[n];
                var vAvg = new double[n];
                for (int k = 0; k < n; k++)
                {
                    var p0 = ptsUnique[k];
                    var p1 = ptsUnique[(k + 1) % n];
                    lens[k] = p0.DistanceTo(p1);
                    UvInPlane(pl, p0, out double u0, out double v0);
                    UvInPlane(pl, p1, out double u1, out double v1);
                    uMin[k] = Math.Min(u0, u1);
                    uMax[k] = Math.Max(u0, u1);
                    vAvg[k] = 0.5 * (v0 + v1);
                }
                double uA = uMin.Min();
                double uB = uMax.Max();
                // Edges whose u midpoint is at or below the centre are left and at or above are
                // right, so an edge exactly at the centre is in both. For a rectangle with u in
                // 0..10, the horizontal edges (midpoint 5) are in both sets.
                double uCenter = 0.5 * (uA + uB);
                var uMid = Enumerable.Range(0, n).Select(k => 0.5 * (uMin[k] + uMax[k])).ToArray();
                var idxsLeft = Enumerable.Range(0, n).Where(k => uMid[k] <= uCenter).ToList();
                var idxsRight = Enumerable.Range(0, n).Where(k => uMid[k] >= uCenter).ToList();
                // Either side falling back to every edge keeps the Min calls below from running on
                // an empty list.
                if (idxsLeft.Count == 0) idxsLeft = Enumerable.Range(0, n).ToList();
                if (idxsRight.Count == 0) idxsRight = Enumerable.Range(0, n).ToList();

                // Among edges within epsLen of the shortest, takes the one reaching furthest left,
                // then the highest mean v, then the lowest index. The seam becomes that edge's
                // first vertex in winding order.
                int pickLeftSeam(List<int> idxs)
                {
                    double lMin = idxs.Min(k => lens[k]);
                    return idxs
                        .Where(k => Math.Abs(lens[k] - lMin) <= epsLen)
                        .OrderBy(k => uMin[k])
                        .ThenByDescending(k => vAvg[k])
                        .ThenBy(k => k)
                        .First();
                }
                // Mirror of the left pick: largest uMax, highest mean v, then highest index. For a
                // 10 by 4 rectangle with u in 0..10, the right set is bottom, right and top edges,
                // and the 4-long right edge wins.
                int pickRightSeam(List<int> idxs)
                {
                    double lMin = idxs.Min(k => lens[k]);
                    return idxs
                        .Where(k => Math.Abs(lens[k] - lMin) <= epsLen)
                        .OrderByDescending(k => uMax[k])
                        .ThenByDescending(k => vAvg[k])
                        .ThenByDescending(k => k)
                        .First();
                }
                int orientedSeam = right ? pickRightSeam(idxsRight) : pickLeftSeam(idxsLeft);
                // Wraps the offset into 0..n-1 even when negative: n=5, seam 1, segments -3 gives
                // (-2 % 5 + 5) % 5 = 3.
                orientedSeam = ((orientedSeam + segments) % n + n) % n;

                var polyFinal = RotateSeamPoly(ptsUnique, orientedSeam);

                // also rotate the 3D curve so it starts at the same vertex
                // (project the seam point onto the curve)
                bool seamOk = false;
                // The seam move on the 3D curve only affects the Bad flag; the curve that is
                // output is the rebuilt polyline.
                if (work.ClosestPoint(polyFinal[0], out double ct))
                    seamOk = work.ChangeClosedCurveSeam(ct);

                outCurves.Add(new PolylineCurve(polyFinal));
                bads.Add(!seamOk || fellBack);
            }

            DA.SetDataList(0, outCurves);
            DA.SetDataList(1, bads);
        }

        // Helpers --------------------------------------------------------

        private static Plane GetPlaneForIndex(List<Plane>? plList, int i)
        {
            // No planes gives WorldXY; one plane is shared by all curves; otherwise planes go by
            // index, and the last plane is reused for extra curves.
            if (plList is null || plList.Count == 0) return Plane.WorldXY;
            if (plList.Count == 1) return plList[0];
            return i < plList.Count ? plList[i] : plList[^1];
        }

        /// <summary>
        /// Makes the plane frame deterministic: projects the world X (or Y) axis
        /// onto the plane and flips the plane's X and Y axes when the original
        /// X axis points against that projection.
        /// </summary>
        private static Plane StabilizePlane(Plane pl)
        {
            var p = pl;
            var z = p.ZAxis;
            if (z.IsTiny()) return Plane.WorldXY;
            z.Unitize();

            // stable reference to pick X
            var refX = Vector3d.XAxis;
            // refX * z is a dot product, so this removes the normal component and projects world X
            // into the plane. World Y is used when the normal is parallel to world X.
            var x = refX - refX * z * z;
            if (x.IsTiny())
            {
                var refY = Vector3d.YAxis;
                x = refY - refY * z * z;
            }
            if (x.IsTiny()) return p;     // plane is degenerate, return as-is
            x.Unitize();

            // keep X's orientation stable w.r.t. the original XAxis
            var xOrig = p.XAxis;
            if (!xOrig.IsTiny())
            {
                xOrig.Unitize();
                // Flipping X and Y together leaves X cross Y, and so the normal and the winding
                // test, unchanged; only the side convention for u and v is settled.
                if (xOrig * x < 0)
                {
                    p.XAxis = -p.XAxis;
                    p.YAxis = -p.YAxis;
                }
            }
            return p;
        }

        /// <summary>
        /// Coordinates are dot products of the offset from the origin with the plane's X and Y
        /// axes.
        /// </summary>
        private static void UvInPlane(Plane pl, Point3d pt, out double u, out double v)
        {
            var rel = pt - pl.Origin;
            u = rel * pl.XAxis;
            v = rel * pl.YAxis;
        }

        /// <summary>Signed area in the plane UV (positive = CCW).</summary>
        private static double SignedAreaUv(Polyline polyClosed, Plane pl)
        {
            // A closed triangle needs four points, so anything shorter has zero area. Shoelace
            // sum: the unit square (0,0),(1,0),(1,1),(0,1),(0,0) gives 0+1+1+0 = 2, so an area of
            // +1 (CCW).
            if (polyClosed.Count < 4) return 0.0;
            var uv = polyClosed.Select(p => { UvInPlane(pl, p, out double u, out double v); return (u, v); }).ToList();
            double a = 0.0;
            for (int i = 0; i < uv.Count - 1; i++)
            {
                (double u0, double v0) = uv[i];
                (double u1, double v1) = uv[i + 1];
                a += u0 * v1 - u1 * v0;
            }
            return 0.5 * a;
        }

        private static Polyline ReversePoly(Polyline polyClosed)
        {
            // Reversing only the unique vertices and re-closing changes the start: A,B,C,A becomes
            // C,B,A,C. The seam is re-picked afterwards, so this start does not matter.
            var uniq = polyClosed.Take(polyClosed.Count - 1).ToList();
            uniq.Reverse();
            uniq.Add(uniq[0]); // closed
            return new Polyline(uniq);
        }

        private static Polyline RotateSeamPoly(List<Point3d> ptsUnique, int startIndex)
        {
            int n = ptsUnique.Count;
            if (n < 3) return new Polyline(ptsUnique);

            // Normalizes negative or oversized indices before the list is rotated, and the result
            // is closed again by repeating the new first point.
            int si = ((startIndex % n) + n) % n;
            var shifted = ptsUnique.Skip(si).Concat(ptsUnique.Take(si)).ToList();
            shifted.Add(shifted[0]);
            return new Polyline(shifted);
        }

        private static Polyline? TryPolylineClosedFromCurve(Curve crv, double tol, double angTol)
        {
            // Fewer than four points cannot form a closed polygon with three corners, so such
            // results are rejected. Exceptions from the conversion give null rather than failing
            // the solve.
            if (crv.TryGetPolyline(out Polyline poly) && poly.Count >= 4)
            {
                if (!poly.IsClosed) poly.Add(poly[0]);
                return poly;
            }
            try
            {
                var pl = crv.ToPolyline(tol, angTol, 0.0, 0.0)?.ToPolyline();
                if (pl is not null && pl.Count >= 4)
                {
                    if (!pl.IsClosed) pl.Add(pl[0]);
                    return pl;
                }
            }
            catch { }
            return null;
        }

        private static double AngleAt(Point3d p0, Point3d p1, Point3d p2)
        {
            var u = p0 - p1;
            var v = p2 - p1;
            // Zero-length arms report a straight angle, so SimplifyCollinear treats coincident
            // points as collinear and drops them. The clamp keeps Acos inside its domain despite
            // rounding.
            if (u.IsTiny() || v.IsTiny()) return Math.PI;
            u.Unitize();
            v.Unitize();
            double cos = Math.Max(-1.0, Math.Min(1.0, u * v));
            return Math.Acos(cos);
        }

        private static Polyline? SimplifyCollinear(Polyline poly, double tol, double angDeg)
        {
            var pts = poly.ToList();
            if (pts.Count < 4) return poly;

            // The polyline is closed first if needed, so the Take that follows always strips
            // exactly the repeated endpoint.
            if (pts[0].DistanceTo(pts[^1]) > tol) pts.Add(pts[0]);
            var uniq = pts.Take(pts.Count - 1).ToList();
            int n = uniq.Count;
            if (n < 3) return new Polyline(pts);

            // The threshold is floored at 0.1 degrees. With the 1 degree used by RepairToVertices,
            // a vertex whose direction changes by less than 1 degree is dropped.
            double ang = RhinoMath.ToRadians(Math.Max(0.1, angDeg));
            var kept = new List<Point3d>();
            for (int i = 0; i < n; i++)
            {
                var p0 = uniq[(i - 1 + n) % n];
                var p1 = uniq[i];
                var p2 = uniq[(i + 1) % n];

                // Each vertex is tested against its original neighbours, not against the vertices
                // kept so far.
                if (p1.DistanceTo(p0) <= tol * 0.5 && p1.DistanceTo(p2) <= tol * 0.5)
                    continue;

                double a = AngleAt(p0, p1, p2);
                if (Math.Abs(Math.PI - a) <= ang) continue; // collinear → drop

                kept.Add(p1);
            }

            // If simplification leaves fewer than three vertices, the unsimplified vertices are
            // returned instead.
            if (kept.Count < 3) kept = new List<Point3d>(uniq);
            kept.Add(kept[0]);
            return new Polyline(kept);
        }

        /// <summary>
        /// Extracts the junction points of the curve (start point plus every
        /// C1 discontinuity) as a closed polygon.
        /// </summary>
        private static Polyline? VerticesByDiscontinuity(Curve crv, double tol)
        {
            if (crv is null || !crv.IsValid || !crv.IsClosed) return null;

            var dom = crv.Domain;
            double t0 = dom.T0, t1 = dom.T1;
            var cand = new List<double> { t0 };
            double tStart = t0;
            try
            {
                do
                {
                    // Each found parameter strictly inside the domain is added. The start is
                    // pushed past it by 1e-9 of the domain length so the same kink is not found
                    // again; the ends are skipped because t0 is already in the list.
                    if (!crv.GetNextDiscontinuity(Continuity.C1_continuous, tStart, t1, out double st))
                        break;
                    if (st - t0 > 1e-12 && t1 - st > 1e-12)
                        cand.Add(st);
                    tStart = st + (t1 - t0) * 1e-9;
                    if (tStart >= t1) break;
                } while (true);
            }
            catch
            {
                return null;
            }

            cand.Sort();
            var keep = new List<Point3d>();
            foreach (double t in cand)
            {
                // Parameters that fail to evaluate are skipped; fewer than three surviving corners
                // rejects the curve.
                try { keep.Add(crv.PointAt(t)); }
                catch { }
            }

            if (keep.Count < 3) return null;
            keep.Add(keep[0]);
            return new Polyline(keep);
        }

        /// <summary>
        /// Extracts the geometry-aware "edge skeleton" (kink vertices) first,
        /// and falls back to a plain polyline-conversion fit otherwise.
        /// </summary>
        private static Curve? RepairToVertices(Curve crv, double tol)
        {
            var v = VerticesByDiscontinuity(crv, tol);
            if (v is not null && v.Count >= 4)
            {
                // Corner points from kinks can still include nearly straight joints, such as
                // tangent-but-not-C1 joins, so they are simplified before use.
                v = SimplifyCollinear(v, tol, 1.0);
                if (v is not null && v.Count >= 4)
                    return new PolylineCurve(v);
            }

            // Used for smooth curves with too few kinks; it applies a looser 0.1 radian fit than
            // the one used in SolveInstance.
            var poly = TryPolylineClosedFromCurve(crv, tol, 0.1);
            if (poly is null) return null;

            var simp = SimplifyCollinear(poly, tol, 1.0);
            if (simp is null || simp.Count < 4) return null;

            return new PolylineCurve(simp);
        }

        // Icon -----------------------------------------------------------

        protected override System.Drawing.Bitmap Icon =>
            Resources.Icons.Get("RebarSeam");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("623d80a1-5161-4bbf-a371-a1f6657190fa");
    }
}
