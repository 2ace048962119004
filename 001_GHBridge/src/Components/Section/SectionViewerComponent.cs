/*
 * Previews a section's outline in the viewport with per-role colors. Each solve iteration resolves
 * the section's named points and scales them from the section's unit into model units. It places
 * them on the input plane, builds one outline curve per loop, and appends curves and labeled dots
 * to per-solution lists that DrawViewportWires and ClippingBox read afterwards.
 * BeforeSolveInstance clears those lists, because SolveInstance only appends to them. Loops
 * collections are tracked by reference, so separate templates across iterations get separate color
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Section;
using GH_Bridge.Classes.Serialization;
using GH_Bridge.Parameters;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Section
{
    /// <summary>
    /// Viewer-only (no Rhino model geometry): draws the section outline in the
    /// viewport with each point colored by its role - green=outer, red=inner,
    /// purple=TOPC/BOTC origin, navy=any other resolved point - plus the Id label.
    /// </summary>
    public class SectionViewerComponent : GH_Component
    {
        // viewer-only colors
        private static readonly Color OuterColor = Color.FromArgb(139, 216, 22);
        private static readonly Color InnerColor = Color.FromArgb(225, 37, 27);
        private static readonly Color OriginColor = Color.FromArgb(128, 0, 128);
        private static readonly Color OtherColor = Color.FromArgb(2, 63, 128);

        // loops whose own template instance hasn't been seen yet get these (main template keeps outer/inner)
        private static readonly (Color Outer, Color Inner)[] AdheredColors =
        {
            (Color.FromArgb(240, 140, 0),  Color.FromArgb(150,  70, 0)),  // orange
            (Color.FromArgb(0, 160, 230),  Color.FromArgb(0,   80, 160)), // cyan
            (Color.FromArgb(230, 200, 0),  Color.FromArgb(128, 110, 0)),  // yellow
            (Color.FromArgb(26, 188, 156), Color.FromArgb(10,  100,  85)) // teal
        };

        /// <summary>
        /// Set while solving if any iteration asks for labels, and read only when drawing.
        /// </summary>
        private bool _showLabels;
        private List<(Curve Curve, Color Color)> _curves = new List<(Curve Curve, Color Color)>();
        private List<(string Id, Point3d Location, Color Fill, Color Text)> _labels =
            new List<(string Id, Point3d Location, Color Fill, Color Text)>();
        /// <summary>
        /// Distinct Loops collections seen in this solution, in first-seen order; a collection's
        /// index here picks its color pair.
        /// </summary>
        private List<object> _templates = new List<object>();

        public SectionViewerComponent()
            : base("Section Viewer", "SecView",
                "Previews a Section with its own colors (Outer=green, Inner=red, TOPC/BOTC=purple, other points=navy) and every point Id labeled",
                "Bridge", "4. Model") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec", "cross section", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pl", "Where to place the section in 3D; defaults to the world XY plane",
                GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddBooleanParameter("Labels", "Lbl",
                "Show every point as a labeled dot (off by default - many dots slow the viewport down)",
                GH_ParamAccess.item, false);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Outline curves, one per loop (same as EvalSec)", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "P", "All resolved section points", GH_ParamAccess.list);
            // With both outputs hidden, the colored drawing in DrawViewportWires is the only
            // preview of these curves and points.
            pManager.HideParameter(0);
            pManager.HideParameter(1);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // SolveInstance runs once per data item and appends to these lists, so they are
            // emptied here; otherwise the previous solution's geometry would keep being drawn.
            _curves = new List<(Curve, Color)>();
            _labels = new List<(string, Point3d, Color, Color)>();
            _templates = new List<object>();
            _showLabels = false;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Section goo = null;
            var plane = Plane.WorldXY;
            if (!DA.GetData(0, ref goo)) return;

            DA.GetData(1, ref plane);
            bool labels = false;
            DA.GetData(2, ref labels);
            // Because of the OR, a single true among the iterations turns labels on for every
            // section drawn.
            _showLabels |= labels;

            if (goo?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Section input is null.");
                return;
            }

            IReadOnlyDictionary<string, Point2d> resolved;
            // A resolver failure ends only this iteration; other items still solve.
            try { resolved = new SectionGeometryResolver(goo.Value).ResolveAll(); }
            catch (System.Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not resolve section geometry: " + ex.Message);
                return;
            }

            double unitScale = 1.0;
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
                unitScale = RhinoMath.UnitScale(SectionUnits.Parse(goo.Value.Unit), doc.ModelUnitSystem);

            var lookup = new ExpressionEvaluator.DictionaryLookup(goo.Value.Variables);

            // Comparison is by reference: sections sharing one Loops object share colors, while an
            // equal but separate collection counts as a new template.
            int tplIdx = _templates.FindIndex(t => ReferenceEquals(t, goo.Value.Loops));
            if (tplIdx < 0)
            {
                tplIdx = _templates.Count;
                _templates.Add(goo.Value.Loops);
            }
            Color loopOuter, loopInner;
            if (tplIdx == 0)
            {
                loopOuter = OuterColor;
                loopInner = InnerColor;
            }
            else
            {
                // The first template keeps green and red, and later ones cycle through the four
                // pairs: index 1 gets orange, and index 5 gets orange again.
                var c = AdheredColors[(tplIdx - 1) % AdheredColors.Length];
                loopOuter = c.Outer;
                loopInner = c.Inner;
            }

            // Maps each point Id to the type of its loop, ignoring case; an Id repeated in several
            // loops keeps the type of the last one.
            var loopTypeById = new Dictionary<string, LoopType>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var l in goo.Value.Loops)
                foreach (var p in l.Points)
                    loopTypeById[p.Id] = l.Type;

            var curves = new List<Curve>();
            foreach (var loop in goo.Value.Loops)
            {
                var pts = new List<Point3d>();
                var rs = new List<double>();
                var fs = new List<double>();
                foreach (var sp in loop.Points)
                {
                    if (!resolved.TryGetValue(sp.Id, out var p))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Point \"{sp.Id}\" in loop \"{loop.Id ?? loop.Type.ToString()}\" did not resolve.");
                        // Any unresolved point ends this iteration before the outputs are set.
                        return;
                    }
                    pts.Add(SectionGeometryResolver.ToPoint3d(
                        new Point2d(p.X * unitScale, p.Y * unitScale), plane));
                    // A missing radius or chamfer value counts as 0, and both are scaled like the
                    // coordinates.
                    rs.Add((sp.R?.Resolve(lookup) ?? 0) * unitScale);
                    fs.Add((sp.F?.Resolve(lookup) ?? 0) * unitScale);
                }
                // Empty loops produce no curve.
                if (pts.Count == 0) continue;

                try
                {
                    // BuildLoopCurve takes one radius and one chamfer value per position. A
                    // non-null note is reported as a warning, but the curve is still used.
                    Curve outline = SectionLoopFillet.BuildLoopCurve(pts, rs, fs, out var filletNote);
                    if (filletNote != null)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Loop \"{loop.Id ?? loop.Type.ToString()}\": {filletNote}");
                    curves.Add(outline);
                    _curves.Add((outline, loop.Type == LoopType.Outer ? loopOuter : loopInner));
                }
                catch (System.Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Could not build outline for loop \"{loop.Id ?? loop.Type.ToString()}\": {ex.Message}");
                    return;
                }
            }

            var allPoints = new List<Point3d>();
            // Every resolved point is output and labeled, including points that belong to no loop.
            foreach (var kv in resolved)
            {
                var loc = SectionGeometryResolver.ToPoint3d(
                    new Point2d(kv.Value.X * unitScale, kv.Value.Y * unitScale), plane);
                allPoints.Add(loc);

                Color fill, text = Color.White;
                bool isOrigin = string.Equals(kv.Key, "TOPC", System.StringComparison.OrdinalIgnoreCase)
                             || string.Equals(kv.Key, "BOTC", System.StringComparison.OrdinalIgnoreCase);
                // The origin names win over loop membership. Outer-loop points get black text on
                // the lighter outer color, and all others get white text.
                if (isOrigin) fill = OriginColor;
                else if (loopTypeById.TryGetValue(kv.Key, out var lt) && lt == LoopType.Outer) { fill = loopOuter; text = Color.Black; }
                else if (loopTypeById.ContainsKey(kv.Key)) fill = loopInner;
                else fill = OtherColor;

                _labels.Add((kv.Key, loc, fill, text));
            }

            DA.SetDataList(0, curves);
            DA.SetDataList(1, allPoints);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Curves are always drawn at width 2; dots appear only if some iteration enabled
            // labels.
            foreach (var (curve, color) in _curves)
                args.Display.DrawCurve(curve, color, 2);

            if (!_showLabels) return;
            foreach (var (id, loc, fill, text) in _labels)
                args.Display.DrawDot(loc, id, fill, text);
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                // Only the curves define the box, so it stays empty when no curve was built.
                var bbox = BoundingBox.Empty;
                foreach (var (curve, _) in _curves)
                    bbox.Union(curve.GetBoundingBox(false));
                return bbox;
            }
        }

        protected override Bitmap Icon => Resources.Icons.Get("SecView");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("7b1d4e9a-3f6c-4a82-9d05-2e8f1c6b4a70");
    }
}
