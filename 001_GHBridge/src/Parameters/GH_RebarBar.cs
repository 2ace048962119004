/*
 * Wraps a RebarBar for Grasshopper wires; it counts as valid only when a bar is present.
 */
using GH_Bridge.Classes.Rebar;
using Grasshopper.Kernel.Types;

namespace GH_Bridge.Parameters;

public class GH_RebarBar : GH_Goo<RebarBar>
{
    public GH_RebarBar() { }

    public GH_RebarBar(RebarBar value) => Value = value;

    public override bool IsValid => Value != null;

    public override string TypeName => nameof(RebarBar);

    public override string TypeDescription => "A single reinforcement bar resolved to Rhino geometry";

    public override IGH_Goo Duplicate() => new GH_RebarBar(Value);

    /// <summary>
    /// The label shows only the bar mark, or a null marker when the wrapper is empty.
    /// </summary>
    public override string ToString()
        => Value is null ? "<null rebar bar>" : $"RebarBar: {Value.Mark}";
}
