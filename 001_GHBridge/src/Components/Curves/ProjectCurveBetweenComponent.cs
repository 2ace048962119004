using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Curves;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Curves
{
    /// <summary>
    /// Extends both ends of one curve, each end along its own tangent (in the UV space
    /// of the reference plane) and toward its own target curve, then trims or extends
    /// each end to its own hit point. An end without a target, or without a hit, is
    /// left as it is. A single target is shared by every curve; otherwise targets are
    /// paired with curves by index.
    /// </summary>
    public class ProjectCurveBetweenComponent : GH_Component
    {
        public ProjectCurveBetweenComponent()
            : base("Project Curve Between", "PrjCrv2",
                "Extends both ends of a curve, each toward its own target curve",
                "Bridge", "9. Curves")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C", "Curve to extend", GH_ParamAccess.list);
            pManager.AddCurveParameter("Start Target", "TS", "Target(s) for the Start end", GH_ParamAccess.list);  // Optional.
            pManager.AddCurveParameter("End Target", "TE", "Target(s) for the End end", GH_ParamAccess.list);      // Optional.
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane", GH_ParamAccess.item, Plane.WorldXY);

            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves extended toward their Start/End targets", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            var crv2s = new List<Curve>();
            var crv3s = new List<Curve>();
            var pl = Plane.WorldXY;

            if (!DA.GetDataList(0, curves)) return;
            DA.GetDataList(1, crv2s);
            DA.GetDataList(2, crv3s);
            DA.GetData(3, ref pl);

            // The tolerance falls back to 0.001 when no document is open.
            var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // Exactly one target is reused for every curve. Any other count pairs targets by
            // index, and a curve with no target at its index keeps that end unchanged.
            var startShared = crv2s.Count == 1;
            var endShared = crv3s.Count == 1;

            var outputs = new List<Curve>();
            for (var i = 0; i < curves.Count; i++)
            {
                var crv1 = curves[i];
                var c2 = startShared ? crv2s[0] : (i < crv2s.Count ? crv2s[i] : null);
                var c3 = endShared ? crv3s[0] : (i < crv3s.Count ? crv3s[i] : null);
                // There is one output per input curve, null for an invalid one, so results stay
                // index-aligned with the inputs.
                outputs.Add(ExtendBothClean(crv1, c2, c3, pl, tol));
            }
            DA.SetDataList(0, outputs);
        }

        private static Curve ExtendBothClean(Curve crv1, Curve crv2Start, Curve crv3End, Plane pl, double tol)
        {
            if (crv1 == null || !crv1.IsValid) return null;

            // A null hit means that end is left as it is.
            Point3d? h0Xyz = null, h1Xyz = null;

            // The ray starts at the curve's start point and runs along its start tangent, both
            // taken in the plane's UV space. Any failed step skips this end.
            if (crv2Start != null &&
                crv2Start.IsValid &&
                PlanarRay.TryTangentDirUv(crv1, true, pl, tol, out var dir0) &&
                PlanarRay.TryRemapUv(pl, crv1.PointAtStart, out var lo0))
            {
                var crv2Uv = PlanarRay.ToUvPolyline(crv2Start, pl, tol, 64);
                // Only the hit point is used, mapped back from UV to world coordinates.
                if (PlanarRay.RayHit(lo0, dir0, crv2Uv, out var hit0, out _))
                    h0Xyz = PlanarRay.UvToXyz(pl, hit0);
            }

            // This mirrors the start case, using the end point and end tangent.
            if (crv3End != null &&
                crv3End.IsValid &&
                PlanarRay.TryTangentDirUv(crv1, false, pl, tol, out var dir1) &&
                PlanarRay.TryRemapUv(pl, crv1.PointAtEnd, out var lo1))
            {
                var crv3Uv = PlanarRay.ToUvPolyline(crv3End, pl, tol, 64);
                if (PlanarRay.RayHit(lo1, dir1, crv3Uv, out var hit1, out _))
                    h1Xyz = PlanarRay.UvToXyz(pl, hit1);
            }

            // A straight segment between the two hit points is the exact, canonical
            // result for a linear curve -- short-circuit the extend/trim machinery.
            if (crv1.IsLinear(tol))
                return new LineCurve(h0Xyz ?? crv1.PointAtStart, h1Xyz ?? crv1.PointAtEnd);

            // The start is trimmed or extended first. The end step then works on that result
            // rather than on the input curve.
            var result = crv1;
            if (h0Xyz.HasValue) result = CurveExtend.TrimExtendToPoint(result, true, h0Xyz.Value, tol);
            if (h1Xyz.HasValue) result = CurveExtend.TrimExtendToPoint(result, false, h1Xyz.Value, tol);
            return result;
        }

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("ProjectTCrv");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new("0f136cf2-f5e6-49b7-8968-0274f2a493c0");
    }
}
