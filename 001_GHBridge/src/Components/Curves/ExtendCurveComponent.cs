/*
 * Lengthens each input curve at one chosen end by a fixed distance and keeps the output entries
 * aligned one-to-one with the input. The End flag picks the end and the distance is made
 * non-negative. CurveExtend.ExtendEnd does the geometric work and receives the plane input
 * unchanged.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Curves;
using GH_Bridge.Resources;
using Rhino.Geometry;

namespace GH_Bridge.Components.Curves
{
    public class ExtendCurveComponent : GH_Component
    {
        public ExtendCurveComponent()
            : base(
                name: "Extend Curve",
                nickname: "ExtCrv",
                description: "Extends a curve at its start or end by a fixed distance",
                category: "Bridge",
                subCategory: "9. Curves")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves to extend", GH_ParamAccess.list);
            pManager.AddNumberParameter("Distance", "D", "Distance to extend", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("End", "E", "False: extend the Start / True: extend the End", GH_ParamAccess.item, false);
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane for straight curves", GH_ParamAccess.item, Plane.WorldXY);

            // All inputs except Curves are optional. Their defaults (distance 0, start end, World
            // XY) make the component a pass-through until a distance is given.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Extended curves", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var crvs = new List<Curve>();
            double dist = 0.0;
            bool end = false;
            Plane pl = Plane.WorldXY;

            if (!DA.GetDataList(0, crvs)) return;
            DA.GetData(1, ref dist);
            DA.GetData(2, ref end);
            DA.GetData(3, ref pl);

            // Only the magnitude is used, so a negative distance never trims.
            dist = Math.Abs(dist);
            // The end is chosen once for the whole list: true maps to CurveEnd.End and false to
            // CurveEnd.Start.
            var whichEnd = end ? CurveEnd.End : CurveEnd.Start;

            var outCurves = new List<Curve>();
            foreach (var curve in crvs)
            {
                // Null or invalid curves yield null entries, so the output index keeps matching
                // the input index.
                if (curve is null || !curve.IsValid)
                {
                    outCurves.Add(null);
                    continue;
                }
                // Zero: keep the input as-is
                outCurves.Add(dist <= 0.0 ? curve : CurveExtend.ExtendEnd(curve, whichEnd, dist, pl));
            }

            DA.SetDataList(0, outCurves);
        }

        protected override System.Drawing.Bitmap Icon => Icons.Get("ExtendCrv");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// The GUID identifies the component in saved files and must stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("93bfdf60-31ef-40fe-b2e4-7c83f200bddd");
    }
}
