/*
 * Draws a preview of resolved bars over an optional muted section outline and produces no outputs.
 * SolveInstance turns the inputs into curves and appends them to shared fields.
 * BeforeSolveInstance empties those fields once per solution, so every data iteration in a
 * solution adds to the same preview. DrawViewportWires and ClippingBox only read the fields.
 * Section outlines are scaled from the section's own unit into the model unit and placed on the
 * given plane. Each bar gets a color chosen by its diameter and an optional dot label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Classes.Section;
using GH_Bridge.Parameters;
using GH_Bridge.Resources;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    public class RebarAssemblyViewerComponent : GH_Component
    {
        /// <summary>
        /// Neutral grey used for every section outline; bars are drawn in their diameter colors
        /// instead.
        /// </summary>
        private static readonly Color SectionColor = Color.FromArgb(170, 170, 170);

        /// <summary>
        /// True when any iteration of the current solution asked for labels, because SolveInstance
        /// ORs each iteration's value into it.
        /// </summary>
        private bool _showLabels;
        private List<Curve> _sectionCurves = new List<Curve>();
        /// <summary>
        /// One entry per drawable bar: its curve, its diameter color and the text for its dot
        /// label.
        /// </summary>
        private List<(Curve Wire, Color Color, string Label)> _bars = new List<(Curve, Color, string)>();

        public RebarAssemblyViewerComponent()
            : base("Transversal Viewer", "RbView",
                "Previews a Section (muted) with its resolved Bars overlaid, one standard color per bar diameter",
                "Bridge", "5. Transversal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec", "cross section, drawn muted for context (optional)", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pl", "must match the plane Bars were resolved on; defaults to WorldXY", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddGenericParameter("Bars", "Bars", "resolved bars (RbSec output)", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Labels", "Lbl", "Label each bar with its Mark and diameter (off by default - many dots slow the viewport down)", GH_ParamAccess.item, false);

            // Only Bars is required; Section may be absent, and Plane and Labels fall back to
            // WorldXY and false.
            pManager[3].Optional = true;
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }

        protected override void BeforeSolveInstance()
        {
            // Runs once before the solution's iterations, so the fields are reset here rather than
            // in SolveInstance; resetting there would keep only the last iteration's geometry.
            _showLabels = false;
            _sectionCurves = new List<Curve>();
            _bars = new List<(Curve, Color, string)>();
            base.BeforeSolveInstance();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Section? section = null;
            Plane plane = Plane.WorldXY;
            var bars = new List<RebarBar>();

            DA.GetData(0, ref section);
            DA.GetData(1, ref plane);

            bool showLabels = false;
            DA.GetData(3, ref showLabels);
            _showLabels |= showLabels;

            // With no Bars data the iteration stops here, so a Section on its own draws nothing.
            if (!DA.GetDataList(2, bars))
                return;

            if (section?.Value != null)
            {
                try
                {
                    var sectionUnit = section.Value.Unit;
                    var pts = new SectionGeometryResolver(section.Value).ResolveAll();
                    double modelScale = 1.0;
                    // Without an active document the section coordinates are used unscaled.
                    // Example: a section in millimetres shown in a metre model gives a scale of
                    // 0.001, so a point at (500, 300) lands at (0.5, 0.3) on the plane.
                    if (RhinoDoc.ActiveDoc != null)
                        modelScale = RhinoMath.UnitScale(SectionUnits.Parse(sectionUnit), RhinoDoc.ActiveDoc.ModelUnitSystem);

                    foreach (var loop in section.Value.Loops)
                    {
                        var poly = new List<Point3d>();
                        bool ok = true;
                        foreach (var pt in loop.Points)
                        {
                            // A loop with any point Id the resolver could not place is skipped
                            // whole rather than drawn with a gap.
                            if (!pts.TryGetValue(pt.Id, out var p)) { ok = false; break; }
                            poly.Add(SectionGeometryResolver.ToPoint3d(new Point2d(p.X * modelScale, p.Y * modelScale), plane));
                        }
                        if (!ok || poly.Count == 0) continue;
                        poly.Add(poly[0]); // close it
                        _sectionCurves.Add(new Polyline(poly).ToNurbsCurve());
                    }
                }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not draw Section context: " + ex.Message); }
            }

            foreach (var bar in bars)
            {
                // A curve needs at least two points, so null bars and shorter geometry are left
                // out of the preview without a message.
                if (bar?.Geometry == null || bar.Geometry.Count < 2) continue;
                var color = RebarColors.ForDiameter(bar.Diameter);
                // The label keeps up to three decimals after the Mark, so a diameter of 12.5 gives
                // "Ø12.5" and 12 gives "Ø12".
                _bars.Add((bar.Geometry.ToNurbsCurve(), color, $"{bar.Mark} Ø{bar.Diameter:0.###}"));
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            foreach (var c in _sectionCurves)
                args.Display.DrawCurve(c, SectionColor, 1);

            foreach (var bar in _bars)
            {
                args.Display.DrawCurve(bar.Wire, bar.Color, 3);
                if (!_showLabels) continue;

                // The dot sits halfway along the bar's length rather than at its parameter
                // midpoint, so uneven segments do not shift it.
                var mid = bar.Wire.PointAtNormalizedLength(0.5);
                args.Display.DrawDot(mid, bar.Label, bar.Color, Color.White);
            }
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                // Starts empty, so with nothing to draw the box stays empty; every section curve
                // and bar wire is unioned in.
                var box = BoundingBox.Empty;
                foreach (var c in _sectionCurves) box.Union(c.GetBoundingBox(false));
                foreach (var bar in _bars) box.Union(bar.Wire.GetBoundingBox(false));
                return box;
            }
        }

        protected override Bitmap Icon => Icons.Get("RbView");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("5a2e8c1f-6d4b-4e9a-8f13-9c7d2a5b6e14");
    }
}
