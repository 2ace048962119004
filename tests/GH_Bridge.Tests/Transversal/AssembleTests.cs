/*
 * Feeds Transversal Bar definitions through Transversal Assemble on Rig's box section, then checks
 * each assembled bar's path, hooks and error messages. MetreModel runs before every test, so all
 * lengths are in metres. The outer cover rail spans x 0.05 to 1.95 and y −0.05 to −0.95, and the
 * inner rail spans 0.47 to 1.53 and −0.27 to −0.73. Bars that fail drop out of the output while
 * the rest still assemble.
 */
using GH_Bridge.Classes.Rebar;
using Grasshopper.Kernel;
using static GH_Bridge.Tests.Transversal.Rig;

namespace GH_Bridge.Tests.Transversal;

/// <summary>Transversal Bar → Transversal Assemble on the box of <see cref="Rig"/>: rails, anchors, paths, hooks.</summary>
[Collection("Rhino")]
public class AssembleTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from a fresh metre model.
    /// </summary>
    public AssembleTests() => MetreModel();

    [Fact]
    public void BarsFollowTheCoverRailsBetweenTheirAnchorsWithCatalogHooksInsideTheConcrete()
    {
        // X1 names an unknown point and X2 a hook that is not in the default catalog; both fail
        // without stopping T1, T2 and S1.
        var (sec, _) = Assemble(new Canvas(),
            Bar("T1", 0.016, "O1", "O2", "H90"),
            Bar("T2", 0.012, "O4:O3@0.25", "O3:O4@25%", "Ext:0.1", hookEnd: "H135"),
            Bar("S1", 0.012, "I1", "I1", "H135"),
            Bar("X1", 0.012, "Q9", "O2", "H90"),
            Bar("X2", 0.012, "O1", "O2", "H45"));

        var bars = Bars(sec);
        // Only the three valid bars come out, in input order.
        Assert.Equal(new[] { "T1", "T2", "S1" }, bars.Select(b => b.Mark));
        Assert.Equal(new[] { 0.016, 0.012, 0.012 }, bars.Select(b => b.Diameter));
        // Outer rail: the box shrunk by 0.05; H90 = 12 x 0.016 = 0.192 legs turned into the concrete; section Z maps to -Y.
        Assert.Equal("0.05,-0.242 0.05,-0.05 1.95,-0.05 1.95,-0.242", P(bars[0].Geometry));
        // Two 0.192 hooks plus the 1.9 top run: 0.384 + 1.9 = 2.284.
        Assert.Equal(2.284, bars[0].Geometry.Length, 9);
        // Edge anchors 0.25 from O4 and 25% of 1.9 from O3; Ext:0.1 straight on, H135 (6 x 0.012) bent up into the concrete.
        Assert.Equal("0.2,-0.95 0.3,-0.95 1.475,-0.95 1.4241,-0.8991", P(bars[1].Geometry));
        // Inner rail: the void grown by 0.03, a full circuit; its hooks point away from the void.
        Assert.Equal("0.5209,-0.2191 0.47,-0.27 1.53,-0.27 1.53,-0.73 0.47,-0.73 0.47,-0.27 0.4191,-0.3209", P(bars[2].Geometry));
        // T2 starts with Ext:0.1, a straight extension, so only its end holds a hook object.
        Assert.Equal(("H90", "H90"), (bars[0].StartHook!.Id, bars[0].EndHook!.Id));
        Assert.Equal((null, "H135"), (bars[1].StartHook?.Id, bars[1].EndHook?.Id));
        // S1's hooks copy the catalog row, 135° with 6 diameters.
        Assert.Equal((135.0, 6.0), (bars[2].StartHook!.AngleDeg, bars[2].EndHook!.ExtensionDiameters));
        Assert.Equal(new[]
        {
            "Bar \"X1\": Start (\"Q9\") not found on any rail - check the point Id(s) against Deconstruct Section (remember the E-/I- prefix).",
            "Bar \"X2\": hook \"H45\" not found in Hooks.",
        }, Canvas.Messages(sec, GH_RuntimeMessageLevel.Error));
        // The section output still carries the Box section although two bars failed.
        Assert.Equal("Box", Canvas.Out<GH_Bridge.Parameters.GH_Section>(sec, 0).Single().Value.Name);
    }

    [Fact]
    public void PathTakesTheShorterSideTheWaypointSideOrTheFullCircuit()
    {
        // W1 and W2 share anchors, and only W2's waypoint O3 forces the long way round. W4's
        // waypoint sits on its own start, and W5's lies on the inner rail.
        var (sec, _) = Assemble(new Canvas(),
            Bar("W1", 0.01, "O1:O2@0.5", "O4", "Ext:0"),
            Bar("W2", 0.01, "O1:O2@0.5", "O4", "Ext:0", way: "O3"),
            Bar("W3", 0.01, "O1:O2@50%", "O2:O1@50%", "Ext:0"),
            Bar("W4", 0.01, "O1", "O1:O2@0.5", "Ext:0", way: "O1"),
            Bar("W5", 0.01, "O1", "O2", "Ext:0", way: "I2"));

        var bars = Bars(sec);
        // From x = 0.55 (0.5 from O1) to O4, going via O1 is 0.5 + 0.9 = 1.4, against 1.4 + 0.9 +
        // 1.9 = 4.2 via O2 and O3.
        Assert.Equal("0.55,-0.05 0.05,-0.05 0.05,-0.95", P(bars[0].Geometry));
        // With O3 as the waypoint, the path has to pass O2 and O3 and run along the bottom to O4.
        Assert.Equal("0.55,-0.05 1.95,-0.05 1.95,-0.95 0.05,-0.95", P(bars[1].Geometry));
        // Both anchors at mid-edge (forward and backward neighbour): once round, in the rail's own direction.
        Assert.Equal("1,-0.05 1.95,-0.05 1.95,-0.95 0.05,-0.95 0.05,-0.05 1,-0.05", P(bars[2].Geometry));
        // W4 and W5 fail, which leaves three bars.
        Assert.Equal(3, bars.Count);
        var errors = Canvas.Messages(sec, GH_RuntimeMessageLevel.Error);
        Assert.StartsWith("Bar \"W4\": Waypoint \"O1\" doesn't disambiguate a single direction", errors[0]);
        Assert.Equal("Bar \"W5\": Start, Waypoint and End all exist, but not all on the SAME rail (mixed E-/I- prefixes).", errors[1]);
    }

    [Fact]
    public void HookTokensDirRayFwdAndExtExtendTheBarAndHooksOutsideCoverAreRejected()
    {
        var (sec, _) = Assemble(new Canvas(),
            Bar("D1", 0.01, "O4", "O3", "H90", hookStart: "Dir:O1:O2@0.2:0.3", hookEnd: "Dir:O2:O1@0.2:0.3"),
            Bar("R1", 0.01, "I1", "I2", "H90", hookStart: "ray:O1:O4@0.1", hookEnd: "Ray:O2:O3"),
            Bar("F1", 0.01, "I4", "I3", "Ext:0", hookEnd: "Fwd:O3:O2@0.2:0.1"),
            Bar("E1", 0.01, "O1", "O2", "Fwd:O1:O4@0.1:0.2"),
            Bar("E2", 0.01, "O1", "O2", "Ray:O1:O2"),
            Bar("E3", 0.01, "O1", "O2", "Dir:Q1:Q2@0.1:0.1"),
            Bar("E4", 0.01, "O4", "O3", "Dir:O1:O2@1.2:0"));

        // D1's start runs 0.2 up from O4 (−0.95 to −0.75), then 0.3 along O1→O2 to x = 0.35; its
        // end mirrors this along O2→O1 to x = 1.65.
        var bars = Bars(sec);
        // Dir: first leg square to the reference line towards it, second leg along it.
        Assert.Equal("0.35,-0.75 0.05,-0.75 0.05,-0.95 1.95,-0.95 1.95,-0.75 1.65,-0.75", P(bars[0].Geometry));
        // Ray: on along the bar to the reference segment (found on another rail), then 0.1 along it.
        Assert.Equal("0.05,-0.37 0.05,-0.27 0.47,-0.27 1.53,-0.27 1.95,-0.27", P(bars[1].Geometry));
        // Fwd: 0.2 on along the bar, then 0.1 along O3->O2; Ext:0 adds nothing.
        Assert.Equal("0.47,-0.73 1.53,-0.73 1.73,-0.73 1.73,-0.63", P(bars[2].Geometry));
        // Dir, Ray, Fwd and Ext tokens become plain geometry, so no bar keeps a hook object.
        Assert.All(bars, b => Assert.Null(b.StartHook ?? b.EndHook));
        // E4's 1.2 leg from y = −0.95 would reach y = 0.25, past the cover line at −0.05.
        Assert.Equal(new[]
        {
            "Bar \"E1\": the Start hook ends up outside cover - check its length(s)/reference direction.",
            "Bar \"E2\": bar does not reach segment \"O1:O2\" when extended in its own direction.",
            "Bar \"E3\": hook reference \"Q1:Q2\" not found on any rail.",
            "Bar \"E4\": the Start hook ends up outside cover - check its length(s)/reference direction.",
        }, Canvas.Messages(sec, GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void MalformedTokensStopOnlyTheirOwnBar()
    {
        var (sec, def) = Assemble(new Canvas(),
            Bar("A1", 0.01, "O1:O2@", "O2", "H90"),
            Bar("A2", 0.01, "O1:o1@0.2", "O2", "H90"),
            Bar("A3", 0.01, "O1:O2@120%", "O2", "H90"),
            Bar("A4", 0.01, "O1:O2@-0.1", "O2", "H90"),
            Bar("A5", 0, "O1", "O2", "H90"),
            Bar("A6", 0.01, "O1", "O2", "Dir:O1:O2@-1:0"),
            Bar("A7", 0.01, "O1:O2@2.5", "O2", "Ext:0"),
            Bar("A8", 0.01, "O1:O3@0.1", "O2", "Ext:0"),
            Bar("OK", 0.01, "o1:O2@0.4", "O2", "Ext:0"));

        // Token and diameter errors appear on the definition component before assembly; A7 and A8
        // parse and then fail against the rail, so Assemble reports them.
        Assert.Equal(new[]
        {
            "Could not parse anchor \"O1:O2@\" - expected a point Id, \"From:To@dist\", or \"From:To@pct%\".",
            "Anchor \"O1:o1@0.2\" references the same point (\"O1\") at both ends of the edge.",
            "Anchor \"O1:O2@120%\": fraction must be between 0% and 100%.",
            "Anchor \"O1:O2@-0.1\": distance must be >= 0.",
            "Diameter must be > 0.",
            "Hook \"Dir:O1:O2@-1:0\": leg lengths must be >= 0.",
        }, Canvas.Messages(def, GH_RuntimeMessageLevel.Error));
        // A7 asks for 2.5 along an edge only 1.9 long.
        Assert.Equal(new[]
        {
            "Bar \"A7\": Anchor \"O1:O2@2.5\": distance exceeds the edge's length (1.9).",
            "Bar \"A8\": \"O1\" and \"O3\" are not adjacent on this rail.",
        }, Canvas.Messages(sec, GH_RuntimeMessageLevel.Error));
        // OK's lower-case o1 still resolves, putting its start 0.4 from O1 at x = 0.45; A2 fails
        // because o1 and O1 count as the same point.
        Assert.Equal("0.45,-0.05 1.95,-0.05", P(Bars(sec).Single().Geometry));
    }
}
