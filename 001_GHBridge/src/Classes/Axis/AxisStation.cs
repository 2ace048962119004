using Rhino.Geometry;

namespace GH_Bridge.Classes.Axis
{
    /// <summary>
    /// A named position on an axis and its station plane (X horizontal across the axis, Y world Z).
    /// </summary>
    public class AxisStation
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Running length along the axis, as its component measures it: absolute from the curve
        /// start (StnD) or from the first station (StnCL).
        /// </summary>
        public double Station { get; set; }
        public Plane Plane { get; set; }

        public override string ToString() => $"Station {Name}: {Station:0.###}";
    }
}
