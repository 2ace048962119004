/*
 * Checks each bar's polyline bends against a mandrel diameter. It reports one Valid flag and one
 * message per input bar, in input order, plus a flat list of the midpoints of offending segments.
 * The mandrel is either the single Bd input, used for every bar, or a per-bar default from
 * RebarBendRules. RebarBendChecker runs the segment-by-segment test.
 */
using Grasshopper.Kernel;
using GH_Bridge.Resources;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using GH_Bridge.Classes.Rebar;

namespace GH_Bridge.Components.Rebar
{
    public class RebarBendCheckComponent : GH_Component
    {
        public RebarBendCheckComponent()
            : base("Bend Check", "RbBend",
                "Flags Rebar Bars where a straight segment can't fit its own bend diameter at a vertex (too short, or too sharp a turn - same check)",
                "Bridge", "7. Tools")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "Reinforcement bars to check", GH_ParamAccess.list);
            pManager.AddNumberParameter("Bend Diameter", "Bd",
                "Optional mandrel diameter in model units, for every bar. Leave empty to use each bar's own default: 4 x its diameter for closed stirrups/ties, 6 x for the rest",
                GH_ParamAccess.item);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Valid", "V", "True if that bar's bends all fit, one per input bar", GH_ParamAccess.list);
            pManager.AddTextParameter("Messages", "M",
                "Empty if valid, otherwise which segment(s) came up short and by how much", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "P",
                "Midpoints of every offending segment, across all bars, for viewport highlighting", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var bars = new List<RebarBar>();
            double bendDiameter = 0.0;

            if (!DA.GetDataList(0, bars)) return;
            // An unset Bd leaves bendDiameter at 0, and any value of 0 or less selects the per-bar
            // default below.
            DA.GetData(1, ref bendDiameter);

            var validList = new List<bool>();
            var messages = new List<string>();
            var points = new List<Point3d>();

            foreach (var bar in bars)
            {
                // Null bars and polylines with fewer than three points have no interior vertex to
                // bend at. They pass with an empty message, which keeps the outputs aligned with
                // the input list.
                if (bar?.Geometry == null || bar.Geometry.Count < 3)
                {
                    validList.Add(true);
                    messages.Add(string.Empty);
                    continue;
                }
                // A bar with no diameter fails without running the checker, since both the default
                // mandrel and the check use the diameter.
                if (bar.Diameter <= 0)
                {
                    validList.Add(false);
                    messages.Add($"\"{bar.Mark}\": bar has no diameter");
                    continue;
                }

                // Closed Stirrup's output is open but flagged Stirrup, so it counts as closed too.
                bool closed = bar.Stirrup || bar.Geometry.IsClosed;
                // The default depends on whether the bar is a closed stirrup/tie. Per the Bd
                // description, a 12 bar gives 48 closed and 72 open.
                double bd = bendDiameter > 0.0
                    ? bendDiameter
                    : RebarBendRules.DefaultBendDiameter(bar.Diameter, closed);

                // Each issue carries the segment index, the required and available lengths and the
                // segment midpoint.
                var issues = RebarBendChecker.Check(bar.Geometry, bar.Diameter, bd);
                if (issues.Count == 0)
                {
                    validList.Add(true);
                    messages.Add(string.Empty);
                    continue;
                }

                validList.Add(false);
                // Example: required 30 and available 22.5 give "needs 30 but only has 22.5 (short
                // by 7.5)". Several issues are joined with semicolons after the quoted Mark.
                var parts = issues.Select(i =>
                    $"segment [{i.SegmentIndex}] needs {i.RequiredLength:0.###} but only has {i.AvailableLength:0.###} (short by {i.RequiredLength - i.AvailableLength:0.###})");
                messages.Add($"\"{bar.Mark}\": {string.Join("; ", parts)}");
                // Points are not grouped per bar, so their count can differ from the length of the
                // Valid list.
                points.AddRange(issues.Select(i => i.MidPoint));
            }

            DA.SetDataList(0, validList);
            DA.SetDataList(1, messages);
            DA.SetDataList(2, points);
        }

        protected override Bitmap Icon => Icons.Get("RebarBend");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override System.Guid ComponentGuid => new System.Guid("3c4d5e6f-7a8b-4c9d-9e0f-1a2b3c4d5e6f");
    }
}
