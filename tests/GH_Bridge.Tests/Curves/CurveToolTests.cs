using GH_Bridge.Components.Curves;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Tests.Curves;

/// <summary>
/// Panel 9 as a user wires it, in a metre model with 0.001 tolerance. Every job gets more than one
/// curve, and the numbers are checked against lengths, angles and hits worked out by hand.
/// </summary>
[Collection("Rhino")]
public class CurveToolTests
{
    private readonly Canvas canvas = new();

    public CurveToolTests()
        => RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };

    private static LineCurve Ln(double x0, double y0, double x1, double y1) => new(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));

    private static PolylineCurve Poly(params double[] xy)
        => new(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

    /// <summary>Quarter circle of radius 5 about the origin from (0, -5) to (5, 0): 2.5π long.</summary>
    private static ArcCurve LowerRightQuarter() => new(new Arc(new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.XAxis), 5, Math.PI / 2));

    private T Comp<T>(params object[] inputs) where T : GH_Component, new()
    {
        var c = canvas.Add<T>();
        for (int i = 0; i < inputs.Length; i++)
            if (inputs[i] is not null) Canvas.Set(c, i, inputs[i]);
        return c;
    }

    /// <summary>Points as "x,y" rounded to 3 decimals.</summary>
    private static string[] Xy(IEnumerable<Point3d> points) => points.Select(p => $"{Math.Round(p.X, 3) + 0.0},{Math.Round(p.Y, 3) + 0.0}").ToArray();

    private static string Ends(Curve c) => string.Join(" ", Xy(new[] { c.PointAtStart, c.PointAtEnd }));

    private static void Error(GH_Component c, string message)
        => Assert.Equal(new[] { message }, Canvas.Messages(c, GH_RuntimeMessageLevel.Error));

    [Fact]
    public void CurveAngleIsTakenAtTheLowerEnd()
    {
        // Start is lower: tangent (1, 1) is 45°; end is lower: tangent (-1, -1) is 225°.
        var ang = Comp<CurveAngleComponent>(new object[] { Ln(0, 0, 3, 3), Ln(5, 5, 0, 0) }, Plane.WorldXY);
        var upright = Comp<CurveAngleComponent>(new LineCurve(Point3d.Origin, new Point3d(0, 0, 5)));
        canvas.Solve();

        Assert.Equal(new[] { 45.0, 225.0 }, Canvas.Out<double>(ang, 0).Select(a => Math.Round(a, 9)));
        Error(upright, "Tangent is perpendicular to the plane (no in-plane component).");
    }

    [Fact]
    public void DiscretizeKeepsLineEndsAndStepsArcs()
    {
        // A 10 m line then a half circle of radius 2 about (10, 2): 2π long, stepped every 2 m.
        var hook = new PolyCurve();
        hook.Append(Ln(0, 0, 10, 0));
        hook.Append(new ArcCurve(new Arc(new Point3d(10, 0, 0), new Point3d(12, 2, 0), new Point3d(10, 4, 0))));
        var disc = Comp<DiscretizeCurveComponent>(new object[] { hook, Ln(0, 0, 7, 0) }, 2.0);
        var vertex = Comp<DiscretizeCurveComponent>(new object[] { Poly(0, 0, 10, 0, 10, 10), Poly(0, 0, 1, 0, 1, 1, 2, 1) }, 1.0, true);
        var zero = Comp<DiscretizeCurveComponent>(Ln(0, 0, 7, 0), 0.0);
        canvas.Solve();

        // Arc points at 1, 2 and 3 rad past its start: (10 + 2 sin θ, 2 - 2 cos θ).
        Assert.Equal(new[] { "{0}:6", "{1}:2" }, Canvas.Shape(disc, 0));
        Assert.Equal(new[] { "0,0", "10,0", "11.683,0.919", "11.819,2.832", "10.282,3.98", "10,4", "0,0", "7,0" },
            Xy(Canvas.Out<Point3d>(disc, 0)));
        Assert.Equal(2, Canvas.Out<Curve>(disc, 1).Count);
        // Vertex mode: 1 m before, at and after the corner, then the end; on 1 m legs the points never run back.
        Assert.Equal(new[] { "0,0", "9,0", "10,0", "10,1", "10,10", "0,0", "1,0", "1,1", "2,1" }, Xy(Canvas.Out<Point3d>(vertex, 0)));
        Error(zero, "Distance must be > 0.");
    }

    [Fact]
    public void DivideByCountGivesOneBranchPerPointIndex()
    {
        // 10 m and 4 m lines in 4 parts; the start offset of 2 applies to both.
        var div = Comp<DivideCurveByCountComponent>(new object[] { Ln(0, 0, 10, 0), Ln(0, 0, 0, 4) }, 4, true, 2.0);
        var plain = Comp<DivideCurveByCountComponent>(Ln(0, 0, 10, 0), 4);
        var none = Comp<DivideCurveByCountComponent>(Ln(0, 0, 10, 0), 0);
        canvas.Solve();

        Assert.Equal(Enumerable.Range(0, 5).Select(i => $"{{{i}}}:2"), Canvas.Shape(div, 0));
        Assert.Equal(new[] { "2,0", "0,2", "4,0", "0,2.5", "6,0", "0,3", "8,0", "0,3.5", "10,0", "0,4" }, Xy(Canvas.Out<Point3d>(div, 0)));
        Assert.Equal(new[] { "0,0", "2.5,0", "5,0", "7.5,0", "10,0" }, Xy(Canvas.Out<Point3d>(plain, 0)));
        Error(none, "Divisions must be >= 1.");
    }

    [Fact]
    public void DivideByLengthPlacesTheLeftoverByMode()
    {
        var line = Ln(0, 0, 10, 0);
        // Default mode 1 centres the leftover: 10 m by 3 m leaves 1, 4 m by 3 m leaves 1.
        var middle = Comp<DivideCurveByLengthComponent>(new object[] { line, Ln(0, 0, 0, 4) }, 3.0);
        var begin = Comp<DivideCurveByLengthComponent>(line, 3.0, 0);
        var end = Comp<DivideCurveByLengthComponent>(line, 3.0, 2);
        var extreme = Comp<DivideCurveByLengthComponent>(line, 3.0, 7); // clamped to 3
        var offsets = Comp<DivideCurveByLengthComponent>(line, 3.0, 0, true, 6.0, true, 6.0);
        var zero = Comp<DivideCurveByLengthComponent>(line, -1.0);
        var whole = Comp<DivideCurveByLengthComponent>(Ln(0, 0, 1.2, 0), 0.4); // 1.2 / 0.4 is 2.9999999999999996
        canvas.Solve();

        Assert.Equal(new[] { "0.5,0", "0,0.5", "3.5,0", "0,3.5", "6.5,0", "9.5,0" }, Xy(Canvas.Out<Point3d>(middle, 0)));
        Assert.Equal(new[] { "0,0", "3,0", "6,0", "9,0" }, Xy(Canvas.Out<Point3d>(begin, 0)));
        Assert.Equal(new[] { "1,0", "4,0", "7,0", "10,0" }, Xy(Canvas.Out<Point3d>(end, 0)));
        Assert.Equal(new[] { "0,0", "3.5,0", "6.5,0", "10,0" }, Xy(Canvas.Out<Point3d>(extreme, 0)));
        // Offsets that cross leave the midpoint of what is between them.
        Assert.Equal(new[] { "5,0" }, Xy(Canvas.Out<Point3d>(offsets, 0)));
        Assert.Equal(new[] { "0,0", "0.4,0", "0.8,0", "1.2,0" }, Xy(Canvas.Out<Point3d>(whole, 0)));
        Error(zero, "Distance must be > 0.");
    }

    [Fact]
    public void ExtendCurveLengthensOneEndOrBoth()
    {
        // Quarter circle of radius 10 from (10, 0) to (0, 10): the end leaves along -X.
        var arc = new ArcCurve(new Arc(new Circle(10), Math.PI / 2));
        var end = Comp<ExtendCurveComponent>(new object[] { Ln(0, 0, 10, 0), arc }, -5.0, true);
        var start = Comp<ExtendCurveComponent>(Ln(0, 0, 10, 0), 5.0);
        var both = Comp<ExtendCurveBothEndsComponent>(new object[] { Ln(0, 0, 10, 0), arc }, 2.0);
        canvas.Solve();

        var ended = Canvas.Out<Curve>(end, 0);
        Assert.Equal(new[] { "0,0 15,0", "10,0 -5,10" }, ended.Select(Ends));
        Assert.Equal(5 * Math.PI + 5, ended[1].GetLength(), 6);
        Assert.Equal("-5,0 10,0", Ends(Canvas.Out<Curve>(start, 0).Single()));
        var bothEnds = Canvas.Out<Curve>(both, 0);
        Assert.Equal(new[] { "-2,0 12,0", "10,-2 -2,10" }, bothEnds.Select(Ends));
        Assert.Equal(5 * Math.PI + 4, bothEnds[1].GetLength(), 6);
    }

    [Fact]
    public void ExtendPointToCurveHitsArcsAndPolylines()
    {
        // The right half of a circle of radius 10: rays along +X from (0, 0), (0, 6) and (0, 20).
        var half = new ArcCurve(new Arc(new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.XAxis), 10, Math.PI));
        var pts = new object[] { Point3d.Origin, new Point3d(0, 6, 0), new Point3d(0, 20, 0) };
        var toArc = Comp<ExtendPointToCurveComponent>(pts, half);
        // A ray at -330° (= 30°) from the origin meets the L at x = 10, y = 10 tan 30°.
        var toPoly = Comp<ExtendPointToCurveComponent>(Point3d.Origin, Poly(0, 10, 10, 10, 10, 0), -330.0);
        canvas.Solve();

        var distances = Canvas.Items(toArc.Params.Output[1]);
        Assert.Equal(10, (double)distances[0]!, 2);
        Assert.Equal(8, (double)distances[1]!, 2);
        Assert.Null(distances[2]);
        Assert.Null(Canvas.Items(toArc.Params.Output[0])[2]);
        Assert.Equal(8, ((Curve)Canvas.Items(toArc.Params.Output[0])[1]!).PointAtEnd.X, 2);
        Assert.Equal("0,0 10,5.774", Ends(Canvas.Out<Curve>(toPoly, 0).Single()));
        Assert.Equal(20 / Math.Sqrt(3), Canvas.Out<double>(toPoly, 1).Single(), 9);
    }

    [Fact]
    public void LineFromPointFlipsANegativeDistance()
    {
        var lines = Comp<LineFromPointComponent>(new object[] { new Point3d(1, 1, 0), new Point3d(2, 2, 0) }, 30.0, -2.0);
        var zero = Comp<LineFromPointComponent>(Point3d.Origin, 30.0, 0.0);
        canvas.Solve();

        // -2 at 30° is 2 at 210°: (-√3, -1).
        Assert.Equal(new[] { "1,1 -0.732,0", "2,2 0.268,1" }, Canvas.Out<Curve>(lines, 0).Select(Ends));
        Error(zero, "Distance cannot be 0.");
    }

    [Fact]
    public void OrientCopiesTheTemplateOntoFilteredPlanes()
    {
        // Station planes at x = 10, 20, 30 facing along the axis; the middle one is flipped.
        Plane At(double x, double side) => new(new Point3d(x, 0, 0), new Vector3d(0, side, 0), Vector3d.ZAxis);
        var planes = new object[] { At(10, 1), At(20, -1), At(30, 1) };
        var template = new object[] { Ln(5, 5, 6, 5), Ln(5, 5, 5, 7) };
        var orient = Comp<OrientToPlanesComponent>(template, new Point3d(5, 5, 0), planes, 2); // second half
        var odd = Comp<OrientToPlanesComponent>(template, new Point3d(5, 5, 0), planes, 0, 1); // even indices
        var invalid = Comp<OrientToPlanesComponent>(Ln(1, 1, 1, 1), Point3d.Origin, planes);
        canvas.Solve();

        Assert.Equal(new[] { "{1}:2", "{2}:2" }, Canvas.Shape(orient, 0));
        var copies = Canvas.Out<Curve>(orient, 0);
        // Template X goes to the plane's (unified) X = +Y, template Y to world Z.
        Assert.Equal(new Point3d(20, 1, 0), copies[0].PointAtEnd);
        Assert.Equal(new Point3d(20, 0, 2), copies[1].PointAtEnd);
        Assert.Equal(new Point3d(30, 1, 0), copies[2].PointAtEnd);
        Assert.Equal(new[] { new Point3d(20, 0, 0), new Point3d(30, 0, 0) }, Canvas.Out<Point3d>(orient, 1));
        Assert.Equal(new[] { "{0}:2", "{2}:2" }, Canvas.Shape(odd, 0));
        Error(invalid, "Curves contains no valid curves.");
    }

    [Fact]
    public void ProjectCurveExtendsAlongItsTangentToTheTarget()
    {
        // One L-shaped target for every curve: x = 10 up to y = 8, then y = 8 back to x = -10.
        var target = Poly(10, -10, 10, 8, -10, 8);
        var curves = new object[] { Ln(0, 0, 5, 0), LowerRightQuarter(), Ln(8, 3, 12, 3), Ln(0, 0, -5, 0) };
        var prj = Comp<ProjectCurveComponent>(curves, target);
        var fromStart = Comp<ProjectCurveComponent>(Ln(5, 0, 0, 0), target, true);
        canvas.Solve();

        var result = Canvas.Items(prj.Params.Output[0]).Cast<Curve?>().ToList();
        Assert.Equal("0,0 10,0", Ends(result[0]!));
        // The arc's end tangent is +Y at (5, 0): then straight up to y = 8.
        Assert.Equal("0,-5 5,8", Ends(result[1]!));
        Assert.Equal(2.5 * Math.PI + 8, result[1]!.GetLength(), 6);
        Assert.Same(curves[2], result[2]); // already touching
        Assert.Null(result[3]);            // ray runs away from the target
        Assert.Equal("10,0 0,0", Ends(Canvas.Out<Curve>(fromStart, 0).Single()));
    }

    [Fact]
    public void ProjectCurveBetweenExtendsEachEndToItsOwnTarget()
    {
        var startTarget = Ln(-3, -10, -3, 10);
        var endTarget = Ln(10, -10, 10, 10);
        var prj = Comp<ProjectCurveBetweenComponent>(new object[] { Ln(2, 0, 5, 0), LowerRightQuarter() }, startTarget, endTarget);
        canvas.Solve();

        var result = Canvas.Out<Curve>(prj, 0);
        Assert.Equal("-3,0 10,0", Ends(result[0]));
        // The arc's start runs back along -X to x = -3; its end runs along +Y, parallel to x = 10, and stays.
        Assert.Equal("-3,-5 5,0", Ends(result[1]));
        Assert.Equal(2.5 * Math.PI + 3, result[1].GetLength(), 6);
    }

    [Fact]
    public void RebuildCurveRespacesToAWholeNumberOfSteps()
    {
        // 20 m by 3 m rounds to 7 steps of 20/7; 10 m by 3 m to 3 steps of 10/3.
        var rebuild = Comp<RebuildCurveComponent>(new object[] { Poly(0, 0, 10, 0, 10, 10), Ln(0, 0, 10, 0) }, 3.0);
        var zero = Comp<RebuildCurveComponent>(Ln(0, 0, 10, 0), 0.0);
        canvas.Solve();

        Assert.Equal(new[] { 8, 4 }, Canvas.Out<int>(rebuild, 2));
        Assert.Equal(new[] { 20 / 7.0, 10 / 3.0 }, Canvas.Out<double>(rebuild, 3));
        Assert.Equal(new[] { "{0}:8", "{1}:4" }, Canvas.Shape(rebuild, 1));
        Assert.Equal(new[] { "0,0", "2.857,0", "5.714,0", "8.571,0", "10,1.429", "10,4.286", "10,7.143", "10,10" },
            Xy(Canvas.Out<Point3d>(rebuild, 1).Take(8)));
        Assert.True(Canvas.Out<Curve>(rebuild, 0)[0].TryGetPolyline(out var polyline) && polyline.Count == 8);
        Error(zero, "Spacing must be > 0.");
    }

    [Fact]
    public void RebuildWithHookKeepsTheHookAndRespacesTheSpan()
    {
        var curves = new object[]
        {
            Poly(0, 0, 0, 2, 5, 2, 10, 2),    // 2 m hook at the start, 10 m span
            Poly(0, 0, 5, 0, 10, 0),          // no end segment of 2 m
            Poly(0, 0, 5, 0, 10, 0, 10, -2),  // 2 m hook at the end
        };
        var rebuild = Comp<RebuildCurveHookComponent>(curves, 3.0, 2.0);
        var zero = Comp<RebuildCurveHookComponent>(Poly(0, 0, 0, 2, 5, 2), 3.0, 0.0);
        canvas.Solve();

        Assert.Equal(new[] { "S", null, "E" }, Canvas.Items(rebuild.Params.Output[2]));
        Assert.Equal(new[] { "{0}:5", "{2}:5" }, Canvas.Shape(rebuild, 1));
        Assert.Equal(new[] { "0,0", "0,2", "3.333,2", "6.667,2", "10,2", "0,0", "3.333,0", "6.667,0", "10,0", "10,-2" },
            Xy(Canvas.Out<Point3d>(rebuild, 1)));
        var hookPoints = Canvas.Items(rebuild.Params.Output[3]);
        Assert.Equal(new Point3d(0, 2, 0), hookPoints[0]);
        Assert.Null(hookPoints[1]);
        Assert.Equal(new Point3d(10, 0, 0), hookPoints[2]);
        Assert.Equal(new object?[] { 5, null, 5 }, Canvas.Items(rebuild.Params.Output[4]));
        Assert.Null(Canvas.Items(rebuild.Params.Output[0])[1]);
        Error(zero, "Spacing and Hook Length must both be > 0.");
    }
}
