using static GH_Bridge.Classes.Serialization.ExpressionEvaluator;

namespace GH_Bridge.Classes.Section
{
    /// <summary>
    /// A thin plate between two points. Both end points are registered with the resolver, so they
    /// share the section's Id namespace and may reference any other point.
    /// </summary>
    public class SectionThinWalledSegment
    {
        public string? Id { get; set; }

        public ThinWalledSegmentType Type { get; set; }

        /// <summary>Plate thickness along PointStart→PointEnd.</summary>
        public Expr Thickness { get; set; }

        public string? MaterialId { get; set; }

        public string? ConstructionStage { get; set; }

        public ThinWalledClamp ClampStart { get; set; }

        public ThinWalledClamp ClampEnd { get; set; }

        /// <summary>
        /// Optional distances belonging to <see cref="ClampStart"/>/<see cref="ClampEnd"/>.
        /// </summary>
        public Expr? ClampStartValue { get; set; }

        public Expr? ClampEndValue { get; set; }

        /// <summary>
        /// Start and end points of the plate.
        /// </summary>
        public SectionPoint PointStart { get; set; } = new SectionPoint();

        public SectionPoint PointEnd { get; set; } = new SectionPoint();
    }
}
