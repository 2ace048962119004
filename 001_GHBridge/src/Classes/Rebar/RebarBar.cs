/*
 * Holds one placed bar's mark, diameter, steel grade, polyline geometry and optional end hooks,
 * and can make a copy that swaps in new geometry while keeping the other properties.
 */
using Rhino.Geometry;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>A placed rebar member: its mark, diameter, steel grade, traced geometry and
    /// optional end hooks.</summary>
    public class RebarBar
    {
        public string Mark { get; set; } = string.Empty;
        public double Diameter { get; set; }
        public string SteelGrade { get; set; } = string.Empty;
        public Polyline Geometry { get; set; } = new Polyline();
        public RebarHook? StartHook { get; set; }
        public RebarHook? EndHook { get; set; }
        public bool Stirrup { get; set; }

        /// <summary>
        /// Returns a new bar carrying the given polyline, and this bar's start and end hooks are
        /// the same objects in the copy, not duplicates.
        /// </summary>
        public RebarBar With(Polyline geometry) => new RebarBar
        {
            Mark = Mark,
            Diameter = Diameter,
            SteelGrade = SteelGrade,
            Geometry = geometry,
            StartHook = StartHook,
            EndHook = EndHook,
            Stirrup = Stirrup,
        };

        /// <summary>
        /// The hook part appears only when at least one hook is set, with a dash for the missing
        /// one, e.g. ", hooks H1/-".
        /// </summary>
        public override string ToString() => $"Bar {Mark}: Ø{Diameter}, {Geometry.Count} pts, {Geometry.Length:0.###} long{(StartHook is not null || EndHook is not null ? ", hooks " + (StartHook?.Id ?? "-") + "/" + (EndHook?.Id ?? "-") : string.Empty)}";
    }
}
