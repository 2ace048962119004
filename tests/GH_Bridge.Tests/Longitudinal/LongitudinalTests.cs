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
        viewer.DrawViewportWires(new GH_PreviewArgs(display));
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
        // Labels off: the same dots, no labels.
        Canvas.Set(viewer, 4, false);
        deck.Canvas.Solve();
        display = new Rhino.Display.DisplayPipeline();
        viewer.DrawViewportWires(new GH_PreviewArgs(display));
        Assert.Equal((12, 0), (display.Calls.Count(c => c.Kind == "Point"), display.Calls.Count(c => c.Kind == "Dot")));
    }

    /// <summary>Where a piece starts and ends along the deck: its ends' angles on the axis × 50 m.</summary>
    private static (double From, double To) AlongAxis(RebarBar piece)
        => (Math.Round(Math.Atan2(piece.Geometry[0].Y, piece.Geometry[0].X) * 50, 2), Math.Round(Math.Atan2(piece.Geometry[^1].Y, piece.Geometry[^1].X) * 50, 2));

    [Fact]
    public void LapSpliceAndJoinCutEachMarkIntoStaggeredLappedPiecesAndRejectOverLengthBars()
    {
        var deck = new Deck();
        // Three top bars, 30.57 / 30 / 29.43 long on radii 50.95 / 50 / 49.05, and a web bar.
        deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "T1"), ("Ø", 0.016), ("Sec", 0), ("Fr", "P1"), ("To", "P2"), ("Cnt", 3));
        deck.Package<RebarLongitudinalDefinitionByPointsComponent>(("Mk", "W1"), ("Ø", 0.012), ("Pts", new Point3d(0, -0.5, 0)));
        var splice = deck.Canvas.Add<RebarSpliceComponent>();
        Canvas.Set(splice, "Mk", "T1", "Z9");
        Canvas.Set(splice, "Tok", "R@9");
        Canvas.Set(splice, "Lap", 1.0);
        Canvas.Set(splice, "Alt", true);
        var tooShort = deck.Canvas.Add<RebarSpliceComponent>();
        Canvas.Set(tooShort, "Mk", "W1");
        Canvas.Set(tooShort, "Tok", "R@0.8");
        Canvas.Set(tooShort, "Lap", 1.0);
        var join = deck.Canvas.Add<RebarLongitudinalJoinComponent>();
        Canvas.Wire(deck.Assemble, 2, join, 0);
        Canvas.Wire(splice, 0, join, 2);
        Canvas.Wire(tooShort, 0, join, 2);
        deck.Canvas.Solve();

        Assert.Equal("Token R@0.8 is not longer than Lap (1).", Canvas.Messages(tooShort, Warn.Error).Single());
        Assert.Empty(Canvas.Items(tooShort.Params.Output[0]));
        Assert.Equal("Splice [T1, Z9]: R@9, Lap 1, Alt auto", Canvas.Out<RebarSpliceSpec>(splice, 0).Single().ToString());
        var pieces = Canvas.Out<RebarBar>(join, 0);
        Assert.All(pieces, p => Assert.Equal(("T1", 0.016), (p.Mark, p.Diameter)));
        // R@9 with 1 m laps: as many 9 m pieces as needed, the middle one taking up the rest
        // (30.57 - 33 = -2.43 → 6.57). The second bar is staggered by (9 - 1) / 2 = 4: its pattern
        // runs 4 m past both ends, so it starts and ends with 5 m pieces.
        Assert.Equal(new[] { 9, 9, 6.57, 9, 5, 9, 6, 9, 5, 9, 9, 5.43, 9 }, pieces.Select(p => Math.Round(p.Geometry.Length, 2)));
        // Rediscretised to segments of at least 1 m.
        Assert.Equal(new[] { 10, 10, 7, 10, 6, 10, 7, 10, 6, 10, 10, 6, 10 }, pieces.Select(p => p.Geometry.Count));
        // Where the laps are along the deck (the middle bar's stagger moves those at both ends).
        var laps = new[] { pieces.Take(4), pieces.Skip(4).Take(5), pieces.Skip(9) }.Select(bar =>
        {
            var spans = bar.Select(AlongAxis).ToList();
            return spans.Skip(1).Select((s, i) => (s.From, spans[i].To)).ToList();
        }).ToList();
        Assert.Equal(new[] { (7.85, 8.83), (15.7, 16.68), (21.17, 22.15) }, laps[0]);
        Assert.Equal(new[] { (4.0, 5.0), (12.0, 13.0), (17.0, 18.0), (25.0, 26.0) }, laps[1]);
        Assert.Equal(new[] { (8.15, 9.17), (16.31, 17.33), (20.83, 21.85) }, laps[2]);
        // So the middle bar's laps near either end are nowhere near its neighbours' ones.
        Assert.DoesNotContain(new[] { laps[1][0], laps[1][^1] }, l => laps[0].Concat(laps[2]).Any(n => l.Item1 < n.Item2 + 1 && n.Item1 < l.Item2 + 1));
        // The web bar has no rule and is longer than 9 m: removed, and named.
        Assert.StartsWith("W1: 1 bar(s), longest piece 30", Canvas.Out<string>(join, 1).Single());
        Assert.StartsWith("Removed (piece longer than MaxL 9): W1", Canvas.Messages(join, Warn.Warning).Single());
        Assert.Equal("Splice rule for Mark \"Z9\" matched no bar.", Canvas.Messages(join, Warn.Remark).Single());
    }

    [Fact]
    public void JoinLapsSymmetricAndPositionalPatternsAndReportsMisfits()
    {
        var canvas = new Canvas();
        Rhino.RhinoDoc.ActiveDoc = new Rhino.RhinoDoc { ModelUnitSystem = Rhino.UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };
        RebarBar Bar(string mark, double length, double y) => new() { Mark = mark, Diameter = 0.02, Geometry = new Polyline(new[] { new Point3d(0, y, 0), new Point3d(length, y, 0) }) };
        RebarSpliceComponent Rule(string mark, bool symmetric, bool alternate, params string[] tokens)
        {
            var rule = canvas.Add<RebarSpliceComponent>();
            Canvas.Set(rule, "Mk", mark);
            Canvas.Set(rule, "Tok", tokens);
            Canvas.Set(rule, "Lap", 1.0);
            Canvas.Set(rule, "Sym", symmetric);
            Canvas.Set(rule, "Alt", alternate);
            return rule;
        }
        var join = canvas.Add<RebarLongitudinalJoinComponent>();
        Canvas.Set(join, "Bars", Bar("A", 30, 0), Bar("B", 20, 0.2), Bar("B", 20, 0.4), Bar("C", 20, 0.6), Bar("D", 20, 0.8), Bar("D", 20, 1));
        var shifted = Rule("D", false, true, "R@9");
        Canvas.Set(shifted, "dAlt", 8.5);
        foreach (var rule in new[] { Rule("A", true, false, "F@6", "R@9"), Rule("B", false, true, "P@7", "P@0.7"), Rule("C", false, false, "F@8", "F@8"), shifted })
            Canvas.Wire(rule, 0, join, 2);
        var whole = canvas.Add<RebarLongitudinalJoinComponent>();
        Canvas.Set(whole, "Bars", Bar("A", 30, 0));
        Canvas.Set(whole, "Dist", 2.5);
        var tooFine = canvas.Add<RebarLongitudinalJoinComponent>();
        Canvas.Set(tooFine, "Bars", Bar("A", 30, 0));
        Canvas.Set(tooFine, "Dist", 0.2);
        canvas.Solve();

        var spans = Canvas.Out<RebarBar>(join, 0).Select(p => (p.Mark, Math.Round(p.Geometry[0].X, 3), Math.Round(p.Geometry[^1].X, 3))).ToList();
        Assert.Equal(new[]
        {
            // Symmetric: F@6 at both ends, R@9 filling between (30 - 12 + 2 = 20: 9, 4, 9).
            ("A", 0.0, 6.0), ("A", 5, 14), ("A", 13, 17), ("A", 16, 25), ("A", 24, 30),
            // Laps centred at 7 and 0.7 × 20; the second bar of the Mark shifted 1.3 × Lap.
            ("B", 0, 7.5), ("B", 6.5, 14.5), ("B", 13.5, 20), ("B", 0, 8.8), ("B", 7.8, 15.8), ("B", 14.8, 20),
            // Two fixed 8 m pieces cover 15 of 20 m: cut as given, and reported.
            ("C", 0, 8), ("C", 7, 15),
            // 9, 4, 9; shifted 8.5 the pattern leaves 0.5 m slivers at both ends, merged into their neighbours.
            ("D", 0, 9), ("D", 8, 12), ("D", 11, 20), ("D", 0, 8.5), ("D", 7.5, 12.5), ("D", 11.5, 20),
        }, spans);
        Assert.Equal("Splice pattern didn't fit exactly for Mark(s): C - check the F@ tokens against the bar length.", Canvas.Messages(join, Warn.Remark).Single());
        Assert.Empty(Canvas.Out<string>(join, 1));

        // Without rules a bar comes out whole (12 segments of 2.5 m), over MaxL only reported.
        Assert.Equal(13, Canvas.Out<RebarBar>(whole, 0).Single().Geometry.Count);
        Assert.Equal("A: 1 bar(s), longest piece 30 > MaxL 9", Canvas.Out<string>(whole, 1).Single());
        Assert.Equal("No Splice rules wired - bars output whole. 1 Mark(s) exceed MaxL 9 and will need a RbSplice (see Rej).", Canvas.Messages(whole, Warn.Remark).Single());
        Assert.Equal("Distance 0.2 is below the minimum of 0.3 (0.30 m).", Canvas.Messages(tooFine, Warn.Error).Single());
    }

    [Fact]
    public void FitArcsRebuildsDenseBarsAsLinesAndTrueArcsWithinTheTolerance()
    {
        Rhino.RhinoDoc.ActiveDoc = new Rhino.RhinoDoc { ModelUnitSystem = Rhino.UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };
        var canvas = new Canvas();
        // 10 m straight, a quarter turn of radius 20 sampled every 2.25°, 10 m straight: a bar
        // through every station.
        var pts = Enumerable.Range(0, 11).Select(i => new Point3d(i, 0, 0)).ToList();
        pts.AddRange(Enumerable.Range(1, 40).Select(i => new Point3d(10 + 20 * Math.Sin(i * Math.PI / 80), 20 - 20 * Math.Cos(i * Math.PI / 80), 0)));
        pts.AddRange(Enumerable.Range(1, 10).Select(i => new Point3d(30, 20 + i, 0)));
        var arc = new ArcCurve(new Arc(new Circle(Plane.WorldXY, 50), new Interval(0, 0.4)));
        var fit = canvas.Add<FitArcsComponent>();
        Canvas.Set(fit, 0, new PolylineCurve(pts), arc);
        var strict = canvas.Add<FitArcsComponent>();
        Canvas.Set(strict, 0, new PolylineCurve(pts.Take(20)));
        Canvas.Set(strict, 1, 0.0);
        canvas.Solve();

        Assert.Equal(new[] { 3, 1 }, Canvas.Out<int>(fit, 1));
        var curves = Canvas.Out<Curve>(fit, 0);
        var chain = Assert.IsType<PolyCurve>(curves[0]);
        Assert.Equal(new[] { "LineCurve", "ArcCurve", "LineCurve" }, Enumerable.Range(0, 3).Select(i => chain.SegmentCurve(i).GetType().Name));
        Assert.Equal(20, ((ArcCurve)chain.SegmentCurve(1)).Arc.Radius, 9);
        Assert.Equal(20 + 10 * Math.PI, chain.GetLength(), 6);
        // A curve that isn't a polyline is sampled first and comes back as one arc of radius 50.
        Assert.Equal(50, Assert.IsType<ArcCurve>(curves[1]).Arc.Radius, 4);
        Assert.Equal("Tolerance must be > 0.", Canvas.Messages(strict, Warn.Error).Single());
    }
}
