using GH_Bridge.Classes.Section;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Single round bar at an exact point on the cross section.
    ///
    /// The point doesn't have to sit on the
    /// perimeter (that's perimeter reinforcement's job).
    /// </summary>
    public class RebarPointReinforcement
    {
        /// <summary>
        /// Starts as a fresh SectionPoint, so a new instance has no null position.
        /// </summary>
        public SectionPoint Position { get; set; } = new SectionPoint();

        /// <summary>Diameter in millimetres (catalog value).</summary>
        public Double Diameter { get; set; }
    }
}
