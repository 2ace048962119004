/*
 * Turns longitudinal bar definitions into 3D rebar polylines that run through a sequence of
 * station planes. At each station it picks a Section, either one broadcast to all stations or one
 * per plane, and scales its resolved 2D points into model units. It then builds or reuses a
 * cover-offset rail for each loop and cover distance that a bar anchors to, resolves every bar's
 * anchor on that rail and maps the 2D position onto the station plane. Points collect per bar in
 * plane order, and only bars that resolved at every station become polylines. The rails built at
 * each station are output as closed curves, one branch per station, next to the first Section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_Bridge.Classes.Curves;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Classes.Section;
using GH_Bridge.Parameters;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    public class RebarLongitudinalAssembleComponent : GH_Component
    {
        public RebarLongitudinalAssembleComponent()
            : base("Longitudinal Assemble", "RbLongAsm",
                "Resolves each longitudinal bar's anchor against every station's cover-offset rail and joins the points into a polyline",
                "Bridge", "6. Longitudinal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec",
                "cross section(s) - one Section broadcasts across every station, or a list matching Plane one-to-one for a tapering run",
                GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "Pl",
                "one Plane per station, in order along the run; with nothing wired, defaults to a single WorldXY station (same as RbSec)",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("Cover", "Cov", "CoverExterior/CoverInterior bundle (RbCov output)", GH_ParamAccess.item);
            pManager.AddGenericParameter("Bars", "Bars", "longitudinal bar definitions (RbLong output)", GH_ParamAccess.list);

            // Only Plane is optional; an unwired Plane is caught later by adding a single WorldXY
            // plane, so an empty plane list never reaches the station loop.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec",
                "the first station's Section, passed through - wire straight into the viewer's Section input (RbView / RbLongView) instead of cabling it separately",
                GH_ParamAccess.item);
            pManager.AddCurveParameter("Cover", "Cov",
            "the cover-offset rail(s) actually used by the resolved bars, one branch per station - wire into Rebar Longitudinal Viewer's Cover input",
    GH_ParamAccess.tree);
            pManager.AddGenericParameter("Bars", "Bars", "resolved bar geometry, one per longitudinal bar", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var sections = new List<GH_Section>();
            var planes = new List<Plane>();
            RebarCoverSpec cover = null;
            var barDefs = new List<RebarLongitudinalBarDefinition>();

            // Section, Cover and Bars are required, and if any of them fails to read the solve
            // ends here quietly with no outputs set. The result of reading Plane is ignored
            // because an empty plane list is handled afterwards.
            if (!DA.GetDataList(0, sections)) return;
            DA.GetDataList(1, planes);
            if (!DA.GetData(2, ref cover)) return;
            if (!DA.GetDataList(3, barDefs)) return;

            if (barDefs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Bars input has no bar definitions - nothing to resolve (check RbLong's own N output upstream).");
                return;
            }

            // Defaulting happens before the count check below. A single Section with no planes
            // therefore runs as one WorldXY station, while several Sections with no planes fail
            // that check.
            if (planes.Count == 0) planes.Add(Plane.WorldXY);
            if (cover == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cover input is null."); return; }
            var rawExterior = cover.CoverExterior;
            var rawInterior = cover.CoverInterior;

            // Example: 3 planes accept either 1 Section, used at all three, or exactly 3, matched
            // by index; 2 Sections against 3 planes stop with an error.
            if (sections.Count != 1 && sections.Count != planes.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Section has {sections.Count} item(s) but Plane has {planes.Count} - feed either a single Section (broadcast to every station) or one per Plane.");
                return;
            }

            // With no active Rhino document the scale stays 1 and section coordinates are used as
            // they are.
            var doc = RhinoDoc.ActiveDoc;

            // Ordered accumulators, shared across every station.
            var pointsPerBar = barDefs.ToDictionary(b => b, _ => new List<Point3d>());
            var railCurvesPerStation = new DataTree<Curve>();
            // A return inside this loop abandons every station and sets no output, while a
            // continue only skips one bar at one station.
            for (var i = 0; i < planes.Count; i++)
            {
                var section = sections.Count == 1 ? sections[0] : sections[i];
                if (section?.Value == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Section at station {i} is null."); return; }

                var scale = 1.0;
                // UnitScale gives the factor from the section's parsed unit to the model unit: a
                // millimetre section in a metre model gives 0.001, so a point at (2500, -800)
                // becomes (2.5, -0.8).
                if (doc != null)
                    scale = RhinoMath.UnitScale(SectionUnits.Parse(section.Value.Unit), doc.ModelUnitSystem);

                IReadOnlyDictionary<string, Point2d> allPoints;
                try
                {
                    allPoints = new SectionGeometryResolver(section.Value).ResolveAll();
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Station {i}: could not resolve section geometry: {ex.Message}");
                    return;
                }

                // Converted once per station, reused by every anchor/rail this station resolves.
                var localPoints = allPoints.ToDictionary(
                    kv => kv.Key,
                    kv => new Point2d(kv.Value.X * scale, kv.Value.Y * scale),
                    StringComparer.OrdinalIgnoreCase);

                // The key pairs the loop with its total cover distance, so bars on one loop with
                // different Offset values get separate rails. The cache starts empty at every
                // station because rails depend on that station's Section and scale.
                var railCache = new Dictionary<(SectionLoop Loop, double CoverAlong), RebarRail>();
                foreach (var def in barDefs)
                {
                    Point2d pos;
                    if (def.Anchor.Mode == RebarAnchorMode.FixedPoint)
                    {
                        pos = new Point2d(def.Anchor.FixedY, def.Anchor.FixedZ); //no section-local conversion: already in the viewer's own Grasshopper-point space (applied to every station - fixed, not per-station)
                    }
                    else
                    {
                        // Vertex and edge anchors need the loop that holds their Id(s). FixedPoint
                        // never reaches here.
                        var loop = FindLoop(section.Value, def.Anchor);
                        if (loop == null)
                        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Bar \"{def.Id}\": anchor \"{def.Anchor}\" not found on any loop at station {i}."); continue; }

                        // Only the Outer loop type takes the exterior cover and every other loop
                        // type takes the interior one. Example: an exterior cover of 0.05 plus a
                        // bar Offset of 0.02 gives a rail 0.07 from the face.
                        var isExterior = loop.Type == LoopType.Outer;
                        var coverAlong = (isExterior ? rawExterior : rawInterior) + def.Offset;
                        var key = (loop, coverAlong);

                        // Built once per distinct loop+cover-distance this station, reused by every bar anchored to it.
                        if (!railCache.TryGetValue(key, out var rail))
                        {
                            try
                            {
                                // Build warnings are forwarded as component warnings. A throw
                                // skips only this bar, and because nothing is cached, the next bar
                                // with the same key tries the build again.
                                rail = RebarRailBuilder.Build(loop, localPoints, coverAlong,
                                    msg => AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg));
                            }
                            catch (Exception ex)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                    $"Station {i}: could not build rail for loop \"{loop.Id ?? loop.Type.ToString()}\" at cover {coverAlong:0.###} (Bar \"{def.Id}\"): {ex.Message}");
                                continue;
                            }
                            railCache[key] = rail;
                        }

                        try
                        {
                            // The conversion below assigns a new RebarAnchor to this local
                            // variable, so def.Anchor stays unchanged for the later stations.
                            var anchor = def.Anchor;
                            // RbLong/RbLongN measure Value on the package's rail without the cover: carried over as a
                            // share of that edge, the bars keep their place between From and To on this cover rail.
                            if (anchor.Mode == RebarAnchorMode.EdgeDistanceExtended)
                                anchor = new RebarAnchor { Mode = RebarAnchorMode.EdgeFraction, PointId = anchor.PointId, EdgeToId = anchor.EdgeToId,
                                    Value = anchor.Value / RebarLongitudinalEdge.ResolveLength(section.Value, anchor.PointId, anchor.EdgeToId, def.Offset, null) };
                            pos = RebarAnchorResolver.ResolveAnchorPoint(rail, anchor);
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Bar \"{def.Id}\" at station {i}: {ex.Message}");
                            continue;
                        }
                    }

                    // Points are appended in station order, and that order becomes the vertex
                    // order of the bar's polyline. A FixedPoint bar brings the same 2D position to
                    // every station, so it follows the planes alone.
                    pointsPerBar[def].Add(SectionGeometryResolver.ToPoint3d(pos, planes[i]));
                }

                // A station's rails go to branch {i}. A station whose bars are all FixedPoint, or
                // whose rails all failed, adds no branch.
                var path = new GH_Path(i);
                foreach (var cachedRail in railCache.Values)
                {
                    var railPoints = cachedRail.Points.Select(rp => SectionGeometryResolver.ToPoint3d(rp.Position, planes[i])).ToList();
                    if (railPoints.Count == 0) continue;
                    // Repeating the first point closes the rail's loop.
                    railPoints.Add(railPoints[0]);
                    railCurvesPerStation.Add(new Polyline(railPoints).ToNurbsCurve(), path);
                }
            }

            var bars = new List<RebarBar>();
            foreach (var def in barDefs)
            {
                var pts = pointsPerBar[def];
                // A bar skipped at any station has fewer points than planes and is left out here,
                // with only its earlier per-station error to show for it.
                if (pts.Count != planes.Count) continue;
                bars.Add(new RebarBar { Mark = def.Id, Diameter = def.Diameter, Geometry = new Polyline(pts) });
            }

            DA.SetData(0, sections[0]); // already a GH_Section, ready for RbView/RbLongView's Section input
            DA.SetDataTree(1, railCurvesPerStation);
            DA.SetDataList(2, bars);
        }

        /// <summary>
        /// Returns the first loop, in section order, containing PointId, compared
        /// case-insensitively. Except in Vertex mode, EdgeToId must be on that same loop too.
        /// Returns null if no loop qualifies.
        /// </summary>
        private static SectionLoop FindLoop(Classes.Section.Section section, RebarAnchor anchor)
        {
            foreach (var loop in section.Loops)
            {
                if (!loop.Points.Any(p => string.Equals(p.Id, anchor.PointId, StringComparison.OrdinalIgnoreCase))) continue;
                if (anchor.Mode == RebarAnchorMode.Vertex) return loop;

                // Edge anchors: EdgeToId must also belong to this same loop.
                if (loop.Points.Any(p => string.Equals(p.Id, anchor.EdgeToId, StringComparison.OrdinalIgnoreCase))) return loop;
            }
            return null;
        }

        protected override System.Drawing.Bitmap Icon =>
            Resources.Icons.Get("RbLongAsm");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this Guid, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("8d7bfcde-c80a-49b3-852f-745927a12052");
    }
}
