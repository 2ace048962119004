using Rhino.Geometry;

namespace GH_Bridge.Classes.Axis
{
    /// <summary>
    /// A named bridge alignment: the curve that stations are measured along.
    /// </summary>
    public class Axis
    {
        public string Name { get; set; } = string.Empty;
        public Curve Geometry { get; set; }
    }
}
