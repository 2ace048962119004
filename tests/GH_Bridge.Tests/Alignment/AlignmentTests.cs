/*
 * Drives the axis, station and divide components through a test canvas. Each test adds components,
 * sets inputs by index, wires outputs into inputs, solves the whole canvas once, and then reads
 * outputs and runtime messages. The constructor builds the shared axis component, and Wired
 * attaches each new component to it on input 0. Every station component therefore sees the same
 * 100 m axis along X, unless a test replaces its curve before solving.
 */
using GH_Bridge.Classes.Axis;
using GH_Bridge.Components.Axis;
using GH_Bridge.Components.Utilities;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Bridge.Tests.Alignment;

/// <summary>
/// Panel 2 as a user wires it: a straight 100 m axis along world X, stations on it from distances
/// or from control lines, infill between two named stations, and the stations taken apart.
/// </summary>
public class AlignmentTests
{
    /// <summary>
    /// xUnit makes a new instance for each fact, so every test gets its own canvas and no
    /// components carry over between tests.
    /// </summary>
    private readonly Canvas canvas = new();
    private readonly AxisFromCurveComponent axis;

    public AlignmentTests()
    {
        axis = canvas.Add<AxisFromCurveComponent>();
        Canvas.Set(axis, 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(100, 0, 0)));
        Canvas.Set(axis, 1, "Main");
    }

    private T Wired<T>() where T : GH_Component, new()
    {
        var c = canvas.Add<T>();
        Canvas.Wire(axis, 0, c, 0);
        return c;
    }

    /// <summary>
    /// The lines lie in the XY plane at z = 0, the plane the test axes lie in.
    /// </summary>
    private static LineCurve Ln(double x0, double y0, double x1, double y1) => new(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));

    /// <summary>Control lines at x = 80, x = 20 (drawn downwards), one that misses, and a 45° skew line at x = 50.</summary>
    private StationsFromControlLinesComponent ControlLines()
    {
        var cl = Wired<StationsFromControlLinesComponent>();
        // The lines are named by input position, so they become Stn1 to Stn4. The x = 150 line
        // misses the 100-long axis, which leaves Stn3 unused. The skew line from (55, 5) to (45,
        // -5) crosses y = 0 at x = 50.
        Canvas.Set(cl, 1, Ln(80, -5, 80, 5), Ln(20, 5, 20, -5), Ln(150, -5, 150, 5), Ln(55, 5, 45, -5));
        return cl;
    }

    /// <summary>
    /// With precision 6, xUnit compares the two values rounded to six decimal places.
    /// </summary>
    private static void Near(double expected, double actual) => Assert.Equal(expected, actual, 6);

    private static void Near(Vector3d expected, Vector3d actual)
    {
        Near(expected.X, actual.X); Near(expected.Y, actual.Y); Near(expected.Z, actual.Z);
    }

    [Fact]
    public void AxisWrapsTheCurveAndRejectsAnInvalidOne()
    {
        var bad = canvas.Add<AxisFromCurveComponent>();
        // A zero-length line is the invalid curve, so this component gives no output and one
        // error.
        Canvas.Set(bad, 0, new LineCurve(Point3d.Origin, Point3d.Origin));
        canvas.Solve();

        var made = Canvas.Out<Axis>(axis, 0).Single();
        Assert.Equal("Main", made.Name);
        Near(100, made.Geometry.GetLength());
        Assert.Empty(Canvas.Out<object>(bad, 0));
        Assert.Equal(new[] { "Curve input is null or invalid." }, Canvas.Messages(bad, GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void StationsFromDistancesKeepInputOrderAndSkipDistancesPastTheEnd()
    {
        var stn = Wired<StationsFromDistancesComponent>();
        // Distances [0] to [3] map to Stn1 to Stn4 by index, so skipping 120 leaves a gap in the
        // names rather than renumbering them.
        Canvas.Set(stn, 1, 10.0, 50.0, 120.0, 80.0);
        var de = canvas.Add<DeconstructStationComponent>();
        Canvas.Wire(stn, 0, de, 0);
        canvas.Solve();

        Assert.Equal(new[] { "Stn1", "Stn2", "Stn4" }, Canvas.Out<string>(de, 0));
        Assert.Equal(new[] { 10.0, 50.0, 80.0 }, Canvas.Out<double>(de, 1));
        var planes = Canvas.Out<Plane>(de, 2);
        Assert.Equal(new[] { 10.0, 50.0, 80.0 }, planes.Select(p => p.OriginX));
        // X across the axis to the left of travel, Y up, so the normal runs along the axis.
        Near(Vector3d.YAxis, planes[0].XAxis);
        Near(Vector3d.XAxis, planes[0].ZAxis);
        // Output 2 lists the gaps between successive kept stations, 50 − 10 and 80 − 50. Output 3
        // is the span from the first to the last, 80 − 10 = 70.
        Assert.Equal(new[] { 40.0, 30.0 }, Canvas.Out<double>(stn, 2));
        Assert.Equal(70.0, Canvas.Out<double>(stn, 3).Single());
        Assert.Equal(new[] { "Distance [2] (120) is outside the Axis curve's length - skipped." },
            Canvas.Messages(stn, GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void StationsFromControlLinesAreOrderedAlongTheAxisAndFaceLikeStnD()
    {
        var cl = ControlLines();
        var stn = Wired<StationsFromDistancesComponent>();
        Canvas.Set(stn, 1, 20.0);
        canvas.Solve();

        var stations = Canvas.Out<AxisStation>(cl, 0);
        Assert.Equal(new[] { "Stn2", "Stn4", "Stn1" }, stations.Select(s => s.Name));
        // Stations are measured from the first control station, not from the axis start: origins
        // at 20, 50 and 80 give 0, 30 and 60. Rounding to nine places hides intersection error.
        Assert.Equal(new[] { 0.0, 30.0, 60.0 }, stations.Select(s => Math.Round(s.Station, 9)));
        Assert.Equal(new[] { 20.0, 50.0, 80.0 }, stations.Select(s => Math.Round(s.Plane.OriginX, 9)));
        // The downward line at x = 20 is turned to face the way StnD's plane at 20 does.
        var fromDistance = Canvas.Out<Plane>(stn, 1).Single();
        Near(fromDistance.XAxis, stations[0].Plane.XAxis);
        Near(fromDistance.ZAxis, stations[0].Plane.ZAxis);
        // The skew line keeps its own direction, turned to the left side: (1, 1)/√2.
        Near(new Vector3d(Math.Sqrt(0.5), Math.Sqrt(0.5), 0), stations[1].Plane.XAxis);
        // The gaps are 50 − 20 and 80 − 50, and the total at output 3 is 80 − 20.
        Assert.Equal(new[] { 30.0, 30.0 }, Canvas.Out<double>(cl, 2).Select(g => Math.Round(g, 9)));
        Near(60, Canvas.Out<double>(cl, 3).Single());
        Assert.Equal(new[] { "Control Line [2] does not cross the Axis (or is vertical) - skipped." },
            Canvas.Messages(cl, GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void StationsOnACurvedAxisAreMeasuredAlongItsLength()
    {
        // A quarter circle of radius 50 about the origin, from (50, 0) to (0, 50): 25π long.
        Canvas.Set(axis, 0, new ArcCurve(new Arc(new Circle(50), Math.PI / 2)));
        var stn = Wired<StationsFromDistancesComponent>();
        // Half the arc length lands at 45°, which is (50 cos 45°, 50 sin 45°) = (35.355339,
        // 35.355339), where travel runs along (−r, r).
        Canvas.Set(stn, 1, 12.5 * Math.PI);
        var cl = Wired<StationsFromControlLinesComponent>();
        // The vertical line at x = 0 meets the arc at its end (0, 50), and the diagonal through
        // the origin meets it at 45°. The diagonal's crossing comes first along the axis, although
        // it is input [1] and named Stn2.
        Canvas.Set(cl, 1, Ln(0, 40, 0, 60), Ln(0, 0, 60, 60));
        canvas.Solve();

        double r = Math.Sqrt(0.5);
        var half = Canvas.Out<Plane>(stn, 1).Single();
        Near(35.355339, Math.Round(half.OriginX, 6));
        Near(35.355339, Math.Round(half.OriginY, 6));
        Near(new Vector3d(-r, -r, 0), half.XAxis); // left of travel: towards the centre
        var stations = Canvas.Out<AxisStation>(cl, 0);
        Assert.Equal(new[] { "Stn2", "Stn1" }, stations.Select(s => s.Name));
        // The diagonal's direction (1, 1)/√2, turned to the left side, gives (−r, −r), the same as
        // the plane from the distance.
        Near(half.XAxis, stations[0].Plane.XAxis);
        // At (0, 50) travel runs along −X, so the left side is −Y, and the upward line at x = 0 is
        // flipped to (0, −1).
        Near(new Vector3d(0, -1, 0), stations[1].Plane.XAxis);
        // The total is the span from the 45° station to the end, 25π − 12.5π, checked to four
        // places.
        Assert.Equal(12.5 * Math.PI, Canvas.Out<double>(cl, 3).Single(), 4);
    }

    [Fact]
    public void ControlLinesThatMissStandUprightOrOverlapGiveAnError()
    {
        var cl = Wired<StationsFromControlLinesComponent>();
        // Past the end, upright through the axis at x = 50, and lying along it.
        Canvas.Set(cl, 1, Ln(150, -5, 150, 5), new LineCurve(new Point3d(50, 0, -5), new Point3d(50, 0, 5)), Ln(10, 0, 20, 0));
        canvas.Solve();

        // Each of the three lines warns on its own, and the error follows only because all of them
        // were skipped.
        Assert.Equal(3, Canvas.Messages(cl, GH_RuntimeMessageLevel.Warning).Count);
        Assert.Equal(new[] { "None of the control lines cross the Axis." }, Canvas.Messages(cl, GH_RuntimeMessageLevel.Error));
        Assert.Empty(Canvas.Out<object>(cl, 0));
    }

    [Fact]
    public void DivideAxisInfillsBetweenNamedStationsAndBlendsDirections()
    {
        var cl = ControlLines();
        var div = Wired<DivideAxisComponent>();
        Canvas.Wire(cl, 0, div, 1);
        Canvas.Set(div, 2, "stn1"); // From/To in either order, names without regard to case
        Canvas.Set(div, 3, "Stn2");
        Canvas.Set(div, 4, 25.0);
        canvas.Solve();

        var stations = Canvas.Out<AxisStation>(div, 0);
        Assert.Equal(new[] { "Stn2", "", "", "Stn1" }, stations.Select(s => s.Name));
        // Infill runs from the lower station in steps of 25 and stops at the To station, so the
        // last gap is the remaining 10. Stn4 at 30 gets no station of its own, yet its direction
        // still shapes the blend, and the infill stations are unnamed.
        Assert.Equal(new[] { 0.0, 25.0, 50.0, 60.0 }, stations.Select(s => Math.Round(s.Station, 9)));
        Assert.Equal(new[] { 20.0, 45.0, 70.0, 80.0 }, Canvas.Out<Plane>(div, 1).Select(p => Math.Round(p.OriginX, 9)));
        // At 25, 5/6 of the way from Y (station 0) to (1, 1)/√2 (station 30): (0.5893, 0.7559) unitized.
        Near(new Vector3d(0.614796, 0.788686, 0), Round(stations[1].Plane.XAxis));
        // At 50, 2/3 of the way from (1, 1)/√2 back to Y (station 60): (0.2357, 0.9024) unitized.
        Near(new Vector3d(0.252725, 0.967538, 0), Round(stations[2].Plane.XAxis));
        Near(Vector3d.YAxis, stations[3].Plane.XAxis);
    }

    private static Vector3d Round(Vector3d v) => new(Math.Round(v.X, 6), Math.Round(v.Y, 6), Math.Round(v.Z, 6));

    [Fact]
    public void DivideAxisChecksSpacingAndNames()
    {
        var cl = ControlLines();
        var spacing = Wired<DivideAxisComponent>();
        var unknown = Wired<DivideAxisComponent>();
        // Both components take the same stations and From name and differ only in To and spacing,
        // so each error can be tied to one input.
        foreach (var c in new[] { spacing, unknown })
        {
            Canvas.Wire(cl, 0, c, 1);
            Canvas.Set(c, 2, "Stn1");
        }
        Canvas.Set(spacing, 3, "Stn2");
        Canvas.Set(spacing, 4, 0.0);
        Canvas.Set(unknown, 3, "Stn3"); // the control line that missed
        Canvas.Set(unknown, 4, 5.0);
        canvas.Solve();

        Assert.Equal(new[] { "Spacing must be > 0." }, Canvas.Messages(spacing, GH_RuntimeMessageLevel.Error));
        Assert.Equal(new[] { "No station named \"Stn3\" in Stations." }, Canvas.Messages(unknown, GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void DivideAxisByDistributionLaysTokensAndFillsTheRest()
    {
        var cl = ControlLines();
        var div = Wired<DivideAxisByDistributionComponent>();
        Canvas.Wire(cl, 0, div, 1);
        Canvas.Set(div, 2, "Stn2");
        Canvas.Set(div, 3, "Stn1");
        // The tokens are trimmed and R is read without regard to case, as " r @ 20 " shows.
        Canvas.Set(div, 4, "2@5", " r @ 20 ", "2@5");
        canvas.Solve();

        // 60 long: 2 gaps of 5 at each end, and the 40 left filled with the fewest gaps up to 20.
        var stations = Canvas.Out<AxisStation>(div, 0);
        Assert.Equal(new[] { 0.0, 5.0, 10.0, 30.0, 50.0, 55.0, 60.0 }, stations.Select(s => Math.Round(s.Station, 9)));
        Assert.Equal(new[] { 20.0, 25.0, 30.0, 50.0, 70.0, 75.0, 80.0 }, Canvas.Out<Plane>(div, 1).Select(p => Math.Round(p.OriginX, 9)));
        // Stn4 at 30 falls on an R gap boundary and keeps its name. At that station the plane
        // takes the skew line's own direction rather than a blend.
        Assert.Equal(new[] { "Stn2", "", "", "Stn4", "", "", "Stn1" }, stations.Select(s => s.Name));
        Near(new Vector3d(Math.Sqrt(0.5), Math.Sqrt(0.5), 0), stations[3].Plane.XAxis);
    }

    [Fact]
    public void BadDistributionTokensGiveTheirErrors()
    {
        var cl = ControlLines();
        var cases = new (string[] Tokens, string Error)[]
        {
            (new[] { "2@5", "x@2" }, "Invalid token 'x@2'. Expected N@val or R@val."),
            (new[] { "R@5", "R@2" }, "Only one R@val token is allowed."),
            (new[] { "0@5" }, "Token '0@5': the count must be a whole number >= 1."),
            (new[] { "3@0" }, "Token '3@0': the value must be > 0."),
        };
        // Each case gets its own component on the same control lines, so one Solve checks all four
        // without their messages mixing.
        var comps = cases.Select(c =>
        {
            var div = Wired<DivideAxisByDistributionComponent>();
            Canvas.Wire(cl, 0, div, 1);
            Canvas.Set(div, 2, "Stn2");
            Canvas.Set(div, 3, "Stn1");
            Canvas.Set(div, 4, c.Tokens);
            return div;
        }).ToList();
        canvas.Solve();

        for (int i = 0; i < cases.Length; i++)
        {
            // Each bad token list gives exactly one error and no stations at output 0.
            Assert.Equal(new[] { cases[i].Error }, Canvas.Messages(comps[i], GH_RuntimeMessageLevel.Error));
            Assert.Empty(Canvas.Out<object>(comps[i], 0));
        }
    }
}
