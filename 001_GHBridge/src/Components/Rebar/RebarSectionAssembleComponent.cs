/*
 * Builds one reinforcing-bar polyline per bar definition on a single cross-section station. The
 * section's resolved 2D points are first scaled into the document's unit. Each loop is then offset
 * by its cover into a rail, and each bar is matched to the first rail that holds all of its named
 * anchors. The bar's path is resolved on that rail, extended with hook legs, and mapped onto the
 * placement plane. Bars that fail are reported and skipped one by one, while a failure in geometry
 * or rail building stops the whole solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Classes.Section;
using GH_Bridge.Parameters;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
namespace GH_Bridge.Components.Rebar {
	public class RebarSectionAssembleComponent : GH_Component {
		public RebarSectionAssembleComponent() : base("Transversal Assemble", "RbSec", "Builds cover-offset rails from a Section and resolves a list of bar definitions onto them, hooks included", "Bridge", "5. Transversal") { }

		protected override void RegisterInputParams(GH_InputParamManager pManager) {
			pManager.AddGenericParameter("Section", "Sec", "cross section (one station)", GH_ParamAccess.item);
			pManager.AddPlaneParameter("Plane", "Pl", "Where the section is placed in 3D; defaults to the world XY plane", GH_ParamAccess.item, Plane.WorldXY);
			pManager.AddGenericParameter("Cover", "Cov", "CoverExterior/CoverInterior bundle (RbCov output)", GH_ParamAccess.item);
			pManager.AddGenericParameter("Bars", "Bars", "bar definitions (RbDef output)", GH_ParamAccess.list);
			pManager.AddGenericParameter("Hooks", "Hks", "hook catalog (RbCat output)", GH_ParamAccess.list);
			// Plane is optional, so when it is not wired the GetData call below fails and the
			// WorldXY default stays in place.
			this.Params.Input[1].Optional = true;
		}

		protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
			pManager.AddGenericParameter("Section", "Sec", "the input Section, passed through - wire straight into the viewer's Section input (RbView / RbLongView) instead of cabling it separately", GH_ParamAccess.item);
			pManager.AddGenericParameter("Bars", "Bars", "resolved bar geometry, hooks included", GH_ParamAccess.list);
		}

		protected override void SolveInstance(IGH_DataAccess DA) {
			GH_Section section = null; Plane plane = Plane.WorldXY; RebarCoverSpec cover = null;
			List<RebarBarDefinition> defs = new List<RebarBarDefinition>(); List<RebarHook> catalog = new List<RebarHook>();
			// If any required input cannot be fetched, the solve returns without setting either
			// output.
			if (!DA.GetData(0, ref section)) return;
			DA.GetData(1, ref plane);
			if (!DA.GetData(2, ref cover)) return;
			if (!DA.GetDataList(3, defs)) return;
			if (!DA.GetDataList(4, catalog)) return;
			if (section?.Value == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Section input is null."); return; }
			if (cover == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cover input is null."); return; }

			double coverExt = cover.CoverExterior, coverInt = cover.CoverInterior;
			// section unit -> model units (so cover/rail/bars all land in the document's unit)
			double scale = 1.0;
			var doc = RhinoDoc.ActiveDoc;
			// With no active document the scale stays 1 and section units are used as they are.
			// For example, a section in millimetres in a metre model gives 0.001, so (1200, 350)
			// becomes (1.2, 0.35).
			if (doc != null) scale = RhinoMath.UnitScale(SectionUnits.Parse(section.Value.Unit), doc.ModelUnitSystem);

			IReadOnlyDictionary<string, Point2d> resolved;
			try { resolved = new SectionGeometryResolver(section.Value).ResolveAll(); }
			catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not resolve section geometry: " + ex.Message); return; }
			// Point lookups ignore case, so the loop point Ids and bar tokens below match
			// regardless of letter case.
			var resolvedScaled = resolved.ToDictionary(kv => kv.Key, kv => new Point2d(kv.Value.X * scale, kv.Value.Y * scale), StringComparer.OrdinalIgnoreCase);

			var rails = new List<(RebarRail rail, List<Point2d> sectionCore)>();
			foreach (var loop in section.Value.Loops) {
				// Only Outer loops take the exterior cover; every other loop type takes the
				// interior cover.
				double cov = loop.Type == LoopType.Outer ? coverExt : coverInt;
				RebarRail rail;
				// Builder warnings are surfaced as component warnings. An exception here aborts
				// the solve with no outputs set, not just this loop.
				try { rail = RebarRailBuilder.Build(loop, resolvedScaled, cov, msg => AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg)); }
				catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not build rail for loop \"" + (loop.Id ?? loop.Type.ToString()) + "\": " + ex.Message); return; }
				// Section-frame 2D points of the loop (not the offset rail), already scaled.
				var corePts = loop.Points.Select(p => resolvedScaled[p.Id]).ToList();
				// List order follows the section's loop order, which decides which rail wins the
				// first-match search for each bar.
				rails.Add((rail, corePts));
			}

			// Every rail, not only the matched one, is handed to the hook geometry below.
			var railsOnly = rails.Select(rs => rs.rail).ToList();

			// hook catalog by id
			var hooksById = new Dictionary<string, RebarHook>(StringComparer.OrdinalIgnoreCase);
			// Entries with a null or blank Id are dropped. A repeated Id keeps the last entry,
			// compared without case.
			foreach (var h in catalog) if (h != null && !string.IsNullOrWhiteSpace(h.Id)) hooksById[h.Id] = h;

			var bars = new List<RebarBar>();
			foreach (var bar in defs) {
				if (bar == null) continue;
				bool hasWaypoint = !string.IsNullOrWhiteSpace(bar.Waypoint);

				// A bar belongs to the first rail that carries ALL the tokens it names.
				(RebarRail rail, List<Point2d> sectionCore)? match = null;
				foreach (var rs in rails) {
					if (!RebarAnchorResolver.RailHasAnchor(rs.rail, bar.Start) || !RebarAnchorResolver.RailHasAnchor(rs.rail, bar.End)) continue;
					// A waypoint is only required on the rail when the bar names one.
					if (hasWaypoint && !RebarAnchorResolver.TryIndexOf(rs.rail, bar.Waypoint, out _)) continue;
					match = rs;
					break;
				}
				// The diagnosis checks each token against all rails. If none is missing
				// everywhere, the tokens must be split across different rails.
				if (match == null) {
					var missing = new List<string>();
					if (!rails.Any(rs => RebarAnchorResolver.RailHasAnchor(rs.rail, bar.Start))) missing.Add($"Start (\"{bar.Start}\")");
					if (!rails.Any(rs => RebarAnchorResolver.RailHasAnchor(rs.rail, bar.End))) missing.Add($"End (\"{bar.End}\")");
					if (hasWaypoint && !rails.Any(rs => RebarAnchorResolver.TryIndexOf(rs.rail, bar.Waypoint, out _))) missing.Add($"Waypoint (\"{bar.Waypoint}\")");
					string detail = missing.Count > 0
						? $"Bar \"{bar.Id}\": {string.Join(", ", missing)} not found on any rail - check the point Id(s) against Deconstruct Section (remember the E-/I- prefix)."
						: $"Bar \"{bar.Id}\": Start, Waypoint and End all exist, but not all on the SAME rail (mixed E-/I- prefixes).";
					AddRuntimeMessage(GH_RuntimeMessageLevel.Error, detail);
					continue;
				}

				List<Point2d> pts;
				// A path that cannot be resolved skips only this bar; the remaining definitions
				// still run.
				try { pts = RebarAnchorResolver.ResolvePath(match.Value.rail, bar.Start, bar.Waypoint, bar.End); }
				catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Bar \"{bar.Id}\": {ex.Message}"); continue; }
				// which loop this bar landed on
				bool isExteriorBar = match.Value.rail.Type == LoopType.Outer;
				// A null result means the hooks could not be built, and reason explains why; the
				// returned points already include any hook legs.
				var full = RebarHookGeometry.ExtendWithHooks(pts, bar.HookStart, bar.HookEnd, bar.Diameter, railsOnly, hooksById, match.Value.sectionCore, isExteriorBar, out string reason);
				if (full == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Bar \"{bar.Id}\": {reason}"); continue; }
				// The 2D section-frame points, already in model units, are placed onto the chosen
				// plane.
				var world = full.Select(p2 => SectionGeometryResolver.ToPoint3d(p2, plane)).ToList();
				// StartHook and EndHook record only catalog hooks that actually bend; other hook
				// modes leave them null even though their legs are in the geometry.
				bars.Add(new RebarBar { Mark = bar.Id, Diameter = bar.Diameter, Geometry = new Polyline(world), StartHook = CatalogHook(bar.HookStart, hooksById), EndHook = CatalogHook(bar.HookEnd, hooksById) });
			}

			// The same Section goo is passed through unchanged.
			DA.SetData(0, section);
			DA.SetDataList(1, bars);
		}

		/// <summary>
		/// Returns a catalog hook only for Catalog-mode tokens whose row exists and has a positive
		/// extension and angle; otherwise null.
		/// </summary>
		private static RebarHook CatalogHook(RebarHookToken token, IReadOnlyDictionary<string, RebarHook> hooksById) {
			if (token == null || token.Mode != RebarHookMode.Catalog) return null;
			if (!hooksById.TryGetValue(token.CatalogId, out RebarHook hook)) return null;
			if (hook.ExtensionDiameters <= 0 || hook.AngleDeg <= 0) return null; // straight catalog rows are not hooks
			return hook;
		}

		protected override Bitmap Icon => Resources.Icons.Get("RbSec");
		public override GH_Exposure Exposure => GH_Exposure.secondary;
		/// <summary>
		/// Grasshopper identifies the component in saved files by this Guid, so it must stay fixed.
		/// </summary>
		public override Guid ComponentGuid => new Guid("9d4e2f1a-7b6c-4a3d-8e5f-1c2b3a4d5e6f");
	}
}
