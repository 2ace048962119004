/*
 * Grasshopper component that builds, for each input plane, a flat square Brep centred on the
 * plane's origin and lying in that plane. Size is half the side length, so the default of 10 gives
 * a 20 by 20 square. Outputs follow the input order, one per plane.
 */
using GH_Bridge.Resources;
using System;
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Bridge.Components.Utilities
{
    public class PlaneCutterComponent : GH_Component
    {
        public PlaneCutterComponent()
            : base("Plane Cutter", "PlnCut",
                "Builds a planar rectangular cutter Brep centered on each plane",
                "Bridge", "4. Model")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("Planes", "Pl", "Planes to build cutters on", GH_ParamAccess.list);
            pManager.AddNumberParameter("Size", "Sz", "Half-width of each square cutter", GH_ParamAccess.item, 10.0);
            pManager.AddNumberParameter("Tolerance", "Tol", "Tolerance for building the planar Brep", GH_ParamAccess.item, 0.001);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Cutters", "Cut", "Planar cutter Breps, one per plane", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Plane> planes = new List<Plane>();
            double size = 10.0;
            double tol = 0.001;

            // With no planes supplied the solve ends and sets no output.
            if (!DA.GetDataList(0, planes)) return;
            DA.GetData(1, ref size);
            DA.GetData(2, ref tol);

            List<Brep> cutters = new List<Brep>();
            foreach (Plane pl in planes)
            {
                // A failed build adds null instead of being skipped, so output index i still
                // matches input plane i.
                cutters.Add(MakePlanarCutter(pl, size, tol));
            }

            DA.SetDataList(0, cutters);
        }

        private static Brep MakePlanarCutter(Plane pl, double size, double tol)
        {
            // Unitizing makes Size a true model distance even when the plane's axes are not unit
            // length.
            Vector3d xAxis = pl.XAxis; xAxis.Unitize();
            Vector3d yAxis = pl.YAxis; yAxis.Unitize();
            Point3d o = pl.Origin;

            // Corners run a, b, c, d counterclockwise around the origin in plane coordinates; with
            // size 10 they sit at (-10,-10), (10,-10), (10,10) and (-10,10).
            Point3d a = o - xAxis * size - yAxis * size;
            Point3d b = o + xAxis * size - yAxis * size;
            Point3d c = o + xAxis * size + yAxis * size;
            Point3d d = o - xAxis * size + yAxis * size;

            // Repeating a closes the polyline, which gives the closed boundary that the planar
            // Brep needs.
            Polyline loop = new Polyline(new Point3d[] { a, b, c, d, a });
            Brep[] breps = Brep.CreatePlanarBreps(loop.ToNurbsCurve(), tol);

            // If no Brep is created, null is returned.
            return breps != null && breps.Length > 0 ? breps[0] : null;
        }

        protected override System.Drawing.Bitmap Icon => Icons.Get("PlnCut");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("500b50a3-383f-4470-a627-55cb37bf78db");
    }
}
