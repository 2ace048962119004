namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// An end-of-bar hook: a bend angle and an extension length given in multiples of the bar's
    /// diameter.
    /// </summary>
    public class RebarHook
    {
        public string Id { get; set; } = string.Empty;

        /// <summary>Optional drawing-reference label (e.g. "HAAK 01.03(4)"); not interpreted
        /// by any solver.</summary>
        public string Reference { get; set; } = string.Empty;
        /// <summary>
        /// In degrees. The hook is tried at both plus and minus this angle from the bar's travel
        /// direction.
        /// </summary>
        public double AngleDeg { get; set; }
        /// <summary>
        /// The extension length is this times the bar diameter: 6 on a Ø12 bar gives 72.
        /// Zero or less means the hook adds no point.
        /// </summary>
        public double ExtensionDiameters { get; set; }

        public override string ToString() => $"Hook {Id}: {AngleDeg}°, {ExtensionDiameters}d extension";
    }

    /// <summary>
    /// The four self-contained (no-catalog) hook extensions accepted alongside
    /// plain catalog tags in the RebarHook(s) input. See RebarHookToken.Parse for the
    /// token syntax of each form.
    /// </summary>
    public enum RebarHookMode
    {
        /// <summary>A plain tag resolved through the Hooks catalog.</summary>
        Catalog,

        /// <summary>Dir:A:B@l1:l2 - one point off the anchor along the A-&gt;B line's normal,
        /// towards that line, then one more off that point along A-&gt;B.</summary>
        Directional,

        /// <summary>Ray:A:B[@len] - keep the bar travelling in its own direction until it
        /// reaches the segment A-&gt;B, then optionally continue along A-&gt;B.</summary>
        RayExtend,

        /// <summary>Fwd:A:B@leg1:leg2 - point off the anchor along the bar's travel direction,
        /// then a second point off that one along A-&gt;B (so the second leg
        /// follows the reference, not the bar). Each leg is independently skippable with 0.</summary>
        Forward,

        /// <summary>Ext:len - extend the anchor along the bar's own travel direction by a
        /// fixed distance, producing a single extension point past the anchor.</summary>
        Straight
    }
}
