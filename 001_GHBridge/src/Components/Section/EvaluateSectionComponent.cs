/*
 * Grasshopper component that turns a section object into 3D geometry. It resolves every named
 * point to 2D coordinates, scales them from the section's own unit into the active Rhino
 * document's model units, and maps them onto the input plane. It then builds one outline curve per
 * loop, with a fillet or chamfer at each vertex, followed by one circle per circle entry. Any
 * unresolved point, failed outline or non-positive radius stops the solve with an error and sets
 * no outputs.
 */
using GH_Bridge.Classes.Section;
using GH_Bridge.Classes.Serialization;
using GH_Bridge.Parameters;
using GH_Bridge.Resources;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;
using System;
using System.Collections.Generic;

namespace GH_Bridge.Components.Section
{
    public class EvaluateSectionComponent : GH_Component
    {
        public EvaluateSectionComponent()
            : base("Evaluate Section", "EvalSec",
                "Evaluates a Section's geometry (outline curves, points) for preview or downstream use",
                "Bridge", "4. Model")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec", "cross section", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pl", "Where to place the section in 3D; defaults to the world XY plane", GH_ParamAccess.item, Plane.WorldXY);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Outline curves: one per loop, then one per circle (circular piers, round duct voids)", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "P", "All resolved section points (top-level and loop points)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Section ghSection = null;
            Plane plane = Plane.WorldXY;
            // With no section input the solve ends silently, while a missing plane leaves the
            // WorldXY default in place.
            if (!DA.GetData(0, ref ghSection)) return;
            DA.GetData(1, ref plane);

            if (ghSection?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Section input is null.");
                return;
            }

            IReadOnlyDictionary<string, Point2d> resolved;
            try
            {
                // The resolver returns a map from point id to 2D coordinate, and every later
                // lookup of loop points, circle centres and the point output reads from this
                // single map.
                resolved = new SectionGeometryResolver(ghSection.Value).ResolveAll();
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not resolve section geometry: {ex.Message}");
                return;
            }

            // With no active document the factor stays 1 and coordinates pass through unscaled;
            // for example, a section in millimetres placed in a metre model gives 0.001, so x =
            // 500 becomes 0.5.
            double unitFactor = 1.0;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                unitFactor = RhinoMath.UnitScale(SectionUnits.Parse(ghSection.Value.Unit), doc.ModelUnitSystem);
            }
            // The lookup evaluates the R, F and Radius expressions against the section's own
            // variables.
            ExpressionEvaluator.DictionaryLookup lookup = new ExpressionEvaluator.DictionaryLookup(ghSection.Value.Variables);

            List<Curve> outlines = new List<Curve>();
            foreach (SectionLoop loop in ghSection.Value.Loops)
            {
                List<Point3d> pts = new List<Point3d>();
                // Fillet and chamfer lists stay index-aligned with pts, so entry i belongs to
                // vertex i; a missing R or F counts as 0 for that vertex.
                List<double> fillets = new List<double>();
                List<double> chamfers = new List<double>();
                foreach (SectionPoint point in loop.Points)
                {
                    // One unresolved id aborts the whole solve, and curves already built are
                    // discarded.
                    if (!resolved.TryGetValue(point.Id, out Point2d xy))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Point \"{point.Id}\" in loop \"{loop.Id ?? loop.Type.ToString()}\" did not resolve.");
                        return;
                    }
                    pts.Add(SectionGeometryResolver.ToPoint3d(new Point2d(xy.X * unitFactor, xy.Y * unitFactor), plane));
                    fillets.Add((point.R?.Resolve(lookup) ?? 0) * unitFactor);
                    chamfers.Add((point.F?.Resolve(lookup) ?? 0) * unitFactor);
                }
                try
                {
                    // A non-null warning means the curve was still built, so it is reported and
                    // the outline is kept.
                    Curve outline = SectionLoopFillet.BuildLoopCurve(pts, fillets, chamfers, out string warning);
                    if (warning != null)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Loop \"{loop.Id ?? loop.Type.ToString()}\": {warning}");
                    outlines.Add(outline);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not build outline for loop \"{loop.Id ?? loop.Type.ToString()}\": {ex.Message}");
                    return;
                }
            }

            foreach (SectionCircle circle in ghSection.Value.Circles)
            {
                string circleId = circle.Id ?? "circle";
                // Checking for a null point and an empty id first keeps the dictionary lookup from
                // receiving a null key.
                if (circle.Point == null || string.IsNullOrEmpty(circle.Point.Id) || !resolved.TryGetValue(circle.Point.Id, out Point2d center))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Circle \"{circleId}\": its center point did not resolve.");
                    return;
                }
                double radius = circle.Radius.Resolve(lookup) * unitFactor;
                // The radius is checked after scaling, so a zero or negative expression result
                // stops the solve.
                if (radius <= 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Circle \"{circleId}\": radius must be > 0.");
                    return;
                }
                Point3d centerPoint = SectionGeometryResolver.ToPoint3d(new Point2d(center.X * unitFactor, center.Y * unitFactor), plane);
                // The circle uses the input plane's axes at the mapped centre, so it lies in the
                // same plane as the loop outlines.
                outlines.Add(new Circle(new Plane(centerPoint, plane.XAxis, plane.YAxis), radius).ToNurbsCurve());
            }

            List<Point3d> points3d = new List<Point3d>();
            // Every resolved point is output, including ones that no loop uses, in the
            // dictionary's enumeration order.
            foreach (Point2d p in resolved.Values)
                points3d.Add(SectionGeometryResolver.ToPoint3d(new Point2d(p.X * unitFactor, p.Y * unitFactor), plane));

            DA.SetDataList(0, outlines);
            DA.SetDataList(1, points3d);
        }

        protected override System.Drawing.Bitmap Icon => Icons.Get("EvalSec");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("3db8e307-c532-48ba-81b8-c02053c9832f");
    }
}
