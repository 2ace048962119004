/*
 * Checks Bend Check on bars from Transversal Assemble or Closed Stirrup by comparing each
 * segment's length with the room its bends need. Also checks that Bend Diameter turns sizes from
 * the Rebar Size list into bend diameters tier by tier. Check wires either component's bar output
 * into a new Bend Check and can fix a bend diameter; each test adds all its components and then
 * solves once.
 */
using GH_Bridge.Components.Rebar;
using Grasshopper.Kernel;
using Rhino.Geometry;
using static GH_Bridge.Tests.Transversal.Rig;

namespace GH_Bridge.Tests.Transversal;

/// <summary>Bend Check on assembled and stirrup bars, Bend Diameter and the Rebar Size list.</summary>
[Collection("Rhino")]
public class BendTests
{
    public BendTests() => MetreModel();

    private static RebarBendCheckComponent Check(Canvas canvas, GH_Component bars, double? bd = null)
    {
        var check = canvas.Add<RebarBendCheckComponent>();
        // Assemble emits bars on output 1 and the other components on output 0, so the source
        // index is picked by type.
        Canvas.Wire(bars, bars is RebarSectionAssembleComponent ? 1 : 0, check, 0);
        // Input 1 is set only when a diameter is given; when it is left empty, the check uses its
        // defaults.
        if (bd is double d) Canvas.Set(check, 1, d);
        return check;
    }

    [Fact]
    public void BendCheckFlagsSegmentsTooShortForTheirBendsWithStirrupDefaultsOrAGivenDiameter()
    {
        var canvas = new Canvas();
        var (sec, _) = Assemble(canvas,
            Bar("T1", 0.016, "O1", "O2", "H90"),
            Bar("T2", 0.012, "O4:O3@0.25", "O3:O4@25%", "Ext:0.1", hookEnd: "H135"),
            Bar("S2", 0.012, "I1", "I1", "Ext:0"));
        var stir = canvas.Add<ClosedStirrupComponent>();
        Canvas.Wire(sec, 1, stir, 0);
        // Opens S2 at corner 1 with 36 mm hooks at 90°, giving the 0.036 end segments reported
        // below.
        Canvas.Set(stir, 1, 1);
        Canvas.Set(stir, 3, 36.0);
        Canvas.Set(stir, 4, 90.0);
        var byDefault = Check(canvas, stir);
        var given = Check(canvas, stir, 0.1);
        canvas.Solve();

        // T2's H135 leg (0.072) can't hold a 6d bend: r = (0.072 + 0.012) / 2, tangent r·tan(67.5°).
        // The opened stirrup S2 takes 4d: r = 0.03 fits its 36 mm hooks bent square.
        Assert.Equal(new[] { true, false, true }, Canvas.Out<bool>(byDefault, 0));
        // T2's numbers: r = 0.042, and 0.042 × tan 67.5° ≈ 0.101, which is short by 0.101 − 0.072
        // = 0.029.
        Assert.Equal(new[] { "", "\"T2\": segment [2] needs 0.101 but only has 0.072 (short by 0.029)", "" }, Canvas.Out<string>(byDefault, 1));
        // One point for each failing segment, at its midpoint; T2's hook leg runs from (1.475,
        // −0.95) to (1.4241, −0.8991).
        Assert.Equal("1.4495,-0.9245", P(Canvas.Out<Point3d>(byDefault, 2)));
        // Bd 0.1 for all: r = 0.05 + half the bar.
        Assert.Equal(new[] { true, false, false }, Canvas.Out<bool>(given, 0));
        Assert.Equal(new[]
        {
            "", "\"T2\": segment [2] needs 0.135 but only has 0.072 (short by 0.063)",
            "\"S2\": segment [0] needs 0.056 but only has 0.036 (short by 0.02); segment [5] needs 0.056 but only has 0.036 (short by 0.02)",
        }, Canvas.Out<string>(given, 1));
        Assert.Equal("1.4495,-0.9245 1.512,-0.22 1.58,-0.288", P(Canvas.Out<Point3d>(given, 2)));
    }

    [Fact]
    public void BendCheckWrapsTheClosingCornerOfAClosedBarAndPassesBarsWithoutBends()
    {
        var canvas = new Canvas();
        var (sec, _) = Assemble(canvas, """{ "Hooks": [ { "Id": "L135", "AngleDeg": 135, "ExtensionDiameters": 8 } ] }""",
            Bar("S2", 0.012, "I1", "I1", "Ext:0"), Bar("L1", 0.01, "O1:O2@0.4", "O2", "Ext:0"), Bar("S3", 0.012, "O1", "O1", "L135"));
        // A bend diameter of 0.9 gives r = 0.45 + 0.006 = 0.456, far too large for S2's short
        // sides.
        var check = Check(canvas, sec, 0.9);
        var byDefault = Check(canvas, sec);
        canvas.Solve();

        // r = 0.456 at all four corners: the 0.46 sides (the last one closing at I1) need 0.912.
        Assert.Equal(new[] { false, true, false }, Canvas.Out<bool>(check, 0));
        // S3's two hooks meet at one tip: an open bar with no corner there, whose 135° bends (0.072
        // each at 4d) fit its 0.096 hook legs.
        Assert.Equal("0.1179,-0.1179 0.05,-0.05 1.95,-0.05 1.95,-0.95 0.05,-0.95 0.05,-0.05 0.1179,-0.1179", P(Bars(sec)[2].Geometry));
        Assert.Equal(new[] { true, true, true }, Canvas.Out<bool>(byDefault, 0));
        // Segments [1] and [3] are the 0.46 sides, each short by 0.912 − 0.46 = 0.452.
        Assert.Equal("\"S2\": segment [1] needs 0.912 but only has 0.46 (short by 0.452); segment [3] needs 0.912 but only has 0.46 (short by 0.452)",
            Canvas.Out<string>(check, 1)[0]);
    }

    [Fact]
    public void BendDiameterFollowsItsTiersFedByTheRebarSizeList()
    {
        var canvas = new Canvas();
        var sizes = canvas.Add<RebarSizeValueList>();
        var bar = canvas.Add<RebarStandardBendDiameterComponent>();
        Canvas.Wire(sizes, bar, 0);
        var tie = canvas.Add<RebarStandardBendDiameterComponent>();
        Canvas.Wire(sizes, tie, 0);
        Canvas.Set(tie, 1, true);
        var typed = canvas.Add<RebarStandardBendDiameterComponent>();
        // The trailing 0.0 tests the error path; the other seven sizes still yield values.
        Canvas.Set(typed, 0, 0.5, 0.625, 0.75, 1.0, 1.128, 1.375, 1.5, 0.0);
        var typedTie = canvas.Add<RebarStandardBendDiameterComponent>();
        Canvas.Set(typedTie, 0, 0.5, 0.625, 0.75, 1.0, 1.128, 1.375, 1.5);
        Canvas.Set(typedTie, 1, true);
        canvas.Solve();

        // The list's first item yields 1.5 and 1.0, which is 6d and 4d of a 0.25 size.
        Assert.Equal((1.5, 1.0), (Canvas.Out<double>(bar, 0).Single(), Canvas.Out<double>(tie, 0).Single()));
        sizes.SelectItem(10);
        // Item 10 yields 15 and 9, which is 10d and 6d of a 1.5 size, the same as the typed 1.5
        // rows.
        Assert.Equal((15.0, 9.0), (Canvas.Out<double>(bar, 0).Single(), Canvas.Out<double>(tie, 0).Single()));
        // The tiers are 6d up to 1.0, 8d for 1.128 and 1.375, and 10d at 1.5; for example, 1.128 ×
        // 8 = 9.024.
        Assert.Equal(new[] { 3, 3.75, 4.5, 6, 9.024, 11, 15 }, Canvas.Out<double>(typed, 0).Select(v => Math.Round(v, 9)));
        // Ties take 4d for 0.5 and 0.625 and 6d from 0.75 on; for example, 1.128 × 6 = 6.768.
        Assert.Equal(new[] { 2, 2.5, 4.5, 6, 6.768, 8.25, 9 }, Canvas.Out<double>(typedTie, 0).Select(v => Math.Round(v, 9)));
        Assert.Equal("Diameter must be > 0.", Canvas.Messages(typed, GH_RuntimeMessageLevel.Error).Single());
    }
}
