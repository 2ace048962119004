/*
 * Splits each input curve into a requested number of equal-length segments and outputs the
 * division points grouped by index rather than by curve. SolveInstance reads the curves and
 * settings and turns the optional offsets into a trimmed length span for each curve. It then asks
 * CurveMath.BuildEvenDivisions for arc-length positions inside that span and samples them with
 * PointAtLength. Finally, the per-curve point lists are transposed into a DataTree whose branch i
 * gathers the i-th point of every curve that has one.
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
    public class DivideCurveByCountComponent : GH_Component
    {
        public DivideCurveByCountComponent()
            : base(
                name: "Divide Curve By Count",
                nickname: "DivCrvN",
                description: "Divides curves into N equal segments; outputs one branch per point index across all curves",
                category: "Bridge",
                subCategory: "9. Curves")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves to divide", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Divisions", "N", "Number of divisions", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Start Offset On", "OffS", "Enable a start offset", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Start Offset", "dS", "Start offset distance", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("End Offset On", "OffE", "Enable an end offset", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("End Offset", "dE", "End offset distance", GH_ParamAccess.item, 0.0);

            // Only the offset flags and distances at indices 2 to 5 are optional. Curves and
            // Divisions stay required, so a missing one makes its GetData call fail and ends the
            // solve with no output.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Division points, one branch per point index across all curves", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var crvs = new List<Curve>();
            int divisions = 0;
            bool startOn = false;
            bool endOn = false;
            double startOffset = 0.0;
            double endOffset = 0.0;

            if (!DA.GetDataList(0, crvs)) return;
            if (!DA.GetData(1, ref divisions)) return;
            DA.GetData(2, ref startOn);
            DA.GetData(3, ref startOffset);
            DA.GetData(4, ref endOn);
            DA.GetData(5, ref endOffset);

            // Zero or negative counts are rejected before any curve is processed, so the output
            // stays empty.
            if (divisions < 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Divisions must be >= 1.");
                return;
            }

            // An offset counts only when its flag is on, and a negative distance is raised to
            // zero, so an offset can only shorten the span.
            double dStart = startOn ? Math.Max(0.0, startOffset) : 0.0;
            double dEnd = endOn ? Math.Max(0.0, endOffset) : 0.0;

            var pointsPerCurve = new List<List<Point3d>>();
            foreach (var curve in crvs)
            {
                // Null, invalid and near-zero-length curves are dropped with no placeholder, so
                // they add nothing to any branch and later curves move up within each branch.
                if (curve is null || !curve.IsValid) continue;
                double total = curve.GetLength();
                if (total <= 1e-12) continue;

                double from = CurveMath.ClampLen(dStart, total);
                double to = CurveMath.ClampLen(total - dEnd, total);
                // The 1e-12 margin treats a span that is empty or inverted as consumed. For
                // example, start and end offsets of 6 on a 10-long curve give a span that runs
                // backwards. Such a curve contributes a single point, to branch 0 only.
                if (from >= to - 1e-12)
                {
                    // Offsets consumed the whole curve: return its midpoint
                    double mid = CurveMath.ClampLen(0.5 * (from + to), total);
                    pointsPerCurve.Add(new List<Point3d> { curve.PointAtLength(mid) });
                    continue;
                }

                // The positions are arc lengths measured from the curve start, which is why they
                // are sampled with PointAtLength.
                var divisionLengths = CurveMath.BuildEvenDivisions(divisions, from, to);
                var pts = new List<Point3d>();
                foreach (var s in divisionLengths)
                    pts.Add(curve.PointAtLength(s));
                pointsPerCurve.Add(pts);
            }

            // Transpose: branch = index across curves
            var tree = new DataTree<Point3d>();
            // As a transpose example, curve A with 3 points and curve B with 2 give branches {0} =
            // A0, B0; {1} = A1, B1; {2} = A2. Item order inside a branch matches curve order only
            // while every curve still has a point at that index.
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

        protected override System.Drawing.Bitmap Icon => Icons.Get("DivCrvN");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// The GUID identifies the component in saved definitions, so changing it stops existing
        /// files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9cf86f7a-d221-4151-8790-d466523d3bcb");
    }
}
