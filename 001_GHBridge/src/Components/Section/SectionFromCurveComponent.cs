/*
 * Turns a closed planar polyline curve, plus optional hole curves, into a Section whose point
 * coordinates are measured in a chosen or inferred plane. SolveInstance gathers the inputs,
 * settles the plane and unit, and passes each curve through CurveToLoop, which checks it and turns
 * its vertices into named points. Any curve that fails its checks reports an error and ends the
 * solve with no output. When no unit is given, DefaultUnit takes it from the active Rhino
 * document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GH_Bridge.Classes.Section;
using GH_Bridge.Parameters;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Section
{
    /// <summary>
    /// Converts a closed planar curve (drawn in Rhino, or imported from a .dwg) into a Section.
    /// Point IDs are auto-generated (P1, P2, ... for the outer boundary, H1P1, ... for holes).
    /// </summary>
    public class SectionFromCurveComponent : GH_Component
    {
        public SectionFromCurveComponent()
            : base(
                "Section From Curve",
                "SecCrv",
                "Converts a closed planar curve (drawn in Rhino, or imported from a .dwg) into a Section",
                "Bridge",
                "3. Section")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter(
                "Outer Curve",
                "Out",
                "Closed planar curve describing the outer boundary (straight segments only - no arcs)",
                GH_ParamAccess.item);
            pManager.AddCurveParameter(
                "Inner Curves",
                "In",
                "Closed planar curves describing voids/holes (e.g. a box girder cell)",
                GH_ParamAccess.list);
            pManager.AddPlaneParameter(
                "Plane",
                "Pl",
                "Section plane; defaults to the outer curve's own planar frame",
                GH_ParamAccess.item,
                Plane.Unset);
            pManager.AddTextParameter(
                "Name",
                "Nm",
                "Section name",
                GH_ParamAccess.item,
                string.Empty);
            pManager.AddTextParameter(
                "Unit",
                "U",
                "reference-schema-style unit code (m/cm/mm/ft/in); defaults to the active Rhino "
                + "document's model unit",
                GH_ParamAccess.item,
                string.Empty);

            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Section",
                "Sec",
                "cross section",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve outer = null;
            var innerCurves = new List<Curve>();
            // Plane.Unset is also the input's default, so an unconnected Plane input stays invalid
            // and triggers the fallback below.
            Plane plane = Plane.Unset;
            string name = string.Empty;
            string unit = string.Empty;

            if (!DA.GetData(0, ref outer))
                return;
            DA.GetDataList(1, innerCurves);
            DA.GetData(2, ref plane);
            DA.GetData(3, ref name);
            DA.GetData(4, ref unit);

            // A valid supplied plane always wins, even for a non-planar curve; only without one
            // must the outer curve itself be planar.
            if (!plane.IsValid && !outer.TryGetPlane(out plane))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Outer Curve is not planar - supply a Plane explicitly.");
                return;
            }

            // Outer points are named P1, P2 and so on in vertex order.
            var outerLoop = CurveToLoop(outer, plane, LoopType.Outer, "P");
            if (outerLoop == null)
                return;

            var section = new Classes.Section.Section
            {
                Name = string.IsNullOrEmpty(name) ? "Section" : name,
                Unit = string.IsNullOrEmpty(unit) ? DefaultUnit() : unit,
            };
            section.Loops.Add(outerLoop);

            for (int i = 0; i < innerCurves.Count; i++)
            {
                // Holes are numbered from 1 in input order: the third vertex of the second inner
                // curve is named H2P3.
                var innerLoop = CurveToLoop(innerCurves[i], plane, LoopType.Inner, $"H{i + 1}P");
                if (innerLoop == null)
                    return;
                section.Loops.Add(innerLoop);
            }

            DA.SetData(0, new GH_Section(section));
        }

        private SectionLoop CurveToLoop(Curve curve, Plane plane, LoopType type, string idPrefix)
        {
            if (curve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A curve input is null.");
                return null;
            }
            // This check comes first because the polyline test alone does not guarantee a closed
            // boundary.
            if (!curve.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve must be closed to describe a section boundary.");
                return null;
            }

            if (!curve.TryGetPolyline(out var polyline))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Curve must be made of straight segments only (a polyline) - Revit rebar geometry "
                    + "cannot follow arcs. Fillet/round it downstream if needed, not in the section outline.");
                return null;
            }
            // A closed polyline repeats its first vertex at the end; dropping it leaves each
            // vertex once, so the loop's own wrap-around supplies the closing edge.
            if (polyline.Count > 1 && polyline[0].DistanceTo(polyline[^1]) < 1e-9)
                polyline.RemoveAt(polyline.Count - 1);

            var loop = new SectionLoop { Type = type };
            for (int i = 0; i < polyline.Count; i++)
            {
                // Coordinates are taken relative to the plane's origin and axes; the distance off
                // the plane, mapped.Z, is discarded, so off-plane vertices are flattened onto it.
                plane.RemapToPlaneSpace(polyline[i], out var mapped);
                // The Rhino-to-Section mapping negates the plane's Y direction.
                loop.Points.Add(new SectionPoint($"{idPrefix}{i + 1}", mapped.X, -mapped.Y));
            }

            return loop;
        }

        private static string DefaultUnit()
        {
            // Without an open Rhino document, metres are used.
            return RhinoDoc.ActiveDoc is not null
                ? SectionUnits.ToCode(RhinoDoc.ActiveDoc.ModelUnitSystem)
                : "m";
        }

        protected override Bitmap Icon => Resources.Icons.Get("SecCrv");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new("e68d32b2-28ff-4e21-99a3-2b27c874967a");
    }
}
