using GH_Bridge.Classes.Rebar;
using GH_Bridge.Components.Rebar;
using GH_Bridge.Components.Section;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Warn = Grasshopper.Kernel.GH_RuntimeMessageLevel;

namespace GH_Bridge.Tests.Longitudinal;

/// <summary>
/// Panel 6 as a user wires it: packages by spacing, count and points on a section along a curved
/// axis, assembled on the cover rail, previewed, lap-spliced and joined, fitted with arcs.
/// </summary>
public class LongitudinalTests
{
    private static List<double> Values(GH_Component package)
        => Canvas.Out<RebarLongitudinalBarDefinition>(package, 0).Select(d => Math.Round(d.Anchor!.Value, 4)).ToList();

    internal static (int R, int G, int B) Rgb(System.Drawing.Color c) => (c.R, c.G, c.B);

    [Fact]
    public void AssembleRunsOneBarPerDefinitionThroughEveryStationOnTheCoverRail()
    {
        var deck = new Deck();
        // Spacing 0.3, Extreme: on the 2 m top edge the ends are pinned, the 0.2 leftover split.
        var top = deck.Package<RebarLongitudinalDefinitionComponent>(("Mk", "T1"), ("Ø", 0.016), ("Sec", 0), ("Fr", "P1"), ("To", "P2"), ("Spc", 0.3), ("Mode", 3));
        var bottom = deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "B1"), ("Ø", 0.02), ("Sec", 0), ("Fr", "P3"), ("To", "P4"), ("Cnt", 3));
        var web = deck.Package<RebarLongitudinalDefinitionByPointsComponent>(("Mk", "W1"), ("Ø", 0.012), ("Pts", new[] { new Point3d(0, -0.5, 0), new Point3d(0.5, -0.5, 0) }));
        deck.Canvas.Solve();

        Assert.Equal(new[] { 0, 0.4, 0.7, 1, 1.3, 1.6, 2 }, Values(top));
        Assert.Equal(new[] { 0.0, 1, 2 }, Values(bottom));
        Assert.Equal(new[] { 7, 3, 2 }, new GH_Component[] { top, bottom, web }.Select(p => Canvas.Out<int>(p, 1).Single()));
        var bars = deck.Bars;
        Assert.All(bars, b => Assert.Equal(4, b.Geometry.Count));
        Assert.Equal(Enumerable.Repeat("T1", 7).Concat(Enumerable.Repeat("B1", 3)).Concat(new[] { "W1", "W1" }), bars.Select(b => b.Mark));
        Assert.Equal(new[] { 0.016, 0.02, 0.012 }, bars.Select(b => b.Diameter).Distinct());
        // The cover rail runs 0.05 inside the faces (x ±0.95, y -0.05 / -0.95); each bar keeps its
        // place in every station's plane: the share of the edge it was given, so the end bars sit on
        // the rail's corners, inside the concrete.
        Assert.Equal(new[]
        {
            "-0.95,-0.05", "-0.57,-0.05", "-0.285,-0.05", "0,-0.05", "0.285,-0.05", "0.57,-0.05", "0.95,-0.05",
            "0.95,-0.95", "0,-0.95", "-0.95,-0.95", "0,-0.5", "0.5,-0.5",
        }, deck.Local(bars));
        // One closed rail per station, 2 × (1.9 + 0.9) long, starting at the rail's P1.
        Assert.Equal(new[] { "{0}:1", "{1}:1", "{2}:1", "{3}:1" }, Canvas.Shape(deck.Assemble, 1));
        var rails = Canvas.Out<Curve>(deck.Assemble, 1);
        Assert.All(rails, r => Assert.Equal(5.6, r.GetLength(), 6));
        Assert.Equal("-0.95,-0.05", deck.Local(rails.Select(r => new RebarBar { Geometry = new Polyline(Enumerable.Repeat(r.PointAtStart, 1)) }).Take(1)).Single());
        Assert.Empty(Canvas.Messages(deck.Assemble, Warn.Error));
    }

    [Fact]
    public void SpacingModesCountAndOffsetsSetTheDistancesAlongTheEdge()
    {
        var deck = new Deck();
        var spacing = deck.Package<RebarLongitudinalDefinitionComponent>(("Mk", "T1"), ("Ø", 0.016), ("Sec", 0), ("Fr", "P1"), ("To", "P2"), ("Spc", 0.3));
        var count = deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "B1"), ("Ø", 0.02), ("Sec", 0), ("Fr", "P3"), ("To", "P4"), ("Cnt", 5),
            ("OffS", true), ("dS", 0.1), ("OffE", true), ("dE", 0.2));
        var points = deck.Package<RebarLongitudinalDefinitionByPointsComponent>(("Mk", "W1"), ("Ø", 0.012), ("Pts", new Point3d(0.25, -0.4, 7)));
        var byMode = new List<List<double>>();
        foreach (var mode in new[] { 0, 1, 2, 3 })
        {
            Canvas.Set(spacing, "Mode", mode);
            deck.Canvas.Solve();
            byMode.Add(Values(spacing));
        }
        // L = 2, spacing 0.3: six steps and 0.2 left over - at the end, split, at the start, or split
        // with both ends pinned.
        Assert.Equal(new[] { 0, 0.3, 0.6, 0.9, 1.2, 1.5, 1.8 }, byMode[0]);
        Assert.Equal(new[] { 0.1, 0.4, 0.7, 1, 1.3, 1.6, 1.9 }, byMode[1]);
        Assert.Equal(new[] { 0.2, 0.5, 0.8, 1.1, 1.4, 1.7, 2 }, byMode[2]);
        Assert.Equal(new[] { 0, 0.4, 0.7, 1, 1.3, 1.6, 2 }, byMode[3]);
        // Count 5 between the offsets 0.1 and 2 - 0.2: four equal gaps of 0.425.
        Assert.Equal(new[] { 0.1, 0.525, 0.95, 1.375, 1.8 }, Values(count));
        // A point's Y is up on screen; the anchor keeps it as depth below the top (Z), Z is ignored.
        var fixedAnchor = Canvas.Out<RebarLongitudinalBarDefinition>(points, 0).Single().Anchor!;
        Assert.Equal((RebarAnchorMode.FixedPoint, 0.25, 0.4), (fixedAnchor.Mode, fixedAnchor.FixedY, fixedAnchor.FixedZ));

        // A start offset trims inward (range 0.25..2, centred: 0.125 left over each end) or, with
        // Extend Start, pushes the first bar 0.25 past From on the same edge line.
        Canvas.Set(spacing, "Mode", 1);
        Canvas.Set(spacing, "OffS", true);
        Canvas.Set(spacing, "dS", 0.25);
        deck.Canvas.Solve();
        Assert.Equal(new[] { 0.375, 0.675, 0.975, 1.275, 1.575, 1.875 }, Values(spacing));
        Canvas.Set(spacing, "ExtS", true);
        Canvas.Set(spacing, "Mode", 0);
        deck.Canvas.Solve();
        Assert.Equal(-0.25, Values(spacing)[0]);
        Assert.Equal("-1.1875,-0.05", deck.Local(deck.Bars.Take(1)).Single()); // -0.95 - 0.25 × 1.9 / 2

        // Offsets that meet leave one bar at their midpoint, whatever Count asks for.
        Canvas.Set(count, "dS", 1.5);
        Canvas.Set(count, "dE", 1.0);
        deck.Canvas.Solve();
        Assert.Equal(new[] { 1.25 }, Values(count));
        Assert.Equal(1, Canvas.Out<int>(count, 1).Single());
    }

    [Fact]
    public void MistakesInAPackageAreReportedAndItsBarsLeftOut()
    {
        var deck = new Deck();
        // P1 and P3 are opposite corners: not an edge of the rail.
        var diagonal = deck.Package<RebarLongitudinalDefinitionComponent>(("Mk", "T1"), ("Ø", 0.016), ("Sec", 0), ("Fr", "P1"), ("To", "P3"), ("Spc", 0.3));
        var none = deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "B1"), ("Ø", 0.02), ("Sec", 0), ("Fr", "P3"), ("To", "P4"), ("Cnt", 0));
        var good = deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "B2"), ("Ø", 0.02), ("Sec", 0), ("Fr", "P3"), ("To", "P4"), ("Cnt", 2));
        deck.Canvas.Solve();

        Assert.Equal("\"P1\" and \"P3\" are not adjacent on any single rail of this Section.", Canvas.Messages(diagonal, Warn.Error).Single());
        Assert.Equal("Count must be >= 1.", Canvas.Messages(none, Warn.Error).Single());
        Assert.Empty(Canvas.Out<object>(diagonal, 0));
        Assert.Equal(new[] { "B2", "B2" }, deck.Bars.Select(b => b.Mark));
    }

    [Fact]
    public void ASectionReadFromJsonInMillimetresPutsVoidBarsOnTheWidenedInteriorRail()
    {
        var read = new ReadSectionJsonComponent();
        var deck = new Deck(read);
        Canvas.Set(read, 0, """
            { "Name": "Box", "Unit": "mm", "Loops": [
              { "Id": "E", "Points": [ { "Id": "E1", "Coord": [-1000, 0] }, { "Id": "E2", "Coord": [1000, 0] },
                                       { "Id": "E3", "Coord": [1000, 1000] }, { "Id": "E4", "Coord": [-1000, 1000] } ] },
              { "Id": "I", "Type": "Inner", "Points": [ { "Id": "I1", "Coord": [-500, 250] }, { "Id": "I2", "Coord": [500, 250] },
                                       { "Id": "I3", "Coord": [500, 750] }, { "Id": "I4", "Coord": [-500, 750] } ] } ] }
            """);
        deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "V1"), ("Ø", 0.016), ("Sec", 0), ("Fr", "I1"), ("To", "I2"), ("Cnt", 3), ("ØOfs", 0.01));
        deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "E1"), ("Ø", 0.016), ("Sec", 0), ("Fr", "E2"), ("To", "E3"), ("Cnt", 2));
        deck.Canvas.Solve();

        // The void's rail widens by cover 0.04 + offset 0.01 into the slab above it (y -0.2 below the
        // top, x ±0.55); the outer one shrinks by 0.05 (x 0.95, y -0.05 .. -0.95).
        Assert.Equal(new[] { "-0.55,-0.2", "0,-0.2", "0.55,-0.2", "0.95,-0.05", "0.95,-0.95" }, deck.Local(deck.Bars));
        Assert.Equal(2, Canvas.Out<Curve>(deck.Assemble, 1).Count / 4);
    }

    [Fact]
    public void ViewerDrawsTheSectionTheRailsAndOneDotPerBarPerStationInItsDiameterColour()
    {
        var deck = new Deck();
        deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "B1"), ("Ø", 0.02), ("Sec", 0), ("Fr", "P3"), ("To", "P4"), ("Cnt", 2));
        deck.Package<RebarLongitudinalDefinitionByPointsComponent>(("Mk", "W1"), ("Ø", 0.016), ("Pts", new Point3d(0, -0.5, 0)));
        var viewer = deck.Canvas.Add<RebarLongitudinalViewerComponent>();
        Canvas.Wire(deck.Assemble, 0, viewer, 0);
        Canvas.Wire(deck.Assemble, 1, viewer, 2);
        Canvas.Wire(deck.Assemble, 2, viewer, 3);
        Canvas.Set(viewer, 4, true);
        deck.Canvas.Solve();

        var display = new Rhino.Display.DisplayPipeline();
        viewer.DrawViewportWires(new GH_PreviewArgs(deck.Canvas.Document, display));
        var calls = display.Calls;
        // The section (grey, on WorldXY) and the four stations' rails (magenta).
        var curves = calls.Where(c => c.Kind == "Curve").ToList();
        Assert.Equal(new[] { (170, 170, 170), (255, 0, 149), (255, 0, 149), (255, 0, 149), (255, 0, 149) }, curves.Select(c => Rgb(c.Color)));
        Assert.Equal(6.0, ((Curve)curves[0].Geometry).GetLength(), 9);
        // 3 bars × 4 stations: a dot each, Ø20 in the 19.5 class colour, Ø16 in the 15.9 one, labelled.
        var points = calls.Where(c => c.Kind == "Point").ToList();
        Assert.Equal(12, points.Count);
        Assert.Equal(deck.Bars.SelectMany(b => b.Geometry), points.Select(p => (Point3d)p.Geometry));
        Assert.Equal(new[] { (200, 0, 140), (215, 35, 35) }, points.Select(p => Rgb(p.Color)).Distinct());
        Assert.Equal(new[] { "B1 Ø0.02", "W1 Ø0.016" }, calls.Where(c => c.Kind == "Dot").Select(c => c.Text).Distinct());
        Assert.Equal(12, calls.Count(c => c.Kind == "Dot"));
    }
}
