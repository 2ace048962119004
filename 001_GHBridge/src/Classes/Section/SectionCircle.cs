/*
 * A circular region of a section: its center is registered and resolved like any other section
 * point, and its radius is an expression.
 */
using Rhino.Geometry;
using static GH_Bridge.Classes.Serialization.ExpressionEvaluator;

namespace GH_Bridge.Classes.Section
{
    public class SectionCircle
    {
        public string? Id { get; set; }

        public LoopType Type { get; set; }

        public string? MaterialId { get; set; }

        public string? ConstructionStage { get; set; }

        /// <summary>Center of the circle, in the section's plane.</summary>
        public SectionPoint Point { get; set; } = new SectionPoint();

        public Expr Radius { get; set; }
    }
}
