/*
 * Splits each valid input curve into lapped sub-curves that follow a token pattern, and returns
 * the pieces with their token labels, nominal lengths and a fit check for each curve. The tokens
 * are parsed once by RebarSpliceTokens.Parse. For each curve, RebarSpliceTokens.Resolve turns the
 * curve length into arc-length ranges with flip flags, and SubcurveByLength trims a copy of the
 * curve for each range. The piece outputs are flattened across all curves in input order, while
 * Check and Warning hold one entry per valid curve, so the two groups of outputs have different
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Resources;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>
    /// Splits input curves into lapped pieces following a token pattern of F@/R@
    /// (fixed / fill) tokens.
    /// </summary>
    public class RebarSplicePatternComponent : GH_Component
    {
        public RebarSplicePatternComponent()
          : base("Splice Curves", "SplCrv",
            "Splits curves into lapped pieces following an F@val/R@val token pattern, sequential or symmetric",
            "Bridge", "9. Curves")
        {
        }
        #region Inputs & Outputs

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves to splice", GH_ParamAccess.list);
            pManager.AddTextParameter("Tokens", "Tok",
                "Ordered tokens: \"F@val\" fixed length, \"R@val\" fills the rest (at most one, plain numbers are read as F@val). " +
                "Or fixed lap positions only: \"P@val\" centers a lap at val (<= 1: fraction of the length, > 1: distance)",
                GH_ParamAccess.list);
            // The default lap of 0 means pieces abut without overlapping; a negative value is
            // clamped to 0 later.
            pManager.AddNumberParameter("Lap", "Lap", "Overlap between consecutive pieces", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Symmetric", "Sym", "False: sequential start-to-end / True: mirror all but the last token at both ends", GH_ParamAccess.item, false);
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Resulting spliced pieces, in order", GH_ParamAccess.list);
            pManager.AddTextParameter("Token", "Tok", "\"F\" fixed, \"R\" fill piece, \"R!\" the fill piece adjusted to absorb rounding - same order as Curves", GH_ParamAccess.list);
            pManager.AddNumberParameter("Length", "L", "Nominal length of each piece - same order as Curves", GH_ParamAccess.list);
            pManager.AddNumberParameter("Check", "Chk", "Per input curve: covered length minus actual curve length (0 = exact fit)", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Warning", "W", "Per input curve: True if something didn't fit exactly (see Check)", GH_ParamAccess.list);
        }
        #endregion

        #region SolveInstance

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> curves = new List<Curve>();
            List<string> tokenStrings = new List<string>();
            double lap = 0;
            bool symmetric = false;
            List<Curve> outCurves = new List<Curve>();
            List<string> outTokens = new List<string>();
            List<double> outLengths = new List<double>();
            List<double> outChecks = new List<double>();
            List<bool> outWarnings = new List<bool>();

            if (!DA.GetDataList(0, curves)) return;
            if (!DA.GetDataList(1, tokenStrings)) return;
            DA.GetData(2, ref lap);
            DA.GetData(3, ref symmetric);

            // Null and invalid curves are dropped first, so the Check and Warning entries line up
            // with the valid curves, not with the input positions.
            curves = curves.Where(c => c != null && c.IsValid).ToList();
            if (curves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curves contains no valid curves.");
                return;
            }

            List<(char Kind, double Value)> tokens;
            try
            {
                // Malformed tokens surface as a FormatException, whose message becomes the error.
                tokens = RebarSpliceTokens.Parse(tokenStrings);
            }
            catch (FormatException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            lap = Math.Max(0, lap);

            // Resolve works only from the curve's length, so it gets the same pattern for every
            // curve of the same length.
            foreach (Curve crv in curves)
            {
                (List<SplicePiece> pieces, double check, bool misfit) =
                    RebarSpliceTokens.Resolve(crv.GetLength(), tokens, lap, symmetric);

                foreach (SplicePiece p in pieces)
                {
                    // A range that is empty after clamping, or whose length cannot be mapped to a
                    // parameter, gives null. That piece is skipped entirely, so Curves, Token and
                    // Length stay the same length and in step.
                    Curve sub = SubcurveByLength(crv, p.S0, p.S1);
                    if (sub == null) continue;
                    // Flip reverses the trimmed copy's direction; the input curve itself is not
                    // changed.
                    if (p.Flip) sub.Reverse();

                    outCurves.Add(sub);
                    outTokens.Add(p.Token);
                    outLengths.Add(p.Length);
                }

                // The kernels return actual minus covered length; Check reports covered minus actual.
                // 0.0 - check, not -check, so an exact fit shows 0 and not -0.
                outChecks.Add(0.0 - check);
                // The warning flag comes straight from Resolve, one flag per curve.
                outWarnings.Add(misfit);
            }

            DA.SetDataList(0, outCurves);
            DA.SetDataList(1, outTokens);
            DA.SetDataList(2, outLengths);
            DA.SetDataList(3, outChecks);
            DA.SetDataList(4, outWarnings);
        }
        #endregion

        #region Helpers

        // Trims a copy of crv to the part between arc-lengths s0 and s1 (clamped to [0, total]).
        private static Curve SubcurveByLength(Curve crv, double s0, double s1)
        {
            // This tolerance treats ranges shorter than 1e-9 as empty, so no sliver curves are
            // produced.
            const double tol = 1e-9;
            double total = crv.GetLength();
            // Clamping keeps the ranges on the curve. For example, with total 10, s0 -0.5 and s1 3
            // become 0 and 3.
            s0 = Math.Max(0, Math.Min(s0, total));
            s1 = Math.Max(0, Math.Min(s1, total));
            // An inverted or zero-width range returns null rather than a trimmed curve.
            if (s1 <= s0 + tol) return null;

            // LengthParameter turns an arc length into a curve parameter; if either conversion
            // fails, there is no piece.
            if (!crv.LengthParameter(s0, out double t0)) return null;
            if (!crv.LengthParameter(s1, out double t1)) return null;
            return crv.Trim(t0, t1); // copy
        }
        #endregion

        #region Rendering
        protected override Bitmap Icon =>Icons.Get("RebarSpl");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => new Guid("bea42bc0-eadf-4b79-92da-c8deecb761bf");
        #endregion
    }
}
