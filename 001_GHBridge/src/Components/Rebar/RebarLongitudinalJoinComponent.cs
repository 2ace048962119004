using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Rebar;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>
    /// Post‑processing step for the ASSEMBLED rebars (RbLongAsm output): each longitudinal bar in its assembled form
    /// is a polyline trace, whose vertices inherit the analysis‑mesh noise. The Join step
    ///
    /// 1. REBUILDS each bar as a clean curve — a cubic interpolation through the distinct trace vertices (duplicate /
    ///    near‑coincident points collapsed first) — so the noisy vertices of the trace are gone,
    /// 2. optionally CUTS each bar into spliced pieces according to matching RbSplice rules (by Mark); a bar whose
    ///    length doesn't fit the pattern exactly has its Mark reported,
    /// 3. reports (and, once any Splice rule is wired, removes) bars with a piece longer than the maximum length,
    /// 4. REDISCRETIZES every spliced piece to a minimum segment length — the bar stays a polyline with evenly spaced
    ///    vertices, each segment at least `distance` long.
    /// </summary>
    public class RebarLongitudinalJoinComponent : GH_Component
    {
        /// <summary>
        /// These limits are in metres and are multiplied by modelScale before any comparison with
        /// document-unit inputs.
        /// </summary>
        private const double MinDistMeters = 0.3;     // lowest allowed minimum segment length
        private const double DefaultDistMeters = 1.0;
        private const double DefaultMaxLengthMeters = 9.0;  // commercial bar stock length

        public RebarLongitudinalJoinComponent()
            : base("Longitudinal Join", "RbLongJoin",
                   "Rebuilds each longitudinal bar (RbLongAsm output) as a clean interpolated trace, applies RbSplice lap splices by Mark and rediscretizes every piece to a minimum segment length",
                   "Bridge", "6. Longitudinal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "longitudinal bars (RbLongAsm output)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Distance", "Dist", "minimum segment length of the final polylines, in document units; empty = 1 m, lowest allowed 0.30 m", GH_ParamAccess.item);
            pManager.AddGenericParameter("Splice", "Spl", "optional splice rules (RbSplice output), matched by Mark; empty = bars come out whole", GH_ParamAccess.list);
            pManager.AddNumberParameter("Max Length", "MaxL", "maximum commercial bar length, in document units; empty = 9 m. Bars with any piece longer than this are reported in Rej, and removed once any Splice rule is wired", GH_ParamAccess.item);
            // Distance and Max Length stay NaN when unwired, which is what triggers their metre
            // defaults below.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "final bars (one per spliced piece), same Mark as the source bar - once Splice rules are wired, only bars within MaxL", GH_ParamAccess.list);
            pManager.AddTextParameter("Rejected", "Rej", "Marks removed because at least one of their pieces exceeds MaxL (with bar count and longest piece)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var bars = new List<RebarBar>();
            // NaN marks "not supplied": GetData leaves the variable untouched when the input is
            // empty.
            double dist = double.NaN;
            var splices = new List<RebarSpliceSpec>();
            double maxL = double.NaN;

            if (!DA.GetDataList(0, bars)) return;
            DA.GetData(1, ref dist);
            DA.GetDataList(2, splices);
            DA.GetData(3, ref maxL);

            var doc = RhinoDoc.ActiveDoc;
            // modelScale converts metres to model units. In a millimetre model it is 1000, so the
            // default Distance is 1000 and the minimum is 300. With no active document, it falls
            // back to 1 and the tolerance to 0.001.
            double modelScale = doc != null ? RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem) : 1.0;
            double tol = doc?.ModelAbsoluteTolerance ?? 0.001;

            if (double.IsNaN(dist)) dist = DefaultDistMeters * modelScale;
            // Subtracting tol lets a Distance equal to the minimum within tolerance pass.
            if (dist < MinDistMeters * modelScale - tol)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Distance {dist:0.###} is below the minimum of {MinDistMeters * modelScale:0.###} (0.30 m).");
                return;
            }
            // The default is 9 m in model units, for example 9000 in a millimetre model.
            if (double.IsNaN(maxL)) maxL = DefaultMaxLengthMeters * modelScale;

            // Splice rules by Mark — exactly one rule per Mark
            var rules = new Dictionary<string, RebarSpliceSpec>(StringComparer.OrdinalIgnoreCase);
            // Null specs are skipped. Marks compare case-insensitively, so "rl-01" and "RL-01"
            // clash, and any clash aborts the whole solve with no outputs.
            foreach (var spec in splices)
            {
                if (spec == null) continue;
                foreach (var mk in spec.Marks)
                {
                    if (rules.ContainsKey(mk))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Mark \"{mk}\" has more than one Splice rule.");
                        return;
                    }
                    rules[mk] = spec;
                }
            }
            // One or more rules wired => a bar over the commercial‑length limit is removed from the output (the Rejected
            // list still names it). With no rules the bars come out whole and the limit is only reported.
            bool hasSpliceRules = rules.Count > 0;

            // This collects the Marks that matched at least one bar, so rules that matched none
            // can be reported at the end.
            var usedMarks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Number of INPUT bars per Mark — drives the alternate lapping pattern (every second bar gets shifted)
            var seen      = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var rejected  = new Dictionary<string, (int n, double maxLen)>(StringComparer.OrdinalIgnoreCase);  // over-MaxL bars, per Mark
            var rejOrder  = new List<string>();                                                                // Marks in first-rejection order, for a stable report
            var unfit     = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result    = new List<RebarBar>();

            foreach (var bar in bars)
            {
                // Null bars are skipped before counting, so they do not change the alternation
                // parity of their Mark.
                if (bar?.Geometry == null) continue;
                string mark = bar.Mark ?? string.Empty;
                // nSeen is this bar's 0-based index within its Mark. It is counted before the
                // trace check, so a bar later skipped for too few points still takes its turn in
                // the alternation. A null Mark counts as the empty string, so all unmarked bars
                // share one counter.
                seen.TryGetValue(mark, out int nSeen);
                seen[mark] = nSeen + 1;

                var trace = CleanTrace(bar.Geometry, tol);   // rebuilt, noise‑cleaned trace (the output is its discretized form)
                if (trace == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Bar \"{mark}\" #{nSeen + 1}: fewer than 2 distinct points - skipped.");
                    continue;
                }
                double traceLen = trace.GetLength();

                // Cut positions along the bar — or no splices at all when the Mark has no rule
                var spans = new List<(double s0, double s1)>();                    // pieces in [0, traceLen]
                if (rules.TryGetValue(mark, out var spec))
                {
                    usedMarks.Add(mark);
                    // Under Alternate, only the second, fourth and later bars of a Mark get the
                    // shift.
                    bool shifted = spec.Alternate && (nSeen % 2 == 1);
                    // A misfit only reports the Mark; the spans it produced are still cut and
                    // output.
                    if (!SpliceSpans(traceLen, spec, shifted, tol, spans))
                        unfit.Add(mark);
                }
                else
                    spans.Add((0.0, traceLen));

                var pieces = new List<Curve>();
                foreach (var sp in spans)
                {
                    // Spans that yield no sub-curve are dropped without a message.
                    var piece = SubcurveByLength(trace, sp.s0, sp.s1);
                    if (piece != null) pieces.Add(piece);
                }

                // Bars whose longest piece exceeds the commercial‑length limit are reported; with Splice rules wired they
                // are also removed from the output.
                double maxPiece = pieces.Count > 0 ? pieces.Max(p => p.GetLength()) : 0.0;
                // With maxL 9.0 and tol 0.001, a 9.0005 piece passes and a 9.002 piece is
                // rejected. A bar with no pieces has maxPiece 0 and never trips this.
                if (maxPiece > maxL + tol)
                {
                    // A missing entry reads as (0, 0), so counting starts at 1. rejOrder takes a
                    // Mark only on its first rejection.
                    if (!rejected.TryGetValue(mark, out var info)) rejOrder.Add(mark);
                    rejected[mark] = (info.n + 1, Math.Max(info.maxLen, maxPiece));
                    // Without any Splice rule, an over-length bar is still output whole; it is
                    // only listed.
                    if (hasSpliceRules) continue;   // removed — no output bar from this one
                }

                // Each piece becomes its own output bar, carrying the source Mark, Diameter and
                // SteelGrade.
                foreach (var piece in pieces)
                {
                    result.Add(new RebarBar
                    {
                        Mark       = bar.Mark,
                        Diameter   = bar.Diameter,
                        SteelGrade = bar.SteelGrade,
                        Geometry   = Discretize(piece, dist)   // final form: polyline with segments of at least `dist`
                    });
                }
            }

            // Rejected-bar report: one Warning line per Mark when the splices actually removed those bars, else a
            // remark that the commercial limit is info‑only with no rules to act on
            var rejLines = rejOrder.Select(mk =>
                $"{mk}: {rejected[mk].n} bar(s), longest piece {rejected[mk].maxLen:0.###} > MaxL {maxL:0.###}").ToList();
            if (rejLines.Count > 0)
            {
                if (hasSpliceRules)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Removed (piece longer than MaxL {maxL:0.###}): " + string.Join("; ", rejLines));
                else
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"No Splice rules wired - bars output whole. {rejLines.Count} Mark(s) exceed MaxL {maxL:0.###} and will need a RbSplice (see Rej).");
            }

            // Bars of these Marks were still output with whatever spans the pattern gave.
            if (unfit.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Splice pattern didn't fit exactly for Mark(s): " + string.Join(", ", unfit) + " - check the F@ tokens against the bar length.");
            foreach (var mk in rules.Keys.Where(k => !usedMarks.Contains(k)))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Splice rule for Mark \"{mk}\" matched no bar.");

            DA.SetDataList(0, result);
            // Rej is filled even when no rules are wired and nothing was removed.
            DA.SetDataList(1, rejLines);
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// Rebuilds a (possibly noisy) bar trace as a clean curve: distinct vertices (below `tol` apart collapsed to
        /// one) in trace order, then a cubic interpolation through them. Falls back to a straight line for 2 points
        /// (a 2‑vertex polyline is already exact), to a plain polyline when the interpolation cannot be built, and
        /// the whole bar to null when fewer than 2 distinct points remain.
        /// </summary>
        private static Curve CleanTrace(Polyline poly, double tol)
        {
            var pts = new List<Point3d>();
            foreach (var p in poly)
            {
                // Only consecutive points are compared, so a trace returning to an earlier vertex
                // keeps it.
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > tol) pts.Add(p);
            }
            if (pts.Count < 2) return null;
            if (pts.Count == 2) return new LineCurve(pts[0], pts[1]);

            // This is a degree-3 interpolation with chord-length knots, so it passes through every
            // kept vertex.
            var interpolated = Curve.CreateInterpolatedCurve(pts, 3, CurveKnotStyle.Chord);
            if (interpolated != null) return interpolated;
            return new PolylineCurve(pts);
        }

        /// <summary>
        /// The cut spans (arc-length positions along the bar) of one bar for a given splice rule: positional, symmetric
        /// or sequential pattern — the `shifted` members start one alternate shift later.
        /// Returns false when the pattern doesn't fit the bar length exactly (that bar's Mark is then reported).
        /// </summary>
        private static bool SpliceSpans(double length, RebarSpliceSpec spec, bool shifted, double tol, List<(double s0, double s1)> spans)
        {
            if (RebarSpliceTokens.IsPositional(spec.Tokens))
            {
                // Positional lapping: the pieces come straight from the positional kernel.
                double altShift = shifted ? (spec.AlternateShift > 0 ? spec.AlternateShift : 1.3 * spec.Lap) : 0.0;
                // Positional pieces are taken as returned, without clipping to [0, length]. The
                // default alternate shift is 1.3 × Lap, for example 0.65 for a Lap of 0.5.
                var (positional, _, positionalMisfit) = RebarSpliceTokens.AtPositions(length, spec.Tokens, spec.Lap, altShift);
                foreach (var p in positional)
                    spans.Add((p.S0, p.S1));
                return !positionalMisfit;
            }
            // The pattern is laid out over length + 2·shift, one shift past each end, so the laps at
            // both ends move (not only those at the start); move the pieces back onto [0, length].
            double shift = 0.0;
            if (shifted)
                shift = spec.AlternateShift > 0 ? spec.AlternateShift : 0.5 * (spec.Tokens[0].Val - spec.Lap);

            List<SplicePiece> pattern;
            bool misfit;
            if (!spec.Symmetric)
                (pattern, _, misfit) = RebarSpliceTokens.Sequential(length + 2 * shift, spec.Tokens, spec.Lap);
            else
                (pattern, _, misfit) = RebarSpliceTokens.Symmetric(length + 2 * shift, spec.Tokens, spec.Lap);

            foreach (var p in pattern)
            {
                double s0 = Math.Max(0.0, p.S0 - shift);
                double s1 = Math.Min(length, p.S1 - shift);
                // Pieces clipped down to nothing, which lie wholly before 0, are dropped.
                if (s1 > s0 + tol) spans.Add((s0, s1));
            }

            // A leading sliver no longer than one lap is merged into the next piece.
            if (spans.Count > 1 && spans[0].s1 <= spec.Lap + tol)
            {
                spans.RemoveAt(0);
                // The remaining first span is stretched back to start at 0.
                spans[0] = (0.0, spans[0].s1);
            }
            // Likewise a trailing sliver within one lap of the end is merged into the piece before.
            if (spans.Count > 1 && spans[^1].s0 >= length - spec.Lap - tol)
            {
                spans.RemoveAt(spans.Count - 1);
                spans[^1] = (spans[^1].s0, length);
            }

            if (spans.Count == 0)
                spans.Add((0.0, length));       // bar shorter than the whole pattern - keep it whole
            return !misfit;
        }

        /// <summary>Rediscretizes a piece into a polyline with evenly spaced segments of at least `dist` (endpoints kept).</summary>
        private static Polyline Discretize(Curve crv, double dist)
        {
            double len = crv.GetLength();
            // Flooring keeps every segment at least dist long: len 3.5 with dist 1 gives 3
            // segments of about 1.167. The 1e-9 guard stops an exact multiple from rounding down
            // one segment. Pieces shorter than dist get a single segment.
            int segs = Math.Max(1, (int)Math.Floor(len / dist + 1e-9));
            var pts = new List<Point3d>();
            double[] ts = segs > 1 ? crv.DivideByCount(segs, true) : null;
            // If the division fails or returns an unexpected count, only the two endpoints are
            // kept.
            if (ts != null && ts.Length == segs + 1)
            {
                foreach (double t in ts) pts.Add(crv.PointAt(t));
            }
            else
            {
                pts.Add(crv.PointAtStart);
                pts.Add(crv.PointAtEnd);
            }
            return new Polyline(pts);
        }

        /// <summary>
        /// Sub‑curve between two arc-length positions: s0/s1 clamped into [0, curve length]. The whole span returns a
        /// duplicate; the original curve stays intact.
        /// </summary>
        private static Curve SubcurveByLength(Curve crv, double s0, double s1)
        {
            double len = crv.GetLength();
            s0 = Math.Max(0.0, Math.Min(s0, len));
            s1 = Math.Max(0.0, Math.Min(s1, len));
            if (s1 <= s0 + 1e-9) return null;
            // A duplicate is returned so the caller never shares the trace curve itself.
            if (s0 <= 1e-9 && s1 >= len - 1e-9) return crv.DuplicateCurve();

            // Arc-length positions must be mapped to curve parameters before trimming; if either
            // mapping fails, no piece is returned.
            if (!crv.LengthParameter(s0, out double t0)) return null;
            if (!crv.LengthParameter(s1, out double t1)) return null;
            return crv.Trim(t0, t1);
        }

        protected override System.Drawing.Bitmap Icon => GH_Bridge.Resources.Icons.Get("RbLongJoin");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => new Guid("a7d2c4e9-6f1b-4e83-b5a0-3c9e7f2d1b58");
    }
}
