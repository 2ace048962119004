/*
 * Turns a span sStart..sEnd into distance lists for dividing a curve. BuildEvenDivisions spaces
 * nDiv equal intervals. BuildFixedSteps lays a fixed step from either end or centred, clamps each
 * offset into the span and shifts it by sStart. Both pass their output through UniqueSorted, so
 * callers get ascending values with near-duplicates removed.
 */
using System;
using System.Collections.Generic;

namespace GH_Bridge.Classes.Curves
{
    // Division distance math with no Rhino types: clamp, even and fixed-step distances, sort and de-duplicate.
    internal static class CurveMath
    {
        public static double ClampLen(double d, double length)
        {
            if (d < 0.0) return 0.0;
            if (d > length) return length;
            return d;
        }

        public static List<double> UniqueSorted(List<double> values, double tol = 1e-9)
        {
            // The caller's list is sorted in place, so its order changes.
            values.Sort();
            var outLen = new List<double>();
            foreach (var v in values)
                if (outLen.Count == 0 || Math.Abs(v - outLen[outLen.Count - 1]) > tol)
                    outLen.Add(v);
            return outLen;
        }

        public static List<double> BuildEvenDivisions(int nDiv, double sStart, double sEnd)
        {
            double length = sEnd - sStart;
            // An empty span or a count below 1 yields only the start.
            if (length <= 1e-12 || nDiv < 1) return new List<double> { sStart };
            if (nDiv == 1) return UniqueSorted(new List<double> { sStart, sEnd });

            var dists = new List<double>();
            for (int i = 0; i <= nDiv; i++)
                dists.Add(sStart + length * i / nDiv);
            return UniqueSorted(dists);
        }

        // mode: 0=start to end 1=centered 2=end to start 3=centered with both ends pinned
        public static List<double> BuildFixedSteps(double dist, int mode, double sStart, double sEnd)
        {
            double length = sEnd - sStart;
            if (length <= 1e-12) return new List<double> { sStart };

            if (length < dist)
            {
                // When the span is shorter than one step, mode 1 or any unknown mode gets a single
                // midpoint, while modes 0, 2 and 3 get both ends.
                if (!(mode == 0 || mode == 2 || mode == 3))
                    return new List<double> { 0.5 * (sStart + sEnd) };
                return UniqueSorted(new List<double> { sStart, sEnd });
            }

            // The count is truncated: length 10 with dist 3 gives nSeg 3. The 1e-9 guard stops an
            // exact multiple from rounding down: 1.2 with dist 0.4 gives 3, not 2.
            int nSeg = (int)Math.Floor(length / dist + 1e-9);
            var offsets = new List<double>();

            if (mode == 0)
            {
                for (int i = 0; i <= nSeg; i++) offsets.Add(i * dist);
            }
            else if (mode == 2)
            {
                // For length 10 and dist 3, this gives offsets 10, 7, 4 and 1.
                for (int i = 0; i <= nSeg; i++) offsets.Add(length - i * dist);
            }
            else
            {
                // The leftover is split evenly at both ends. For length 10 and dist 3, the
                // remainder is 1, giving 0.5, 3.5, 6.5 and 9.5; mode 3 turns these into 0, 3.5,
                // 6.5 and 10.
                double remainder = length - nSeg * dist;
                double start = 0.5 * remainder;
                for (int i = 0; i <= nSeg; i++) offsets.Add(start + i * dist);
                if (mode == 3)
                {
                    offsets[0] = 0.0;
                    offsets[offsets.Count - 1] = length;
                }
            }

            var dists = new List<double>();
            // Clamping keeps small overshoots from float error inside 0..length before the offsets
            // are shifted to sStart.
            foreach (var off in offsets) dists.Add(ClampLen(off, length) + sStart);
            return UniqueSorted(dists);
        }
    }
}
