using System.Collections.Generic;
using Rhino.Geometry;
using static GH_Bridge.Classes.Serialization.ExpressionEvaluator;

namespace GH_Bridge.Classes.Section
{
    /// <summary>
    /// One closed outline of a section, given by its corner points.
    /// </summary>
    public class SectionLoop
    {
        public string? Id { get; set; }

        public LoopType Type { get; set; }

        public string? MaterialId { get; set; }

        public string? ConstructionStage { get; set; }

        /// <summary>
        /// Corners in outline order. Each one is also registered with the resolver, so Ids must be
        /// unique across the whole section.
        /// </summary>
        public List<SectionPoint> Points { get; set; } = new List<SectionPoint>();
    }
}
