using Rhino.Geometry;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// A polyline segment too short for the bends at its ends (see <see cref="RebarBendChecker"/>).
    /// </summary>
    public class RebarBendIssue
    {
        public int SegmentIndex { get; set; }
        public Point3d MidPoint { get; set; }
        /// <summary>The tangent lengths of the bends at both ends, added.</summary>
        public double RequiredLength { get; set; }
        public double AvailableLength { get; set; }
    }
}
