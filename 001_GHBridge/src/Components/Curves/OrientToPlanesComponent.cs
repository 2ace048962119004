using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

namespace GH_Bridge.Components.Curves
{
    /// <summary>
    /// Copies a set of template curves (defined around a single origin point in world
    /// XY) onto every plane that passes the Side / Alternate filters. Before the copies
    /// are made, every plane's X axis is unified with the first plane's X axis, so that
    /// mirrored planes in the set come out consistently oriented. Each copy of the
    /// template gets its own DataTree branch keyed by the *original* plane index.
    /// </summary>
    public class OrientToPlanesComponent : GH_Component
    {
        public OrientToPlanesComponent()
            : base("Orient Curves To Planes", "OrientPl",
                "Copies template curves from a reference point onto every (filtered) target plane",
                "Bridge", "9. Curves")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Template curves, defined around Point in world XY", GH_ParamAccess.list);
            pManager.AddPointParameter("Reference", "R", "Reference origin the template curves are built around", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Planes", "Pl", "Target planes to copy the template onto", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Side", "S",
                "0 = All, 1 = Right half, 2 = Left half",
                GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Alternate", "Alt",
                "0 = All, 1 = Even indices only, 2 = Odd indices only",
                GH_ParamAccess.item, 0);
            // Side and Alternate fall back to 0, which keeps every plane.
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Copied curves, one branch per target plane index", GH_ParamAccess.tree);
            pManager.AddPointParameter("Points", "P", "Reference point copied onto each target plane", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            var point = Point3d.Origin;
            var planes = new List<Plane>();
            var side = 0;
            var alternate = 0;

            if (!DA.GetDataList(0, curves)) return;
            if (!DA.GetData(1, ref point)) return;
            if (!DA.GetDataList(2, planes)) return;
            DA.GetData(3, ref side);
            DA.GetData(4, ref alternate);

            // Null and invalid templates are dropped first, so a list with no valid curves stops
            // with an error instead of producing empty branches.
            curves.RemoveAll(c => c == null || !c.IsValid);
            if (curves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curves contains no valid curves.");
                return;
            }
            if (planes.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Planes contains no valid planes.");
                return;
            }

            // This runs before any filtering, so every plane is aligned against planes[0] even
            // when that plane is later filtered out. The list is changed in place.
            UnifyPlanesXAxis(planes);

            // Side picks the first or second half of the whole set by position;
            // Alternate then keeps only the even or odd indices of what is left.
            var wholeIndices = PickPlaneIndices(planes.Count, side);
            var kept = new List<int>();
            foreach (var i in wholeIndices)
            {
                if (alternate == 1 && i % 2 != 0) continue;
                if (alternate == 2 && i % 2 == 0) continue;
                kept.Add(i);
            }

            // This is world XY moved to the reference point. PlaneToPlane maps that point onto
            // each target origin and world X/Y onto the target's X/Y.
            var origin = new Plane(Plane.WorldXY) { Origin = point };

            var curveTree = new DataTree<Curve>();
            var pointTree = new DataTree<Point3d>();

            foreach (var i in kept)
            {
                var target = planes[i];
                // Branch paths reuse the original plane index, so filtered output has gaps such as
                // {0}, {2}, {4}.
                var path = new GH_Path(i);
                var xf = Transform.PlaneToPlane(origin, target);

                var ptCopy = point;
                ptCopy.Transform(xf);
                pointTree.Add(ptCopy, path);

                foreach (var crv in curves)
                {
                    // Transform acts in place, so each plane gets fresh duplicates and the input
                    // templates are never moved.
                    var c = crv.DuplicateCurve();
                    c.Transform(xf);
                    curveTree.Add(c, path);
                }
            }

            DA.SetDataTree(0, curveTree);
            DA.SetDataTree(1, pointTree);
        }

        /// <summary>
        /// Flips every plane whose X axis points against the first plane's X axis, so
        /// that all planes share one X-axis direction before the template is copied.
        /// </summary>
        private static void UnifyPlanesXAxis(List<Plane> planes)
        {
            var refX = planes[0].XAxis;
            // A degenerate reference axis leaves every plane as it was.
            if (refX.IsTiny()) return;
            refX.Unitize();

            for (var i = 0; i < planes.Count; i++)
            {
                var x = planes[i].XAxis;
                if (x.IsTiny()) continue;
                x.Unitize();
                // Only a negative dot product (more than 90 degrees apart) flips the plane.
                // Perpendicular axes are left alone.
                if (Vector3d.Multiply(x, refX) < 0)
                {
                    // Negating X while keeping Y also negates the normal. That is a half-turn
                    // about Y, so the plane stays right-handed.
                    planes[i] = new Plane(planes[i].Origin, -planes[i].XAxis, planes[i].YAxis);
                }
            }
        }

        /// <summary>
        /// Returns the plane indices for a Side option: 1 = first half, 2 = second half,
        /// anything else = all indices.
        /// </summary>
        private static List<int> PickPlaneIndices(int n, int opt)
        {
            if (n <= 0) return new List<int>();

            var indices = new List<int>();
            for (var i = 0; i < n; i++)
                indices.Add(i);

            // Integer division puts an odd middle plane in the second half. With n = 5, Side 1
            // gives 0, 1 and Side 2 gives 2, 3, 4.
            var half = n / 2;
            if (opt == 1) return indices.GetRange(0, half);
            if (opt == 2) return indices.GetRange(half, n - half);
            return indices;
        }

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("OrientPl");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => new("243566e2-67aa-4b74-b539-9cba39ea90a4");
    }
}
