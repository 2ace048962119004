using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Helpers for offsetting a closed boundary curve inward/outward by a concrete cover distance
    /// in a given plane, choosing the candidate that lies on the wanted side of the original.
    /// </summary>
    static class RebarCoverOffset
    {
        /// <summary>
        /// Both signs are tried because which side an offset lands on depends on the curve's
        /// orientation in the plane. The side is then chosen by sampling, not by sign. Returns null
        /// when neither sign gives a closed, valid piece.
        /// </summary>
        public static Curve? Offset(Curve crv, Plane pl, double d, double tol, bool wantInside)
        {
            var candidates = new List<Curve>();
            TryOffset(crv, pl, d, tol, candidates);
            TryOffset(crv, pl, -d, tol, candidates);
            if (candidates.Count == 0) return null;
            return PickBySide(crv, candidates, pl, tol, wantInside);
        }

        static void TryOffset(Curve crv, Plane pl, double signedDist, double tol, List<Curve> into)
        {
            Curve[]? parts;
            // A throwing offset just contributes no candidates, leaving the other sign a chance.
            try { parts = crv.Offset(pl, signedDist, tol, CurveOffsetCornerStyle.Sharp); }
            catch { parts = null; }
            if (parts is null) return;
            // An offset can split into several pieces; each closed, valid piece competes on its
            // own.
            foreach (var part in parts) if (part is not null && part.IsValid && part.IsClosed) into.Add(part);
        }

        /// <summary>
        /// Orders the candidates by the share of them lying inside <paramref name="original"/>
        /// (most inside first when <paramref name="wantInside"/>, least inside first otherwise),
        /// breaking ties by area (smaller first for inside, larger first for outside), and returns
        /// the first.
        /// </summary>
        static Curve? PickBySide(Curve original, List<Curve> candidates, Plane pl, double tol, bool wantInside)
        {
            var scored = candidates.Select(c => (InsideWeight: InsideRatio(original, c, pl, tol, 40), Area: AreaOf(c), Curve: c)).ToList();
            scored = wantInside
                ? scored.OrderByDescending(s => s.InsideWeight).ThenBy(s => s.Area).ToList()
                : scored.OrderBy(s => s.InsideWeight).ThenByDescending(s => s.Area).ToList();
            return scored.Count > 0 ? scored[0].Curve : null;
        }

        static double AreaOf(Curve c)
        {
            var amp = AreaMassProperties.Compute(c);
            // Without mass properties the area counts as 0, which sorts first in the inside
            // tie-break and last in the outside one.
            return amp is not null ? Math.Abs(amp.Area) : 0.0;
        }

        /// <summary>
        /// Fraction of <paramref name="samples"/> evenly spaced normalized-length points on
        /// <paramref name="candidate"/> that are inside or coincident with <paramref name="original"/>;
        /// samples whose parameter conversion fails are not counted.
        /// </summary>
        static double InsideRatio(Curve original, Curve candidate, Plane pl, double tol, int samples)
        {
            if (original is null || candidate is null) return 0d;
            int inside = 0, total = 0;
            for (int k = 0; k < samples; k++)
            {
                // Samples sit at slice midpoints (0.0125, 0.0375, … 0.9875 for 40), never on the
                // seam at 0 or 1.
                double t = (k + 0.5) / samples;
                if (!candidate.NormalizedLengthParameter(t, out double s)) continue;
                var p = candidate.PointAt(s);
                var containment = original.Contains(p, pl, tol);
                // Points on the original count as inside, so an offset touching the boundary leans
                // inside.
                if (containment == PointContainment.Inside || containment == PointContainment.Coincident) inside++;
                total++;
            }
            // If no sample converts, the ratio is 0 and the candidate ranks as fully outside.
            return total > 0 ? (double)inside / total : 0d;
        }
    }
}
