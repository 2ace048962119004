using GH_Bridge.Classes.Section;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Straight bar between two points on the cross section.
    ///
    /// The two points don't have to be on the perimeter
    /// (that's perimeter reinforcement's job).
    /// </summary>
    public class RebarLineReinforcement
    {
        /// <summary>
        /// Both ends start as a fresh SectionPoint, so a new instance has no null ends.
        /// </summary>
        public SectionPoint PointStart { get; set; } = new SectionPoint();
        public SectionPoint PointEnd   { get; set; } = new SectionPoint();

        /// <summary>Diameter in millimetres (catalog value).</summary>
        public Double Diameter { get; set; }

        public Double Spacing { get; set; }
    }
}
