/*
 * Rebuilds one curve as a fitted chain of lines and arcs. The tolerance is converted from
 * millimetres to model units, and the curve is either used directly as a polyline or sampled into
 * one. ArcFit.Fit then produces the result, and its segment count is reported alongside it.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Curves;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    public class FitArcsComponent : GH_Component
    {
        public FitArcsComponent()
            : base("Fit Arcs", "RbArc",
                "Rebuilds dense bar polylines as a few lines and true arcs within a tolerance (default 1 mm), for a clean export to Revit",
                "Bridge", "6. Longitudinal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C",
                "Bar curves to rebuild (polylines through every station, e.g. RbGroup's Geometry)",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "Tol",
                "Maximum deviation from the original points, in millimetres",
                GH_ParamAccess.item, 1.0);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C",
                "Rebuilt curves: one line, one arc, or a chain of lines and arcs", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Segments", "N",
                "Number of lines/arcs in each rebuilt curve", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve curve = null;
            double tolMm = 1.0;
            if (!DA.GetData(0, ref curve) || curve == null) return;
            DA.GetData(1, ref tolMm);
            // Zero or negative tolerances are rejected before any sampling or fitting.
            if (tolMm <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerance must be > 0.");
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            double scale = doc != null ? RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem) : 1.0;
            // For example, 1 mm in a metre model becomes 0.001.
            double tol = tolMm * scale;

            // The fitter works from a polyline: an RbGroup geometry is one already,
            // anything else gets sampled densely first.
            if (!curve.TryGetPolyline(out var pl))
            {
                // Sampling at a quarter of the fitting tolerance keeps the sampled points much
                // closer to the curve than the deviation the fitter is allowed.
                var tess = curve.ToPolyline(tol * 0.25, 0, 0, 0);
                if (tess == null || !tess.TryGetPolyline(out pl))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Could not sample this curve - passed through unchanged.");
                    // When no polyline can be obtained, the input goes out unchanged and counts as
                    // a single segment.
                    DA.SetData(0, curve);
                    DA.SetData(1, 1);
                    return;
                }
            }

            var fit = ArcFit.Fit(pl, tol);
            // A null fit leaves both outputs empty for this item.
            if (fit == null) return;

            DA.SetData(0, fit);
            // A PolyCurve reports its own segment count, and any other single curve, such as one
            // line or one arc, counts as 1.
            DA.SetData(1, fit is PolyCurve pc ? pc.SegmentCount : 1);
        }

        protected override Bitmap Icon => Resources.Icons.Get("RbArc");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => new Guid("5747a442-27f0-4634-a853-876fdeb53aae");
    }
}
