/*
 * Checks a lap-splice rule and packages it as a RebarSpliceSpec for a downstream component; it
 * makes no geometry itself. SolveInstance collects marks, token strings and a lap, and drops blank
 * marks. It parses the tokens with RebarSpliceTokens.Parse, then checks the rule: the lap must not
 * be negative, P@ tokens must not be mixed with F@/R@ tokens, positional values must be above
 * zero, and each F@/R@ value must be longer than the lap. A failed check posts an error and
 * returns with the output unset, so downstream gets no spec. The last three inputs are optional
 * and keep their defaults when empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Resources;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>
    /// Defines a lap-splice rule - a token pattern (F@ fixed length / R@ fill the rest),
    /// a lap length, and optional staggering - for the given longitudinal Mark(s). Wire
    /// the output into RbLongJoin's "Splice" input to actually splice those bars.
    /// </summary>
    public class RebarSpliceComponent : GH_Component
    {
        #region Constructor
        public RebarSpliceComponent()
          : base("Lap Splice", "RbSplice",
            "Defines a lap-splice rule (F@/R@ pattern, lap, staggering) for the given " +
            "longitudinal bar Mark(s) - wire into RbLongJoin's Splice input",
            "Bridge", "6. Longitudinal")
        {
        }
        #endregion

        #region Inputs & Outputs
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Mark", "Mk", "Mark(s) this rule applies to (same Mk as RbLong/RbLongN/RbLongP)", GH_ParamAccess.list);
            pManager.AddTextParameter("Tokens", "Tok",
                "Ordered tokens: \"F@val\" fixed piece length, \"R@val\" fills the rest (at most one) - e.g. \"R@8.5\" or \"F@6.0\", \"R@8.5\". " +
                "Or fixed lap positions only: \"P@val\" centers a lap at val (<= 1: fraction of the bar length, > 1: distance) - e.g. \"P@0.27\", \"P@0.73\"",
                GH_ParamAccess.list);
            // Lap has no default and is not marked optional, so an empty Lap stops the solve
            // below.
            pManager.AddNumberParameter("Lap", "Lap", "Lap length between consecutive pieces, fixed, in document units", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Symmetric", "Sym", "False: pattern applied start-to-end / True: mirror all but the last token at both ends", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Alternate", "Alt", "Stagger splices: every 2nd bar of the same Mark gets its splice pattern shifted by dAlt", GH_ParamAccess.item, false);
            // No default is registered here, so an empty dAlt leaves shift at 0 and the spec
            // receives AlternateShift 0.
            pManager.AddNumberParameter("Alternate Shift", "dAlt", "Shift applied to alternate bars; leave empty for half the pattern pitch (first piece length - Lap)", GH_ParamAccess.item);
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Splice", "Spl", "splice rule - wire into RbLongJoin's Splice input", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var marks = new List<string>();
            var tokenStrings = new List<string>();
            double lap = 0;
            bool symmetric = false;
            bool alternate = false;
            double shift = 0;

            if (!DA.GetDataList(0, marks)) return;
            if (!DA.GetDataList(1, tokenStrings)) return;
            // A missing Lap returns before any message is posted.
            if (!DA.GetData(2, ref lap)) return;
            DA.GetData(3, ref symmetric);
            DA.GetData(4, ref alternate);
            DA.GetData(5, ref shift);

            // Null and whitespace-only marks are removed before the count check, so a list that
            // holds only blanks is reported as having no values.
            marks.RemoveAll(string.IsNullOrWhiteSpace);
            if (marks.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mark has no values.");
                return;
            }

            List<(char Kind, double Value)> tokens;
            try
            {
                // Parse reports malformed tokens as a FormatException, and its message is shown as
                // it is. Other exception types are not caught here.
                tokens = RebarSpliceTokens.Parse(tokenStrings);
            }
            catch (FormatException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            if (tokens.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tokens has no values.");
                return;
            }

            if (lap < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lap must be >= 0.");
                return;
            }

            bool positional = RebarSpliceTokens.IsPositional(tokens);
            // A token list that IsPositional rejects but that still contains a P token is treated
            // as a mix.
            if (!positional && tokens.Any(t => t.Kind == 'P'))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "P@ tokens (fixed lap positions) can't be mixed with F@/R@ tokens.");
                return;
            }

            // Tell the user upfront if any token has no room to be a real piece, rather than
            // silently producing garbage nested/overlapping geometry downstream.
            foreach ((char kind, double value) in tokens)
            {
                if (positional)
                {
                    // Positional tokens have no per-token length to compare against Lap,
                    // so just reject non-positive positions.
                    if (value <= 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Token P@{value:0.###} must be > 0.");
                        return;
                    }
                    continue;
                }

                if (value <= lap)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Token {kind}@{value:0.###} is not longer than Lap ({lap:0.###}).");
                    return;
                }
            }

            // Marks is the filtered list, and a negative shift is clamped to 0, so it is stored
            // the same way as an empty dAlt.
            DA.SetData(0, new RebarSpliceSpec
            {
                Marks = marks,
                Tokens = tokens,
                Lap = lap,
                Symmetric = symmetric,
                Alternate = alternate,
                AlternateShift = Math.Max(0, shift),
            });
        }
        #endregion

        #region Rendering
        protected override Bitmap Icon => Icons.Get("RbSplice");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => new Guid("5c3e8a17-9b2d-4f6e-a1c4-7d8e2b9f0a36");
        #endregion
    }
}
