/*
 * Turns one package description into a list of longitudinal bar definitions spaced along a section
 * edge. It measures the From-To edge on the rail set off by Offset Diameter, then narrows or
 * widens that span with the optional start and end offsets. The span is split into evenly spaced
 * distances, or collapses to a single midpoint bar. Each distance becomes an EdgeDistanceExtended
 * anchor measured from From, which the assemble component later divides by that edge's length for
 * the same Offset.
 */
using System;
using System.Collections.Generic;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Classes.Section;
using GH_Bridge.Parameters;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>
    /// Longitudinal package defined by count: <c>Count</c> bars spread evenly between two
    /// rail points (From/To), one shared Mark and Diameter. Offset Diameter and the
    /// start/end offset inputs can stay unwired.
    /// </summary>
    public class RebarLongitudinalDefinitionByCountComponent : GH_Component
    {
        /// <summary>
        /// Legacy has one entry for each of the 13 inputs registered below. It is handed only to
        /// Read, together with the 2 that Write also passes to PortLayout.
        /// </summary>
        private static readonly int[] Legacy = new[] { 0, 2, 3, 4, 5, 1, 6, 7, 8, 9, 10, 11, 12 };

        public RebarLongitudinalDefinitionByCountComponent()
          : base("Longitudinal By Count", "RbLongN",
                "Defines a package of longitudinal bars (one Mark/Diameter) placed by a fixed count evenly spaced between two rail points",
                "Bridge", "6. Longitudinal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Mark", "Mk", "shared mark for the whole package, e.g. \"RL-01\"",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Diameter", "Ø", "bar diameter, shared by the whole package",
                GH_ParamAccess.item);
            pManager.AddGenericParameter("Section", "Sec",
                "cross section used to resolve the real From-To distance and this package's offset rail",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Offset Diameter", "ØOfs",
                "how far this package's rail sits off the raw section face (e.g. to clear the transversal bars) - not the structural cover; direction follows From/To's own E-/I- point Id",
                GH_ParamAccess.item, 0);
            pManager.AddTextParameter("From", "Fr", "starting rail point Id (e.g. \"E10\") - the first bar lands here",
                GH_ParamAccess.item);
            pManager.AddTextParameter("To", "To", "ending rail point Id - the edge From->To the package is placed on",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Count", "Cnt",
                "fixed number of bars, evenly spaced from From to To", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Start Offset On", "OffS", "enable a start offset", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Start Offset", "dS", "start offset distance", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("End Offset On", "OffE", "enable an end offset", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("End Offset", "dE", "end offset distance", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Extend Start", "ExtS",
                "when Start Offset is on, dS pushes the first bar OUTWARD past From (same edge line) instead of trimming inward",
                GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Extend End", "ExtE",
                "when End Offset is on, dE pushes the last bar OUTWARD past To (same edge line) instead of trimming inward",
                GH_ParamAccess.item, false);

            pManager[3].Optional = true; //Offset Diameter — unwired = 0 (no offset)
            // Indices 7 to 12 are the two offset switches, their two distances and the two extend
            // switches; Count at index 6 stays required.
            for (var i = 7; i <= 12; i++)
                pManager[i].Optional = true; //every offset input, both flavors
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader) =>
            PortLayout.Read(this, reader, 2, Legacy, base.Read);

        public override bool Write(GH_IO.Serialization.GH_IWriter writer) =>
            PortLayout.Write(writer, 2, base.Write);

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "one longitudinal bar definition per point in the package", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Count", "N", "how many bars this package generated", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string mark = null;
            string fromId = null, toId = null;
            GH_Section section = null;
            double offsetDiameter = 0.0;
            double diameter = 0.0;
            var count = 0;
            var offsetStart = false;
            var offsetEnd = false;
            var dStart = 0.0;
            var dEnd = 0.0;
            var extendStart = false;
            var extendEnd = false;

            // A missing required input ends the solve quietly. Unwired optional inputs keep the
            // defaults set above or the defaults registered with their parameters.
            if (!DA.GetData(0, ref mark)) return;
            if (!DA.GetData(1, ref diameter)) return;
            if (!DA.GetData(2, ref section)) return;
            DA.GetData(3, ref offsetDiameter);
            if (!DA.GetData(4, ref fromId)) return;
            if (!DA.GetData(5, ref toId)) return;
            if (!DA.GetData(6, ref count)) return;
            DA.GetData(7, ref offsetStart);
            DA.GetData(8, ref dStart);
            DA.GetData(9, ref offsetEnd);
            DA.GetData(10, ref dEnd);
            DA.GetData(11, ref extendStart);
            DA.GetData(12, ref extendEnd);

            if (string.IsNullOrWhiteSpace(mark)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mark is empty."); return; }
            if (section?.Value == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Section input is null."); return; }

            // Null Ids become empty strings so the check below reports them, and trimming strips
            // stray spaces around an Id such as " E10 ".
            fromId = (fromId ?? string.Empty).Trim();
            toId = (toId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fromId) || string.IsNullOrWhiteSpace(toId))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "From/To are empty."); return; }
            if (diameter <= 0.0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameter must be > 0."); return; }
            // Count must be at least 1, and this is checked before any geometry work.
            if (count < 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Count must be >= 1."); return; }

            // Resolve the From-To edge's real distance from the section, then trim each end
            // by its own offset (clamped inward), or with the Extend flag push it outward
            // past the point; negative offsets count as 0.
            double totalLength;
            try
            {
                // The length is measured on the rail set off by offsetDiameter. Any Id or geometry
                // error thrown here becomes the component's error message.
                totalLength = RebarLongitudinalEdge.ResolveLength(
                    section.Value, fromId, toId, offsetDiameter,
                    msg => AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            // A disabled or negative offset counts as 0. Example on an edge 2.0 long with dS 0.1
            // and dE 0.3: inward trims give bounds 0.1 and 1.7. With Extend End the end bound
            // becomes 2.3, and with Extend Start the start bound becomes -0.1.
            var usedStart = offsetStart ? Math.Max(0, dStart) : 0.0;
            var usedEnd = offsetEnd ? Math.Max(0, dEnd) : 0.0;
            var startBound = extendStart ? -usedStart : Classes.Curves.CurveMath.ClampLen(usedStart, totalLength);
            var endBound = extendEnd ? totalLength + usedEnd : Classes.Curves.CurveMath.ClampLen(totalLength - usedEnd, totalLength);

            List<double> offsets;
            // Example: dS 1.2 and dE 1.0 on a 2.0 edge give bounds 1.2 and 1.0, so one bar lands
            // at 1.1 whatever Count says. The 1e-12 margin also treats equal bounds as collapsed.
            if (startBound >= endBound - 1e-12)
            {
                // Start+end offsets left no room, the span collapsed -> just midpoint.
                offsets = new List<double> { 0.5 * (startBound + endBound) };
            }
            else
            {
                // Count - 1 even divisions between the two bounds.
                offsets = Classes.Curves.CurveMath.BuildEvenDivisions(count - 1, startBound, endBound);
            }

            var result = new List<RebarLongitudinalBarDefinition>();
            foreach (var off in offsets)
            {
                // Every bar shares the trimmed Mark and the Diameter. Offset carries
                // offsetDiameter so the assemble step measures the same offset rail when it turns
                // Value into a fraction of the edge.
                result.Add(new RebarLongitudinalBarDefinition
                {
                    Id = mark.Trim(),
                    Anchor = new RebarAnchor { Mode = RebarAnchorMode.EdgeDistanceExtended, PointId = fromId, EdgeToId = toId, Value = off },
                    Diameter = diameter,
                    Offset = offsetDiameter
                });
            }

            DA.SetDataList(0, result);
            // N equals the number of distances, which is 1 after a collapse even when Count is
            // larger.
            DA.SetData(1, result.Count);
        }

        protected override System.Drawing.Bitmap Icon { get { return Resources.Icons.Get("RbLongDefN"); } }
        public override GH_Exposure Exposure { get { return GH_Exposure.primary; } }
        public override Guid ComponentGuid
        {
            // Grasshopper identifies this component in saved definitions by this Guid, so changing
            // it breaks existing files.
            get { return new Guid("f4a1e6b2-3c8d-4a5f-b1e7-9d2c6a8f4b13"); }
        }
    }
}
