/*
 * Draws one hook on its own as a three-point polyline. A straight lead-in leg runs along the
 * plane's XAxis and ends at the origin. From there a tail of length ExtensionDiameters × diameter
 * turns by the hook's angle within the plane. Hook and diameter are required; the plane, leg
 * length and flip inputs fall back to WorldXY, 8×Ø and false.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GH_Bridge.Classes.Rebar;

namespace GH_Bridge.Components.Rebar
{
    public class RebarHookPreviewComponent : GH_Component
    {
        public RebarHookPreviewComponent()
            : base("Hook Preview", "RbHook", "Draws one hook's shape in isolation (lead-in leg + the hook bend) for a given bar diameter", "Bridge", "5. Transversal")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Hook", "Hk", "one hook from a Rebar Hook Catalog (Hooks output)", GH_ParamAccess.item);
            pManager.AddNumberParameter("Diameter", "Ø", "bar diameter, scales the hook's extension", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pl", "where to draw it; the leg arrives along the plane's XAxis, the hook turns toward YAxis", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddNumberParameter("Leg Length", "Leg", "length of the straight lead-in segment, for visualization only; 0 = auto (8x diameter)", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Flip", "Flip", "turn toward -YAxis instead of +YAxis", GH_ParamAccess.item, false);
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C", "the hook's shape: leg + bend, as a polyline", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            RebarHook hook = null;
            double diameter = 0;
            Plane plane = Plane.WorldXY;
            double legLength = 0;
            bool flip = false;

            if (!DA.GetData(0, ref hook)) return;
            if (!DA.GetData(1, ref diameter)) return;
            DA.GetData(2, ref plane);
            // Any value of zero or less, including negatives, is replaced by the automatic length
            // below.
            DA.GetData(3, ref legLength);
            DA.GetData(4, ref flip);

            if (hook == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Hook input is null."); return; }
            // The diameter scales both the default leg and the tail, so a zero value would
            // collapse the shape.
            if (diameter <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameter must be > 0."); return; }
            // For example, Ø = 12 with Leg 0 gives a 96-unit lead-in.
            if (legLength <= 0) legLength = 8 * diameter; // default visual lead-in length

            // Leg straight out along plane.XAxis for show; the hook itself turns toward YAxis
            // (or -YAxis when flipped), its length scaled by Ø.
            Point3d legStart = plane.PointAt(-legLength, 0);
            // The leg ends and the bend starts at this point.
            Point3d origin = plane.Origin;

            // Converts degrees to radians. Negating the angle mirrors the rotation so the tail
            // turns toward -YAxis.
            double bendRad = hook.AngleDeg * Math.PI / 180.0 * (flip ? -1 : 1);
            // Plane axes are unit length and perpendicular, so bendDir is a unit vector. At 90° it
            // equals YAxis, at 135° it is about (-0.707, 0.707) in plane coordinates, and at 180°
            // it is -XAxis, so the tail runs back alongside the leg.
            Vector3d bendDir = plane.XAxis * Math.Cos(bendRad) + plane.YAxis * Math.Sin(bendRad);
            // For example, ExtensionDiameters 10 with Ø = 12 gives a 120-unit tail.
            double ext = hook.ExtensionDiameters * diameter;
            Point3d bendEnd = origin + bendDir * ext;

            Polyline shape = new Polyline(new[] { legStart, origin, bendEnd });
            // The output is registered as a curve parameter, so the polyline is converted to a
            // NURBS curve before it is set.
            DA.SetData(0, shape.ToNurbsCurve());
        }

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("HookPv");
        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        public override Guid ComponentGuid => new Guid("3c8e1a5d-4f27-4b96-9e1d-7a2c5b8f0d63");
    }
}
