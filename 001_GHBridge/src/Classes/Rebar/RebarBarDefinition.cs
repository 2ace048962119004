namespace GH_Bridge.Classes.Rebar
{
    /// <summary>One bar line of a rebar spec: its start and end anchors on the rail, an optional
    /// waypoint, its end hooks and its diameter.</summary>
    public class RebarBarDefinition
    {
        public string Id { get; set; } = string.Empty;

        /// <summary>Anchors of the bar's two ends on the rail.</summary>
        public RebarAnchor Start { get; set; } = null!;
        public RebarAnchor End { get; set; } = null!;

        /// <summary>Optional rail point Id the bar's path must pass through (see
        /// <see cref="RebarAnchorResolver.ResolvePath"/>). Empty = take the shorter path.</summary>
        public string Waypoint { get; set; } = string.Empty;

        /// <summary>
        /// Start, End and both hooks start as null placeholders and must be assigned before the
        /// definition is resolved or printed.
        /// </summary>
        public RebarHookToken HookStart { get; set; } = null!;
        public RebarHookToken HookEnd { get; set; } = null!;
        public double Diameter { get; set; }

        public override string ToString() => $"Bar {Id}: {Start} -> [{Waypoint}] -> {End}, {HookStart}/{HookEnd}, Ø{Diameter}";
    }
}
