using GH_Bridge.Classes.Rebar;
using GH_Bridge.Components.Axis;
using GH_Bridge.Components.Rebar;
using GH_Bridge.Components.Section;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Tests.Longitudinal;

/// <summary>
/// The deck a user wires before placing longitudinal bars, in a metre model: a curved axis (arc of
/// radius 50 m, 40 m long) with stations at 0, 10, 20 and 30 m, a 2 m × 1 m section drawn on WorldXY
/// (P1 top left, P2 top right, P3 bottom right, P4 bottom left), Rebar Cover 0.05 / 0.04 and a
/// Longitudinal Assemble wired to all three; packages get wired into its Bars input.
/// </summary>
internal sealed class Deck
{
    public readonly Canvas Canvas = new();
    public readonly StationsFromDistancesComponent Stations;
    public readonly GH_Component Section, Cover;
    public readonly RebarLongitudinalAssembleComponent Assemble;

    public Deck(GH_Component? section = null)
    {
        RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };
        var axis = Canvas.Add<AxisFromCurveComponent>();
        Canvas.Set(axis, 0, new ArcCurve(new Arc(new Circle(Plane.WorldXY, 50), new Interval(0, 0.8))));
        Stations = Canvas.Add<StationsFromDistancesComponent>();
        Canvas.Wire(axis, 0, Stations, 0);
        Canvas.Set(Stations, 1, 0.0, 10.0, 20.0, 30.0);
        if (section == null)
        {
            var fromCurve = Canvas.Add<SectionFromCurveComponent>();
            Canvas.Set(fromCurve, 0, new PolylineCurve(new[] { new Point3d(-1, 0, 0), new Point3d(1, 0, 0), new Point3d(1, -1, 0), new Point3d(-1, -1, 0), new Point3d(-1, 0, 0) }));
            Canvas.Set(fromCurve, 2, Plane.WorldXY);
            section = fromCurve;
        }
        else Canvas.Add(section);
        Section = section;
        Cover = Canvas.Add<RebarCoverComponent>();
        Canvas.Wire(section, 0, Cover, 0);
        Canvas.Set(Cover, 1, 0.05);
        Canvas.Set(Cover, 2, 0.04);
        Assemble = Canvas.Add<RebarLongitudinalAssembleComponent>();
        Canvas.Wire(Cover, 0, Assemble, 0);
        Canvas.Wire(Stations, 1, Assemble, 1);
        Canvas.Wire(Cover, 1, Assemble, 2);
    }

    public List<Plane> Planes => Canvas.Out<Plane>(Stations, 1);

    /// <summary>A package component with its inputs typed in (by nickname) and wired into Assemble.</summary>
    public T Package<T>(params (string Input, object Value)[] inputs) where T : GH_Component, new()
    {
        var package = Canvas.Add<T>();
        foreach (var (input, value) in inputs)
            if (input == "Sec") Canvas.Wire(Cover, 0, package, 2);
            else Canvas.Set(package, input, value);
        Canvas.Wire(package, 0, Assemble, 3);
        return package;
    }

    public List<RebarBar> Bars => Canvas.Out<RebarBar>(Assemble, 2);

    /// <summary>Every bar's points in its station's plane, rounded to 0.1 mm: "x,y" per station.</summary>
    public List<string> Local(IEnumerable<RebarBar> bars) => bars.Select(b => string.Join(" ", b.Geometry.Select((p, i) =>
    {
        Planes[i].RemapToPlaneSpace(p, out var l);
        return $"{Math.Round(l.X, 4) + 0.0},{Math.Round(l.Y, 4) + 0.0}";
    }).Distinct())).ToList();
}
