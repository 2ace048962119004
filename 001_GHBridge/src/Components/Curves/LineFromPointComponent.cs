/*
 * Draws a straight line from every input point in one shared direction and length, with the
 * direction given as an angle inside a reference plane. SolveInstance folds a negative length into
 * a 180-degree turn and normalises the angle. It then builds a unit direction from the plane's
 * unitised X and Y axes, scales it by the length and adds it to each point. The plane's origin is
 * never used; it only supplies orientation.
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
    public class LineFromPointComponent : GH_Component
    {
        public LineFromPointComponent()
            : base(
                name: "Line From Point",
                nickname: "LinePt",
                description: "Draws a line from a point at a given in-plane angle and distance",
                category: "Bridge",
                subCategory: "9. Curves")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Start points", GH_ParamAccess.list);
            pManager.AddNumberParameter("Angle", "A", "Angle in degrees, 0 = plane's X axis, CCW", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Distance", "D", "Line length; negative flips the direction 180 degrees", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane", GH_ParamAccess.item, Plane.WorldXY);

            // Angle and Plane are optional. Distance has no default, so the solve stops until a
            // length is supplied.
            pManager[1].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Lines, one per point", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var pts = new List<Point3d>();
            double angle = 0.0;
            double dist = 0.0;
            var plane = Plane.WorldXY;

            if (!DA.GetDataList(0, pts)) return;
            DA.GetData(1, ref angle);
            if (!DA.GetData(2, ref dist)) return;
            DA.GetData(3, ref plane);

            // A zero length would make every line degenerate, so it is reported as an error
            // instead.
            if (dist == 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Distance cannot be 0.");
                return;
            }

            // A negative length becomes a positive one pointing the other way, so A = 30 with D =
            // -5 turns into A = 210 with D = 5.
            if (dist < 0.0)
            {
                dist = -dist;
                angle += 180.0;
            }

            // Wraps the angle into [0, 360), so the 210 from a flipped 30, or an input of -90,
            // ends up as 210 or 270.
            angle = ((angle % 360.0) + 360.0) % 360.0;
            double a = RhinoMath.ToRadians(angle);

            var xAxis = plane.XAxis;
            var yAxis = plane.YAxis;
            // Axes too short to unitise are rejected before Unitize is called on them.
            if (xAxis.IsTiny() || yAxis.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Plane axes are invalid.");
                return;
            }
            // Both axes are unitised so the cosine and sine weight them equally. The sum is
            // unitised again below, so the final length comes from dist alone.
            xAxis.Unitize();
            yAxis.Unitize();

            var dir = xAxis * Math.Cos(a) + yAxis * Math.Sin(a);
            // With unit, perpendicular axes this sum already has length 1. The check only trips
            // when the axes are close to parallel or opposite and cancel at this angle.
            if (dir.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Direction is invalid (near-zero vector).");
                return;
            }
            dir.Unitize();
            dir *= dist;

            var outCrv = new List<Curve>();
            // The same offset vector is added to every point, so all lines are parallel and
            // equally long.
            foreach (var p0 in pts)
            {
                var p1 = p0 + dir;
                outCrv.Add(new LineCurve(p0, p1));
            }

            DA.SetDataList(0, outCrv);
        }

        protected override System.Drawing.Bitmap Icon => Icons.Get("ExtrudePt");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// The GUID identifies the component in saved definitions and must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b7810da6-6faa-449f-9ab8-1feea3c01579");
    }
}
