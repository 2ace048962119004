/*
 * Drives the section components end to end on a Grasshopper canvas and checks their outputs and
 * runtime messages. Sections come from JSON files or pasted JSON text, optionally with adhered
 * sections seated on the receiver's G anchors. They are then fed into the evaluate, parametric,
 * set-variables, write, viewer and sweep components, and built from drawn curves. Every test
 * follows the same order: add components, set or wire inputs, call canvas.Solve, and only then
 * read outputs. After any input is changed, Solve must be called again. The constructor gives each
 * test a fresh metre document and points the canvas at this folder, which is where relative file
 * names are looked up.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using GH_Bridge.Classes.Section;
using GH_Bridge.Components.Axis;
using GH_Bridge.Components.Section;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Section = GH_Bridge.Classes.Section.Section;
using Level = Grasshopper.Kernel.GH_RuntimeMessageLevel;

namespace GH_Bridge.Tests.Sections;

/// <summary>
/// Sections (panel 3) and the model (panel 4) on the section of box.json: a 4 x 2 m box (Z runs
/// down from TOPC) with a fillet R1 = 0.2 at O3 and a chamfer C1 = 0.1 at O4, a trapezoid cell
/// (-1..1 at Z 0.5, -0.8..0.8 at Z 1.5), a duct of radius 0.15 at (-1.5, 1), anchors G1 (-1, 2)
/// and G2 (1, 2), a welded rib; pad.json is a 0.6 wide pad of height hb hung from its TOPC.
/// World points of a section on the XY plane are (Y, -Z, 0).
/// </summary>
[Collection("Rhino")]
public class SectionTests
{
    // Outer: 2(4+2) less the fillet's 0.4 - pi/10 and the chamfer's 0.2 - 0.1*sqrt2; cell: 2 + 1.6 + 2*sqrt(1.04); duct: 0.3 pi.
    private const double OuterLength = 12 - (0.4 - Math.PI / 10) - (0.2 - 0.1 * 1.4142135623730951);
    /// <summary>
    /// Cell: top 2 at Z 0.5 plus bottom 1.6 at Z 1.5, and two sides spanning 0.2 across and 1 down,
    /// each sqrt(0.04 + 1) = sqrt(1.04) long, about 5.6396 in all. Duct: the circumference 2 pi
    /// 0.15, about 0.9425. With OuterLength (about 11.8556) these three are the lengths expected
    /// for one evaluated box.
    /// </summary>
    private static readonly double CellLength = 3.6 + 2 * Math.Sqrt(1.04), DuctLength = 0.3 * Math.PI;
    /// <summary>
    /// One canvas per test instance; xUnit builds a new instance for every test, so components
    /// never carry over.
    /// </summary>
    private readonly Canvas canvas = new();

    public SectionTests()
    {
        // RhinoDoc.ActiveDoc is static, so the Rhino collection keeps these tests from running
        // side by side. Metres match box.json, so the unit-scaling test is the only one that
        // expects scaled values.
        RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };
        // Relative names such as box.json resolve beside this document path, which is why
        // Read("box.json") finds the file while pad.json is passed as a full path.
        canvas.Document.FilePath = Data("bridge.gh");
    }

    /// <summary>
    /// CallerFilePath is filled in at compile time with this source file's path, so data files are
    /// found beside the test source rather than the build output.
    /// </summary>
    private static string Data(string name, [CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, name);

    /// <summary>
    /// Input 0 takes the receiver; each adhered path or JSON text gets a fresh input appended at
    /// the end, and its value is set at the new last index.
    /// </summary>
    private ReadSectionJsonComponent Read(string path, params string[] adhered)
    {
        var read = canvas.Add<ReadSectionJsonComponent>();
        Canvas.Set(read, 0, path);
        foreach (var text in adhered)
        {
            read.Params.InsertParameter(GH_ParameterSide.Input, read.Params.Input.Count);
            Canvas.Set(read, read.Params.Input.Count - 1, text);
        }
        return read;
    }

    /// <summary>
    /// Evaluate's outputs read below are the curves on 0 and the points on 1. With no planes given,
    /// the expected points come out as (Y, -Z, 0) on world XY.
    /// </summary>
    private EvaluateSectionComponent Evaluate(GH_Component from, int output, params object[] planes)
    {
        var eval = canvas.Add<EvaluateSectionComponent>();
        Canvas.Wire(from, output, eval, 0);
        if (planes.Length > 0) Canvas.Set(eval, 1, planes);
        return eval;
    }

    /// <summary>
    /// Rounding to 6 places lets these lists be compared for exact equality with Round() of the
    /// expected values.
    /// </summary>
    private static List<double> Lengths(GH_Component c) => Canvas.Out<Curve>(c, 0).Select(x => Math.Round(x.GetLength(), 6)).ToList();

    private static List<double> Round(params double[] values) => values.Select(v => Math.Round(v, 6)).ToList();

    /// <summary>
    /// Passes if any point lies within 1e-9 of the target, so order and duplicates don't matter.
    /// </summary>
    private static void Has(IEnumerable<Point3d> points, double x, double y, double z)
        => Assert.Contains(points, p => p.DistanceTo(new Point3d(x, y, z)) < 1e-9);

    /// <summary>
    /// The bounding box text is the failure message, so a mismatch shows the actual Min and Max.
    /// </summary>
    private static void Near(BoundingBox box, double x0, double y0, double z0, double x1, double y1, double z1)
        => Assert.True(box.Min.DistanceTo(new Point3d(x0, y0, z0)) < 1e-9 && box.Max.DistanceTo(new Point3d(x1, y1, z1)) < 1e-9, box.ToString());

    private static List<Section> Sections(GH_Component c) => Canvas.Out<Section>(c, 0);

    /// <summary>
    /// The $$ raw string keeps single braces literal and interpolates only {{...}}. Every pasted
    /// section has TOPC at (0, 0), which adhered seating needs, plus a single loop built from the
    /// given point objects.
    /// </summary>
    private static string Pasted(string name, string variables, string loop, string unit = "m")
        => $$"""{ "Name": "{{name}}", "Unit": "{{unit}}", "Variables": { {{variables}} }, "Points": [ { "Id": "TOPC", "Coord": [0, 0] } ], "Loops": [ { "Points": [ {{loop}} ] } ] }""";

    [Fact]
    public void ReadSectionJsonReadsRelativeAbsoluteAndPastedSectionsAndSeatsAdheredOnesOnTheGAnchors()
    {
        // A pad 5 m wide (in mm) overhangs the 4 m wide bottom face at both anchors.
        var wide = Pasted("Wide", "\"bw\": 5000", """{ "Id": "A1", "Coord": ["-bw/2", 0] }, { "Id": "A2", "Coord": ["bw/2", 0] }, { "Id": "A3", "Coord": [0, 1000] }""", "mm");
        // Wide is 5000 mm = 5 m across with its apex 1000 mm = 1 m below TOPC. Seated at G1 (Y
        // -1), its top edge runs from -3.5 to 1.5, past the 4 m box face.
        var read = Read("box.json", Data("pad.json"), wide);
        // No file named missing.json exists, so the path text is parsed as JSON and fails.
        var missing = Read("missing.json");
        var eval = Evaluate(read, 0);
        canvas.Solve();

        // Adhered inputs are numbered in order after Path.
        Assert.Equal(new[] { "Path", "Adh1", "Adh2" }, read.Params.Input.Select(p => p.NickName));
        // Each adhered section is copied once per G anchor and named "Name @ Gk". All copies
        // follow the receiver in input order.
        Assert.Equal(new[] { "Box", "Pad @ G1", "Pad @ G2", "Wide @ G1", "Wide @ G2" }, Sections(read).Select(s => s.Name));
        var box = Sections(read)[0];
        // Checked as one tuple so a failure shows every value. The 7 variables are B, C1, H, hb,
        // r, R1 and t; the loops are the outline and the cell; the single circle is the duct.
        Assert.Equal((7, "m", 7, 2, 4, 1), (box.Id, box.Unit, box.Variables.Count, box.Loops.Count, box.Loops[0].Points.Count, box.Circles.Count));
        // The pad's own hb (0.3) gives way to the receiver's 0.25.
        Assert.All(Sections(read).Skip(1).Take(2), s => Assert.Equal(0.25, s.Variables["hb"]));
        Assert.Equal(new[]
        {
            "\"Pad\" adhered at G1, G2 (2x); linked variables: hb.",
            "\"Wide\" adhered at G1, G2 (2x); no shared variables.",
        }, Canvas.Messages(read, Level.Remark));
        // Both unseated anchors share one warning. Each edge is Wide's 5 m top shifted to its
        // anchor's Y: -1 ± 2.5 and 1 ± 2.5.
        Assert.Equal("\"Wide\" is not fully seated on the receiver at: G1 (edge from Y=-3.5 to Y=1.5 at Z=2 has no receiver face above it); "
            + "G2 (edge from Y=-1.5 to Y=3.5 at Z=2 has no receiver face above it).", Assert.Single(Canvas.Messages(read, Level.Warning)));

        // Each pad copy hangs from its anchor: TOPC on G, corners bw/2 = 0.3 aside and hb = 0.25 down.
        Assert.Equal(new[] { "{0;0}:18", "{0;1}:5", "{0;2}:5", "{0;3}:4", "{0;4}:4" }, Canvas.Shape(eval, 1));
        // Output 1 is a tree whose branch {0;k} holds the points of section k: the box in branch
        // 0, then the copies in Sections order. ScriptVariable unwraps each goo to its Point3d.
        List<Point3d> At(int k) => eval.Params.Output[1].VolatileData.GetGooBranch(new Grasshopper.Kernel.Data.GH_Path(0, k)).Select(g => (Point3d)g.ScriptVariable()).ToList();
        var (g1, g2, wideAtG1) = (At(1), At(2), At(3));
        // G1 is Y -1, Z 2, seen as (-1, -2, 0). The pad's corners sit 0.3 to either side and 0.25
        // lower, at world Y -2.25.
        Has(g1, -1, -2, 0); Has(g1, -1.3, -2, 0); Has(g1, -0.7, -2.25, 0);
        Has(g2, 1, -2, 0); Has(g2, 1.3, -2.25, 0);
        // Y -1 - 2.5 = -3.5 for A1, and Z 2 + 1 = 3 for the apex A3 below G1.
        Has(wideAtG1, -3.5, -2, 0); Has(wideAtG1, -1, -3, 0);

        // Taking Adh1 off renumbers the rest; the receiver input stays.
        Assert.False(read.Params.RemoveParameter(GH_ParameterSide.Input, 0));
        Assert.True(read.Params.RemoveParameter(GH_ParameterSide.Input, 1));
        canvas.Solve();
        // The former Adh2 is renamed to Adh1, so nicknames stay contiguous.
        Assert.Equal(new[] { "Path", "Adh1" }, read.Params.Input.Select(p => p.NickName));
        Assert.Equal(new[] { "Box", "Wide @ G1", "Wide @ G2" }, Sections(read).Select(s => s.Name));

        // A path that names no file is taken as JSON text and fails to parse.
        Assert.Empty(Canvas.Items(missing.Params.Output[0]));
        // The message is prefixed with the input's nickname, and the failed read leaves the output
        // empty.
        Assert.StartsWith("Path: could not parse section JSON:", Assert.Single(Canvas.Messages(missing, Level.Error)));
    }

    [Fact]
    public void ReadSectionJsonReportsAdheredSectionsItCannotSeat()
    {
        // Replace touches only the point Id, leaving a section without TOPC.
        var noTop = Pasted("NoTop", "", """{ "Id": "A1", "Coord": [0, 0] }, { "Id": "A2", "Coord": [1, 0] }, { "Id": "A3", "Coord": [1, 1] }""").Replace("TOPC", "TOP");
        var read = Read("box.json", noTop);
        // The pad serves as both receiver and adhered section, but it has no G anchor to seat on.
        var bare = Read(Data("pad.json"), Data("pad.json"));
        canvas.Solve();

        // A seating failure empties the whole output, receiver included.
        Assert.Empty(Canvas.Items(read.Params.Output[0]));
        Assert.Equal("Could not seat \"NoTop\" on G1: Adhered section has no \"TOPC\" point to seat on the receiver. (an adhered section needs a \"TOPC\" point).",
            Assert.Single(Canvas.Messages(read, Level.Error)));
        // A receiver without G points gives only itself.
        Assert.Equal(new[] { "Pad" }, Sections(bare).Select(s => s.Name));
        // Unlike the failed seat, a missing anchor is only a warning and the receiver still comes
        // out.
        Assert.Equal("Receiver \"Pad\" has no G / G1..Gn point to adhere to - only the receiver is output.", Assert.Single(Canvas.Messages(bare, Level.Warning)));
    }

    [Fact]
    public void ReadSectionJsonLiftsAFileSavedBeforeAdheredInputsOntoItsPorts()
    {
        // The old layout: the single input and the output saved as bare chunks, the input wired to a text param.
        var text = canvas.Add(new Param_String { NickName = "Panel" });
        text.SetPersistentData("box.json");
        // The chunk mimics the earlier component layout: one param_input and one param_output
        // chunk, both at index 0.
        var saved = new GH_Chunk();
        var input = new Param_String { Name = "File Path", NickName = "Path" };
        input.AddSource(text);
        input.Write(saved.CreateChunk("param_input", 0));
        new Param_GenericObject { Name = "Section", NickName = "Sec" }.Write(saved.CreateChunk("param_output", 0));

        // Read runs before the component joins the canvas, as it would when a file is opened.
        var read = new ReadSectionJsonComponent();
        read.Read(saved);
        canvas.Add(read);
        canvas.Solve();

        // The restored ports keep their saved nicknames rather than gaining an Adh input.
        Assert.Equal(("Path", "Sec"), (read.Params.Input.Single().NickName, read.Params.Output.Single().NickName));
        // Assert.Same proves the saved wire points back to the very panel object, not a copy.
        Assert.Same(text, Assert.Single(read.Params.Input[0].Sources));
        Assert.Equal("Box", Assert.Single(Sections(read)).Name);
    }

    [Fact]
    public void WriteSectionJsonTextReadsBackIntoTheSameSection()
    {
        var read = Read("box.json", Data("pad.json"));
        var write = canvas.Add<WriteSectionJsonComponent>();
        Canvas.Wire(read, 0, write, 0);
        // Input 1 is false here, and the text checked below has no line breaks.
        Canvas.Set(write, 1, false);
        canvas.Solve();

        var texts = Canvas.Out<string>(write, 0);
        // One text per section: the box and the pad copies at G1 and G2.
        Assert.Equal(3, texts.Count);
        Assert.DoesNotContain('\n', texts[0]);
        // Every reference type, corner names (R1, C1) kept as names, both loop types, an
        // expression coordinate, a variable radius and the weld with its clamps must all survive
        // in the text.
        foreach (var part in new[] { "\"Type\":\"CY\"", "\"Type\":\"Polar\"", "\"Type\":\"CZ\"", "\"R\":\"R1\"", "\"F\":\"C1\"", "\"Type\":\"Outer\"", "\"Type\":\"Inner\"", "\"Coord\":[\"-B/2\",0]", "\"Radius\":\"r\"", "\"Type\":\"WELD\"", "\"ClampStart\":\"SUPP INNER\"", "\"ClampEnd\":\"OFF\"" })
            Assert.Contains(part, texts[0]);
        Assert.Contains("\"Name\":\"Pad @ G1\"", texts[1]);

        // Read back from the text and written again: the same text and the same geometry.
        var again = Read(texts[0]);
        var rewrite = canvas.Add<WriteSectionJsonComponent>();
        Canvas.Wire(again, 0, rewrite, 0);
        Canvas.Set(rewrite, 1, false);
        var eval = Evaluate(again, 0);
        canvas.Solve();
        // Writing the re-read section gives byte-for-byte the same text, so the round trip loses
        // nothing.
        Assert.Equal(texts[0], Assert.Single(Canvas.Out<string>(rewrite, 0)));
        Assert.Equal(Round(OuterLength, CellLength, DuctLength), Lengths(eval));
        // Variable descriptions also survive the round trip.
        Assert.Equal("Top width", Sections(again)[0].VariableDescriptions["b"]);
    }

    [Fact]
    public void ParametricSectionExposesOneInputPerVariableAndDrivesTheGeometry()
    {
        var read = Read("box.json", Data("pad.json"));
        // The receiver and the pads are wired in, so the component builds pins for both.
        var param = canvas.Add<SectionParametricComponent>();
        Canvas.Wire(read, 0, param, 0);
        var box = Evaluate(param, 0);
        canvas.Solve();
        // The scheduled solution has added the pins and the pads' output.
        var pads = Evaluate(param, 1);

        // hb is shared, so it is only in the receiver's block; bw is the pad's own.
        Assert.Equal(new[] { "Sec", "B", "C1", "H", "hb", "r", "R1", "t", "bw" }, param.Params.Input.Select(p => p.NickName));
        Assert.Equal(new[] { "Sec", "Adh1" }, param.Params.Output.Select(p => p.NickName));
        // Defaults read from the JSON, in pin order after Sec.
        Assert.Equal(new[] { 4, 0.1, 2, 0.25, 0.15, 0.2, 0.3, 0.6 }, param.Params.Input.Skip(1).Select(p => (double)Canvas.Items(p).Single()!));
        Assert.Equal("\"Pad\" takes hb from the receiver block.", Assert.Single(Canvas.Messages(param, Level.Remark)));
        Assert.Empty(Canvas.Messages(param, Level.Error));
        Assert.Equal(Round(OuterLength, CellLength, DuctLength), Lengths(box));
        // On the canvas each output sits beside its own block of pins, the pad's block a divider
        // gap below the receiver's.
        var (pins, outputs) = (param.Params.Input.Select(p => p.Attributes.Bounds).ToList(), param.Params.Output.Select(p => p.Attributes.Bounds).ToList());
        // Output 0 spans the receiver's pins 0 to 7 exactly, and output 1 lines up with pin 8, the
        // pad's single bw.
        Assert.Equal((pins[0].Top, pins[7].Bottom, pins[8].Top, pins[8].Bottom), (outputs[0].Top, outputs[0].Bottom, outputs[1].Top, outputs[1].Bottom));
        // At least 12 canvas units separate the two blocks.
        Assert.True(pins[8].Top >= pins[7].Bottom + 12);

        // Inputs are set by nickname; the next Solve regenerates every downstream result.
        Canvas.Set(param, "B", 5.0);
        Canvas.Set(param, "hb", 0.4);
        canvas.Solve();

        // 1 wider top and bottom; the pads follow the shared hb and G1, which moves with I1 = O1 + 1.
        Assert.Equal(Round(OuterLength + 2, 2, 2), Lengths(box).Take(1).Concat(Lengths(pads)).ToList());
        var seats = Canvas.Out<Point3d>(pads, 1);
        // O1 = -B/2 = -2.5, so I1 = -1.5 and G1 sits there. The pad's corner lands at -1.5 + 0.3 =
        // -1.2 and 0.4 lower. G2 stays at Y 1.
        Has(seats, -1.5, -2, 0); Has(seats, -1.2, -2.4, 0); Has(seats, 1, -2, 0); Has(seats, 1.3, -2.4, 0);
        Assert.Equal(5, Sections(param)[0].Variables["B"]);
        // Only the parametric output carries the new B; the read section is unchanged.
        Assert.Equal(4, Sections(read)[0].Variables["B"]);
    }

    [Fact]
    public void SectionSetVariablesCarriesOverridesForwardByStation()
    {
        var read = Read("box.json");
        var axis = canvas.Add<AxisFromCurveComponent>();
        Canvas.Set(axis, 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(20, 0, 0)));
        var stations = canvas.Add<StationsFromDistancesComponent>();
        Canvas.Wire(axis, 0, stations, 0);
        // Stations are given as 20, 0, 10 and named Stn1 to Stn3 in that order.
        Canvas.Set(stations, 1, 20.0, 0.0, 10.0);
        var set = canvas.Add<SectionSetVariablesComponent>();
        Canvas.Wire(read, 0, set, 0);
        Canvas.Wire(stations, 0, set, 1);
        // "stn3" must match Stn3 regardless of case; Stn9 has no station.
        Canvas.Set(set, 2, "stn3: H=2.5, t=.4", "Stn9: H=1");
        var eval = Evaluate(set, 0);
        canvas.Solve();

        // Stn1 at 20, Stn2 at 0, Stn3 at 10: the change at 10 holds on at 20, output in input order.
        var sections = Sections(set);
        // Walking by distance: Stn2 at 0 keeps H 2, Stn3 at 10 takes 2.5, and Stn1 at 20 inherits
        // it. Results are listed in input order Stn1, Stn2, Stn3.
        Assert.Equal(new[] { 2.5, 2, 2.5 }, sections.Select(s => s.Variables["H"]));
        Assert.Equal(new[] { 0.4, 0.3, 0.4 }, sections.Select(s => s.Variables["t"]));
        Assert.All(sections, s => Assert.Equal(4, s.Variables["B"]));
        // The read section's variables stay unchanged.
        Assert.Equal(2, Sections(read)[0].Variables["H"]);
        Assert.Equal("Override entry targets station \"Stn9\", which is not in Stations - check for a typo.", Assert.Single(Canvas.Messages(set, Level.Warning)));
        // Each section evaluates to three curves (outline, cell, duct), so every third is an
        // outline. H + 0.5 lengthens both sides, adding 1.
        Assert.Equal(new[] { OuterLength + 1, OuterLength, OuterLength + 1 }.Select(v => Math.Round(v, 6)), Canvas.Out<Curve>(eval, 0).Where((_, i) => i % 3 == 0).Select(c => Math.Round(c.GetLength(), 6)));

        // Without ':' an entry can't be parsed, and the whole output is dropped.
        Canvas.Set(set, 2, "Stn2 H=3");
        canvas.Solve();
        Assert.Empty(Canvas.Items(set.Params.Output[0]));
        Assert.Equal("Override entry \"Stn2 H=3\" is missing \"StationName: Var=Value\" syntax (no ':').", Assert.Single(Canvas.Messages(set, Level.Error)));
    }

    [Fact]
    public void SectionFromCurveTurnsClosedPolylinesInAPlaneIntoOuterAndInnerLoops()
    {
        // Drawn in a station plane at x = 10 (X across, Y up): a 6 x 2 outline with two 1.5 x 1 cells.
        var plane = new Plane(new Point3d(10, 0, 0), Vector3d.YAxis, Vector3d.ZAxis);
        PolylineCurve Box(double y0, double z0, double y1, double z1)
            => new(new[] { new Point3d(10, y0, z0), new Point3d(10, y1, z0), new Point3d(10, y1, z1), new Point3d(10, y0, z1), new Point3d(10, y0, z0) });
        // This polyline is open and is rejected; the closed outline still yields the section.
        var open = new PolylineCurve(new[] { new Point3d(10, -3, 0), new Point3d(10, 3, 0), new Point3d(10, 3, -2) });
        var fromCurve = canvas.Add<SectionFromCurveComponent>();
        // Input 0 takes the outer curves, input 1 the holes; both are drawn in the plane set at
        // input 2.
        Canvas.Set(fromCurve, 0, Box(-3, 0, 3, -2), open);
        Canvas.Set(fromCurve, 1, Box(-2, -0.5, -0.5, -1.5), Box(0.5, -0.5, 2, -1.5));
        Canvas.Set(fromCurve, 2, plane);
        Canvas.Set(fromCurve, 3, "Twin");
        var eval = Evaluate(fromCurve, 0, plane);
        canvas.Solve();

        var section = Assert.Single(Sections(fromCurve));
        Assert.Equal(("Twin", "m"), (section.Name, section.Unit));
        Assert.Equal(new[] { LoopType.Outer, LoopType.Inner, LoopType.Inner }, section.Loops.Select(l => l.Type));
        // Outer points are P1..P4, and hole n's points are HnP1..HnP4.
        Assert.Equal(new[] { "P1", "P2", "P3", "P4", "H1P1", "H1P2", "H1P3", "H1P4", "H2P1", "H2P2", "H2P3", "H2P4" },
            section.Loops.SelectMany(l => l.Points).Select(p => p.Id));
        // Plane Y up becomes section Z down.
        Assert.Equal(new[] { (-3.0, 0.0), (3, 0), (3, 2), (-3, 2) }, section.Loops[0].Points.Select(p => (p.Y.Literal!.Value, p.Z.Literal!.Value)));
        Assert.Equal((0.5, 1.5), (section.Loops[2].Points[0].Y.Literal, section.Loops[2].Points[2].Z.Literal));
        // Evaluated on the same plane the loops lie on the curves drawn.
        Assert.Equal(Round(16, 5, 5), Lengths(eval));
        var points = Canvas.Out<Point3d>(eval, 1);
        Has(points, 10, 3, -2); Has(points, 10, 2, -1.5);
        Assert.Equal("Curve must be closed to describe a section boundary.", Assert.Single(Canvas.Messages(fromCurve, Level.Error)));

        // A circle is closed but curved, so it fails on the segment check instead.
        Canvas.Set(fromCurve, 0, new ArcCurve(new Circle(plane, 1)));
        canvas.Solve();
        Assert.StartsWith("Curve must be made of straight segments only", Assert.Single(Canvas.Messages(fromCurve, Level.Error)));
    }

    [Fact]
    public void EvaluateSectionBuildsLoopsWithFilletsAndChamfersAndCirclesOnEachPlane()
    {
        var read = Read("box.json");
        var station = new Plane(new Point3d(10, 0, 0), Vector3d.YAxis, Vector3d.ZAxis);
        // Two planes double every output, giving six curves and 36 points.
        var eval = Evaluate(read, 0, Plane.WorldXY, station);
        // R 0.8 at every corner of a 1 x 10 m rectangle: each short edge is shared out, 0.4995 to each corner.
        var narrow = Evaluate(Read(Pasted("Narrow", "", """{ "Id": "A1", "Coord": [-0.5, 0], "R": 0.8 }, { "Id": "A2", "Coord": [0.5, 0], "R": 0.8 }, { "Id": "A3", "Coord": [0.5, 10], "R": 0.8 }, { "Id": "A4", "Coord": [-0.5, 10], "R": 0.8 }""")), 0);
        canvas.Solve();

        Assert.Equal(Round(OuterLength, CellLength, DuctLength, OuterLength, CellLength, DuctLength), Lengths(eval));
        Assert.All(Canvas.Out<Curve>(eval, 0), c => Assert.True(c.IsClosed));
        // Index 5 is the station plane's duct. Its centre (-1.5, 1) maps to world (10, -1.5, -1).
        var duct = Canvas.Out<Curve>(eval, 0)[5];
        Assert.True(duct.GetBoundingBox(true).Center.DistanceTo(new Point3d(10, -1.5, -1)) < 1e-9);
        Assert.Empty(Canvas.Messages(eval, Level.Error));

        // Every reference type: Euclidean with 0, 1 and 2 references, Polar, CY and CZ.
        var points = Canvas.Out<Point3d>(eval, 1);
        Assert.Equal(36, points.Count);
        var expected = new (double Y, double Z)[]
        {
            (0, 0), (0, 2), (0, 1.5), (1, 2), (-2, 0), (2, 2), (-1, 0.5), // TOPC, BOT, M = H-t-0.2, G2, O1, O3, I1
            (-2, 2), (-1.5, 1), // Polar O4 and D
            (-1, 2),            // CY G1 on O3-O4 at I1's Y
            (0.8, 1.5), (-0.8, 1.5), // CZ I3 and I4 at M's Z
        };
        // Each point is checked on XY as (y, -z, 0) and on the station plane as (10, y, -z).
        foreach (var (y, z) in expected) { Has(points, y, -z, 0); Has(points, 10, y, -z); }

        // The fillet is an arc tangent to both edges at 0.2 from the corner, the chamfer a cut 0.1 along each edge.
        var outline = Canvas.Out<Curve>(eval, 0)[0];
        // O3 is (2, 2), seen at (2, -2). The fillet leaves the bottom edge 0.2 from it, at Y 1.8.
        Assert.True(outline.ClosestPoint(new Point3d(1.8, -2, 0), out var t) && outline.PointAt(t).DistanceTo(new Point3d(1.8, -2, 0)) < 1e-9);
        var arcMid = new Point3d(1.8 + 0.2 * Math.Sqrt(0.5), -1.8 - 0.2 * Math.Sqrt(0.5), 0);
        // The arc's centre is (1.8, -1.8), so its midpoint lies 0.2 out along the diagonal. The
        // looser 1e-6 tolerance allows for the closest-point search on the arc.
        Assert.True(outline.ClosestPoint(arcMid, out t) && outline.PointAt(t).DistanceTo(arcMid) < 1e-6);
        // O4 is (-2, 2), seen at (-2, -2). The chamfer joins (-1.9, -2) to (-2, -1.9), and its
        // midpoint is (-1.95, -1.95).
        Assert.True(outline.ClosestPoint(new Point3d(-1.95, -1.95, 0), out t) && outline.PointAt(t).DistanceTo(new Point3d(-1.95, -1.95, 0)) < 1e-9);
        Assert.Equal(18.004 + 0.999 * Math.PI, Canvas.Out<Curve>(narrow, 0)[0].GetLength(), 6);
        Assert.StartsWith("Loop \"Outer\": One or more corner R/F values are too large", Assert.Single(Canvas.Messages(narrow, Level.Warning)));
    }

    [Fact]
    public void EvaluateSectionScalesToTheDocumentUnitAndReportsBadPointsAndExpressions()
    {
        RhinoDoc.ActiveDoc!.ModelUnitSystem = UnitSystem.Millimeters;
        var read = Read("box.json");
        var eval = Evaluate(read, 0);
        // Expression rules: a sign binds tighter than ^, ^ tighter than * and / and to the right; names ignore case.
        var rules = Read(Pasted("Rules", "\"B\": 4", """{ "Id": "A1", "Coord": ["-2^2 + (b+2)/2", "2*2^3 - 2^3^2/64"] }, { "Id": "A2", "Coord": [1e1, ".5"] }, { "Id": "A3", "Coord": [0, 1], "R": 50 }""", "cm"));
        var unknown = Read(Pasted("Unknown", "", """{ "Id": "A1", "Reference": ["Q"], "Coord": [0, 0] }, { "Id": "A2", "Coord": [1, 0] }, { "Id": "A3", "Coord": [0, 1] }"""));
        var badExpression = Read(Pasted("Bad", "\"B\": 1", """{ "Id": "A1", "Coord": ["B/", 0] }, { "Id": "A2", "Coord": [1, 0] }, { "Id": "A3", "Coord": [0, 1] }"""));
        // A bad reference type fails already when the JSON is read, not at evaluation.
        var badType = Read(Pasted("BadType", "", """{ "Id": "A1", "Type": "Radial", "Coord": [0, 0] }"""));
        var checks = new[] { rules, unknown, badExpression }.Select(r => Evaluate(r, 0)).ToList();
        canvas.Solve();

        // Metres into a millimetre model: x1000, fillet and chamfer included; centimetres: x10.
        Assert.Equal(Round(OuterLength * 1000, CellLength * 1000, DuctLength * 1000), Lengths(eval));
        // O4 at (-2, 2) m appears at 2000 mm.
        Has(Canvas.Out<Point3d>(eval, 1), -2000, -2000, 0);
        var rulePoints = Canvas.Out<Point3d>(checks[0], 1);
        // Skip(1) drops TOPC at the origin; the rest are A1 to A3 in millimetres with Z negated.
        Assert.Equal(new[] { new Point3d(70, -80, 0), new Point3d(100, -5, 0), new Point3d(0, -10, 0) }, rulePoints.Skip(1));
        // The 50 cm fillet does not fit its 80 mm edge and is clamped.
        Assert.Equal("Loop \"Outer\": One or more corner R/F values are too large for their adjacent segment length(s) - clamped to fit.", Assert.Single(Canvas.Messages(checks[0], Level.Warning)));

        Assert.Equal("Could not resolve section geometry: Unknown point reference \"Q\" - no point with this Id exists in the section.", Assert.Single(Canvas.Messages(checks[1], Level.Error)));
        Assert.Equal("Could not resolve section geometry: Unexpected end of expression \"B/\".", Assert.Single(Canvas.Messages(checks[2], Level.Error)));
        // A failed resolve outputs no curves at all.
        Assert.All(checks.Skip(1), c => Assert.Empty(Canvas.Items(c.Params.Output[0])));
        Assert.Equal("Path: could not parse section JSON: Unknown point reference type \"Radial\".", Assert.Single(Canvas.Messages(badType, Level.Error)));
    }

    [Fact]
    public void SectionViewerDrawsLoopsInTheirRoleColoursAndLabelsPoints()
    {
        var read = Read("box.json", Data("pad.json"));
        var viewer = canvas.Add<SectionViewerComponent>();
        Canvas.Wire(read, 0, viewer, 0);
        // Input 2 turns on point labels for the first solve.
        Canvas.Set(viewer, 2, true);
        canvas.Solve();

        // The pipeline's Calls list records each draw with its kind, colour, geometry and text,
        // which the checks below read.
        var display = new DisplayPipeline();
        viewer.DrawViewportWires(new GH_PreviewArgs(display));
        Color green = Color.FromArgb(139, 216, 22), red = Color.FromArgb(225, 37, 27), orange = Color.FromArgb(240, 140, 0);
        Color purple = Color.FromArgb(128, 0, 128), navy = Color.FromArgb(2, 63, 128);
        var curves = display.Calls.Where(c => c.Kind == "Curve").ToList();
        // Outline green, cell red, and each of the two pad copies orange. Each pad outline is
        // 2(0.6 + 0.25) = 1.7.
        Assert.Equal(new[] { green, red, orange, orange }, curves.Select(c => c.Color));
        Assert.Equal(Round(OuterLength, CellLength, 1.7, 1.7), curves.Select(c => Math.Round(((Curve)c.Geometry).GetLength(), 6)));
        var dots = display.Calls.Where(c => c.Kind == "Dot").ToList();
        // 18 labels for the box points plus 5 for each pad copy.
        Assert.Equal(18 + 5 + 5, dots.Count);
        Color Dot(string id, int n = 0) => dots.Where(d => d.Text == id).ElementAt(n).Color;
        // Dot(id, n) picks the n-th label with that text. TOPC index 1 and A3 index 1 belong to
        // the pad at G2.
        Assert.Equal(new[] { purple, green, red, navy, navy, purple, orange }, new[] { Dot("TOPC"), Dot("O3"), Dot("I4"), Dot("G1"), Dot("D"), Dot("TOPC", 1), Dot("A3", 1) });
        Has(new[] { (Point3d)dots.Where(d => d.Text == "A3").ElementAt(1).Geometry }, 1.3, -2.25, 0);
        // The box spans Y -2 to 2 and Z 0 to 2; the pads reach down to 2.25.
        Near(viewer.ClippingBox, -2, -2.25, 0, 2, 0, 0);

        Canvas.Set(viewer, 2, false);
        canvas.Solve();
        display = new DisplayPipeline();
        viewer.DrawViewportWires(new GH_PreviewArgs(display));
        // With labels off, only the four curves are drawn.
        Assert.Equal(4, display.Calls.Count);
    }

    [Fact]
    public void SectionSweepMakesOneSolidWithTheCellAndDuctTakenOut()
    {
        var read = Read("box.json");
        var axis = canvas.Add<AxisFromCurveComponent>();
        Canvas.Set(axis, 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(20, 0, 0)));
        var stations = canvas.Add<StationsFromDistancesComponent>();
        Canvas.Wire(axis, 0, stations, 0);
        Canvas.Set(stations, 1, 0.0, 10.0, 20.0);
        var eval = Evaluate(read, 0);
        // Station planes from output 1 feed Evaluate, so each station gets its own branch of three
        // curves.
        Canvas.Wire(stations, 1, eval, 1);
        var sweep = canvas.Add<SectionSweepComponent>();
        Canvas.Wire(axis, 0, sweep, 0);
        Canvas.Wire(eval, 0, sweep, 1);
        canvas.Solve();

        Assert.EndsWith("Tree input: the branches are read as they come - do not flatten it.", sweep.Params.Input[1].Description);
        Assert.Equal(new[] { "{0;0}:3", "{0;1}:3", "{0;2}:3" }, Canvas.Shape(eval, 0));
        Assert.Empty(Canvas.Messages(sweep, Level.Error));
        var solid = Assert.Single(Canvas.Out<Brep>(sweep, 0));
        // 20 m of (8 - fillet 0.04(1 - pi/4) - chamfer 0.005 - cell 1.8 - duct 0.0225 pi), the arcs as fine polygons.
        Assert.True(solid.IsSolid);
        // Box area 8, less the fillet corner R²(1 - pi/4), the chamfer triangle 0.1²/2, the
        // trapezoid cell (2 + 1.6)/2 × 1 and the duct pi 0.15², over 20 m. The 0.02 tolerance
        // absorbs the polygonal arcs.
        Assert.Equal(20 * (8 - 0.04 * (1 - Math.PI / 4) - 0.005 - 1.8 - 0.0225 * Math.PI), solid.GetVolume(), 0.02);
        Near(solid.GetBoundingBox(true), 0, -2, -2, 20, 2, 0);
        // One open wall per loop or circle: outline, cell, duct.
        var walls = Canvas.Out<Brep>(sweep, 1);
        Assert.Equal(3, walls.Count);
        Assert.All(walls, w => Assert.False(w.IsSolid));
        // The cell's Y -1..1 and section Z 0.5..1.5 appear as world Z -0.5..-1.5.
        Near(walls[1].GetBoundingBox(true), 0, -1, -1.5, 20, 1, -0.5);
        Assert.Equal(8, walls[1].Faces.Count);

        // A single station leaves one branch, which is too few to sweep, so the output is cleared.
        Canvas.Set(stations, 1, 10.0);
        canvas.Solve();
        Assert.Empty(Canvas.Items(sweep.Params.Output[0]));
        Assert.Equal("Need at least 2 stations (branches) to sweep.", Assert.Single(Canvas.Messages(sweep, Level.Error)));
    }
}
