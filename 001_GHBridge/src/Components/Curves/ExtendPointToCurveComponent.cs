/*
 * Casts a ray from each point in one fixed in-plane direction and reports the segment and distance
 * to where the ray meets a target curve. The target is flattened once into a polyline in the
 * reference plane's UV coordinates with PlanarRay.ToUvPolyline. Each point is remapped into the
 * same UV space and intersected with that polyline by PlanarRay.RayHit, and the hit is mapped back
 * to world space with UvToXyz. Both outputs stay index-aligned with the input points and hold null
 * where a point cannot be remapped or its ray misses.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Curves;
using GH_Bridge.Resources;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Curves
{
    public class ExtendPointToCurveComponent : GH_Component
    {
        public ExtendPointToCurveComponent()
            : base(
                name: "Extend Point To Curve",
                nickname: "ExtPtCrv",
                description: "Casts a ray from each point at a fixed angle and trims it to where it meets a target curve",
                category: "Bridge",
                subCategory: "9. Curves")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Ray origins", GH_ParamAccess.list);
            pManager.AddCurveParameter("Target", "T", "Target curve", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle", "A", "Ray angle in degrees, 0 = plane's X axis, CCW", GH_ParamAccess.item, 0.0);
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane", GH_ParamAccess.item, Plane.WorldXY);

            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Line from each point to its hit on the target (null if no hit)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Distances", "D", "Distance from each point to its hit (null if no hit)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var pts = new List<Point3d>();
            Curve target = null;
            double angle = 0.0;
            var plane = Plane.WorldXY;

            if (!DA.GetDataList(0, pts)) return;
            // Target is required, so without it the solve ends before any ray is cast.
            if (!DA.GetData(1, ref target)) return;
            DA.GetData(2, ref angle);
            DA.GetData(3, ref plane);

            if (target is null || !target.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Target curve is invalid.");
                return;
            }

            // Uses the open document's absolute tolerance for flattening the target, or 0.001 when
            // no document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // Wraps any angle into [0, 360) before converting it, so -90 becomes 270 and 450
            // becomes 90. The direction is a 2D vector in the same UV space as the flattened
            // target.
            double a = RhinoMath.ToRadians(((angle % 360.0) + 360.0) % 360.0);
            var dir = new Vector2d(Math.Cos(a), Math.Sin(a));

            // The polyline is built once, outside the loop, and shared by every ray, so its
            // accuracy affects all hits alike.
            var poly = PlanarRay.ToUvPolyline(target, plane, tol, 64);

            var outCrv = new List<Curve>();
            // Distances are held as objects so that a null can mark a miss alongside real numbers.
            var outDist = new List<object>();

            foreach (var p in pts)
            {
                if (!PlanarRay.TryRemapUv(plane, p, out var o) ||
                    !PlanarRay.RayHit(o, dir, poly, out var hit, out var _))
                {
                    outCrv.Add(null);
                    outDist.Add(null);
                    continue;
                }
                // The line and distance use the original point p rather than its UV image, so both
                // are measured in 3D between p and the mapped-back hit.
                var hit3d = PlanarRay.UvToXyz(plane, hit);
                outCrv.Add(new LineCurve(p, hit3d));
                outDist.Add(p.DistanceTo(hit3d));
            }

            DA.SetDataList(0, outCrv);
            DA.SetDataList(1, outDist);
        }

        protected override System.Drawing.Bitmap Icon => Icons.Get("ExtPtCrv");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// The GUID must stay constant for saved definitions to find this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("bb480cbd-35df-4b1f-9e13-1b222fc6aa82");
    }
}
