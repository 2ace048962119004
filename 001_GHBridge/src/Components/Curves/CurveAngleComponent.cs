/*
 * Finds the tangent direction at the lower end of a curve in a reference plane and outputs it as
 * an angle from 0 to 360 degrees, along with the plane it used. SolveInstance maps both endpoints
 * into plane coordinates and picks the end with the smaller local Y, using the smaller X to break
 * a tie. It takes the tangent at that end's domain parameter and removes the part along the plane
 * normal. It then measures the result with Atan2 against the plane's X and Y axes. Each failure in
 * this chain posts an error and returns without setting any output.
 */
using System;
using System.Drawing;
using GH_Bridge.Resources;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Curves
{
    /// <summary>
    /// Tangent angle of a curve's lower end in a plane. The lower end is the endpoint with
    /// the smaller plane Y (then smaller X); its tangent is projected into the plane and
    /// measured CCW from the plane's X axis.
    /// </summary>
    public class CurveAngleComponent : GH_Component
    {
        public CurveAngleComponent()
          : base("Curve Angle At End", "CrvAng",
            "Tangent angle (degrees, CCW from the plane's X axis) at a curve's lower end in the plane",
            "Bridge", "9. Curves")
        {
        }
        #region Inputs & Outputs

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C", "Curve to measure", GH_ParamAccess.item);
            // The WorldXY default means an unconnected Plane input still yields a usable plane.
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane", GH_ParamAccess.item, Plane.WorldXY);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Angle", "Ang", "Tangent angle in degrees, 0-360", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane used", GH_ParamAccess.item);
        }
        #endregion

        #region SolveInstance

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve crv = null;
            Plane refPlane = Plane.WorldXY;

            if (!DA.GetData(0, ref crv)) return;
            // The return value is ignored because the input is optional; when it is empty,
            // refPlane keeps the WorldXY value set above.
            DA.GetData(1, ref refPlane);

            if (crv == null || !crv.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve is invalid.");
                return;
            }

            Point3d ps = crv.PointAtStart;
            Point3d pe = crv.PointAtEnd;
            // RemapToPlaneSpace gives coordinates along the plane's X and Y axes, measured from
            // its origin, so the lower-end test below works in plane terms rather than world
            // terms.
            if (!refPlane.RemapToPlaneSpace(ps, out Point3d pLocalStart) ||
                !refPlane.RemapToPlaneSpace(pe, out Point3d pLocalEnd))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not map the curve's endpoints onto the plane.");
                return;
            }

            // For example, start (3, 2) and end (1, 2) have equal Y, and 3 > 1, so the end is
            // lower and the domain's T1 is used. If both ends coincide, as on a closed curve, the
            // <= picks the start.
            bool startIsLower = pLocalStart.Y < pLocalEnd.Y
                             || (pLocalStart.Y == pLocalEnd.Y && pLocalStart.X <= pLocalEnd.X);
            double tEnd = startIsLower ? crv.Domain.T0 : crv.Domain.T1;

            Vector3d tangentWorld = crv.TangentAt(tEnd);
            if (tangentWorld.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tangent is invalid (degenerate curve).");
                return;
            }

            Vector3d planeNormal = refPlane.Normal;
            if (planeNormal.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Plane normal is invalid.");
                return;
            }

            // Project the tangent into the reference plane before measuring its angle
            Vector3d tangentInPlane = tangentWorld - Vector3d.Multiply(tangentWorld * planeNormal, planeNormal);
            // A tangent along the plane normal projects to nothing, for instance (0, 0, 1) in
            // WorldXY, and its angle would be undefined.
            if (tangentInPlane.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tangent is perpendicular to the plane (no in-plane component).");
                return;
            }
            tangentInPlane.Unitize();

            // The axes are unitized so the two dot products below are true cosine and sine
            // components.
            Vector3d xAxis = refPlane.XAxis; xAxis.Unitize();
            Vector3d yAxis = refPlane.YAxis; yAxis.Unitize();

            double dotX = Vector3d.Multiply(tangentInPlane, xAxis);
            double dotY = Vector3d.Multiply(tangentInPlane, yAxis);
            // Atan2 returns a value from -180 to 180 degrees. For example, a tangent along -Y
            // gives atan2(-1, 0) = -90, which the next line shifts to 270.
            double ang = RhinoMath.ToDegrees(Math.Atan2(dotY, dotX));
            if (ang < 0) ang += 360;

            DA.SetData(0, ang);
            // This outputs the plane that was actually used, which is WorldXY when the input was
            // empty.
            DA.SetData(1, refPlane);
        }
        #endregion

        #region Rendering
        protected override Bitmap Icon => Icons.Get("CrvAng");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("d6302da8-39b9-46f2-890a-e00ac7856b71");
        #endregion
    }
}
