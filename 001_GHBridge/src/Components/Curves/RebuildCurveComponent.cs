/*
 * Resamples each input curve at equal arc-length steps and rebuilds it from those samples,
 * reporting the points, their count and the step used for each curve. SolveInstance reads the
 * curve list, a spacing and an interpolation flag, and rejects a non-positive spacing before any
 * curve is touched. Each curve then gets a step count from its length, is sampled by length
 * parameter, and is rebuilt from the sampled points. Invalid and zero-length curves are skipped
 * without any output, so the three list outputs stay aligned with each other but not with the
 * input list.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

namespace GH_Bridge.Components.Curves
{
    /// <summary>
    /// Rebuilds a densely-discretized curve to an even point spacing. The spacing is
    /// rounded so that a whole number of steps fits the curve's length; points are
    /// sampled at exact length parameters, keeping both endpoints. The result is a
    /// polyline, or a degree-3 interpolated curve through the same points.
    /// </summary>
    public class RebuildCurveComponent : GH_Component
    {
        public RebuildCurveComponent()
            : base("Rebuild Curve", "RebuildCrv",
                "Re-spaces a densely-discretized curve to uniform point spacing, keeping both endpoints",
                "Bridge", "9. Curves")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Densely-discretized curves to rebuild", GH_ParamAccess.list);
            pManager.AddNumberParameter("Spacing", "S", "Target spacing between points", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Interpolated", "I",
                "False: rebuild as a Polyline / True: rebuild as an interpolated curve",
                GH_ParamAccess.item, false);

            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Rebuilt curves", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "P", "New points, one branch per curve", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Count", "N", "Number of points generated, per curve", GH_ParamAccess.list);
            pManager.AddNumberParameter("Actual Spacing", "AS", "Actual resulting spacing, per curve", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            var spacing = 0.0;
            var interpolated = false;

            if (!DA.GetDataList(0, curves)) return;
            if (!DA.GetData(1, ref spacing)) return;
            DA.GetData(2, ref interpolated);

            if (spacing <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Spacing must be > 0.");
                return;
            }

            var outputCurves = new List<Curve>();
            var counts = new List<int>();
            var actualSpacings = new List<double>();
            var pointTree = new DataTree<Point3d>();

            for (var g = 0; g < curves.Count; g++)
            {
                var crv = curves[g];
                if (crv == null || !crv.IsValid) continue;

                var totalLength = crv.GetLength();
                if (totalLength <= 0) continue;

                // Math.Round defaults to rounding halves to even, so 2.5 becomes 2. For example,
                // length 10 with spacing 3 gives 3.33, which rounds to 3 steps with an actual
                // spacing of 3.333. A spacing more than twice the length rounds to 0, and Max
                // raises that to 1 step, which keeps only the two endpoints.
                var steps = Math.Max(1, (int)Math.Round(totalLength / spacing));
                var actual = totalLength / steps;
                var points = new List<Point3d>();

                // The inclusive bound yields steps + 1 samples. Min clamps the last target so the
                // final sample is requested at exactly totalLength and not slightly past it
                // through floating-point error.
                for (var i = 0; i <= steps; i++)
                {
                    var targetLength = Math.Min(i * actual, totalLength);
                    // A sample whose length parameter cannot be found is dropped silently, so the
                    // Count output may be less than steps + 1.
                    if (crv.LengthParameter(targetLength, out var t))
                        points.Add(crv.PointAt(t));
                }

                Curve rebuilt = interpolated
                    ? Curve.CreateInterpolatedCurve(points, 3)
                    : new PolylineCurve(points);

                outputCurves.Add(rebuilt);
                counts.Add(points.Count);
                actualSpacings.Add(actual);

                // The branch path is the input index g, not the output position, so skipped curves
                // leave gaps in the branch numbering.
                var path = new GH_Path(g);
                pointTree.AddRange(points, path);
            }

            DA.SetDataList(0, outputCurves);
            DA.SetDataTree(1, pointTree);
            DA.SetDataList(2, counts);
            DA.SetDataList(3, actualSpacings);
        }

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("RebuildCrv");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => new("ceb9a589-c93e-4189-925a-ff678a4c6d15");
    }
}
