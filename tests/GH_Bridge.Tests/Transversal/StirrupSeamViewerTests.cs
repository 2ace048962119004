/*
 * Covers three users of assembled bars. Closed Stirrup opens closed bars at a chosen corner,
 * adding overrun legs and inward hooks, and passes open bars through unchanged. Seam Match gives
 * closed polylines at successive stations one winding and one seam vertex. The Transversal
 * Viewer's preview is checked through the draw calls a DisplayPipeline records, each with a kind,
 * colour, text, size and geometry.
 */
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Components.Rebar;
using GH_Bridge.Components.Section;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;
using static GH_Bridge.Tests.Transversal.Rig;

namespace GH_Bridge.Tests.Transversal;

/// <summary>Closed Stirrup, Seam Match and the Transversal Viewer's preview.</summary>
[Collection("Rhino")]
public class StirrupSeamViewerTests
{
    public StirrupSeamViewerTests() => MetreModel();

    [Fact]
    public void ClosedStirrupOpensAtTheCornerWithOverrunsAndInwardHooksAndPassesOpenBars()
    {
        var canvas = new Canvas();
        // T1 is open with hooks, S2 is closed on the inner rail, and S3 is a closed circuit on the
        // outer rail that ends in hooks.
        var (sec, _) = Assemble(canvas, Bar("T1", 0.016, "O1", "O2", "H90"), Bar("S2", 0.012, "I1", "I1", "Ext:0"), Bar("S3", 0.012, "O1", "O1", "H135"));
        var stir = canvas.Add<ClosedStirrupComponent>();
        Canvas.Wire(sec, 1, stir, 0);
        var corner = canvas.Add<ClosedStirrupComponent>();
        Canvas.Wire(sec, 1, corner, 0);
        // Corner 5 is given for a bar with four corners.
        Canvas.Set(corner, 1, 5);
        Canvas.Set(corner, 3, 36.0);
        Canvas.Set(corner, 4, 90.0);
        canvas.Solve();

        var bars = Canvas.Out<RebarBar>(stir, 0);
        Assert.Equal("0.05,-0.242 0.05,-0.05 1.95,-0.05 1.95,-0.242", P(bars[0].Geometry));
        // Open bars pass through with Stirrup false and their geometry unchanged.
        Assert.False(bars[0].Stirrup);
        // Corner 0 = I1 (0.47,-0.27): legs run 50 mm past it, 200 mm hooks at 45° towards the centre (1,-0.5).
        Assert.Equal("0.5614,-0.4114 0.42,-0.27 1.53,-0.27 1.53,-0.73 0.47,-0.73 0.47,-0.22 0.6114,-0.3614", P(bars[1].Geometry));
        // Output 1 carries the same curves as the bars' geometry.
        Assert.Equal(P(bars[1].Geometry), P(Canvas.Out<Curve>(stir, 1)[1]));
        Assert.True(bars[1].Stirrup);
        // Both ends share one hook instance.
        Assert.Same(bars[1].StartHook, bars[1].EndHook);
        // A 200 mm hook over a 12 mm bar is 16.67 diameters.
        Assert.Equal(("RbStir135", 135.0, 200 / 12.0), (bars[1].StartHook!.Id, bars[1].StartHook!.AngleDeg, bars[1].StartHook!.ExtensionDiameters));
        // S3's two 135° hooks meet at one tip: open, with its own hooks, so it passes through.
        Assert.Equal("0.1009,-0.1009 0.05,-0.05 1.95,-0.05 1.95,-0.95 0.05,-0.95 0.05,-0.05 0.1009,-0.1009", P(bars[2].Geometry));
        Assert.Equal(("H135", "H135"), (bars[2].StartHook!.Id, bars[2].EndHook!.Id));
        // Corner 5 wraps to 1 (I2); 36 mm hooks square to their legs.
        var turned = Canvas.Out<RebarBar>(corner, 0)[1];
        // The legs overrun I2 (1.53, −0.27) by 0.05, to y = −0.22 and x = 1.58, before turning
        // 0.036 into the hooks.
        Assert.Equal("1.494,-0.22 1.53,-0.22 1.53,-0.73 0.47,-0.73 0.47,-0.27 1.58,-0.27 1.58,-0.306", P(turned.Geometry));
        // A 36 mm hook over a 12 mm bar is 3 diameters.
        Assert.Equal(("RbStir90", 3.0), (turned.EndHook!.Id, turned.EndHook!.ExtensionDiameters));
    }

    [Fact]
    public void SeamMatchGivesOneWindingAndTheSameSeamVertexAtEveryStation()
    {
        // Reads x,y,z triples.
        Curve Pl(params double[] c) => new PolylineCurve(Enumerable.Range(0, c.Length / 3).Select(i => new Point3d(c[3 * i], c[3 * i + 1], c[3 * i + 2])));
        // Station 1 is drawn clockwise, station 2 has an extra collinear vertex at (1,0,2), and
        // station 3 is an open polyline of three points.
        var curves = new object[]
        {
            Pl(0, 0, 0, 2, 0, 0, 2, 1, 0, 0, 1, 0, 0, 0, 0),
            Pl(2, 1, 1, 2, 0, 1, 0, 0, 1, 0, 1, 1, 2, 1, 1),
            Pl(0, 1, 2, 0, 0, 2, 1, 0, 2, 2, 0, 2, 2, 1, 2, 0, 1, 2),
            Pl(0, 0, 3, 2, 0, 3, 2, 1, 3),
        };
        var canvas = new Canvas();
        var seam = canvas.Add<RebarSeamMatchComponent>();
        Canvas.Set(seam, 0, curves);
        var left = canvas.Add<RebarSeamMatchComponent>();
        Canvas.Set(left, 0, curves);
        Canvas.Set(left, 1, Plane.WorldXY);
        Canvas.Set(left, 2, true);
        Canvas.Set(left, 3, false);
        Canvas.Set(left, 4, 1);
        canvas.Solve();

        Assert.Empty(Canvas.Messages(seam, GH_RuntimeMessageLevel.Warning));
        // Planes unwired = WorldXY: counter-clockwise, seam at the right short edge's start (2,0); the collinear vertex is dropped.
        var output = Canvas.Items(seam.Params.Output[0]);
        Assert.Equal(new[] { "2,0 2,1 0,1 0,0 2,0", "2,0,1 2,1,1 0,1,1 0,0,1 2,0,1", "2,0,2 2,1,2 0,1,2 0,0,2 2,0,2" },
            output.Take(3).Select(c => P((Curve)c!)));
        // The open curve gets null in its slot and true in output 1.
        Assert.Null(output[3]);
        Assert.Equal(new[] { false, false, false, true }, Canvas.Out<bool>(seam, 1));
        // Flipped (clockwise), left side: seam at (0,0), advanced one vertex to (0,1).
        Assert.Equal(new[] { "0,1 2,1 2,0 0,0 0,1", "0,1,1 2,1,1 2,0,1 0,0,1 0,1,1", "0,1,2 2,1,2 2,0,2 0,0,2 0,1,2" },
            Canvas.Items(left.Params.Output[0]).Take(3).Select(c => P((Curve)c!)));
    }

    [Fact]
    public void ViewerDrawsTheSectionMutedAndBarsInTheirDiameterColoursWithLabels()
    {
        var canvas = new Canvas();
        var outline = canvas.Add<SectionFromCurveComponent>();
        // A 1 × 0.6 rectangle drawn below the origin.
        Canvas.Set(outline, 0, new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, -0.6, 0), new Point3d(0, -0.6, 0), new Point3d(0, 0, 0) }));
        Canvas.Set(outline, 2, Plane.WorldXY);
        var cover = canvas.Add<RebarCoverComponent>();
        Canvas.Set(cover, 1, 0.04);
        Canvas.Set(cover, 2, 0.04);
        var def = canvas.Add<RebarBarDefinitionComponent>();
        // Two bars: ST (0.012) runs from P1 back to P1 as a full circuit, and B1 (0.025) runs from
        // P4 to P3.
        Canvas.Set(def, 0, "ST", "B1");
        Canvas.Set(def, 1, 0.012, 0.025);
        Canvas.Set(def, 2, "P1", "P4");
        Canvas.Set(def, 4, "P1", "P3");
        Canvas.Set(def, 5, "Ext:0");
        var sec = canvas.Add<RebarSectionAssembleComponent>();
        Canvas.Wire(outline, 0, sec, 0);
        Canvas.Wire(cover, 1, sec, 2);
        Canvas.Wire(def, 0, sec, 3);
        Canvas.Wire(canvas.Add<RebarHookCatalogComponent>(), 0, sec, 4);
        var view = canvas.Add<RebarAssemblyViewerComponent>();
        Canvas.Wire(sec, 0, view, 0);
        Canvas.Wire(sec, 1, view, 2);
        Canvas.Set(view, 3, true);
        var plain = canvas.Add<RebarAssemblyViewerComponent>();
        Canvas.Wire(sec, 1, plain, 2);
        canvas.Solve();

        var display = new DisplayPipeline();
        view.DrawViewportWires(new GH_PreviewArgs(display));
        Color grey = Color.FromArgb(170, 170, 170), orange = Color.FromArgb(245, 124, 0), blue = Color.FromArgb(25, 90, 215);
        // The section comes first in grey at width 1, then each bar is drawn as a width-3 curve
        // followed by its label dot in the same colour.
        Assert.Equal(new[] { ("Curve", grey, null, 1), ("Curve", orange, null, 3), ("Dot", orange, "ST Ø0.012", 0), ("Curve", blue, null, 3), ("Dot", blue, "B1 Ø0.025", 0) },
            display.Calls.Select(c => (c.Kind, c.Color, c.Text, c.Size)));
        // The section as drawn (Section From Curve keeps the drawn coordinates), the cover rail 0.04 in, labels at mid-length.
        Assert.Equal("0,0 1,0 1,-0.6 0,-0.6 0,0", P((Curve)display.Calls[0].Geometry));
        Assert.Equal("0.04,-0.04 0.96,-0.04 0.96,-0.56 0.04,-0.56 0.04,-0.04", P((Curve)display.Calls[1].Geometry));
        // ST's label sits halfway along its 2.88 circuit: 0.92 along the top and 0.52 down the
        // side reach (0.96, −0.56).
        Assert.Equal(("0.96,-0.56", "0.5,-0.56"), (P(new[] { (Point3d)display.Calls[2].Geometry }), P(new[] { (Point3d)display.Calls[4].Geometry })));

        var bare = new DisplayPipeline();
        plain.DrawViewportWires(new GH_PreviewArgs(bare));
        // With neither the section wired nor input 3 set, only the two bar curves are drawn.
        Assert.Equal(new[] { orange, blue }, bare.Calls.Select(c => c.Color));
    }
}
