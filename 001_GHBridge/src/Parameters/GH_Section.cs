/*
 * Wraps a Section for Grasshopper wires and labels it with its name and its variables.
 */
using GH_Bridge.Classes.Section;
using Grasshopper.Kernel.Types;

namespace GH_Bridge.Parameters;

public class GH_Section : GH_Goo<Section>
{
    public GH_Section() { }

    public GH_Section(Section value) => Value = value;

    public override bool IsValid => Value != null;

    public override string TypeName => nameof(Section);

    public override string TypeDescription => "A bridge cross section";

    public override IGH_Goo Duplicate() => new GH_Section(Value);

    public override string ToString()
    {
        if (Value is null) return "<null section>";
        var vars = Value.Variables;
        if (vars is null || vars.Count == 0) return $"Section: {Value.Name}";
        // Variables are sorted by key and rounded to at most three decimals, so {W=12.5,
        // H=1.23456} shows as "Section: Name (H=1.235, W=12.5)".
        var pairs = vars.OrderBy(kv => kv.Key)
                        .Select(kv => $"{kv.Key}={kv.Value:0.###}");
        return $"Section: {Value.Name} ({string.Join(", ", pairs)})";
    }
}
