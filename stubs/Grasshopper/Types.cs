// Stand-in for Grasshopper.Kernel.Types: the goo wrappers that carry data between parameters,
// and the conversions between them that Grasshopper applies when a value meets a parameter.
using System.Drawing;
using System.Globalization;
using Rhino.Geometry;
using Point = Rhino.Geometry.Point;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Goo wrappers carry values between parameters, and GH_Convert turns plain values or other goo
    /// into the type a parameter asks for. It tries a direct type match, then the goo's CastTo,
    /// then its unwrapped value. For a goo target it next converts reflectively to the goo's value
    /// type and wraps the result in a new instance. Otherwise it falls back to a fixed table of
    /// plain conversions.
    /// </summary>
    public interface IGH_Goo
    {
        bool CastTo<Q>(ref Q target);
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value = default!;

        public virtual T Value { get => m_value; set => m_value = value; }
        public abstract bool IsValid { get; }
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public override string ToString() => Value?.ToString() ?? "<null>";

        public virtual bool CastTo<Q>(ref Q target)
        {
            if (Value is Q q) { target = q; return true; }
            return false;
        }

        public virtual object ScriptVariable() => Value!;
    }

    /// <summary>Goo for a value type or class whose name and validity follow from the value.</summary>
    public abstract class GH_SimpleGoo<T> : GH_Goo<T>
    {
        protected GH_SimpleGoo() { }
        protected GH_SimpleGoo(T value) => Value = value;
        public override bool IsValid => Value is not null;
        /// <summary>
        /// Type names come from the class name, so GH_String reports "String" and GH_GeometricGoo
        /// "GeometricGoo", whereas Grasshopper's text goo reports "Text".
        /// </summary>
        public override string TypeName => GetType().Name.Substring(3);
        public override string TypeDescription => TypeName;
        /// <summary>
        /// A memberwise copy shares a referenced Curve or Brep with the original, whereas
        /// Grasshopper's geometry goo duplicate their geometry.
        /// </summary>
        public override IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
    }

    public class GH_Number : GH_SimpleGoo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class GH_Integer : GH_SimpleGoo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
    }

    public class GH_String : GH_SimpleGoo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
    }

    public class GH_Boolean : GH_SimpleGoo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
    }

    public class GH_Colour : GH_SimpleGoo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
    }

    public class GH_Point : GH_SimpleGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
    }

    public class GH_Vector : GH_SimpleGoo<Vector3d>
    {
        public GH_Vector(Vector3d value) : base(value) { }
    }

    public class GH_Plane : GH_SimpleGoo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
    }

    public class GH_Line : GH_SimpleGoo<Line>
    {
        public GH_Line(Line value) : base(value) { }
    }

    public class GH_Curve : GH_SimpleGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
    }

    public class GH_Brep : GH_SimpleGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
    }

    /// <summary>Any geometry that has no goo of its own.</summary>
    public class GH_GeometricGoo : GH_SimpleGoo<GeometryBase>
    {
        /// <summary>
        /// Here this is a concrete goo holding any GeometryBase. In Grasshopper, GH_GeometricGoo is
        /// an abstract generic base for the geometry goo.
        /// </summary>
        public GH_GeometricGoo() { }
        public GH_GeometricGoo(GeometryBase value) : base(value) { }
    }

    /// <summary>Carries any object that has no goo of its own.</summary>
    public class GH_ObjectWrapper : GH_SimpleGoo<object>
    {
        public GH_ObjectWrapper(object value) : base(value) { }
        public override string TypeName => Value?.GetType().Name ?? "null";
    }

    /// <summary>The conversions a parameter applies to incoming data.</summary>
    public static class GH_Convert
    {
        /// <summary>Wraps a plain value into the goo Grasshopper would give it.</summary>
        public static IGH_Goo? ToGoo(object? value) => value switch
        {
            null => null,
            IGH_Goo goo => goo,
            double d => new GH_Number(d),
            float f => new GH_Number(f),
            int i => new GH_Integer(i),
            string s => new GH_String(s),
            bool b => new GH_Boolean(b),
            Color c => new GH_Colour(c),
            Point3d p => new GH_Point(p),
            Vector3d v => new GH_Vector(v),
            Plane pl => new GH_Plane(pl),
            Line l => new GH_Line(l),
            Polyline pl => new GH_Curve(new PolylineCurve(pl)),
            Arc a => new GH_Curve(new ArcCurve(a)),
            Circle c => new GH_Curve(new ArcCurve(c)),
            Curve c => new GH_Curve(c),
            Brep b => new GH_Brep(b),
            Point p => new GH_Point(p.Location),
            GeometryBase g => new GH_GeometricGoo(g),
            _ => new GH_ObjectWrapper(value)
        };

        /// <summary>Converts data (goo or plain) into T the way a parameter of that type would.</summary>
        public static bool TryCast<T>(object? data, out T result)
        {
            result = default!;
            if (data is null) return false;
            if (data is T direct) { result = direct; return true; }
            if (data is IGH_Goo goo)
            {
                T target = default!;
                if (goo.CastTo(ref target)) { result = target; return true; }
                data = goo.ScriptVariable();
                if (data is null) return false;
                if (data is T inner) { result = inner; return true; }
            }
            // A goo type requested for a plain value: wrap it, then try the goo's own value type.
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)))
            {
                if (typeof(T) == typeof(IGH_Goo) || typeof(T) == typeof(object)) { result = (T)ToGoo(data)!; return true; }
                var valueType = typeof(T).BaseType?.IsGenericType == true ? typeof(T).BaseType!.GetGenericArguments()[0] : null;
                if (valueType is null || typeof(T).IsAbstract) return false;
                var convert = typeof(GH_Convert).GetMethod(nameof(TryCast))!.MakeGenericMethod(valueType);
                var args = new object?[] { data, null };
                if (!(bool)convert.Invoke(null, args)!) return false;
                var instance = Activator.CreateInstance(typeof(T))!;
                typeof(T).GetProperty("Value")!.SetValue(instance, args[1]);
                result = (T)instance;
                return true;
            }
            if (Convert(data, typeof(T)) is T converted) { result = converted; return true; }
            return false;
        }

        private static object? Convert(object data, Type type)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(double))
                return data switch
                {
                    int i => (double)i,
                    bool b => b ? 1.0 : 0.0,
                    string s when double.TryParse(s, NumberStyles.Float, inv, out var d) => d,
                    _ => null
                };
            if (type == typeof(int))
                return data switch
                {
                    double d => (int)Math.Round(d),
                    bool b => b ? 1 : 0,
                    string s when int.TryParse(s, NumberStyles.Integer, inv, out var i) => i,
                    string s when double.TryParse(s, NumberStyles.Float, inv, out var d) => (int)Math.Round(d),
                    _ => null
                };
            if (type == typeof(bool))
                return data switch
                {
                    double d => d != 0,
                    int i => i != 0,
                    string s when bool.TryParse(s.Trim(), out var b) => b,
                    string s when s.Trim() is "1" or "0" => s.Trim() == "1",
                    _ => null
                };
            if (type == typeof(string))
                return data switch
                {
                    double d => d.ToString(inv),
                    IFormattable f => f.ToString(null, inv),
                    _ => data.ToString()
                };
            if (type == typeof(Color))
                return data switch
                {
                    int argb => Color.FromArgb(argb),
                    string s => ParseColour(s),
                    _ => null
                };
            if (type == typeof(Point3d))
                return data switch
                {
                    Point p => p.Location,
                    Vector3d v => new Point3d(v),
                    _ => null
                };
            if (type == typeof(Vector3d))
                return data is Point3d p3 ? new Vector3d(p3) : null;
            if (type == typeof(Line))
                return data switch
                {
                    LineCurve lc => lc.Line,
                    Curve c when c.IsLinear() => new Line(c.PointAtStart, c.PointAtEnd),
                    _ => null
                };
            if (type == typeof(Polyline))
                return data switch
                {
                    Line l => new Polyline(new[] { l.From, l.To }),
                    Curve c when c.TryGetPolyline(out Polyline pl) => pl,
                    _ => null
                };
            if (type == typeof(Plane))
                return data switch
                {
                    Point3d p => new Plane(p, Vector3d.ZAxis),
                    _ => null
                };
            if (typeof(Curve).IsAssignableFrom(type) || typeof(GeometryBase).IsAssignableFrom(type))
            {
                object? geometry = data switch
                {
                    Line l => new LineCurve(l),
                    Polyline pl => new PolylineCurve(pl),
                    Arc a => new ArcCurve(a),
                    Circle c => new ArcCurve(c),
                    Point3d p => new Point(p),
                    _ => null
                };
                return geometry is not null && type.IsInstanceOfType(geometry) ? geometry : null;
            }
            return null;
        }

        private static Color? ParseColour(string text)
        {
            var parts = text.Trim().Trim('"').Split(',');
            if (parts.Length is 3 or 4 && parts.All(p => int.TryParse(p.Trim(), out var v) && v is >= 0 and <= 255))
            {
                var v = parts.Select(p => int.Parse(p.Trim())).ToArray();
                return v.Length == 3 ? Color.FromArgb(v[0], v[1], v[2]) : Color.FromArgb(v[0], v[1], v[2], v[3]);
            }
            var named = Color.FromName(text.Trim());
            return named.IsKnownColor ? named : null;
        }
    }
}
