using GH_Bridge.Classes.Rebar;
using GH_Bridge.Components.Rebar;
using GH_Bridge.Components.Section;
using Rhino.Geometry;

namespace GH_Bridge.Tests.Transversal;

/// <summary>
/// The panel-5 canvas a user wires: Read Section JSON (a 2 x 1 m box with a 1 x 0.4 m void)
/// → Rebar Cover (0.05 exterior, 0.03 interior) → Transversal Assemble, fed by one Transversal
/// Bar component holding a row per bar and by the default Hook Catalog. Model in metres.
/// </summary>
internal static class Rig
{
    public const string Box = """
        { "Name": "Box", "Unit": "m", "Loops": [
          { "Type": "Outer", "Points": [ { "Id": "O1", "Coord": [0, 0] }, { "Id": "O2", "Coord": [2, 0] }, { "Id": "O3", "Coord": [2, 1] }, { "Id": "O4", "Coord": [0, 1] } ] },
          { "Type": "Inner", "Points": [ { "Id": "I1", "Coord": [0.5, 0.3] }, { "Id": "I2", "Coord": [1.5, 0.3] }, { "Id": "I3", "Coord": [1.5, 0.7] }, { "Id": "I4", "Coord": [0.5, 0.7] } ] } ] }
        """;

    public static void MetreModel() => Rhino.RhinoDoc.ActiveDoc = new Rhino.RhinoDoc { ModelUnitSystem = Rhino.UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };

    /// <summary>Wires the canvas; each row is Id, Ø, Start, Waypoint, End, Hook, HookStart, HookEnd.</summary>
    public static (RebarSectionAssembleComponent Sec, RebarBarDefinitionComponent Def) Assemble(Canvas canvas, params object[][] rows)
        => Assemble(canvas, null, rows);

    /// <summary>As above, with the Hook Catalog reading <paramref name="catalog"/> (path or JSON).</summary>
    public static (RebarSectionAssembleComponent Sec, RebarBarDefinitionComponent Def) Assemble(Canvas canvas, string? catalog, params object[][] rows)
    {
        var json = canvas.Add<ReadSectionJsonComponent>();
        Canvas.Set(json, 0, Box);
        var cover = canvas.Add<RebarCoverComponent>();
        Canvas.Wire(json, 0, cover, 0);
        Canvas.Set(cover, 1, 0.05);
        Canvas.Set(cover, 2, 0.03);
        var def = canvas.Add<RebarBarDefinitionComponent>();
        for (int i = 0; i < 8; i++) Canvas.Set(def, i, rows.Select(r => r[i]).ToArray());
        var sec = canvas.Add<RebarSectionAssembleComponent>();
        Canvas.Wire(cover, 0, sec, 0);
        Canvas.Wire(cover, 1, sec, 2);
        Canvas.Wire(def, 0, sec, 3);
        var hooks = canvas.Add<RebarHookCatalogComponent>();
        if (catalog != null) Canvas.Set(hooks, 0, catalog);
        Canvas.Wire(hooks, 0, sec, 4);
        canvas.Solve();
        return (sec, def);
    }

    public static object[] Bar(string id, double dia, string start, string end, string hook, string way = "", string hookStart = "", string hookEnd = "")
        => new object[] { id, dia, start, way, end, hook, hookStart, hookEnd };

    public static List<RebarBar> Bars(RebarSectionAssembleComponent sec) => Canvas.Out<RebarBar>(sec, 1);

    /// <summary>Points rounded to 0.1 mm as "x,y" (",z" added when not 0), space separated.</summary>
    public static string P(IEnumerable<Point3d> pts) => string.Join(" ", pts.Select(p =>
        $"{R(p.X)},{R(p.Y)}" + (Math.Abs(p.Z) > 1e-9 ? $",{R(p.Z)}" : "")));

    public static string P(Curve curve) => curve.TryGetPolyline(out var pl) ? P(pl) : "not a polyline";

    private static string R(double v) => (Math.Round(v, 4) + 0.0).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}
