namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Bend diameter rules: a bar's internal bend diameter as a multiple of its own nominal
    /// diameter. <c>4d</c> = stirrup/tie, <c>6d</c> = everything else.
    /// </summary>
    public static class RebarBendRules
    {
        public const double StirrupTieMultiplier = 4.0;
        public const double StandardMultiplier = 6.0;

        /// <summary>The default bend diameter (<c>4d</c>/<c>6d</c> per <see cref="StirrupTieMultiplier"/>/<see cref="StandardMultiplier"/>)
        /// for a bar, in the bar diameter's own units.</summary>
        public static double DefaultBendDiameter(double barDiameter, bool isStirrupOrTie) =>
            (isStirrupOrTie ? StirrupTieMultiplier : StandardMultiplier) * barDiameter;

        /// <summary>The standard bend diameter for a bar diameter given in inches: stirrups/ties use
        /// <c>4d</c> up to 0.625 in and <c>6d</c> above; other bars use <c>6d</c> up to 1 in,
        /// <c>8d</c> up to 1.375 in and <c>10d</c> above.</summary>
        public static double StandardBendDiameterInches(double diameterInches, bool isStirrupOrTie)
        {
            // The thresholds carry 1e-6 slack so a size a hair over a boundary from round-off
            // stays in the lower band. A 0.5 in stirrup gives 2.0 in; a 1.128 in bar gives 8 ×
            // 1.128 = 9.024 in.
            double multiplier = isStirrupOrTie
                ? (diameterInches <= 0.625001 ? StirrupTieMultiplier : StandardMultiplier)
                : diameterInches <= 1.000001 ? StandardMultiplier
                : diameterInches <= 1.375001 ? 8.0
                : 10.0;
            return multiplier * diameterInches;
        }
    }
}
