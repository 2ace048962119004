// Stand-in for RhinoCommon's Rhino.Display: a display pipeline that records each draw call
// (kind, geometry, colour, text) instead of drawing, so previews can be read back.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display;

public enum PointStyle { RoundSimple }

/// <summary>One recorded draw call.</summary>
public record DrawCall(string Kind, object Geometry, Color Color, string? Text = null, int Size = 0);

public class DisplayPipeline
{
    public List<DrawCall> Calls { get; } = new();

    public void DrawCurve(Curve curve, Color color, int thickness)
        => Calls.Add(new DrawCall("Curve", curve, color, null, thickness));

    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color)
        => Calls.Add(new DrawCall("Point", point, color, style.ToString(), radius));

    public void DrawDot(Point3d point, string text, Color dotColor, Color textColor)
        => Calls.Add(new DrawCall("Dot", point, dotColor, text));
}
