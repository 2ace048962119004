namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Bars running along one rail of the cross section.
    /// Spacing is measured along the perimeter of that rail - how far apart successive
    /// bars sit along the path, not how far the rail is offset into the concrete.
    /// </summary>
    public class RebarPerimeterReinforcement
    {
        /// <summary>Index of the rail these bars run along.</summary>
        public Int32 LoopIndex { get; set; }

        /// <summary>Cover in millimetres.</summary>
        public Double Cover { get; set; }

        /// <summary>Distance between bars measured along this rail's path, in
        /// millimetres (catalog value).</summary>
        public Double Spacing { get; set; }

        /// <summary>Diameter in millimetres (catalog value).</summary>
        public Double Diameter { get; set; }
    }
}
