namespace GH_Bridge.Classes.Section
{
    /// <summary>
    /// Outer is the solid outline, Inner a void in it. Outer is the default, so a loop or circle
    /// without "Type" in JSON is Outer.
    /// </summary>
    public enum LoopType
    {
        Outer,
        Inner
    }

    /// <summary>
    /// How a point's coordinates are read against its references. Euclidean is the default, which
    /// the JSON writer leaves out.
    /// </summary>
    public enum PointReferenceType
    {
        Euclidean,
        Polar,
        CY,
        CZ
    }

    /// <summary>Written to JSON as "PLAT" / "WELD".</summary>
    public enum ThinWalledSegmentType
    {
        Platband,
        Weld
    }

    /// <summary>
    /// End condition of a thin-walled segment, written to JSON as "FREE", "FIX", "SUPP INNER",
    /// "SUPP OUTER" and "OFF". Free is the default, which the writer leaves out.
    /// </summary>
    public enum ThinWalledClamp
    {
        Free,
        Fix,
        SupportInner,
        SupportOuter,
        Off
    }
}
