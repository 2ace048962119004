namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// How a <see cref="RebarAnchor"/> pins a bar to a rail. Vertex is the default.
    /// </summary>
    public enum RebarAnchorMode
    {
        /// <summary>The rail point with PointId ("A").</summary>
        Vertex,

        /// <summary>Value along the edge from PointId to EdgeToId, within the edge ("A:B@0.2").</summary>
        EdgeDistance,

        /// <summary>As EdgeDistance, but may run past either end on the edge's line.</summary>
        EdgeDistanceExtended,

        /// <summary>Value as a 0..1 fraction of the edge ("A:B@20%").</summary>
        EdgeFraction,

        /// <summary>FixedY/FixedZ as given, on no rail.</summary>
        FixedPoint
    }
}
