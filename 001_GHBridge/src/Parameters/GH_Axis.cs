/*
 * Wraps an Axis so it can travel along Grasshopper wires, and converts it to a curve when a Curve
 * or GH_Curve is asked for and its geometry is a Curve.
 */
using GH_Bridge.Classes.Axis;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GH_Bridge.Parameters;

public class GH_Axis : GH_Goo<Axis>
{
    public GH_Axis() { }

    public GH_Axis(Axis value) => Value = value;

    public override bool IsValid => Value != null;

    public override string TypeName => nameof(Axis);

    public override string TypeDescription => "A bridge alignment axis";

    public override IGH_Goo Duplicate() => new GH_Axis(Value);

    public override string ToString()
    {
        if (Value is null) return "<null axis>";
        return $"Axis: {Value.Name}";
    }

    /// <summary>
    /// GH_Curve is tried before Curve; if the geometry is not a Curve or neither type fits, the
    /// base cast decides.
    /// </summary>
    public override bool CastTo<Q>(ref Q target)
    {
        if (Value?.Geometry is Curve crv)
        {
            if (typeof(Q).IsAssignableFrom(typeof(GH_Curve)))
            {
                target = (Q)(object)new GH_Curve(crv);
                return true;
            }
            if (typeof(Q).IsAssignableFrom(typeof(Curve)))
            {
                target = (Q)(object)crv;
                return true;
            }
        }
        return base.CastTo(ref target);
    }
}
