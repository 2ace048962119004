namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// An end-of-bar hook: a bend angle and an extension length given in multiples of the bar's
    /// diameter.
    /// </summary>
    public class RebarHook
    {
        public string Id { get; set; } = string.Empty;
        public double AngleDeg { get; set; }
        /// <summary>
        /// The extension length is this times the bar diameter: 6 on a Ø12 bar gives 72.
        /// </summary>
        public double ExtensionDiameters { get; set; }

        public override string ToString() => $"Hook {Id}: {AngleDeg}°, {ExtensionDiameters}d extension";
    }
}
