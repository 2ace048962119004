using GH_Bridge.Classes.Section;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>One named point on a rail - its section position plus the id it was
    /// declared with.</summary>
    public class RebarRailPoint
    {
        /// <summary>Id string the point was declared with.</summary>
        public String Id { get; set; } = String.Empty;
        public Point2d Position { get; set; }
    }

    /// <summary>Ordered rail polygon used by the rebar builders.</summary>
    public class RebarRail
    {
        public LoopType Type { get; set; }
        /// <summary>
        /// Consecutive points are neighbours and so are the last and first. Cover checks need at
        /// least three points to form a polygon.
        /// </summary>
        public List<RebarRailPoint> Points { get; set; } = new List<RebarRailPoint>();
    }
}
