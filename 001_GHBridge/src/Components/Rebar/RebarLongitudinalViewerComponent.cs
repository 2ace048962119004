/*
 * Draws a preview of longitudinal bars over an optional cross-section outline and optional cover
 * rails, and has no outputs. BeforeSolveInstance empties the cached geometry. Each SolveInstance
 * call then adds section loops, cover curves and per-bar station points to that cache.
 * DrawViewportWires draws from the cache, and ClippingBox reads it to size the preview. Geometry
 * from several iterations of one solution builds up until the next solution resets it.
 */
using System.Drawing;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Classes.Section;
using GH_Bridge.Parameters;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>Previews the longitudinal bars over a Section: a thin muted line and a point dot per bar
    /// station, one standard colour per bar diameter, optionally labelled with the Mark.</summary>
    public class RebarLongitudinalViewerComponent : GH_Component
    {
        /// <summary>
        /// Section context is drawn one pixel wide in this grey. Cover rails are drawn two pixels
        /// wide in magenta.
        /// </summary>
        private static readonly Color SectionColor = Color.FromArgb(170, 170, 170);
        private static readonly Color CoverColor = Color.FromArgb(255, 0, 149);   // Hi-Magenta: cover rails

        /// <summary>
        /// These fields are written only by SolveInstance and read by the draw and clipping-box
        /// overrides. They hold everything gathered since the last BeforeSolveInstance.
        /// </summary>
        private bool _showLabels;
        private List<Curve> _sectionCurves = new List<Curve>();
        private List<Curve> _coverCurves = new List<Curve>();
        /// <summary>
        /// Each entry holds one bar's station points copied into an array, its diameter colour and
        /// its label text.
        /// </summary>
        private List<(Point3d[] Positions, Color Color, string Label)> _bars = new List<(Point3d[], Color, string)>();

        public RebarLongitudinalViewerComponent()
            : base("Longitudinal Viewer", "RbLongView",
                "Previews a Section (muted) with a longitudinal package's Bars overlaid as per-station point dots, "
                + "one standard color per bar diameter",
                "Bridge", "6. Longitudinal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec", "cross section, drawn muted for context (optional)", GH_ParamAccess.item);   // 0
            pManager.AddPlaneParameter("Plane", "Pl", "plane the Section context is drawn on; defaults to WorldXY",
                GH_ParamAccess.item, Plane.WorldXY);                                                                                      // 1
            pManager.AddCurveParameter("Cover", "Cov", "cover-offset rail(s) (RbLongAsm's Cover output), drawn in magenta (optional)",    // 2
                GH_ParamAccess.tree);
            pManager.AddGenericParameter("Bars", "Bars", "resolved longitudinal bars (RbLongAsm output)", GH_ParamAccess.list);           // 3
            pManager.AddBooleanParameter("Labels", "Lbl", "Label each bar with its Mark and diameter (off by default - many dots slow "    // 4
                + "the viewport down)", GH_ParamAccess.item, false);
            // Bars is the only required input. If it yields nothing, SolveInstance returns before
            // any cover or section geometry is added, so nothing is previewed at all.
            pManager[4].Optional = true;
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        { }

        protected override void BeforeSolveInstance()
        {
            // Clearing here rather than in SolveInstance lets iterations of the same solution add
            // to the lists instead of overwriting each other.
            _showLabels = false;
            _sectionCurves = new List<Curve>();
            _coverCurves = new List<Curve>();
            _bars = new List<(Point3d[], Color, string)>();
            base.BeforeSolveInstance();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Section section = null;
            Plane plane = Plane.WorldXY;
            GH_Structure<GH_Curve> coverTree;
            List<RebarBar> bars = new List<RebarBar>();

            DA.GetData(0, ref section);
            DA.GetData(1, ref plane);
            DA.GetDataTree(2, out coverTree);
            bool labels = false;
            DA.GetData(4, ref labels);
            // The flag is OR-ed across iterations, so one iteration with Labels true turns on
            // labels for every bar in the preview.
            _showLabels |= labels;
            if (!DA.GetDataList(3, bars)) return;

            // The cover tree is flattened whatever its branch layout. Entries that are not curves,
            // or hold no curve, are skipped.
            foreach (IGH_Goo goo in coverTree.AllData(true))
                if (goo is GH_Curve ghCurve && ghCurve.Value != null)
                    _coverCurves.Add(ghCurve.Value);

            // the Section outline, in model units, on the preview plane
            if (section?.Value != null)
            {
                try
                {
                    // ResolveAll maps point ids to 2D coordinates in the section's own unit. The
                    // loops below look their points up by id.
                    var points = new SectionGeometryResolver(section.Value).ResolveAll();
                    var doc = RhinoDoc.ActiveDoc;
                    // Scales section units to model units, for example 0.001 for a section in
                    // millimetres in a metre model. Without an active document, coordinates are
                    // used unscaled.
                    double scale = doc != null
                        ? RhinoMath.UnitScale(SectionUnits.Parse(section.Value.Unit), doc.ModelUnitSystem)
                        : 1.0;

                    foreach (var loop in section.Value.Loops)
                    {
                        var pts = new List<Point3d>();
                        bool closed = true;
                        foreach (var sp in loop.Points)
                        {
                            // If any point of a loop fails to resolve, the whole loop is dropped
                            // rather than drawn open or with gaps.
                            if (!points.TryGetValue(sp.Id, out var p2)) { closed = false; break; }
                            pts.Add(SectionGeometryResolver.ToPoint3d(
                                new Point2d(p2.X * scale, p2.Y * scale), plane));
                        }
                        if (!closed || pts.Count == 0) continue;
                        // Repeating the first point closes the polyline.
                        pts.Add(pts[0]);
                        _sectionCurves.Add(new Polyline(pts).ToNurbsCurve());
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only loses the context outline. The bars below are still
                    // collected.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Could not draw Section context: " + ex.Message);
                }
            }

            foreach (RebarBar bar in bars)
            {
                // Bars with no stations are skipped.
                if (bar?.Geometry == null || bar.Geometry.Count == 0) continue;
                var color = RebarColors.ForDiameter(bar.Diameter);
                // The label joins the Mark and the diameter with up to three decimals. Mark B1
                // with diameter 12.5 gives "B1 Ø12.5", and diameter 16 gives "B1 Ø16".
                _bars.Add((bar.Geometry.ToArray(), color,
                    $"{bar.Mark} Ø{bar.Diameter:0.###}"));
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            foreach (var curve in _sectionCurves)
                args.Display.DrawCurve(curve, SectionColor, 1);

            foreach (var curve in _coverCurves)
                args.Display.DrawCurve(curve, CoverColor, 2);

            foreach (var (positions, color, label) in _bars)
            {
                foreach (var p in positions)
                    args.Display.DrawPoint(p, PointStyle.RoundSimple, 6, color);
                // With labels on, a text dot is drawn at every station, not once per bar.
                if (_showLabels)
                    foreach (var p in positions)
                        args.Display.DrawDot(p, label, color, Color.White);
            }
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                // Starts empty and grows to cover every section curve, cover rail and bar station,
                // so the viewport does not clip any of the preview.
                var box = BoundingBox.Empty;
                foreach (var curve in _sectionCurves) box.Union(curve.GetBoundingBox(false));
                foreach (var curve in _coverCurves) box.Union(curve.GetBoundingBox(false));
                foreach (var (positions, _, _) in _bars)
                    foreach (var p in positions)
                        box.Union(new BoundingBox(p, p));
                return box;
            }
        }

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("RbLongView");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("2f6a9d3c-1b8e-4c7a-9d5f-6e2c8b4a3f70");
    }
}
