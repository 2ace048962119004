/*
 * Lengthens every input curve at both ends by one shared distance and returns a list that matches
 * the input one-to-one. SolveInstance makes the distance non-negative. For each valid curve it
 * calls CurveExtend.ExtendEnd on the start and feeds that result into a second call for the end,
 * with the plane input passed through unchanged.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Curves;
using GH_Bridge.Resources;
using Rhino.Geometry;

namespace GH_Bridge.Components.Curves
{
    public class ExtendCurveBothEndsComponent : GH_Component
    {
        public ExtendCurveBothEndsComponent()
            : base(
                name: "Extend Curve Both Ends",
                nickname: "ExtCrv2",
                description: "Extends a curve at both its start and end by the same fixed distance",
                category: "Bridge",
                subCategory: "9. Curves")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves to extend", GH_ParamAccess.list);
            pManager.AddNumberParameter("Distance", "D", "Distance to extend at each end", GH_ParamAccess.item, 0.0);
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane for straight curves", GH_ParamAccess.item, Plane.WorldXY);

            // Distance and Plane are optional, with defaults of 0 and World XY, so with only
            // curves connected the component returns them unchanged.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Extended curves", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var crvs = new List<Curve>();
            double dist = 0.0;
            Plane pl = Plane.WorldXY;

            if (!DA.GetDataList(0, crvs)) return;
            DA.GetData(1, ref dist);
            DA.GetData(2, ref pl);

            // The sign is discarded, so -2 extends by 2 just as 2 does, and the ends are never
            // shortened here.
            dist = Math.Abs(dist);

            var outCurves = new List<Curve>();
            foreach (var curve in crvs)
            {
                // Null or invalid curves become null entries instead of being dropped, which keeps
                // output index i paired with input curve i.
                if (curve is null || !curve.IsValid)
                {
                    outCurves.Add(null);
                    continue;
                }
                // A zero distance short-circuits to the input curve itself, so CurveExtend is
                // never called with a zero length.
                if (dist <= 0.0)
                {
                    // Zero: keep the input as-is
                    outCurves.Add(curve);
                    continue;
                }
                var ext = CurveExtend.ExtendEnd(curve, CurveEnd.Start, dist, pl);
                // The end extension is applied to the already start-extended curve, so both
                // changes end up on one output curve.
                ext = CurveExtend.ExtendEnd(ext, CurveEnd.End, dist, pl);
                outCurves.Add(ext);
            }

            DA.SetDataList(0, outCurves);
        }

        protected override System.Drawing.Bitmap Icon => Icons.Get("ExtBdCrv");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// The GUID must not change, or saved definitions lose this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("390f7832-430f-4626-b4f9-846bb603f29e");
    }
}
