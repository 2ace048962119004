// Stand-in for the Revit API's geometry (Autodesk.Revit.DB.XYZ, Curve, Line, Arc): points and
// vectors in internal units (feet), bound lines and three-point arcs.
namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
        public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public XYZ Normalize()
        {
            double length = GetLength();
            return length > 0 ? this / length : this;
        }

        /// <summary>This vector turned by angle (radians) about the unit axis, counter-clockwise seen from its tip.</summary>
        internal XYZ Rotate(XYZ axis, double angle)
            => this * Math.Cos(angle) + axis.CrossProduct(this) * Math.Sin(angle) + axis * (axis.DotProduct(this) * (1 - Math.Cos(angle)));

        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator /(XYZ a, double s) => new(a.X / s, a.Y / s, a.Z / s);

        public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
    }

    public abstract class Curve
    {
        /// <summary>Shorter curves can not be made.</summary>
        internal const double ShortCurveTolerance = 1e-6;

        public abstract XYZ GetEndPoint(int index);

        /// <summary>Unit direction of travel at an end (0 start, 1 end).</summary>
        internal abstract XYZ Tangent(int index);

        /// <summary>Points that, lying in a plane, put the whole curve in it.</summary>
        internal abstract IEnumerable<XYZ> DefiningPoints();
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;

        private Line(XYZ start, XYZ end)
        {
            _start = start; _end = end;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
                throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2);
        }

        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        internal override XYZ Tangent(int index) => (_end - _start).Normalize();
        internal override IEnumerable<XYZ> DefiningPoints() => new[] { _start, _end };
        public override string ToString() => $"Line {_start} - {_end}";
    }

    public class Arc : Curve
    {
        private readonly XYZ _start, _end, _middle;

        private Arc(XYZ start, XYZ end, XYZ middle, XYZ center, XYZ normal)
        {
            _start = start; _end = end; _middle = middle;
            Center = center; Normal = normal; Radius = start.DistanceTo(center);
        }

        public XYZ Center { get; }
        public double Radius { get; }
        /// <summary>The arc runs counter-clockwise about its normal.</summary>
        public XYZ Normal { get; }

        /// <summary>The arc from end0 to end1 through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var ab = pointOnArc - end0;
            var ac = end1 - end0;
            var n = ab.CrossProduct(ac);
            double n2 = n.DotProduct(n);
            if (Math.Min(ab.GetLength(), ac.GetLength()) < ShortCurveTolerance || n2 < 1e-24)
                throw new ArgumentException("The points are coincident or collinear - no arc passes through them.");
            var center = end0 + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n2);
            return new Arc(end0, end1, pointOnArc, center, n.Normalize());
        }

        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        internal override XYZ Tangent(int index) => Normal.CrossProduct(GetEndPoint(index) - Center).Normalize();
        internal override IEnumerable<XYZ> DefiningPoints() => new[] { _start, _middle, _end };
        public override string ToString() => $"Arc {_start} - {_middle} - {_end}";
    }
}
