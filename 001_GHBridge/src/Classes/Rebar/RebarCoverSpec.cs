namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Clear concrete cover on the exterior and interior faces.
    /// </summary>
    public class RebarCoverSpec
    {
        /// <summary>
        /// Both default to 0, and this class does not check their sign.
        /// </summary>
        public double CoverExterior { get; set; }
        public double CoverInterior { get; set; }

        public override string ToString() => $"Cover: Ext {CoverExterior:0.###}, Int {CoverInterior:0.###}";
    }
}
