/*
 * Places points along each input curve at a fixed arc-length step and outputs them grouped by
 * point index across curves. SolveInstance validates the step and clamps the Mode that decides
 * where leftover length goes. It then trims each curve's usable span by the optional start and end
 * offsets and hands the span to CurveMath.BuildFixedSteps for the arc-length positions. The points
 * are sampled with PointAtLength, and the per-curve lists are transposed so that branch i holds
 * the i-th point of every curve that has one.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using GH_Bridge.Classes.Curves;
using GH_Bridge.Resources;
using Rhino.Geometry;

namespace GH_Bridge.Components.Curves
{
    public class DivideCurveByLengthComponent : GH_Component
    {
        public DivideCurveByLengthComponent()
            : base(
                name: "Divide Curve By Length",
                nickname: "DivCrv",
                description: "Divides curves by a fixed length step; outputs one branch per point index across all curves",
                category: "Bridge",
                subCategory: "9. Curves")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves to divide", GH_ParamAccess.list);
            pManager.AddNumberParameter("Distance", "D", "Division step (arc length)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Mode", "Mode", "0 = Beginning, 1 = Middle, 2 = End, 3 = Extreme (leftover distributed accordingly)", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("Start Offset On", "OffS", "Enable a start offset", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Start Offset", "dS", "Start offset distance", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("End Offset On", "OffE", "Enable an end offset", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("End Offset", "dE", "End offset distance", GH_ParamAccess.item, 0.0);

            // Mode and the four offset inputs at indices 2 to 6 are optional. Curves and Distance
            // are required, and a missing one ends the solve with no output.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Division points, one branch per point index across all curves", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var crvs = new List<Curve>();
            double d = 0.0;
            int mode = 1;
            bool startOn = false;
            bool endOn = false;
            double startOffset = 0.0;
            double endOffset = 0.0;

            if (!DA.GetDataList(0, crvs)) return;
            if (!DA.GetData(1, ref d)) return;
            DA.GetData(2, ref mode);
            DA.GetData(3, ref startOn);
            DA.GetData(4, ref startOffset);
            DA.GetData(5, ref endOn);
            DA.GetData(6, ref endOffset);

            // A zero or negative step is rejected before any curve is processed, leaving the
            // output empty.
            if (d <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Distance must be > 0.");
                return;
            }
            // Out-of-range modes are clamped rather than rejected: -2 becomes 0 (Beginning) and 7
            // becomes 3 (Extreme).
            mode = Math.Max(0, Math.Min(3, mode));

            // An offset applies only when its flag is on, and negative distances become zero, so
            // the offsets can only narrow the span.
            double dStart = startOn ? Math.Max(0.0, startOffset) : 0.0;
            double dEnd = endOn ? Math.Max(0.0, endOffset) : 0.0;

            var pointsPerCurve = new List<List<Point3d>>();
            foreach (var curve in crvs)
            {
                // Unusable curves are skipped with no placeholder, so they leave no gap in any
                // branch.
                if (curve is null || !curve.IsValid) continue;
                double total = curve.GetLength();
                if (total <= 1e-12) continue;

                double from = CurveMath.ClampLen(dStart, total);
                double to = CurveMath.ClampLen(total - dEnd, total);
                // When the offsets meet or cross within 1e-12, the curve yields one point at the
                // middle of from and to, and that point lands in branch 0 only.
                if (from >= to - 1e-12)
                {
                    // Offsets consumed the whole curve: return its midpoint
                    double mid = CurveMath.ClampLen(0.5 * (from + to), total);
                    pointsPerCurve.Add(new List<Point3d> { curve.PointAtLength(mid) });
                    continue;
                }

                // BuildFixedSteps receives only the trimmed span, so the offsets shape the result
                // solely through from and to. The positions it returns are arc lengths, hence
                // PointAtLength.
                var divisionLengths = CurveMath.BuildFixedSteps(d, mode, from, to);
                var pts = new List<Point3d>();
                foreach (var s in divisionLengths)
                    pts.Add(curve.PointAtLength(s));
                pointsPerCurve.Add(pts);
            }

            // Transpose: branch = index across curves
            var tree = new DataTree<Point3d>();
            // maxLen is the longest per-curve list and sets the branch count. A shorter curve
            // simply stops contributing; for example, lists of 4 and 2 points give branches {2}
            // and {3} that hold only the first curve's points.
            int maxLen = 0;
            foreach (var list in pointsPerCurve) maxLen = Math.Max(maxLen, list.Count);

            for (int i = 0; i < maxLen; i++)
            {
                var path = new GH_Path(i);
                foreach (var list in pointsPerCurve)
                    if (i < list.Count)
                        tree.Add(list[i], path);
            }

            DA.SetDataTree(0, tree);
        }

        protected override System.Drawing.Bitmap Icon => Icons.Get("DivCrv");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// This GUID must stay fixed so saved definitions can still resolve the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("bdd3fb36-1c1f-4154-bf53-2dd8a27c93e3");
    }
}
