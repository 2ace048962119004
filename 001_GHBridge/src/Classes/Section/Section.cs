/*
 * Holds one cross-section's geometry, reinforcement and named variables. SectionGeometryResolver
 * evaluates the coordinate expressions against Variables, and Attachment seats the section onto a
 * host section.
 */
using System.Collections.Generic;
using GH_Bridge.Classes.Rebar;

namespace GH_Bridge.Classes.Section
{
    public class Section
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Read through SectionUnits.Parse, so an unrecognised code is treated as meters.
        /// </summary>
        public string Unit { get; set; } = "m";

        public List<SectionPoint> Points { get; set; } = new List<SectionPoint>();

        public List<SectionLoop> Loops { get; set; } = new List<SectionLoop>();

        public List<SectionCircle> Circles { get; set; } = new List<SectionCircle>();

        public List<SectionThinWalledSegment> ThinWalledSegments { get; set; } = new List<SectionThinWalledSegment>();

        public List<RebarPointReinforcement> PointReinforcements { get; set; } = new List<RebarPointReinforcement>();

        public List<RebarLineReinforcement> LineReinforcements { get; set; } = new List<RebarLineReinforcement>();

        public List<RebarPerimeterReinforcement> PerimeterReinforcements { get; set; } = new List<RebarPerimeterReinforcement>();

        /// <summary>
        /// Supplies the values the coordinate expressions are resolved against; WithVariables swaps
        /// the whole dictionary rather than merging into it.
        /// </summary>
        public Dictionary<string, double> Variables { get; set; } = new Dictionary<string, double>();

        public Dictionary<string, string> VariableDescriptions { get; set; } = new Dictionary<string, string>();

        public SectionAttachment? Attachment { get; set; }

        /// <summary>
        /// Builds a variant for other variable values: every geometry and reinforcement list is the
        /// same instance as in this section, so editing one edits both, and only Variables and the
        /// attachment's host change.
        /// </summary>
        public Section WithVariables(Dictionary<string, double> variables) => new Section
        {
            Id = Id,
            Name = Name,
            Unit = Unit,
            Points = Points,
            Loops = Loops,
            Circles = Circles,
            ThinWalledSegments = ThinWalledSegments,
            PointReinforcements = PointReinforcements,
            LineReinforcements = LineReinforcements,
            PerimeterReinforcements = PerimeterReinforcements,
            Variables = variables,
            VariableDescriptions = VariableDescriptions,
            Attachment = Attachment?.WithSharedVariables(variables)
        };
    }
}
