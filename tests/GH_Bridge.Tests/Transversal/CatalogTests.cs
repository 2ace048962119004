/*
 * Checks where Hook Catalog gets its rows: the built-in default when unwired, a JSON file named
 * relative to the saved definition, or JSON text. It also checks how Transversal Assemble resolves
 * hook Ids against a wired catalog, and how Hook Preview draws each hook from a diameter and an
 * optional plane. Rows flattens a catalog's output into Id:angle/extension tokens so each case
 * compares as one string.
 */
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Components.Rebar;
using Grasshopper.Kernel;
using Rhino.Geometry;
using static GH_Bridge.Tests.Transversal.Rig;

namespace GH_Bridge.Tests.Transversal;

/// <summary>Hook Catalog (embedded default, a file next to the .gh, pasted JSON) and Hook Preview.</summary>
[Collection("Rhino")]
public class CatalogTests
{
    public CatalogTests() => MetreModel();

    private static RebarHookCatalogComponent Catalog(Canvas canvas, string? input)
    {
        var cat = canvas.Add<RebarHookCatalogComponent>();
        // Leaving input 0 unset gives the built-in catalog.
        if (input != null) Canvas.Set(cat, 0, input);
        return cat;
    }

    private static string Rows(RebarHookCatalogComponent cat)
        => string.Join(" ", Canvas.Out<RebarHook>(cat, 0).Select(h => $"{h.Id}:{h.AngleDeg}/{h.ExtensionDiameters}"));

    [Fact]
    public void CatalogReadsTheEmbeddedDefaultAFileBesideTheDefinitionOrPastedJson()
    {
        var dir = Directory.CreateTempSubdirectory("rbcat").FullName;
        File.WriteAllText(Path.Combine(dir, "hooks.json"), """{ "Hooks": [ { "Id": "L90", "AngleDeg": 90, "ExtensionDiameters": 10 }, { "Id": "L135", "AngleDeg": 135, "ExtensionDiameters": 8 } ] }""");
        var canvas = new Canvas();
        // The canvas FilePath points into the temp folder, so the bare name hooks.json resolves
        // beside the definition.
        canvas.Document.FilePath = Path.Combine(dir, "bridge.gh");
        var builtIn = Catalog(canvas, null);
        var file = Catalog(canvas, "hooks.json");
        // Lower-case property names still parse.
        var pasted = Catalog(canvas, """{ "hooks": [ { "id": "K45", "angleDeg": 45, "extensionDiameters": 5 } ] }""");
        // L90 and l90 differ only in case, and the catalog rejects them as duplicates.
        var duplicate = Catalog(canvas, """{ "Hooks": [ { "Id": "L90", "AngleDeg": 90 }, { "Id": "l90", "AngleDeg": 180 } ] }""");
        // No file by this name exists, so the text is parsed as JSON and fails there.
        var mistyped = Catalog(canvas, "hookz.json");
        canvas.Solve();

        Assert.Equal("H90:90/12 H135:135/6 H180:180/4", Rows(builtIn));
        Assert.Equal(new[] { "H90", "H135", "H180" }, Canvas.Out<string>(builtIn, 1));
        Assert.Equal("L90:90/10 L135:135/8", Rows(file));
        Assert.Equal("K45:45/5", Rows(pasted));
        Assert.Equal("Could not parse hook catalog JSON: Duplicate hook Id \"L90\" in catalog.", Canvas.Messages(duplicate, GH_RuntimeMessageLevel.Error).Single());
        // A parse error leaves the output empty, with no partial catalog.
        Assert.Empty(Canvas.Items(duplicate.Params.Output[0]));
        Assert.StartsWith("Could not parse hook catalog JSON: Invalid hook catalog JSON:", Canvas.Messages(mistyped, GH_RuntimeMessageLevel.Error).Single());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void AssembleUsesTheWiredCatalogAndAStraightRowIsNoHook()
    {
        // ST's 0° angle and 0 extension make it no hook; the wired catalog replaces the default,
        // so H90 is unknown to C2.
        var (sec, _) = Assemble(new Canvas(), """{ "Hooks": [ { "Id": "K45", "AngleDeg": 45, "ExtensionDiameters": 5 }, { "Id": "ST", "AngleDeg": 0, "ExtensionDiameters": 0 } ] }""",
            Bar("C1", 0.02, "O1:O2@0.2", "O1:O2@1.0", "ST", hookEnd: "K45"),
            Bar("C2", 0.02, "O1", "O2", "H90"));

        var bar = Bars(sec).Single();
        // K45's leg is 5 × 0.02 = 0.1 at 45°, which moves 0.0707 in both x and y.
        Assert.Equal("0.25,-0.05 1.05,-0.05 1.1207,-0.1207", P(bar.Geometry));
        Assert.Equal((null, "K45"), (bar.StartHook?.Id, bar.EndHook?.Id));
        Assert.Equal("Bar \"C2\": hook \"H90\" not found in Hooks.", Canvas.Messages(sec, GH_RuntimeMessageLevel.Error).Single());
    }

    [Fact]
    public void HookPreviewDrawsTheLegAndTheBendScaledByTheDiameter()
    {
        var canvas = new Canvas();
        var cat = Catalog(canvas, null);
        var preview = canvas.Add<RebarHookPreviewComponent>();
        Canvas.Wire(cat, 0, preview, 0);
        Canvas.Set(preview, 1, 0.016);
        var turned = canvas.Add<RebarHookPreviewComponent>();
        Canvas.Wire(cat, 0, turned, 0);
        Canvas.Set(turned, 1, 0.016);
        Canvas.Set(turned, 2, new Plane(new Point3d(1, 2, 3), Vector3d.YAxis, Vector3d.ZAxis));
        Canvas.Set(turned, 3, 0.5);
        Canvas.Set(turned, 4, true);
        var bad = canvas.Add<RebarHookPreviewComponent>();
        Canvas.Wire(cat, 0, bad, 0);
        Canvas.Set(bad, 1, 0.0);
        canvas.Solve();

        // Auto leg 8 x 0.016; H90 12d, H135 6d, H180 4d.
        Assert.Equal(new[] { "-0.128,0 0,0 0,0.192", "-0.128,0 0,0 -0.0679,0.0679", "-0.128,0 0,0 -0.064,0" },
            Canvas.Out<Curve>(preview, 0).Select(P));
        // The automatic leg is 8 × 0.016 = 0.128, and H135's 0.096 leg at 45° moves 0.0679 each
        // way. The turned preview uses a 0.5 leg along world −Y and sends its 0.192 hook to world
        // −Z.
        Assert.Equal("1,1.5,3 1,2,3 1,2,2.808", P(Canvas.Out<Curve>(turned, 0)[0]));
        // The zero diameter gives a single distinct error message.
        Assert.Equal(new[] { "Diameter must be > 0." }, Canvas.Messages(bad, GH_RuntimeMessageLevel.Error).Distinct());
    }
}
