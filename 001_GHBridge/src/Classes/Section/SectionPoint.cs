/*
 * One named point of a section: Type decides how Y and Z combine with the points listed in
 * Reference, and SectionGeometryResolver requires Id to be non-empty and unique across the
 * section.
 */
using System.Collections.Generic;
using static GH_Bridge.Classes.Serialization.ExpressionEvaluator;

namespace GH_Bridge.Classes.Section
{
    public class SectionPoint
    {
        public string Id { get; set; } = string.Empty;

        public List<string>? Reference { get; set; } = new List<string>();

        public Expr Y { get; set; }

        public Expr Z { get; set; }

        public PointReferenceType Type { get; set; }

        public Expr? R { get; set; }

        public Expr? F { get; set; }

        public string? MaterialId { get; set; }

        public string? ConstructionStage { get; set; }

        public SectionPoint()
        {
        }

        /// <summary>
        /// Builds a point with fixed numeric coordinates and an empty Reference list.
        /// </summary>
        public SectionPoint(string id, double y, double z)
        {
            Id = id;
            Y = Expr.FromLiteral(y);
            Z = Expr.FromLiteral(z);
        }
    }
}
