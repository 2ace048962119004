namespace GH_Bridge.Classes.Rebar
{
    /// <summary>One catalogued hook profile.</summary>
    public class RebarHook
    {
        public String Id { get; set; } = String.Empty;

        /// <summary>Optional drawing-reference label (e.g. "HAAK 01.03(4)"); not interpreted
        /// by any solver.</summary>
        public String Reference { get; set; } = String.Empty;
        /// <summary>
        /// In degrees. The hook is tried at both plus and minus this angle from the bar's travel
        /// direction.
        /// </summary>
        public Double AngleDeg { get; set; }
        /// <summary>
        /// Leg length as a multiple of bar diameter. Zero or less means the hook adds no point.
        /// Example: 10 on a 12 bar gives 120.
        /// </summary>
        public Double ExtensionDiameters { get; set; }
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
