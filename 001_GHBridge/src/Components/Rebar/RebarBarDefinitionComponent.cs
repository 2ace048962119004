/*
 * Builds one rebar bar definition from text and number inputs and outputs it as a single item. The
 * start and end anchors and both hook tokens are parsed into typed values. Any FormatException
 * from that parsing becomes an error message instead of an output. Read and Write both go through
 * PortLayout with the same layout version 8, and Read also receives the Legacy index table.
 */
using Grasshopper.Kernel;
using GH_Bridge.Resources;
using System;
using System.Drawing;
using GH_Bridge.Classes.Rebar;

namespace GH_Bridge.Components.Rebar
{
    public class RebarBarDefinitionComponent : GH_Component
    {
        public RebarBarDefinitionComponent()
            : base("Transversal Bar", "RbDef", "Defines one rebar bar: Id and diameter, Start/Waypoint/End anchors on the section rail, and hook", "Bridge", "5. Transversal")
        {
        }

        // Inputs: Id, Diameter, Start, Waypoint, End, Hook, HookStart, HookEnd.
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Id", "Id", "bar identifier, e.g. \"ES-01\"", GH_ParamAccess.item);
            pManager.AddNumberParameter("Diameter", "Ø", "bar diameter", GH_ParamAccess.item);
            pManager.AddTextParameter("Start", "Sta", "start anchor: a point Id, \"From:To@dist\", or \"From:To@pct%\"", GH_ParamAccess.item);
            pManager.AddTextParameter("Waypoint", "Way", "optional - an intermediate point Id forcing the LONGER of the two paths around the closed rail; leave empty to just take the shorter path (the usual case)", GH_ParamAccess.item, string.Empty);
            pManager.AddTextParameter("End", "End", "end anchor - same forms as Start; the same anchor as Start gives a closed stirrup around the whole rail", GH_ParamAccess.item);
            pManager.AddTextParameter("Hook", "Hk", "hook Id (or \"Dir:Ref1:Ref2@leg1:leg2\" for a directional hook aimed at a reference edge instead of the rail's own corner), matched against a Rebar Hook Catalog (Hooks/Ids output) - default for both ends unless overridden by HkS/HkE", GH_ParamAccess.item);
            pManager.AddTextParameter("Hook Start", "HkS", "override hook just for the Start end (same forms as Hook); leave empty to use Hook", GH_ParamAccess.item, string.Empty);
            pManager.AddTextParameter("Hook End", "HkE", "override hook just for the End end (same forms as Hook); leave empty to use Hook", GH_ParamAccess.item, string.Empty);

            // Waypoint, Hook Start and Hook End default to empty text. The other five inputs must
            // be supplied, or SolveInstance stops without output.
            pManager[3].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        /// <summary>
        /// Passed with the layout version 8 to PortLayout.Read; it holds each index 0-7 once. The 8
        /// here and in Write must be the same, and saved files carry it.
        /// </summary>
        private static readonly int[] Legacy = { 0, 2, 3, 4, 5, 1, 6, 7 };

        /// <summary>
        /// Passes the layout version, the Legacy table and base.Read to PortLayout; the version
        /// must stay equal to the one Write stores.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader) =>
            PortLayout.Read(this, reader, 8, Legacy, base.Read);

        /// <summary>
        /// Stores through PortLayout with the same version 8 that Read passes, together with
        /// base.Write.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer) =>
            PortLayout.Write(writer, 8, base.Write);

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Bar", "Bar", "the resulting bar definition", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Hook Start and Hook End start as empty strings, so when they are unset they fall
            // back to Hook below. The waypoint may still be null and is coalesced when the bar is
            // built.
            string id = null;
            string start = null;
            string waypoint = null;
            string end = null;
            string hook = null;
            double diameter = 0;
            string hookStart = string.Empty;
            string hookEnd = string.Empty;

            // Each required GetData returns false when its input has no data, ending the solve
            // with no Bar output.
            if (!DA.GetData(0, ref id)) return;
            if (!DA.GetData(1, ref diameter)) return;
            if (!DA.GetData(2, ref start)) return;
            DA.GetData(3, ref waypoint);
            if (!DA.GetData(4, ref end)) return;
            if (!DA.GetData(5, ref hook)) return;
            DA.GetData(6, ref hookStart);
            DA.GetData(7, ref hookEnd);

            // The checks run in the order Id, Hook, then Diameter, and only the first failure is
            // reported; whitespace-only text counts as empty.
            if (string.IsNullOrWhiteSpace(id))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Id is empty.");
                return;
            }
            if (string.IsNullOrWhiteSpace(hook))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Hook is empty.");
                return;
            }
            // Zero is rejected as well as negative values.
            if (diameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameter must be > 0.");
                return;
            }

            Classes.Rebar.RebarAnchor startAnchor, endAnchor;
            RebarHookToken hookStartToken, hookEndToken;
            try
            {
                startAnchor = RebarAnchorToken.Parse(start);
                endAnchor = RebarAnchorToken.Parse(end);
                // An end override is used only when it holds non-whitespace text. Example: Hook
                // "A", HkS empty and HkE "B" parse "A" for the start and "B" for the end.
                hookStartToken = RebarHookToken.Parse(string.IsNullOrWhiteSpace(hookStart) ? hook : hookStart);
                hookEndToken = RebarHookToken.Parse(string.IsNullOrWhiteSpace(hookEnd) ? hook : hookEnd);
            }
            catch (FormatException ex)
            {
                // Only FormatException is caught, so the parser's own message reaches the user;
                // any other exception leaves SolveInstance.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            // Id and Waypoint are trimmed here, while Start and End reach their parsers as given.
            var bar = new Classes.Rebar.RebarBarDefinition
            {
                Id = id.Trim(),
                Start = startAnchor,
                Waypoint = (waypoint ?? string.Empty).Trim(),
                End = endAnchor,
                HookStart = hookStartToken,
                HookEnd = hookEndToken,
                Diameter = diameter,
            };

            DA.SetData(0, bar);
        }

        protected override Bitmap Icon => Icons.Get("RbDef");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// This GUID identifies the component in saved documents, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6f3b9a1c-2d84-4e5a-9c17-8b0f4d6a2e9c");
    }
}
