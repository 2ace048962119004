/*
 * Reads a mark, diameter, section, two rail point Ids, a spacing and placement options, validates
 * them, and asks RebarLongitudinalEdge.ResolveLength for the real From→To edge length L. The start
 * and end offsets turn L into a placement range [sOut, eIn]. CurveMath.BuildFixedSteps then
 * spreads distances over that range using the spacing and mode. Each distance becomes one bar
 * definition anchored at From on the From→To edge, and the Count output is the number of those
 * definitions.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Curves;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Parameters;
using GH_Bridge.Resources;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>
    /// Creates a longitudinal LINE (edge) package from a fixed spacing: every bar in the package shares one Mark and
    /// one Diameter, and is repeated at a constant real spacing along the edge that goes From → To.
    ///
    /// Mode decides where the leftover length goes. The optional start/end offsets trim the placement range inward;
    /// with Extend Start / Extend End they push the first / last bar outward past From / To instead.
    /// </summary>
    public class RebarLongitudinalDefinitionComponent : GH_Component
    {
        /// <summary>
        /// Handed to PortLayout.Read together with layout 2 when a saved component is read; it
        /// holds one entry for each of the fourteen input ports.
        /// </summary>
        private static readonly int[] Legacy = { 0, 2, 3, 4, 5, 1, 6, 7, 8, 9, 10, 11, 12, 13 };

        public RebarLongitudinalDefinitionComponent()
            : base("Longitudinal By Spacing", "RbLong",
                   "Defines a package of longitudinal bars (one Mark/Diameter) placed by a fixed spacing between two rail points",
                   "Bridge", "6. Longitudinal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Mark", "Mk", "shared mark for the whole package, e.g. \"RL-01\"", GH_ParamAccess.item);
            pManager.AddNumberParameter("Diameter", "Ø", "bar diameter, shared by the whole package", GH_ParamAccess.item);
            pManager.AddGenericParameter("Section", "Sec", "cross section used to resolve the real From-To distance and this package's offset rail", GH_ParamAccess.item);
            pManager.AddNumberParameter("Offset Diameter", "ØOfs", "how far this package's rail sits off the raw section face (e.g. to clear the transversal bars) - not the structural cover; direction follows From/To's own E-/I- point Id", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("From", "Fr", "starting rail point Id (e.g. \"E10\") - distances are measured from here", GH_ParamAccess.item);
            pManager.AddTextParameter("To", "To", "ending rail point Id - the edge From->To the package is placed on", GH_ParamAccess.item);
            pManager.AddNumberParameter("Spacing", "Spc", "fixed real spacing between bars", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Mode", "Mode", "0 = Beginning, 1 = Middle, 2 = End, 3 = Extreme (leftover distance distributed accordingly)", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("Start Offset On", "OffS", "enable a start offset", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Start Offset", "dS", "start offset distance", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("End Offset On", "OffE", "enable an end offset", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("End Offset", "dE", "end offset distance", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Extend Start", "ExtS", "when Start Offset is on, dS pushes the first bar OUTWARD past From (same edge line) instead of trimming inward", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Extend End", "ExtE", "when End Offset is on, dE pushes the last bar OUTWARD past To (same edge line) instead of trimming inward", GH_ParamAccess.item, false);

            // From, To and Spacing fall in this optional range, but SolveInstance still stops
            // without output or message when any of them has no data.
            for (int i = 3; i <= 13; i++) pManager[i].Optional = true;
        }

        /// <summary>
        /// Read and Write both go through PortLayout with layout 2; Read also passes Legacy and
        /// base.Read along.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
            => PortLayout.Read(this, reader, layout: 2, Legacy, base.Read);
        public override bool Write(GH_IO.Serialization.GH_IWriter writer) => PortLayout.Write(writer, layout: 2, base.Write);

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "one longitudinal bar definition per point in the package", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Count", "N", "how many bars this package generated", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string mark = null, fromId = null, toId = null;
            GH_Section section = null;
            double offsetDiameter = 0, diameter = 0, spacing = 0;
            int mode = 1;
            bool offS = false, offE = false, extS = false, extE = false;
            double dS = 0, dE = 0;

            // Mark, Diameter, Section, From, To and Spacing end the solve silently when missing.
            // The other inputs keep their initial values when unwired: offset diameter 0, mode 1,
            // switches false, distances 0.
            if (!DA.GetData(0, ref mark)) return;
            if (!DA.GetData(1, ref diameter)) return;
            if (!DA.GetData(2, ref section)) return;
            DA.GetData(3, ref offsetDiameter);

            if (!DA.GetData(4, ref fromId)) return;
            if (!DA.GetData(5, ref toId)) return;

            if (!DA.GetData(6, ref spacing)) return;
            DA.GetData(7, ref mode);
            DA.GetData(8, ref offS);
            DA.GetData(9, ref dS);
            DA.GetData(10, ref offE);
            DA.GetData(11, ref dE);
            DA.GetData(12, ref extS);
            DA.GetData(13, ref extE);

            if (string.IsNullOrWhiteSpace(mark)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mark is empty."); return; }
            if (section?.Value == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Section input is null."); return; }
            // Trimmed Ids are used both for length resolution and in every anchor, so surrounding
            // spaces never reach either.
            fromId = (fromId ?? string.Empty).Trim();
            toId   = (toId   ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fromId) || string.IsNullOrWhiteSpace(toId)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "From/To are empty."); return; }
            if (diameter <= 0)         { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameter must be > 0."); return; }
            // The 1e-9 threshold rejects zero, negative and vanishingly small spacings alike.
            if (spacing <= 1e-9)       { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Spacing must be > 0."); return; }

            // Clamp the mode into its valid range 0..3.
            mode = Math.Max(0, Math.Min(3, mode));

            double L;
            try
            {
                // Warnings from length resolution are shown on the component, while an exception
                // turns into an error and produces no bars.
                L = RebarLongitudinalEdge.ResolveLength(section.Value, fromId, toId, offsetDiameter,
                                                        msg => AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg));
            }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); return; }

            // Offsets count only when switched on, and never below zero; extending pushes that end bar outward instead of trimming.
            double sOff = offS ? Math.Max(0, dS) : 0;
            // A negative dS or dE counts as zero, and a switched-off offset ignores its distance
            // entirely.
            double eOff = offE ? Math.Max(0, dE) : 0;

            // Extending puts the range start before From, so with dS 0.2 sOut is -0.2. Without
            // extending, the trim goes through ClampLen against L. Likewise, extending the end
            // with L 10 and dE 0.3 gives eIn 10.3.
            double sOut     = extS ? -sOff : CurveMath.ClampLen(sOff, L);
            double eIn      = extE ? L + eOff : CurveMath.ClampLen(L - eOff, L);

            List<double> steps;
            // When the trims meet or cross, a single bar is placed at the midpoint instead of
            // calling BuildFixedSteps. For example, sOut 0.6 and eIn 0.4 give one bar at 0.5.
            if (sOut >= eIn - 1e-12)
                steps = new List<double> { 0.5 * (sOut + eIn) };
            else
                steps = CurveMath.BuildFixedSteps(spacing, mode, sOut, eIn);

            var result = new List<RebarLongitudinalBarDefinition>();
            // Each distance is measured from From along the From→To edge. With extended ends it
            // can be negative or larger than L, and EdgeDistanceExtended is the anchor mode used
            // for it. Offset repeats the rail offset so each bar carries its own copy.
            foreach (double s in steps)
                result.Add(new RebarLongitudinalBarDefinition
                {
                    Id       = mark.Trim(),
                    Anchor   = new RebarAnchor
                    {
                        Mode       = RebarAnchorMode.EdgeDistanceExtended,
                        PointId    = fromId,
                        EdgeToId   = toId,
                        Value      = s
                    },
                    Diameter = diameter,
                    Offset   = offsetDiameter
                });

            // Bars and Count always agree, because Count is the size of this same list.
            DA.SetDataList(0, result);
            DA.SetData(1, result.Count);
        }

        protected override System.Drawing.Bitmap Icon => GH_Bridge.Resources.Icons.Get("RbLongDef");

        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Grasshopper identifies the component by this Guid in saved files, so it must stay
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("c727c4f9-9c37-4063-956f-8e2d1ba1290b");
    }
}
