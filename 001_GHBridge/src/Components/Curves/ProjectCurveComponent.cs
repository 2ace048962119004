using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Curves;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace GH_Bridge.Components.Curves
{
    /// <summary>
    /// Extends a curve along its own tangent (from its end, or its start) until it
    /// meets a target curve; the ray is cast in the UV space of the reference plane.
    /// A single target is shared by every curve, otherwise curves and targets are
    /// paired one-to-one. A curve that already touches its target is returned as is.
    /// </summary>
    public class ProjectCurveComponent : GH_Component
    {
        public ProjectCurveComponent()
            : base("Project Curve To Curve", "PrjCrv",
                "Extends a curve along its own tangent until it meets a target curve",
                "Bridge", "9. Curves")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C", "Curve to extend", GH_ParamAccess.list);
            pManager.AddCurveParameter("Target", "T", "Target curve(s) to extend toward - one, or one per Crv1", GH_ParamAccess.list);
            pManager.AddBooleanParameter("From Start", "S", "False: extend from the End (default) / True: extend from the Start", GH_ParamAccess.item, false);
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane", GH_ParamAccess.item, Plane.WorldXY);

            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Extended curves (null where no hit was found)", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane used", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            var crv2s = new List<Curve>();
            var fromStart = false;
            var pl = Plane.WorldXY;

            if (!DA.GetDataList(0, curves)) return;
            // Target is required; with no targets nothing is output.
            if (!DA.GetDataList(1, crv2s)) return;
            DA.GetData(2, ref fromStart);
            DA.GetData(3, ref pl);

            var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            var outputs = new List<Curve>();
            // A single target is shared by all curves. Otherwise only the first min(curves,
            // targets) pairs are solved, so 3 curves and 2 targets give 2 outputs.
            var sharedTarget = crv2s.Count == 1 && curves.Count >= 1;
            var count = sharedTarget ? curves.Count : Math.Min(curves.Count, crv2s.Count);

            for (var i = 0; i < count; i++)
            {
                var c2 = sharedTarget ? crv2s[0] : crv2s[i];
                outputs.Add(SolveOne(curves[i], c2, pl, fromStart, tol));
            }
            DA.SetDataList(0, outputs);
            DA.SetData(1, pl);
        }

        private static Curve SolveOne(Curve crv1, Curve crv2, Plane pl, bool fromStart, double tol)
        {
            // Null outputs keep the list aligned with the processed curves.
            if (crv1 == null || crv2 == null || !crv1.IsValid || !crv2.IsValid) return null;

            // Already touching: nothing to extend, return the original curve unchanged.
            var ccx = Intersection.CurveCurve(crv1, crv2, tol, tol);
            if (ccx != null)
            {
                // Only a point intersection returns early; an overlap alone does not count as
                // touching.
                foreach (var ev in ccx)
                {
                    if (ev.IsPoint) return crv1;
                }
            }

            if (!PlanarRay.TryTangentDirUv(crv1, fromStart, pl, tol, out var dirUv)) return null;

            // Domain.T0 / T1 give the start and end points, the same ends the tangent was taken
            // at.
            var basePoint = crv1.PointAt(fromStart ? crv1.Domain.T0 : crv1.Domain.T1);
            if (!PlanarRay.TryRemapUv(pl, basePoint, out var lo)) return null;

            var crv2Uv = PlanarRay.ToUvPolyline(crv2, pl, tol, 64);
            // No hit along the ray yields null for this curve.
            if (!PlanarRay.RayHit(lo, dirUv, crv2Uv, out var hit, out _)) return null;

            var hitXyz = PlanarRay.UvToXyz(pl, hit);
            // A linear curve is replaced by a straight line between its kept end and the hit,
            // running the same way as the input.
            if (crv1.IsLinear(tol)) return fromStart ? new LineCurve(hitXyz, crv1.PointAtEnd) : new LineCurve(crv1.PointAtStart, hitXyz);

            return CurveExtend.TrimExtendToPoint(crv1, fromStart, hitXyz, tol);
        }

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("ProjectCrv");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new("21160231-47d8-4d7f-af75-20a0cb8d525c");
    }
}
