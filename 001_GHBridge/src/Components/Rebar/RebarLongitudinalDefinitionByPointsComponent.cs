/*
 * Turns a list of free points into longitudinal bar definitions, one per point, all sharing a Mark
 * and Diameter. Each point's X and negated Y become a FixedPoint anchor. The assemble component
 * places that anchor at every station with no cover, rail or unit conversion, and it drops Z.
 */
using System;
using System.Collections.Generic;
using GH_Bridge.Classes.Rebar;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>
    /// Longitudinal package defined by free points instead of point-IDs: one shared
    /// Mark/Diameter, applied to each point the user scatters — bypasses the
    /// cross-section's own structured rail and places bars at the points' own X/Y
    /// coordinates directly.
    /// </summary>
    public class RebarLongitudinalDefinitionByPointsComponent : GH_Component
    {
        public RebarLongitudinalDefinitionByPointsComponent()
          : base("Longitudinal By Points", "RbLongP",
                "Defines a package of longitudinal bars (one Mark/Diameter) placed at literal Section-local coordinates",
                "Bridge", "6. Longitudinal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Mark", "Mk", "shared mark for the whole package, e.g. \"RL-01\"",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Diameter", "Ø", "bar diameter, shared by the whole package",
                GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "Pts",
                "one point per bar, already in the Rhino document's own units (no Section input to convert from) - X is the section's local horizontal axis, Y is vertical as seen on screen (positive up), origin = the section's TOPC; Z is ignored",
                GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "one longitudinal bar definition per point in the package", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Count", "N", "how many bars this package generated", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string mark = null;
            var diameter = 0.0;
            var points = new List<Point3d>();

            // All three inputs are required: a missing one ends the solve quietly, and an empty
            // Mark, a non-positive Diameter or an empty point list reports an error.
            if (!DA.GetData(0, ref mark)) return;
            if (!DA.GetData(1, ref diameter)) return;
            if (!DA.GetDataList(2, points)) return;

            if (string.IsNullOrWhiteSpace(mark)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mark is empty."); return; }
            if (diameter <= 0.0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameter must be > 0."); return; }
            if (points.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Points is empty."); return; }

            var result = new List<RebarLongitudinalBarDefinition>();
            // Points are neither filtered nor deduplicated, so N always equals the number of
            // points and duplicate points produce duplicate bars.
            foreach (var p in points)
            {
                // Example: the point (0.4, -0.6, 5) gives FixedY 0.4 and FixedZ 0.6, and Z plays
                // no part. Offset is 0 because FixedPoint anchors bypass the cover rail in the
                // assemble step.
                result.Add(new RebarLongitudinalBarDefinition
                {
                    Id = mark.Trim(),

                    // Y negated into FixedZ: the section's own vertical axis runs
                    // OPPOSITE to Grasshopper's own world Y.
                    Anchor = new RebarAnchor { Mode = RebarAnchorMode.FixedPoint, FixedY = p.X, FixedZ = -p.Y },
                    Diameter = diameter,
                    Offset = 0.0
                });
            }

            DA.SetDataList(0, result);
            DA.SetData(1, result.Count);
        }

        protected override System.Drawing.Bitmap Icon { get { return Resources.Icons.Get("RbLongDefP"); } }
        public override GH_Exposure Exposure { get { return GH_Exposure.primary; } }
        public override Guid ComponentGuid
        {
            // Grasshopper identifies this component in saved definitions by this Guid, so changing
            // it breaks existing files.
            get { return new Guid("2b6e9a3d-7f14-4c9a-8e2b-5d3f7a1c6e9b"); }
        }
    }
}
