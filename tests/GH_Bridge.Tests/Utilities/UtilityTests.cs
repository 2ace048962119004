/*
 * Drives the bridge utility components through a per-test canvas and a fresh Rhino document that
 * is set as the active document, then checks the document's layers, objects and groups alongside
 * the components' output items. Each test adds components, sets or wires their inputs, calls
 * Solve, and reads results through the Canvas helpers. The Bake helper builds a Bake Geometry
 * component holding a line and a point, and several tests reuse it. The last test writes inputs
 * into chunks in two layouts and reads them into new components.
 */
using System.Drawing;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Classes.Section;
using GH_Bridge.Components.Rebar;
using GH_Bridge.Components.Section;
using GH_Bridge.Components.Utilities;
using GH_Bridge.Parameters;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GH_Bridge.Tests.Utilities;

/// <summary>
/// The utilities as a user wires them: baking into the Rhino document (a metre model), plane
/// cutters, taking bars and sections apart, the two value lists feeding their inputs, and Bake
/// Geometry read back from files saved with the old and the current port order.
/// </summary>
[Collection("Rhino")]
public class UtilityTests
{
    /// <summary>
    /// xUnit builds the class once per test, so every test starts with an empty canvas; Solve runs
    /// all components added to it together.
    /// </summary>
    private readonly Canvas canvas = new();
    /// <summary>
    /// A new document per test keeps layer, object and group counts at zero at the start of each
    /// test.
    /// </summary>
    private readonly RhinoDoc doc = new() { ModelUnitSystem = UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };

    /// <summary>
    /// The tests read baked results from doc, so it must be the active document before any Solve;
    /// the Rhino collection keeps these tests from running in parallel and replacing it.
    /// </summary>
    public UtilityTests() => RhinoDoc.ActiveDoc = doc;

    /// <summary>
    /// A flat line at z = 0; Ln(0, 0, 1, 0) has length 1.
    /// </summary>
    private static LineCurve Ln(double x0, double y0, double x1, double y1) => new(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0));

    /// <summary>
    /// Inputs in the current order are 0 geometry, 1 layer, 2 layer colour, 3 object colour, 4
    /// group and 5 bake; the component is added but not solved.
    /// </summary>
    private BakeGeometryComponent Bake(string layer, Color layerColor, Color objectColor, bool group, bool bake)
    {
        var c = canvas.Add<BakeGeometryComponent>();
        // Two items on input 0, so each bake adds two objects.
        Canvas.Set(c, 0, Ln(0, 0, 1, 0), new Rhino.Geometry.Point(new Point3d(2, 0, 0)));
        Canvas.Set(c, 1, layer);
        Canvas.Set(c, 2, layerColor);
        Canvas.Set(c, 3, objectColor);
        Canvas.Set(c, 4, group);
        Canvas.Set(c, 5, bake);
        return c;
    }

    [Fact]
    public void BakeCreatesTheLayerPathColoursAndGroupsWhatItAdds()
    {
        // With Bake false the component runs but writes nothing to the document and outputs no
        // ids.
        var off = Bake("Bridge::Rebar", Color.Red, Color.Blue, true, false);
        var blank = Bake("   ", Color.Red, Color.Blue, true, true); // no layer: nothing baked
        canvas.Solve();
        // A sum of zero shows neither component touched the document; the whitespace layer counts
        // as no layer even with Bake true.
        Assert.Equal(0, doc.Objects.Count + doc.Layers.Count);
        Assert.Empty(Canvas.Out<Guid>(off, 0));
        // Output 1 still passes both input geometries through when nothing is baked.
        Assert.Equal(2, Canvas.Out<GeometryBase>(blank, 1).Count);

        var bake = Bake("Bridge::Rebar::Stirrups", Color.Red, Color.Blue, true, true);
        canvas.Solve();

        // Each missing parent in a :: path is created first, so the three layers sit at indices 0,
        // 1 and 2.
        Assert.Equal(new[] { "Bridge", "Bridge::Rebar", "Bridge::Rebar::Stirrups" }, doc.Layers.Select(doc.Layers.FullPath));
        Assert.Equal(Color.Red.ToArgb(), doc.Layers[2].Color.ToArgb());
        // Only the leaf layer takes the layer colour; its parents keep their own.
        Assert.NotEqual(Color.Red.ToArgb(), doc.Layers[0].Color.ToArgb());
        var ids = Canvas.Out<Guid>(bake, 0);
        // Ids come out in the order the objects were added.
        Assert.Equal(doc.Objects.Select(o => o.Id), ids);
        Assert.Equal(2, ids.Count);
        Assert.All(doc.Objects, o =>
        {
            Assert.Equal(2, o.Attributes.LayerIndex);
            Assert.Equal(ObjectColorSource.ColorFromObject, o.Attributes.ColorSource);
            Assert.Equal(Color.Blue.ToArgb(), o.Attributes.ObjectColor.ToArgb());
        });
        // With Group on, both baked objects become group 0.
        Assert.Equal(ids, doc.Groups.GroupMembers(0).Select(o => o.Id));
        Assert.Equal(Color.Blue.ToArgb(), Canvas.Out<Color>(bake, 2).Single().ToArgb());

        // Baking again onto the existing layer recolours it; no object colour means the layer's.
        var again = Bake("bridge::rebar::stirrups", Color.Green, Color.Empty, false, true);
        // The lowercase path matches the existing leaf, so no layer is added and index 2 turns
        // green.
        canvas.Solve();
        Assert.Equal(3, doc.Layers.Count);
        Assert.Equal(Color.Green.ToArgb(), doc.Layers[2].Color.ToArgb());
        // Two more objects, four in all.
        Assert.Equal(4, doc.Objects.Count);
        Assert.All(Canvas.Out<Guid>(again, 0), id => Assert.Equal(ObjectColorSource.ColorFromLayer, doc.Objects.FindId(id)!.Attributes.ColorSource));
        // Group off here, so the group count stays at the one from the first bake.
        Assert.Equal(1, doc.Groups.Count);
    }

    [Fact]
    public void ValueListsFeedAColourAndANumber()
    {
        var colours = canvas.Add(new ElementColorValueList());
        var sizes = canvas.Add(new RebarSizeValueList());
        var bake = Bake("Deck", Color.Empty, Color.Empty, false, true);
        // The colour list feeds input 2, the layer colour, so it sets the colour of the new Deck
        // layer.
        Canvas.Wire(colours, bake, 2);
        var cutter = canvas.Add<PlaneCutterComponent>();
        Canvas.Set(cutter, 0, Plane.WorldXY);
        Canvas.Wire(sizes, cutter, 1);
        colours.SelectItem(5); // Asphalt
        sizes.SelectItem(6);   // 1" (#8)
        canvas.Solve();

        // Deck is the only layer, so it sits at index 0.
        Assert.Equal(Color.FromArgb(70, 70, 72).ToArgb(), doc.Layers[0].Color.ToArgb());
        var box = Canvas.Out<Brep>(cutter, 0).Single().GetBoundingBox(true);
        Assert.Equal(new Point3d(-1, -1, 0), box.Min);
        Assert.Equal(new Point3d(1, 1, 0), box.Max);
    }

    [Fact]
    public void PlaneCutterCentresASquareOnEachPlane()
    {
        // A station plane at x = 10 facing along X, and a zero size that builds nothing.
        var station = new Plane(new Point3d(10, 0, 0), Vector3d.YAxis, Vector3d.ZAxis);
        var cutter = canvas.Add<PlaneCutterComponent>();
        // Two planes in one list give two cutters in the same order.
        Canvas.Set(cutter, 0, Plane.WorldXY, station);
        Canvas.Set(cutter, 1, 2.5);
        var empty = canvas.Add<PlaneCutterComponent>();
        Canvas.Set(empty, 0, Plane.WorldXY);
        Canvas.Set(empty, 1, 0.0);
        canvas.Solve();

        var cutters = Canvas.Out<Brep>(cutter, 0);
        // The size is half the side: 2.5 gives a square from -2.5 to 2.5 on both plane axes.
        Assert.Equal(new BoundingBox(-2.5, -2.5, 0, 2.5, 2.5, 0), cutters[0].GetBoundingBox(true));
        // On the station plane, plane X is world Y and plane Y is world Z, so the square lies flat
        // in x = 10.
        Assert.Equal(new BoundingBox(10, -2.5, -2.5, 10, 2.5, 2.5), cutters[1].GetBoundingBox(true));
        Assert.Single(cutters[1].Faces);
        // A zero size yields a single null item rather than no item.
        Assert.Equal(new object?[] { null }, Canvas.Items(empty.Params.Output[0]));
    }

    [Fact]
    public void DeconstructRebarListsEachBarsParts()
    {
        // The second polyline has two unit segments, so both bars measure 2.
        var bars = new[]
        {
            new RebarBar { Mark = "A1", Diameter = 0.016, SteelGrade = "B500B", Geometry = new Polyline(new[] { Point3d.Origin, new Point3d(2, 0, 0) }) },
            new RebarBar { Mark = "B2", Diameter = 0.012, SteelGrade = "B500C", Geometry = new Polyline(new[] { Point3d.Origin, new Point3d(0, 1, 0), new Point3d(1, 1, 0) }) },
        };
        var de = canvas.Add<DeconstructRebarBarComponent>();
        // The bars are wrapped as GH_RebarBar items before being set on input 0.
        Canvas.Set(de, 0, bars.Select(b => new GH_RebarBar(b)).ToArray());
        canvas.Solve();

        Assert.Equal(new[] { "A1", "B2" }, Canvas.Out<string>(de, 0));
        Assert.Equal(new[] { 0.016, 0.012 }, Canvas.Out<double>(de, 1));
        Assert.Equal(new[] { "B500B", "B500C" }, Canvas.Out<string>(de, 2));
        // Output 3 gives each bar's geometry as a curve: 2 for the first bar, 1 + 1 for the
        // second.
        Assert.Equal(new[] { 2.0, 2.0 }, Canvas.Out<Curve>(de, 3).Select(c => c.GetLength()));
    }

    [Fact]
    public void DeconstructSectionGivesNameUnitAndLoops()
    {
        // A 4 x 2 deck outline with a 1 x 1 cell, drawn in world XY.
        var fromCurve = canvas.Add<SectionFromCurveComponent>();
        // The outer loop is closed by repeating its first point.
        Canvas.Set(fromCurve, 0, new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 2, 0), new Point3d(0, 2, 0), new Point3d(0, 0, 0) }));
        // The inner loop has three distinct points, closed back at (1, 1).
        Canvas.Set(fromCurve, 1, new PolylineCurve(new[] { new Point3d(1, 1, 0), new Point3d(2, 1, 0), new Point3d(2, 2, 0), new Point3d(1, 1, 0) }));
        Canvas.Set(fromCurve, 2, Plane.WorldXY);
        Canvas.Set(fromCurve, 3, "Deck");
        var de = canvas.Add<DeconstructSectionComponent>();
        // Output 0 of Section From Curve feeds the section input.
        Canvas.Wire(fromCurve, 0, de, 0);
        var nothing = canvas.Add<DeconstructSectionComponent>();
        // A GH_Section with no value makes the component warn rather than output loops.
        Canvas.Set(nothing, 0, new GH_Section());
        canvas.Solve();

        Assert.Equal("Deck", Canvas.Out<string>(de, 0).Single());
        Assert.Equal("m", Canvas.Out<string>(de, 1).Single());
        Assert.Empty(Canvas.Out<object>(de, 2));
        var loops = Canvas.Out<SectionLoop>(de, 3);
        Assert.Equal(new[] { LoopType.Outer, LoopType.Inner }, loops.Select(l => l.Type));
        Assert.Equal(new[] { "P1", "P2", "P3", "P4" }, loops[0].Points.Select(p => p.Id));
        // Section Z is the plane's Y negated.
        Assert.Equal(new double?[] { 0, 4, 4, 0 }, loops[0].Points.Select(p => p.Y.Literal));
        // The corner (4, 2) has plane Y 2, so its Z is -2.
        Assert.Equal(new double?[] { 0, 0, -2, -2 }, loops[0].Points.Select(p => p.Z.Literal + 0.0));
        // Inner loop points take an H1 prefix ahead of the P numbering.
        Assert.Equal(new[] { "H1P1", "H1P2", "H1P3" }, loops[1].Points.Select(p => p.Id));
        Assert.Empty(Canvas.Out<object>(de, 4));
        Assert.Equal(new[] { "Section input is null." }, Canvas.Messages(nothing, GH_RuntimeMessageLevel.Warning));
    }

    /// <summary>Bake Geometry saved by an older build: inputs written as G, Layer, LCol, GCol, Bake, Group, no layout marker.</summary>
    [Fact]
    public void BakeSavedWithTheOldPortOrderIsReadOntoTheRightPorts()
    {
        // Bake true and Group false differ, so reading them onto swapped ports would show.
        var saved = Bake("Old", Color.Red, Color.Blue, false, true);
        var geometry = canvas.Add(new Grasshopper.Kernel.Parameters.Param_Geometry());
        geometry.SetPersistentData(Ln(0, 0, 1, 0), Ln(0, 1, 1, 1));
        // The read-back components keep this wire, so their geometry comes from these two lines.
        Canvas.Wire(geometry, saved, 0); // wires are saved, as the sources' ids
        var old = new GH_Chunk();
        // Slot i of the chunk receives current input oldOrder[i]: slot 4 gets Bake and slot 5 gets
        // Group, as in the old layout.
        int[] oldOrder = { 0, 1, 2, 3, 5, 4 };
        for (int i = 0; i < 6; i++) saved.Params.Input[oldOrder[i]].Write(old.CreateChunk("param_input", i));
        // Bake is turned off on the source after writing, so it adds no objects of its own on
        // Solve.
        Canvas.Set(saved, 5, false);

        // With no layout marker the reader maps the slots as the old order.
        var legacy = canvas.Add(Read(old));
        // WithMarker writes a whole current component, so its chunk carries the current layout.
        var current = canvas.Add(Read(WithMarker()));
        canvas.Solve();

        Assert.Equal(new object?[] { false }, Canvas.Items(legacy.Params.Input[4]));  // Group
        Assert.Equal(new object?[] { true }, Canvas.Items(legacy.Params.Input[5]));   // Bake
        Assert.Equal(new[] { "Old" }, Canvas.Items(legacy.Params.Input[1]));
        Assert.Equal(new[] { Color.Red.ToArgb(), Color.Blue.ToArgb() }, new[] { 2, 3 }.Select(i => ((Color)Canvas.Items(legacy.Params.Input[i]).Single()!).ToArgb()));
        // Two ids from the two wired lines show the legacy component baked.
        Assert.Equal(2, Canvas.Out<Guid>(legacy, 0).Count);
        Assert.Equal(new object?[] { false }, Canvas.Items(current.Params.Input[4]));
        Assert.Equal(new object?[] { true }, Canvas.Items(current.Params.Input[5]));
        // The current file's typed-in line and point come back; its unset colours stay unset: the
        // new layer keeps its own colour and its objects take it.
        Assert.Equal(new[] { "Old", "Old" }, doc.Objects.Take(2).Select(o => doc.Layers[o.Attributes.LayerIndex].Name));
        Assert.Equal(2, Canvas.Out<Guid>(current, 0).Count);
        // A new Layer's default colour is what an unset layer colour leaves on Now.
        Assert.Equal(new Layer().Color.ToArgb(), doc.Layers[doc.Layers.FindByFullPath("Now", -1)].Color.ToArgb());
        Assert.All(Canvas.Out<Guid>(current, 0), id => Assert.Equal(ObjectColorSource.ColorFromLayer, doc.Objects.FindId(id)!.Attributes.ColorSource));
        // Port names follow the current order whatever layout the file used.
        Assert.Equal(new[] { "Geometry", "Layer", "Layer Color", "Object Color", "Group", "Bake" }, legacy.Params.Input.Select(p => p.Name));

        GH_Chunk WithMarker()
        {
            var c = new GH_Chunk();
            Bake("Now", Color.Empty, Color.Empty, false, true).Write(c);
            return c;
        }
    }

    private static BakeGeometryComponent Read(GH_Chunk chunk)
    {
        var fresh = new BakeGeometryComponent();
        // Read returns false on failure, which fails the test here; the returned component is not
        // on any canvas until the caller adds it.
        Assert.True(fresh.Read(chunk));
        return fresh;
    }
}
