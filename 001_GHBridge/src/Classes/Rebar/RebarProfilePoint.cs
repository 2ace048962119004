namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// One profile point: a station along the reference and an offset across it, with an optional
    /// arc bulge.
    /// </summary>
    public class RebarProfilePoint
    {
        /// <summary>Position along the profile.</summary>
        public Double Station { get; set; }

        /// <summary>Distance measured perpendicular to the reference.</summary>
        public Double Offset { get; set; }

        /// <summary>Optional circular-arc bulge at this point: null = no bulge (straight),
        /// positive and negative values bulge to opposite sides.</summary>
        public Double? Radius { get; set; }
    }
}
