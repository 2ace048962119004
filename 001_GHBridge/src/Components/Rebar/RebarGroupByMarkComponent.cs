using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GH_Bridge.Classes.Rebar;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>
    /// Collects RebarBar items from a tree of any shape into branch {i} per mark, where i is the
    /// mark's index in the Marks output.
    /// </summary>
    public class RebarGroupByMarkComponent : GH_Component
    {
        public RebarGroupByMarkComponent()
            : base("Group By Mark", "RbGroup", "Groups resolved Rebar Bars (RbSec output, any tree shape) by Mark into one branch per distinct mark, for per-category Bake/export", "Bridge", "7. Tools")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "resolved bars (RbSec output) - any tree shape, e.g. one branch per station", GH_ParamAccess.tree);
            pManager.AddTextParameter("Filter", "Flt", "optional - only keep these Mark(s) (e.g. \"E-01\"); leave empty to keep every mark. When given, output branch order follows THIS list's order instead of first-seen order", GH_ParamAccess.list);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Marks", "Mk", "distinct bar marks kept, one per branch of Geometry (same order) - use to build a per-branch Layer path downstream", GH_ParamAccess.list);
            pManager.AddNumberParameter("Diameter", "Ø", "that mark's bar diameter, one per Mark", GH_ParamAccess.list);
            pManager.AddCurveParameter("Geometry", "G", "bar geometry, grouped one branch per Mark", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Bars", "Bars", "the kept bars themselves (Mark/Diameter/Geometry), grouped one branch per Mark - wire into Rebar2Rvt", GH_ParamAccess.tree);
            pManager.AddColourParameter("Colors", "Col", "one color per Mark from the plugin's rebar standard (a fixed color per diameter, lighter/darker variants per mark), on the same branch as that Mark's Geometry - wire into Bake's Object Color", GH_ParamAccess.tree);
            pManager.AddTextParameter("Layers", "Ly", "one standard layer path per Mark, \"Bridge::Rebar::Ø<mm>::<Mark>\", on the same branch as that Mark's Geometry - wire into Bake's Layer", GH_ParamAccess.tree);
        }

        // Files saved with fewer output params than this component has now would otherwise have their stored
        // output data matched against the wrong params. The params added since are removed before reading and
        // registered again afterwards, so the saved ones line up with what the file recorded.
        public override bool Read(GH_IReader reader)
        {
            // Count the output params this saved version recorded, right now, before base.Read() gets a chance
            // to miscount (or keep all of) them.
            int paramCountInFile = 0;
            // Chunks are indexed 0..n-1, so counting stops at the first missing index.
            while (reader.FindChunk("param_output", paramCountInFile) != null)
                paramCountInFile++;

            // Strip down to the file's recorded count - removing the NEW params, not the real ones.
            List<IGH_Param> removedParams = new List<IGH_Param>();
            // With a count of zero nothing is stripped. Removing from the end keeps the
            // earliest-registered params, which are the ones older files recorded.
            while (paramCountInFile > 0 && Params.Output.Count > paramCountInFile)
            {
                IGH_Param last = Params.Output[Params.Output.Count - 1];
                Params.UnregisterOutputParameter(last, false);
                // Inserting at the front keeps the removed params in their original order, so
                // registering them again restores the same output layout.
                removedParams.Insert(0, last);
            }

            // Saved output data is matched against the trimmed list here.
            bool result = base.Read(reader);

            foreach (IGH_Param param in removedParams)
                Params.RegisterOutputParam(param);
            // Only raise the change notification when the param list was actually altered.
            if (removedParams.Count > 0)
                Params.OnParametersChanged();

            return result;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<IGH_Goo> tree;
            if (!DA.GetDataTree(0, out tree)) return;

            List<string> filter = new List<string>();
            DA.GetDataList(1, filter);
            // Blank entries are dropped, so a filter of only blanks acts as no filter.
            filter.RemoveAll(string.IsNullOrWhiteSpace);

            // Mark order = first-seen order across the whole tree (no filter), so the same file always lists the
            // same shape order - or, WITH a filter wired, filter-list order instead (reordered further below).
            List<string> markOrder = new List<string>();
            // Case-insensitive keys merge "e-01" and "E-01" into one branch, named with the
            // spelling seen first.
            Dictionary<string, List<RebarBar>> byMark = new Dictionary<string, List<RebarBar>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, double> diamByMark = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (IGH_Goo goo in tree.AllData(true))
            {
                // Null items and anything that isn't a RebarBar are skipped without a message.
                RebarBar bar = goo?.ScriptVariable() as RebarBar;
                if (bar == null) continue;
                // Bars with a blank mark share one "(no mark)" group, and a filter entry of that
                // exact text selects them.
                string mark = string.IsNullOrWhiteSpace(bar.Mark) ? "(no mark)" : bar.Mark;
                // Without a filter, every distinct mark is kept. WITH one, only members of it (case-insensitive).
                if (filter.Count > 0 && !filter.Any(f => string.Equals(f.Trim(), mark, StringComparison.OrdinalIgnoreCase))) continue;
                if (!byMark.TryGetValue(mark, out var bars))
                {
                    bars = new List<RebarBar>();
                    byMark[mark] = bars;
                    // The mark's diameter comes from its first bar. Later bars with the same mark
                    // don't change it.
                    diamByMark[mark] = bar.Diameter;
                    markOrder.Add(mark);
                }
                bars.Add(bar);
            }

            if (filter.Count > 0)
            {
                // Report filter entries that didn't match anything reachable in the tree as a runtime Remark
                // rather than silently producing one fewer branch than asked for.
                List<string> orderedKept = new List<string>();
                foreach (string requested in filter)
                {
                    string trimmed = requested.Trim();
                    if (!markOrder.Any(m => string.Equals(m, trimmed, StringComparison.OrdinalIgnoreCase)))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Mark \"{trimmed}\" not found in Bars - skipped.");
                        continue;
                    }
                    // Duplicate filter entries still produce only one branch.
                    if (!orderedKept.Any(m => string.Equals(m, trimmed, StringComparison.OrdinalIgnoreCase)))
                        // Use the mark's own spelling from the data, not the filter's (they may differ in case).
                        orderedKept.Add(markOrder.First(m => string.Equals(m, trimmed, StringComparison.OrdinalIgnoreCase)));
                }
                markOrder = orderedKept;
            }

            DataTree<Polyline> geomTree = new DataTree<Polyline>();
            DataTree<RebarBar> barsTree = new DataTree<RebarBar>();
            List<double> diameters = new List<double>();
            // Branch {i}, Marks[i] and Diameter[i] all refer to the same mark, e.g. marks E-01,
            // E-02 give branches {0} and {1}.
            for (int i = 0; i < markOrder.Count; i++)
            {
                geomTree.AddRange(byMark[markOrder[i]].Select(b => b.Geometry), new GH_Path(i));
                barsTree.AddRange(byMark[markOrder[i]], new GH_Path(i));
                diameters.Add(diamByMark[markOrder[i]]);
            }

            DA.SetDataList(0, markOrder);
            DA.SetDataList(1, diameters);
            DA.SetDataTree(2, geomTree);
            DA.SetDataTree(3, barsTree);

            // parallel output: one standard rebar color per branch (keyed off that mark's own diameter, same
            // values the Diameter output just reported) - wire into Bake's Object Color so each mark not only
            // sits on its own standard layer but paints in its own standard color.
            Dictionary<string, System.Drawing.Color> colorByMark = RebarColors.ForMarks(
                markOrder.Select(m => (m, diamByMark[m])));
            DataTree<System.Drawing.Color> colors = new DataTree<System.Drawing.Color>();
            // parallel output: one standard layer path per branch - wire into Bake's Layer input to put each
            // mark on its own "Bridge::Rebar::Ø<mm>::<Mark>" layer.
            DataTree<string> layers = new DataTree<string>();
            for (int i = 0; i < markOrder.Count; i++)
            {
                colors.Add(colorByMark[markOrder[i]], new GH_Path(i));
                // "0.#" drops a trailing .0, so a DiameterMm of 16 gives
                // "Bridge::Rebar::Ø16::E-01" and 12.5 gives "Ø12.5".
                layers.Add($"Bridge::Rebar::Ø{RebarColors.DiameterMm(diamByMark[markOrder[i]]):0.#}::{markOrder[i]}", new GH_Path(i));
            }
            DA.SetDataTree(4, colors);
            DA.SetDataTree(5, layers);
        }

        protected override Bitmap Icon => Resources.Icons.Get("RbGroup");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("c1a2b3d4-5e6f-4a7b-8c9d-0e1f2a3b4c5d");
    }
}
