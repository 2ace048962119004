/*
 * Runs the two Revit senders end to end: each test builds a canvas, wires inputs, solves, then
 * reads the Rebar elements back from the Revit document along with the messages the sender raised.
 * The constructor opens one Revit document holding a host element, 12 mm and 16 mm bar types and a
 * material, and puts the active Rhino model in millimetres. Every expected Revit coordinate is
 * therefore a millimetre value divided by Ft. Dispose clears the open documents and the dialog
 * answer so no state carries into the next test. Small helpers read back what a sender emitted,
 * its marks and its centreline curves.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Components.Rebar;
using GH_Bridge.Revit;
using GH_Bridge.Revit.Components;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;
using Arc = Rhino.Geometry.Arc;
using Element = Autodesk.Revit.DB.Element;
using Line = Rhino.Geometry.Line;

namespace GH_Bridge.Tests;

/// <summary>
/// Both Revit senders run as a user runs them inside Rhino.Inside.Revit: wired on a canvas, with a
/// Revit model open that holds a host, two bar types and a material, and a Rhino model in mm.
/// </summary>
public sealed class RevitSenderTests : IDisposable
{
    /// <summary>
    /// Millimetres per foot, so 1000 mm / Ft gives 3.2808 ft, the value Revit stores for a 1000 mm
    /// length.
    /// </summary>
    private const double Ft = 304.8;
    private readonly Canvas canvas = new();
    private readonly Document doc;
    private readonly Element host;
    private readonly RebarBarType t12, t16;
    private readonly Material steel;

    public RevitSenderTests()
    {
        // The model must be in millimetres because every expected value below is a mm length
        // divided by Ft.
        RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Millimeters };
        // Adding the document to the active DB application's list is what lets Dispose remove it
        // after each test.
        doc = Open("Bridge");
        host = new Element(doc, "Deck");
        t12 = BarType(doc, 12);
        t16 = BarType(doc, 16);
        steel = new Material(doc, "Rebar Steel");
    }

    public void Dispose()
    {
        // Cleared because the deletion theory sets an answer, and a leftover answer would decide
        // any later removal prompt.
        TaskDialog.Answer = null;
        RhinoInside.Revit.Revit.ActiveDBApplication.Documents.Clear();
    }

    private static Document Open(string title)
    {
        var document = new Document(title);
        RhinoInside.Revit.Revit.ActiveDBApplication.Documents.Add(document);
        return document;
    }

    /// <summary>
    /// All bend diameters are four times the bar, in feet; a 12 mm type gets a model diameter of 12
    /// / 304.8 = 0.03937 ft and bend diameters of 0.15748 ft.
    /// </summary>
    private static RebarBarType BarType(Document document, double mm) => new(document, $"{mm} mm")
    {
        BarModelDiameter = mm / Ft, StandardBendDiameter = 4 * mm / Ft, StandardHookBendDiameter = 4 * mm / Ft, StirrupTieBendDiameter = 4 * mm / Ft,
    };

    /// <summary>
    /// Reads flat x,y pairs at z = 0, so Pl(0, 0, 1000, 0) is one 1000 mm segment; an odd trailing
    /// value is dropped by the integer division.
    /// </summary>
    private static Polyline Pl(params double[] xy) => new(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

    /// <summary>
    /// Every Rebar now in the document, compared with a sender's output to prove it created nothing
    /// else.
    /// </summary>
    private List<Rebar> Bars() => new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();

    /// <summary>
    /// Anything that is not a Rebar comes back as null, so a skipped slot still counts in the list.
    /// </summary>
    private static List<Rebar?> Sent(GH_Component sender) => Canvas.Items(sender.Params.Output[0]).Select(e => e as Rebar).ToList();

    /// <summary>
    /// The null-forgiving operator assumes every Rebar has a model mark parameter.
    /// </summary>
    private static string? Mark(Rebar bar) => bar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString();

    /// <summary>
    /// Hooks and bend radii are suppressed here, so a bar returns only its drawn segments; the
    /// L-shaped A1 gives two lines.
    /// </summary>
    private static IList<Autodesk.Revit.DB.Curve> Body(Rebar bar) => bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0);

    /// <summary>Crv2Rvt sending two straight bars, wired to Host and the 12 mm bar type.</summary>
    private SendCurvesToRevitComponent TwoLines()
    {
        var send = canvas.Add(new SendCurvesToRevitComponent());
        Canvas.Set(send, "C", new LineCurve(new Point3d(0, 0, 0), new Point3d(1000, 0, 0)), new LineCurve(new Point3d(0, 200, 0), new Point3d(1000, 200, 0)));
        Canvas.Set(send, "H", host);
        Canvas.Set(send, "BT", t12);
        // Solving here means both bars already exist in the document before each caller's own
        // step.
        canvas.Solve();
        return send;
    }

    [Fact]
    public void PluginDescribesItselfAndOffersBothSenders()
    {
        var info = new GH_BridgeRevitInfo();
        Assert.Equal("GH_Bridge.Revit", info.Name);
        Assert.Equal(typeof(GH_BridgeRevitInfo).Assembly.GetName().Version!.ToString(), info.AssemblyVersion);
        // Every public, non-abstract GH_Component in the Revit assembly is instantiated, so the
        // NickName list must name all of them.
        var senders = typeof(GH_BridgeRevitInfo).Assembly.GetTypes()
            .Where(t => t.IsPublic && !t.IsAbstract && typeof(GH_Component).IsAssignableFrom(t))
            .Select(t => (GH_Component)Activator.CreateInstance(t)!).OrderBy(c => c.NickName).ToList();
        Assert.Equal(new[] { "Crv2Rvt", "Rebar2Rvt" }, senders.Select(c => c.NickName));
        Assert.All(senders, c => Assert.Equal("Bridge/8. Revit", c.Category + "/" + c.SubCategory));
    }

    [Fact]
    public void CurvesBecomeRebarPerBranchWithBarTypeMarkAndMaterialInFeet()
    {
        // Two marks through Group By Mark, plus a line and an arc on the first branch.
        var bars = canvas.Add(new Param_GenericObject());
        // A1 is an L (1000 mm along x, then 500 mm up) and B2 a single 800 mm leg.
        bars.SetPersistentData(new RebarBar { Mark = "A1", Geometry = Pl(0, 0, 1000, 0, 1000, 500) }, new RebarBar { Mark = "B2", Geometry = Pl(0, 0, 0, 800) });
        var group = canvas.Add(new RebarGroupByMarkComponent());
        Canvas.Wire(bars, group, 0);
        var loose = canvas.Add(new Param_Curve());
        loose.SetPersistentData(new LineCurve(new Point3d(0, 0, 100), new Point3d(2000, 0, 100)),
                                new ArcCurve(new Arc(new Point3d(0, 0, 200), new Point3d(500, 500, 200), new Point3d(1000, 0, 200))));
        var send = canvas.Add(new SendCurvesToRevitComponent());
        Canvas.Wire(group, 2, send, 0);
        Canvas.Wire(loose, send, 0);
        // Output 0 of the group drives input 1, and the marks it carries reach the bars: A1 for
        // all of branch {0}, B2 for branch {1}.
        Canvas.Wire(group, 0, send, 1);
        Canvas.Set(send, "H", host);
        // Two bar types for two branches; the BarType assertion shows t12 serving branch {0} and
        // t16 branch {1}.
        Canvas.Set(send, "BT", t12, t16);
        Canvas.Set(send, "Mat", steel);
        canvas.Solve();

        var sent = Sent(send);
        // Branch {0} has three bars, A1 plus the loose line and arc; branch {1} holds only B2.
        Assert.Equal(new[] { "{0}:3", "{1}:1" }, Canvas.Shape(send, 0));
        // The sent items equal the document's bars in the same order, so nothing else was created.
        Assert.Equal(Bars(), sent);
        Assert.Equal(new[] { "A1", "A1", "A1", "B2" }, sent.Select(b => Mark(b!)));
        Assert.Equal(new[] { t12, t12, t12, t16 }, sent.Select(b => b!.BarType));
        Assert.All(sent, b => Assert.True(b!.Pinned && b.Host == host));
        // The material is written onto both bar types, not onto each bar.
        Assert.All(new[] { t12, t16 }, t => Assert.Equal(steel.Id, t.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)!.AsElementId()));

        var lBar = Body(sent[0]!);
        Assert.Equal(2, lBar.Count);
        // The L's second segment starts at the corner, 1000 mm = 3.2808 ft along x, and ends 500
        // mm up.
        Assert.Equal(1000 / Ft, lBar[1].GetEndPoint(0).X, 9);
        Assert.Equal(500 / Ft, lBar[1].GetEndPoint(1).Y, 9);
        Assert.Equal(2000 / Ft, Body(sent[1]!).Single().GetEndPoint(1).X, 9);
        // The arc through (0,0), (500,500) and (1000,0) at z = 200 arrives as a Revit Arc with
        // radius 500 mm, centred at z = 200 mm.
        var arc = Assert.IsType<Autodesk.Revit.DB.Arc>(Body(sent[2]!).Single());
        Assert.Equal(500 / Ft, arc.Radius, 9);
        Assert.Equal(200 / Ft, arc.Center.Z, 9);
        Assert.Contains("4 Rebar sent to Revit.", Canvas.Messages(send, GH_RuntimeMessageLevel.Remark));
    }

    [Fact]
    public void BarsBecomeRebarWithMarksAndRevitHookTypesWhereTheyFit()
    {
        // A closed 300 x 500 stirrup opened by Closed Stirrup (135° hooks), a bar with a 90° catalog
        // hook, one with a 45° hook (no Revit hook type: sent as drawn), a straight one with 180°
        // hooks drawn along it and one whose 45° hook is too short to bend, grouped by mark.
        var stirrup = canvas.Add(new ClosedStirrupComponent());
        // A closed 300 × 500 rectangle, which Closed Stirrup opens and hooks before the group sees
        // it.
        Canvas.Set(stirrup, 0, new RebarBar { Mark = "S1", Diameter = 12, Geometry = Pl(0, 0, 300, 0, 300, 500, 0, 500, 0, 0) });
        var loose = canvas.Add(new Param_GenericObject());
        // L1 starts with a 300 mm leg drawn down to the origin. L3's 64 mm end legs fold back
        // along the bar, matching a 180° hook of 4 × 16 mm. L2 ends in a 45° leg of about 141 mm.
        loose.SetPersistentData(
            new RebarBar { Mark = "L1", Diameter = 16, Geometry = Pl(0, 300, 0, 0, 2000, 0), StartHook = new RebarHook { Id = "H90", AngleDeg = 90, ExtensionDiameters = 12 } },
            new RebarBar { Mark = "L2", Diameter = 16, Geometry = Pl(0, 0, 2000, 0, 1900, 100), EndHook = new RebarHook { Id = "H45", AngleDeg = 45, ExtensionDiameters = 6 } },
            new RebarBar { Mark = "L3", Diameter = 16, Geometry = Pl(64, 500, 0, 500, 2000, 500, 1936, 500), StartHook = new RebarHook { Id = "H180", AngleDeg = 180, ExtensionDiameters = 4 },
                           EndHook = new RebarHook { Id = "H180", AngleDeg = 180, ExtensionDiameters = 4 } },
            new RebarBar { Mark = "L4", Diameter = 16, Geometry = Pl(0, 800, 2000, 800, 1990, 810), EndHook = new RebarHook { Id = "H45", AngleDeg = 45, ExtensionDiameters = 1 } });
        var group = canvas.Add(new RebarGroupByMarkComponent());
        Canvas.Wire(stirrup, 0, group, 0);
        Canvas.Wire(loose, group, 0);
        var send = canvas.Add(new SendRebarToRevitComponent());
        // Five bars arrive in mark order, S1 then L1 to L4.
        Canvas.Wire(group, 3, send, 0);
        Canvas.Set(send, "H", host);
        Canvas.Set(send, "BT", t12, t16);
        canvas.Solve();

        var sent = Sent(send);
        // Only four bars exist; the fifth slot is L4, which failed and holds null.
        Assert.Equal(Bars(), sent.Take(4));
        Assert.Equal(new[] { "S1", "L1", "L2", "L3" }, sent.Take(4).Select(b => Mark(b!)));
        Assert.Null(sent[4]);
        var (s1, l1, l2, l3) = (sent[0]!, sent[1]!, sent[2]!, sent[3]!);
        Assert.Equal(RebarStyle.StirrupTie, s1.Style);
        // Each tuple is a bar, its hook end (0 start, 1 end), the expected hook angle, and the bar
        // type that must permit that hook type.
        foreach (var (bar, end, degrees, type) in new[] { (s1, 0, 135, t12), (s1, 1, 135, t12), (l1, 0, 90, t16), (l3, 0, 180, t16), (l3, 1, 180, t16) })
        {
            var hook = (RebarHookType)doc.GetElement(bar.GetHookTypeId(end))!;
            Assert.Equal(degrees, RhinoMath.ToDegrees(hook.HookAngle), 6);
            Assert.True(type.GetHookPermission(hook.Id));
        }
        // L1 has no end hook, so its end keeps the invalid id.
        Assert.Equal(ElementId.InvalidElementId, l1.GetHookTypeId(1));
        // The 90° tail leaves the bar along +Y on the drawn hook leg's line, x = 0.
        var tail = l1.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0)[0];
        // The tail's start point minus its end point is a unit vector in +Y, to six decimals.
        Assert.Equal(1, (tail.GetEndPoint(0) - tail.GetEndPoint(1)).Normalize().Y, 6);
        // Converted back to mm, both tail ends lie within 1 mm of x = 0.
        Assert.All(new[] { 0, 1 }, i => Assert.InRange(tail.GetEndPoint(i).X * Ft, -1, 1));
        // The 45° hook has no Revit hook type, so neither end gets one and the drawn hook leg
        // stays in the body as a second segment.
        Assert.Equal(new[] { ElementId.InvalidElementId, ElementId.InvalidElementId }, new[] { l2.GetHookTypeId(0), l2.GetHookTypeId(1) });
        Assert.Equal(2, Body(l2).Count);
        var remarks = Canvas.Messages(send, GH_RuntimeMessageLevel.Remark);
        Assert.Contains("3 bar(s) sent with Revit hook types.", remarks);
        Assert.Contains(remarks, r => r.StartsWith("1 hooked bar(s) sent with their hooks as drawn"));
        Assert.StartsWith("\"L4\" could not be created: segment 2 of 2", Canvas.Messages(send, GH_RuntimeMessageLevel.Warning).Single());
    }

    [Fact]
    public void SkippedItemsKeepTheirSlotAsNull()
    {
        var send = canvas.Add(new SendRebarToRevitComponent());
        // A string sits between two valid bars.
        Canvas.Set(send, 0, new RebarBar { Mark = "A", Geometry = Pl(0, 0, 1000, 0) }, "not a bar", new RebarBar { Mark = "B", Geometry = Pl(0, 100, 1000, 100) });
        Canvas.Set(send, "H", host);
        Canvas.Set(send, "BT", t12);
        canvas.Solve();

        var sent = Sent(send);
        // Three inputs give three slots; the string keeps its index as null so outputs line up
        // with inputs.
        Assert.Equal(3, sent.Count);
        Assert.Null(sent[1]);
        Assert.Equal(new[] { "A", "B" }, new[] { Mark(sent[0]!), Mark(sent[2]!) });
        Assert.Contains("Item on branch {0} is not a Rebar Bar - skipped.", Canvas.Messages(send, GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void SecondSolveReplacesOwnPinnedBarsAndKeepsUnpinnedOnes()
    {
        var send = TwoLines();
        var first = Bars();
        // Unpinning needs its own transaction, and afterwards the sender no longer replaces that
        // bar.
        using (var unpin = new Transaction(doc, "Unpin"))
        {
            unpin.Start();
            first[1].Pinned = false;
            unpin.Commit();
        }

        // Expiring with recompute true runs the sender again on the same inputs.
        send.ExpireSolution(true);

        var second = Bars();
        Assert.Equal(2, second.Count);
        // The pinned bar from the first solve was deleted and replaced by a new one.
        Assert.False(first[0].IsValidObject);
        // The new bar takes slot 0, and the unpinned bar stays in slot 1 as the same element.
        Assert.Equal(new[] { second.Single(b => b != first[1]), first[1] }, Sent(send));
        Assert.Contains("1 Rebar sent to Revit, replacing the 1 from the previous solve.", Canvas.Messages(send, GH_RuntimeMessageLevel.Remark));
        Assert.Contains(Canvas.Messages(send, GH_RuntimeMessageLevel.Warning), w => w.StartsWith("1 Rebar were not updated"));
    }

    [Fact]
    public void RunFalseLeavesTheDocumentUntouched()
    {
        var send = TwoLines();
        var before = Bars();
        // Run goes false while C changes to a shorter line, so no change in the input may reach
        // Revit.
        Canvas.Set(send, "Run", false);
        Canvas.Set(send, "C", new LineCurve(new Point3d(0, 0, 0), new Point3d(500, 0, 0)));
        canvas.Solve();

        Assert.Equal(before, Bars());
        Assert.All(before, b => Assert.True(b.IsValidObject && b.Pinned));
        // The output is empty even though the earlier bars stay in the document.
        Assert.Empty(Sent(send));
        Assert.Contains("Run is False - Revit document left untouched.", Canvas.Messages(send, GH_RuntimeMessageLevel.Remark));
    }

    [Fact]
    public void MissingHostOrBarTypeRemovesWhatWasSentAndWarns()
    {
        var send = TwoLines();
        // Setting H with no values empties that input.
        Canvas.Set(send, "H");
        canvas.Solve();

        // An empty input raises a warning, not an error, and it also deletes the two bars the
        // first solve made.
        Assert.Empty(Bars());
        Assert.Equal(new[] { "Input H is empty - nothing sent; 2 previously sent Rebar removed from Revit." },
                     Canvas.Messages(send, GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void BarTypeFromAnotherDocumentIsAnError()
    {
        var send = TwoLines();
        var before = Bars();
        // This bar type is created in a second open document, not in doc.
        Canvas.Set(send, "BT", BarType(Open("Other"), 12));
        canvas.Solve();

        Assert.Equal(new[] { "Bar Type belongs to a different Revit document than Host." }, Canvas.Messages(send, GH_RuntimeMessageLevel.Error));
        Assert.Equal(before, Bars());
        // The error leaves no transaction open on doc.
        Assert.False(doc.IsModifiable);
    }

    [Theory]
    [InlineData(TaskDialogResult.Yes)]
    [InlineData(TaskDialogResult.No)]
    public void DeletingTheComponentAsksAndYesDeletesItsBarsWhileNoReleasesThem(TaskDialogResult answer)
    {
        var send = TwoLines();
        var before = Bars();
        // TaskDialog.Answer gives the reply that the removal prompt receives.
        TaskDialog.Answer = answer;
        canvas.Document.RemoveObject(send, false);

        // Yes deletes every bar the component made.
        if (answer == TaskDialogResult.Yes)
        {
            Assert.Empty(Bars());
            return;
        }
        Assert.Equal(before, Bars());
        // No keeps the bars but unpins them, which is how they are released from the component.
        Assert.All(before, b => Assert.False(b.Pinned));
        // Released bars belong to no component: a new sender leaves them and adds its own.
        TwoLines();
        // Two released bars plus the new sender's two makes four.
        Assert.Equal(4, Bars().Count);
        Assert.All(before, b => Assert.True(b.IsValidObject));
    }
}
