using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Splice specification for a rebar: lap length, layout mode and ordered tokens.
    /// </summary>
    public class RebarSpliceSpec
    {
        /// <summary>
        /// Lap (overlap) length between adjacent pieces.
        /// </summary>
        public double Lap { get; set; }

        /// <summary>
        /// Whether to lay the pattern out symmetrically along the rebar.
        /// <para>In symmetric mode, token order produces an outside→inside layout (mirrored).</para>
        /// </summary>
        public bool Symmetric { get; set; }

        /// <summary>Stagger alternate units by a shift.</summary>
        public bool Alternate { get; set; }
        /// <summary>Alternating shift; 0 = auto.</summary>
        public double AlternateShift { get; set; }

        /// <summary>Ordered tokens from input strings (e.g., F@10, R@6, F@10 or P@2.5, P@7.5).</summary>
        public List<(char Kind, double Val)> Tokens { get; set; } = new List<(char Kind, double Val)>();

        /// <summary>Original tokens (for diagnostics/labels).</summary>
        public List<string> Marks { get; set; } = new List<string>();

        public override string ToString()
        {
            string tokens = string.Join(", ", Tokens.ConvertAll(t => $"{t.Kind}@{t.Val:0.###}"));
            string alt = Alternate ? (AlternateShift > 0 ? $", Alt {AlternateShift:0.###}" : ", Alt auto") : string.Empty;
            return $"Splice [{string.Join(", ", Marks)}]: {tokens}, Lap {Lap:0.###}{(Symmetric ? ", Sym" : string.Empty)}{alt}";
        }
    }

    /// <summary>
    /// One placed segment produced by the splice algorithms
    /// (<see cref="RebarSpliceTokens.Sequential"/>, <see cref="RebarSpliceTokens.Symmetric"/>,
    /// <see cref="RebarSpliceTokens.AtPositions"/>).
    /// <para>Token kinds: F fixed-length bars, R repeated bars filling the remaining span, P positional splice centers.
    /// </para>
    /// </summary>
    internal readonly struct SplicePiece
    {
        public double S0 { get; }
        public double S1 { get; }
        public string Token { get; }
        public double Length { get; }
        public bool Flip { get; }

        public SplicePiece(double s0, double s1, string token, double length, bool flip)
        {
            S0 = s0;
            S1 = s1;
            Token = token;
            Length = length;
            Flip = flip;
        }
    }

    /// <summary>
    /// Turns F/R/P token rules into piece positions along a bar of a given length.
    /// </summary>
    internal static class RebarSpliceTokens
    {
        // "F@12", "R@7.5", "P@0.5" etc.; kind may be F, R, P, or V (synonym for R).
        private static readonly Regex TokenRe =
            new Regex(@"^\s*([FRVPfrvp])\s*@\s*([-+]?[0-9]*\.?[0-9]+)\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Parse raw strings into typed tokens.  A plain number without a prefix is treated as F.
        /// V is coerced to R.
        /// </summary>
        public static List<(char Kind, double Val)> Parse(IEnumerable<string> raw)
        {
            var tokens = new List<(char Kind, double Val)>();
            foreach (var item in raw)
            {
                // A null item is treated as empty text, which fails both the token match and the
                // number parse and throws FormatException.
                string text = (item ?? string.Empty).Trim();
                var m = TokenRe.Match(text);
                if (m.Success)
                {
                    // The kind letter is case-insensitive. V folds into R here, so later code only
                    // tests F, R and P.
                    char kind = char.ToUpperInvariant(m.Groups[1].Value[0]);
                    if (kind == 'V') kind = 'R';
                    double val = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    tokens.Add((kind, val));
                }
                else
                {
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                        throw new FormatException($"Invalid token '{item}'. Expected F@val, R@val, P@val, or a plain number.");
                    tokens.Add(('F', val));
                }
            }
            return tokens;
        }


        /// <summary>
        /// Repeat R@val up to ceiling((len - dist)/(val - dist)) times, add the leftover span/remainder to the middle repetition.
        /// <para>
        /// Returns the expanded val list, the index of the middle piece and whether
        /// the middle piece ended up with no positive length. Unit-only math - no
        /// geometry or diagnostics.
        /// </para>
        /// </summary>
        public static (List<double> Lens, int Mid, bool WarnLong) FillRepeated(double spanLength, double val, double dist)
        {
            // Each extra repeat adds its value minus the lap it shares with its neighbour.
            double step = val - dist; // how much a single R has increment in length
            int repeats;
            if (step <= 1e-9 || spanLength <= 0.0)
                repeats = 1; // a single val or zero length which are edge cases

            else
                repeats = Math.Max(1, (int)Math.Ceiling((spanLength - dist) / step - 1e-9)); // number of times we have to repeat R to cover the span of rebar

            var lens = Enumerable.Repeat(val, repeats).ToList();
            // R@12 with lap 1 over a span of 30 takes 3 repeats: total 3*12 - 2*1 = 34 and leftover
            // -4, so the middle piece shrinks to 8.
            double total = repeats * val - (repeats - 1) * dist; // total length of the pattern (repeats + leftover gaps of a single R...)
            double leftover = spanLength - total; // extra span to cover (can be negative) this is the offset we should add to the middle R
            // For an even count this is the upper of the two centre pieces; 4 repeats give index
            // 2.
            int mid = repeats / 2;
            lens[mid] += leftover;

            // When clamped to zero the middle piece no longer absorbs the full leftover, so the
            // pattern stops short of the span end.
            bool warn = lens[mid] <= 1e-6;
            if (warn) lens[mid] = Math.Max(lens[mid], 0.0); // never let the middle piece go negative
            return (lens, mid, warn);
        }

        /// <summary>Overlap-adjacent placement along 0..L. Returns (x0, x1) per piece.</summary>
        public static List<(double X0, double X1)> PlaceSequential(List<double> lens, double dist, double sStart = 0.0)
        {
            // Each piece starts dist before the previous one ends, so neighbours overlap by
            // exactly dist. For example, lens 10, 12 with dist 1 give (0,10),(9,21).
            var coords = new List<(double X0, double X1)>();
            double x = sStart;
            foreach (double L in lens)
            {
                double x1 = x + L;
                coords.Add((x, x1));
                x = x1 - dist;
            }
            return coords;
        }

        public static (List<SplicePiece> Pieces, double Remainder, bool HasError) Sequential(double length, List<(char Kind, double Val)> tokens, double dist)
        {
            bool hasError = false;

            // rVal is only used to tell whether any R token exists.
            double? rVal = null;
            foreach (var (kind, val) in tokens)
            {
                if (kind == 'R') { rVal = val; break; }
            }

            var lens = new List<double>();
            var kinds = new List<string>();
            // cov is where the next piece starts: each F adds its value less one lap. This lets
            // the fill below end exactly at length.
            double cov = 0.0;

            foreach (var (kind, val) in tokens)
            {
                if (kind == 'F')
                {
                    lens.Add(val);
                    kinds.Add("F");
                    cov += val - dist;
                    continue;
                }

                // The first non-F token fills the rest of the bar and ends the loop, so any tokens
                // after it are ignored. A P mixed with other kinds is filled here like an R.
                var (ls, mid, warn) = FillRepeated(length - cov, val, dist);
                hasError |= warn;
                for (int i = 0; i < ls.Count; i++)
                {
                    lens.Add(ls[i]);
                    // "R!" marks the middle piece that absorbed the leftover.
                    kinds.Add(i == mid ? "R!" : "R");
                }
                break;
            }

            var placed = PlaceSequential(lens, dist);
            double lastEnd = placed.Count > 0 ? placed[placed.Count - 1].X1 : 0.0;
            double remainder = length - lastEnd;

            // With no R, nothing absorbs the difference between the F total and the length. A
            // positive remainder means the bar is short; a negative one means it overruns.
            if (Math.Abs(remainder) > 1e-6 && !rVal.HasValue)
                hasError = true;
            // The padded R fills whatever is left, so the remainder is 0 and ok.

            var pieces = new List<SplicePiece>();
            for (int i = 0; i < placed.Count; i++)
            {
                pieces.Add(new SplicePiece(placed[i].X0, placed[i].X1, kinds[i], lens[i], flip: false));
            }
            return (pieces, remainder, hasError);
        }


        /// <summary>True when every token is the positional P kind.</summary>
        public static bool IsPositional(List<(char Kind, double Val)> tokens)
        {
            return tokens.Count > 0 && tokens.All(t => t.Kind == 'P');
        }
        /// <summary>
        /// Rulebase placement at absolute centers on 0..L along the rail.
        /// <para>
        /// Each value v <= 1 is a fraction of L, otherwise an absolute center.
        /// Optional <paramref name="shift"/> adds a uniform offset per token center.
        /// </para>
        /// <para>
        /// HasError is true when a center's lap overlaps the previous one or reaches the end of the rail; such centers are skipped.
        /// </para>
        /// </summary>
        public static (List<SplicePiece> Pieces, double Remainder, bool HasError) AtPositions(double length, List<(char Kind, double Val)> tokens, double lap, double shift = 0.0)
        {
            bool hasError = false;
            var centers = tokens
                .Select(t => t.Val <= 1.0 ? t.Val * length : t.Val)
                .Select(c => c + shift)
                .OrderBy(c => c)
                .ToList();

            var pieces = new List<SplicePiece>();
            double cursor = 0.0;
            double previousEnd = 0.0;
            foreach (double center in centers)
            {
                double overlapEnd = center + 0.5 * lap;
                // A center is skipped when its lap does not start past the previous lap's end (0
                // for the first) or its lap reaches the rail end.
                if (center - 0.5 * lap <= previousEnd + 1e-9 || overlapEnd >= length - 1e-9) // check the overlapping ranges, as well as lend being covered
                {
                    hasError = true;
                    continue;
                }
                // The piece runs to the far edge of the lap, and the next one starts at its near
                // edge. With length 20, lap 2 and a center of 10 this gives (0,11) and (9,20).
                pieces.Add(new SplicePiece(cursor, overlapEnd, "P", overlapEnd - cursor, flip: false));
                cursor = center - 0.5 * lap;
                previousEnd = overlapEnd;
            }

            // The tail piece is always added, so even with every center skipped one piece covers
            // the whole rail.
            pieces.Add(new SplicePiece(cursor, length, "P", length - cursor, flip: false));
            // The tail piece reaches the end, so the remainder is zero.
            return (pieces, 0.0, hasError);
        }

        public static (List<SplicePiece> Pieces, double Remainder, bool HasError) Resolve(double length, List<(char Kind, double Val)> tokens, double lap, bool symmetric)
        {
            // P placement applies only when every token is P. Mixed lists go to the sequential or
            // symmetric layout.
            if (IsPositional(tokens))
                return AtPositions(length, tokens, lap, shift: 0.0);
            if (!symmetric)
                return Sequential(length, tokens, lap);
            return Symmetric(length, tokens, lap);
        }

        public static (List<SplicePiece> Pieces, double Remainder, bool HasError) Symmetric(double length, List<(char Kind, double Val)> tokens, double dist)
        {
            // No tokens gives no pieces, the whole length as remainder, and an error.
            if (tokens.Count == 0)
                return (new List<SplicePiece>(), length, true);

            bool hasError = false;
            var inner = tokens.Take(tokens.Count - 1).ToList(); // inner stack of the outer tokens; the tail token is kept separate (it fills the middle of the rebar).
            var (tailKind, tailVal) = tokens[tokens.Count - 1];

            // Outer tokens are expected to be F. Other kinds are flagged but still placed as fixed
            // lengths.
            if (inner.Any(e => e.Kind != 'F'))
                hasError = true;

            int n = inner.Count;
            var aLens = inner.Select(e => e.Val).ToList();
            double aSum = aLens.Sum();

            var pieces = new List<SplicePiece>();
            var forwardCoords = PlaceSequential(aLens, dist);
            for (int i = 0; i < forwardCoords.Count; i++)
                pieces.Add(new SplicePiece(forwardCoords[i].X0, forwardCoords[i].X1, inner[i].Kind.ToString(), aLens[i], flip: false));

            double forwardEnd = forwardCoords.Count > 0 ? forwardCoords[forwardCoords.Count - 1].X1 : 0.0;
            if (tailKind == 'R')
            {
                // The middle span is the length minus both outer stacks, with one lap given back
                // per outer piece. Length 50, inner F@10, dist 1 gives 50 - 20 + 2 = 32: R runs
                // from 9 to 41 and the mirror piece is (40,50).
                var (rLens, rMid, warn) = FillRepeated(length - 2.0 * aSum + 2.0 * n * dist, tailVal, dist);
                hasError |= warn;
                // The middle run begins one lap before the last forward piece ends, or at 0 when
                // there are no outer tokens.
                double start = forwardCoords.Count > 0 ? forwardEnd - dist : 0.0;
                var rCoords = PlaceSequential(rLens, dist, sStart: start);
                for (int i = 0; i < rCoords.Count; i++)
                    pieces.Add(new SplicePiece(rCoords[i].X0, rCoords[i].X1, i == rMid ? "R!" : "R", rLens[i], flip: false));
            }
            else
            {
                // A non-R tail is placed once at its own length and does not stretch to meet the
                // mirrored stack.
                double start = forwardCoords.Count > 0 ? forwardEnd - dist : 0.0;
                double x1 = start + tailVal;
                pieces.Add(new SplicePiece(start, x1, tailKind.ToString(), tailVal, false));
            }
            // Build a reversed (mirrored) set as a clean mirror of the forward generation.

            // Place the inner stack from the far end inward.
            var reversedCoords = new List<(double X0, double X1)>();
            // The mirror walks inward from the far end with the same lap rule. It is then reversed
            // so coordinates ascend, and its pieces carry flip true.
            double runningEnd = length;
            foreach (var pieceLen in aLens)
            {
                double x0 = runningEnd - pieceLen;
                reversedCoords.Add((x0, runningEnd));
                runningEnd = x0 + dist;
            }
            reversedCoords.Reverse();

            // Tokens and values are reversed to match the reversed coordinates, so the first token
            // sits at both bar ends.
            var revTokens = inner.AsEnumerable().Reverse().ToList();
            var revVals = aLens.AsEnumerable().Reverse().ToList();
            for (int i = 0; i < reversedCoords.Count; i++)
            {
                pieces.Add(new SplicePiece(reversedCoords[i].X0, reversedCoords[i].X1,
                    revTokens[i].Kind.ToString(), revVals[i], flip: true));
            }

            // The remainder comes from piece lengths minus one lap per joint, not from the placed
            // coordinates.
            double coveredLength = pieces.Count > 0 ? pieces.Sum(p => p.Length) - (pieces.Count - 1) * dist : 0.0;
            double remainder = length - coveredLength;

            // Only a non-R tail treats a mismatch as an error.
            if (tailKind != 'R' && Math.Abs(remainder) > 1e-6)
                hasError = true;
            // The padded R fills whatever is left, so the remainder is 0 and ok.
            return (pieces, remainder, hasError);
        }
    }
}
