using GH_Bridge.Classes.Rebar;
using GH_Bridge.Components.Rebar;
using GH_Bridge.Tests.Longitudinal;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Warn = Grasshopper.Kernel.GH_RuntimeMessageLevel;

namespace GH_Bridge.Tests.Tools;

/// <summary>
/// Panel 7 tools (and panel 9's Splice Curves) on the bars of the curved deck: three Ø16 top bars
/// "L10" (radii 50.95 / 50 / 49.05), one Ø20 bottom bar "L2" (radius 49.05) and one Ø12 web bar "L1"
/// (radius 50), each a polyline of three 10 m-station chords, 6 R sin 0.1 long.
/// </summary>
public class ToolsTests
{
    private readonly Deck deck = new();

    public ToolsTests()
    {
        deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "L10"), ("Ø", 0.016), ("Sec", 0), ("Fr", "P1"), ("To", "P2"), ("Cnt", 3));
        deck.Package<RebarLongitudinalDefinitionByCountComponent>(("Mk", "L2"), ("Ø", 0.02), ("Sec", 0), ("Fr", "P3"), ("To", "P4"), ("Cnt", 1));
        deck.Package<RebarLongitudinalDefinitionByPointsComponent>(("Mk", "L1"), ("Ø", 0.012), ("Pts", new Point3d(0, -0.5, 0)));
        deck.Canvas.Solve();
    }

    private static double Chords(double radius) => 6 * radius * Math.Sin(0.1);

    private static double Kg(double d, double length) => Math.PI / 4 * d * d * 7850 * length;

    private T Tool<T>(params (string Input, object Value)[] inputs) where T : GH_Component, new()
    {
        var tool = deck.Canvas.Add<T>();
        foreach (var (input, value) in inputs)
            if (input == "Asm") Canvas.Wire(deck.Assemble, 2, tool, 0);
            else Canvas.Set(tool, input, value);
        return tool;
    }

    /// <summary>A straight Ø12 bar across station <paramref name="i"/>, at depth y, moved dz off its plane.</summary>
    private RebarBar Across(string mark, int i, double y, double dz = 0, double half = 1)
    {
        var plane = deck.Planes[i];
        plane.Translate(plane.ZAxis * dz);
        return new RebarBar { Mark = mark, Diameter = 0.012, Geometry = new Polyline(new[] { plane.PointAt(-half, y), plane.PointAt(half, y) }) };
    }

    [Fact]
    public void ClashFindsContactAndCrossingWithTheBarsRealDiameters()
    {
        // X1 runs 12 mm under the top bars (radii 8 + 6 → 2 mm overlap), X2 10 mm over the bottom
        // bar (10 + 6 → 6 mm overlap).
        var across = new[] { Across("X1", 1, -0.062), Across("X2", 2, -0.94) };
        var clash = Tool<RebarClashComponent>(("Asm", 0), ("B", across));
        var self = Tool<RebarClashComponent>(("A", deck.Bars.Concat(across).ToList()));
        deck.Canvas.Solve();

        Assert.Equal(new[] { "L10 x X1: contact, overlap 2 mm", "L10 x X1: contact, overlap 2 mm", "L10 x X1: contact, overlap 2 mm", "L2 x X2: crossing, overlap 6 mm" },
            Canvas.Out<string>(clash, 1));
        Assert.Equal(new[] { false, false, false, true }, Canvas.Out<bool>(clash, 2));
        Assert.Equal(new[] { "L2 x X2: 1 crossing, 0 contact", "L10 x X1: 0 crossing, 3 contact" }, Canvas.Out<string>(clash, 3));
        // Halfway between the two centrelines where they cross: 5 mm above the bottom bar.
        deck.Planes[2].RemapToPlaneSpace(Canvas.Out<Point3d>(clash, 0)[3], out var mid);
        Assert.Equal((0.95, -0.945, 0.0), (Math.Round(mid.X, 6), Math.Round(mid.Y, 6), Math.Round(mid.Z, 6) + 0));
        Assert.Equal("1 crossing(s) between bars - see Clashes/Summary.", Canvas.Messages(clash, Warn.Warning).Single());
        // All in one set (B empty): each pair once, bars of one Mark never compared.
        Assert.Equal(Canvas.Out<string>(clash, 1), Canvas.Out<string>(self, 1));
    }

    [Fact]
    public void NudgeShiftsClashingStirrupsUntilTheyClearOrToTheLeastIntrusion()
    {
        RebarBar Stirrup(string mark, int i, double x, double y) => new()
        {
            Mark = mark, Diameter = 0.012,
            Geometry = new Polyline(new[] { (-x, -y), (x, -y), (x, -1 + y), (-x, -1 + y), (-x, -y) }.Select(p => deck.Planes[i].PointAt(p.Item1, p.Item2))),
        };
        // S1 has a Ø16 tie 10 mm off its top leg (4 mm overlap); S3 sits on the top and bottom bars'
        // own rail, which run through it; S2 is clear.
        var tie = Across("X1", 1, -0.1, 0.01);
        tie.Diameter = 0.016;
        var nudge = Tool<RebarNudgeComponent>(("Bars", new[] { Stirrup("S1", 1, 0.9, 0.1), Stirrup("S2", 3, 0.9, 0.1), Stirrup("S3", 2, 0.95, 0.05) }),
            ("Obs", deck.Bars.Append(tie).ToList()));
        var near = Tool<RebarNudgeComponent>(("Bars", Stirrup("S1", 1, 0.9, 0.1)), ("Obs", tie), ("Max", 2.0), ("St", 2.0), ("Ct", 0.5));
        deck.Canvas.Solve();

        // One 5 mm step away from the tie: 15 mm apart, 1 mm overlap, within contact.
        Assert.Equal(5, Math.Abs(Canvas.Out<double>(nudge, 1)[0]), 9);
        deck.Planes[1].RemapToPlaneSpace(Canvas.Out<RebarBar>(nudge, 0)[0].Geometry[0], out var moved);
        Assert.Equal(-0.005, moved.Z, 9);
        Assert.Equal(new[] { 0.0, 0 }, Canvas.Out<double>(nudge, 2).Take(2).Select(v => Math.Round(v, 6)));
        // The bars run through S3 at every shift: 16 mm (10 + 6) where the Ø20 bar meets its corner,
        // down to the 14 mm (8 + 6) of the Ø16 bars along its top leg once a shift lets the chord
        // slide off the corner - the least intrusion.
        Assert.Equal(14, Canvas.Out<double>(nudge, 2)[2], 1);
        Assert.NotEqual(0, Canvas.Out<double>(nudge, 1)[2]);
        Assert.Equal("1 in place, 1 moved (<= 60 mm), 1 at least-intrusion position", Canvas.Out<string>(nudge, 3).Single());
        Assert.Equal("1 bar(s) found no clear position within 60 mm - left at the least intrusion (see Ov).", Canvas.Messages(nudge, Warn.Warning).Single());
        // Within 2 mm, and only 0.5 mm accepted as contact: left 2 mm away, at 2 mm overlap.
        Assert.Equal((2.0, 2.0), (Math.Abs(Canvas.Out<double>(near, 1).Single()), Math.Round(Canvas.Out<double>(near, 2).Single(), 6)));
        Assert.Equal("0 in place, 0 moved (<= 2 mm), 1 at least-intrusion position", Canvas.Out<string>(near, 3).Single());
    }

    [Fact]
    public void ScheduleSumsPiecesLengthAndWeightPerMarkInNaturalOrderAndWritesTheCsv()
    {
        var csv = Path.Combine(Path.GetTempPath(), $"schedule-{Guid.NewGuid():N}.csv");
        var schedule = Tool<RebarScheduleComponent>(("Asm", 0), ("Path", csv));
        var nowhere = Tool<RebarScheduleComponent>(("Asm", 0), ("Path", Path.Combine(csv, "no-such-folder", "s.csv")));
        deck.Canvas.Solve();

        Assert.Equal(new[] { "L1", "L2", "L10" }, Canvas.Out<string>(schedule, 0));
        Assert.Equal(new[] { 12.0, 20, 16 }, Canvas.Out<double>(schedule, 1));
        Assert.Equal(new[] { 1, 1, 3 }, Canvas.Out<int>(schedule, 2));
        double l1 = Chords(50), l2 = Chords(49.05), l10 = Chords(50.95) + Chords(50) + Chords(49.05);
        Assert.Equal(new[] { l1, l2, l10 }.Select(v => Math.Round(v, 9)), Canvas.Out<double>(schedule, 3).Select(v => Math.Round(v, 9)));
        Assert.Equal(new[] { Kg(0.012, l1), Kg(0.02, l2), Kg(0.016, l10) }.Select(v => Math.Round(v, 9)), Canvas.Out<double>(schedule, 4).Select(v => Math.Round(v, 9)));
        Assert.Equal(new[]
        {
            "Mark,Diameter_mm,Pieces,Length_m,MaxPiece_m,kg_per_m,Weight_kg",
            "L1,12.0,1,29.95,29.95,0.888,26.6", "L2,20.0,1,29.38,29.38,2.466,72.5", "L10,16.0,3,89.85,30.52,1.578,141.8",
        }, File.ReadAllLines(csv));
        Assert.Matches(@"\nTOTAL +149\.18 m +240\.9 kg", Canvas.Out<string>(schedule, 5).Single());
        File.Delete(csv);
        Assert.StartsWith("Could not write the CSV: ", Canvas.Messages(nowhere, Warn.Warning).Single());
        Assert.Equal(3, Canvas.Out<string>(nowhere, 0).Count);
    }

    [Fact]
    public void GroupByMarkGivesOneBranchPerMarkWithColourAndLayerAndReadsFilesWithoutThem()
    {
        var group = Tool<RebarGroupByMarkComponent>(("Asm", 0));
        var filtered = Tool<RebarGroupByMarkComponent>(("Asm", 0), ("Flt", new[] { "L1", "Z9", "l10" }));
        deck.Canvas.Solve();

        Assert.Equal(new[] { "L10", "L2", "L1" }, Canvas.Out<string>(group, 0));
        Assert.Equal(new[] { 0.016, 0.02, 0.012 }, Canvas.Out<double>(group, 1));
        Assert.Equal(new[] { "{0}:3", "{1}:1", "{2}:1" }, Canvas.Shape(group, 2));
        Assert.Equal(Canvas.Shape(group, 2), Canvas.Shape(group, 3));
        Assert.Equal(new[] { (215, 35, 35), (200, 0, 140), (245, 124, 0) }, Canvas.Out<System.Drawing.Color>(group, 4).Select(LongitudinalTests.Rgb));
        Assert.Equal(new[] { "Bridge::Rebar::Ø16::L10", "Bridge::Rebar::Ø20::L2", "Bridge::Rebar::Ø12::L1" }, Canvas.Out<string>(group, 5));
        Assert.Equal(new[] { "L1", "L10" }, Canvas.Out<string>(filtered, 0));
        Assert.Equal("Mark \"Z9\" not found in Bars - skipped.", Canvas.Messages(filtered, Warn.Remark).Single());

        // A file saved before Colors and Layers existed: its four outputs (and the wire from its
        // Bars output) land on the same ports, the two new ones come back after them.
        var old = new RebarGroupByMarkComponent();
        old.Params.UnregisterOutputParameter(old.Params.Output[5]);
        old.Params.UnregisterOutputParameter(old.Params.Output[4]);
        var schedule = new RebarScheduleComponent();
        schedule.Params.Input[0].AddSource(old.Params.Output[3]);
        GH_IO.Serialization.GH_Chunk groupFile = new(), scheduleFile = new();
        old.Write(groupFile);
        schedule.Write(scheduleFile);
        var loaded = deck.Canvas.Add<RebarGroupByMarkComponent>();
        loaded.Read(groupFile);
        var loadedSchedule = deck.Canvas.Add<RebarScheduleComponent>();
        loadedSchedule.Read(scheduleFile);
        Canvas.Wire(deck.Assemble, 2, loaded, 0);
        deck.Canvas.Solve();

        Assert.Equal(new[] { "Mk", "Ø", "G", "Bars", "Col", "Ly" }, loaded.Params.Output.Select(p => p.NickName));
        Assert.Equal(old.Params.Output.Select(p => p.InstanceGuid), loaded.Params.Output.Take(4).Select(p => p.InstanceGuid));
        Assert.Equal(Canvas.Out<string>(group, 5), Canvas.Out<string>(loaded, 5));
        Assert.Equal(new[] { "L1", "L2", "L10" }, Canvas.Out<string>(loadedSchedule, 0));
    }

    [Fact]
    public void SpliceBarsLapsLongBarsByPatternAndKeepsTheRest()
    {
        // Symmetric F@6 / R@9, L10 only: the 30.52 m bar gets 6, 9, 4.52, 9, 6 (20.52 m filled
        // between the 6 m end pieces), the far 6 m piece turned to start at the bar's end.
        var symmetric = Tool<RebarSpliceBarsComponent>(("Asm", 0), ("Tok", new[] { "F@6", "R@9" }), ("Lap", 1.0), ("Sym", true), ("Mk", "L10"));
        // Laps centred at 10 and 20 m on every bar over 9 m.
        var positional = Tool<RebarSpliceBarsComponent>(("Asm", 0), ("Tok", new[] { "P@10", "P@20" }), ("Lap", 1.0));
        var mixed = Tool<RebarSpliceBarsComponent>(("Asm", 0), ("Tok", new[] { "P@10", "F@6" }), ("Lap", 1.0));
        deck.Canvas.Solve();

        var pieces = Canvas.Out<RebarBar>(symmetric, 0);
        Assert.Equal(3, Canvas.Out<int>(symmetric, 1).Single());
        double[] lengths = { Chords(50.95), Chords(50), Chords(49.05) };
        Assert.Equal(lengths.SelectMany(l => new[] { 6, 9, l - 26, 9, 6 }).Concat(new[] { Chords(49.05), Chords(50) }).Select(v => Math.Round(v, 6)),
            pieces.Select(p => Math.Round(p.Geometry.Length, 6)));
        Assert.Equal(Enumerable.Repeat("L10", 15).Concat(new[] { "L2", "L1" }), pieces.Select(p => p.Mark));
        Assert.Equal(0, deck.Bars[0].Geometry[^1].DistanceTo(pieces[4].Geometry[0]), 9);

        var laps = Canvas.Out<RebarBar>(positional, 0).Select(p => Math.Round(p.Geometry.Length, 6)).ToList();
        Assert.Equal(lengths.Concat(new[] { Chords(49.05), Chords(50) }).SelectMany(l => new[] { 10.5, 11, Math.Round(l - 19.5, 6) }), laps);
        Assert.Equal(5, Canvas.Out<int>(positional, 1).Single());
        Assert.Equal("Tokens: give an F@/R@ pattern, or P@ positions only.", Canvas.Messages(mixed, Warn.Error).Single());
    }

    [Fact]
    public void SpliceCurvesCutsLappedPiecesAndChecksCoveredMinusActualLength()
    {
        Curve axis = new ArcCurve(new Arc(new Circle(Plane.WorldXY, 50), new Interval(0, 0.8))), line = new LineCurve(Point3d.Origin, new Point3d(30, 0, 0));
        var sequential = Tool<RebarSplicePatternComponent>(("C", new[] { axis, line }), ("Tok", new[] { "F@6", "R@9" }), ("Lap", 1.0));
        var symmetric = Tool<RebarSplicePatternComponent>(("C", line), ("Tok", new[] { "F@6", "R@9" }), ("Lap", 1.0), ("Sym", true));
        var fixedOnly = Tool<RebarSplicePatternComponent>(("C", new[] { line, new LineCurve(Point3d.Origin, new Point3d(20, 0, 0)) }), ("Tok", new[] { "10", "F@12" }), ("Lap", 1.0));
        var crowded = Tool<RebarSplicePatternComponent>(("C", line), ("Tok", new[] { "P@10", "P@10.5", "P@20" }), ("Lap", 1.0));
        deck.Canvas.Solve();

        // 40 m: F@6, then 35 m filled by 9 m pieces, the middle one 3; 30 m: 25 m in three 9s.
        Assert.Equal(new[] { "F", "R", "R", "R!", "R", "R", "F", "R", "R!", "R" }, Canvas.Out<string>(sequential, 1));
        Assert.Equal(new[] { 6.0, 9, 9, 3, 9, 9, 6, 9, 9, 9 }, Canvas.Out<double>(sequential, 2));
        Assert.Equal(Canvas.Out<double>(sequential, 2), Canvas.Out<Curve>(sequential, 0).Select(c => Math.Round(c.GetLength(), 9)));
        Assert.Equal(new[] { 0.0, 0 }, Canvas.Out<double>(sequential, 3));
        Assert.False(Canvas.Out<double>(sequential, 3).Any(double.IsNegative));
        Assert.Equal(new[] { false, false }, Canvas.Out<bool>(sequential, 4));
        // Symmetric: 6, 9, 4, 9, 6 - the last piece runs back from the curve's end.
        Assert.Equal(new[] { 6.0, 9, 4, 9, 6 }, Canvas.Out<double>(symmetric, 2));
        var last = Canvas.Out<Curve>(symmetric, 0)[^1];
        Assert.Equal((new Point3d(30, 0, 0), new Point3d(24, 0, 0)), (last.PointAtStart, last.PointAtEnd));
        // 10 + 12 - 1 = 21 m covered: 9 m short of 30, 1 m over 20.
        Assert.Equal(new[] { -9.0, 1 }, Canvas.Out<double>(fixedOnly, 3));
        Assert.Equal(new[] { true, true }, Canvas.Out<bool>(fixedOnly, 4));
        // The lap at 10.5 overlaps the one at 10, so it is skipped and flagged.
        Assert.Equal(new[] { 10.5, 11, 10.5 }, Canvas.Out<double>(crowded, 2));
        Assert.True(Canvas.Out<bool>(crowded, 4).Single());
    }
}
