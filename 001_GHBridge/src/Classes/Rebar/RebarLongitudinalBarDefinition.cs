/*
 * Plain data for one longitudinal bar: an id, an optional anchor, a diameter and an offset, with a
 * compact ToString label.
 */
namespace GH_Bridge.Classes.Rebar
{
    public class RebarLongitudinalBarDefinition
    {
        public String Id { get; set; } = String.Empty;
        public RebarAnchor? Anchor { get; set; }
        public Double Diameter { get; set; }
        public Double Offset { get; set; }
        public override String ToString() => $"Bar {Id}: {Anchor}, Ø{Diameter}, Ofs{Offset:0.###}";
    }
}
