// Stand-in for the Revit API's Autodesk.Revit.DB.Structure: Rebar made from curves (shaped, with
// hook types and orientations, or free form) that keeps its curves and gives back its centre line
// with the hooks bent on, bar types with diameters and hook permissions, and hook types.
namespace Autodesk.Revit.DB.Structure
{
    public enum RebarStyle { Standard, StirrupTie }

    public enum RebarHookOrientation { Left, Right }

    public enum RebarFreeFormValidationResult { Success, InvalidLoop }

    public enum MultiplanarOption { IncludeAllMultiplanarCurves }

    /// <summary>A bar size: diameters in feet, and the hook types allowed on it.</summary>
    public class RebarBarType : Element
    {
        private readonly HashSet<ElementId> _permittedHooks = new();

        public RebarBarType(Document document, string name) : base(document, name)
            => AddParameter(BuiltInParameter.MATERIAL_ID_PARAM, "Material", StorageType.ElementId, ElementId.InvalidElementId);

        protected override bool UniqueName => true;

        public double BarModelDiameter { get; set; }
        public double StandardBendDiameter { get; set; }
        public double StandardHookBendDiameter { get; set; }
        public double StirrupTieBendDiameter { get; set; }

        public bool GetHookPermission(ElementId hookId) => _permittedHooks.Contains(hookId);

        public void SetHookPermission(ElementId hookId, bool permission)
        {
            bool old = _permittedHooks.Contains(hookId);
            Document.Change(() => Permit(hookId, old));
            Permit(hookId, permission);
        }

        private void Permit(ElementId hookId, bool permission)
        {
            if (permission) _permittedHooks.Add(hookId); else _permittedHooks.Remove(hookId);
        }
    }

    /// <summary>A hook: its bend angle (radians) and a straight tail of multiplier × bar diameter.</summary>
    public class RebarHookType : Element
    {
        private RebarStyle _style;

        private RebarHookType(Document document, double angle, double multiplier) : base(document)
        {
            HookAngle = angle;
            StraightLineMultiplier = multiplier;
        }

        protected override bool UniqueName => true;

        public double HookAngle { get; }
        public double StraightLineMultiplier { get; }

        public RebarStyle Style
        {
            get => _style;
            set
            {
                var old = _style;
                Document.Change(() => _style = old);
                _style = value;
            }
        }

        public static RebarHookType Create(Document doc, double angle, double multiplier)
        {
            doc.AssertModifiable();
            if (angle <= 0 || angle > Math.PI + 1e-9 || multiplier < 0)
                throw new ArgumentOutOfRangeException(nameof(angle), "A hook bends by more than 0 and at most 180 degrees, with a tail of zero or more diameters.");
            return new RebarHookType(doc, angle, multiplier);
        }
    }

    public class Rebar : Element
    {
        private const double Tolerance = 1e-6;
        private readonly List<Curve> _curves;
        private readonly RebarHookType?[] _hooks;
        private readonly RebarHookOrientation[] _orientations;

        private Rebar(Document document, RebarStyle style, RebarBarType barType, Element host, XYZ? normal, IEnumerable<Curve> curves,
                      RebarHookType? startHook, RebarHookType? endHook, RebarHookOrientation startOrient, RebarHookOrientation endOrient)
            : base(document)
        {
            Style = style;
            BarType = barType;
            Host = host;
            Normal = normal;
            _curves = curves.ToList();
            _hooks = new[] { startHook, endHook };
            _orientations = new[] { startOrient, endOrient };
            AddParameter(BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, "");
        }

        public RebarStyle Style { get; }
        public RebarBarType BarType { get; }
        public Element Host { get; }
        /// <summary>The normal of the bar's plane; null for a free-form bar.</summary>
        public XYZ? Normal { get; }

        public ElementId GetHookTypeId(int end) => _hooks[end]?.Id ?? ElementId.InvalidElementId;

        /// <summary>A shaped bar from contiguous curves in the plane of norm, hooks at its ends.</summary>
        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType? startHook, RebarHookType? endHook,
                                             Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient,
                                             RebarHookOrientation endHookOrient, bool useExistingShapeIfPossible, bool createNewShape)
        {
            CheckInputs(doc, barType, host, curves);
            if (!Contiguous(curves))
                throw new ArgumentException("The curves are not contiguous.", nameof(curves));
            var n = norm.Normalize();
            var origin = curves[0].GetEndPoint(0);
            if (n.GetLength() == 0 || curves.SelectMany(c => c.DefiningPoints()).Any(p => Math.Abs((p - origin).DotProduct(n)) > Tolerance))
                throw new ArgumentException("The curves do not lie in the plane of the normal.", nameof(norm));
            foreach (var hook in new[] { startHook, endHook })
                if (hook is not null && (hook.Document != doc || !barType.GetHookPermission(hook.Id)))
                    throw new ArgumentException($"Hook type \"{hook.Name}\" is not permitted on bar type \"{barType.Name}\".");
            return new Rebar(doc, style, barType, host, n, curves, startHook, endHook, startHookOrient, endHookOrient);
        }

        /// <summary>A free-form bar along each set of curves; null, with the reason, when a set is not contiguous.</summary>
        public static Rebar? CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<IList<Curve>> curves,
                                            out RebarFreeFormValidationResult error)
        {
            CheckInputs(doc, barType, host, curves.SelectMany(c => c).ToList());
            if (!curves.All(Contiguous))
            {
                error = RebarFreeFormValidationResult.InvalidLoop;
                return null;
            }
            error = RebarFreeFormValidationResult.Success;
            return new Rebar(doc, RebarStyle.Standard, barType, host, null, curves.SelectMany(c => c), null, null,
                             RebarHookOrientation.Left, RebarHookOrientation.Left);
        }

        /// <summary>The bar's curves from start to end, the hooks (bend arc and tail) added unless suppressed.</summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
                                                MultiplanarOption multiplanarOption, int barPositionIndex)
        {
            var body = _curves.ToList();
            if (suppressHooks) return body;
            var start = HookCurves(0, body, suppressBendRadius);
            var end = HookCurves(1, body, suppressBendRadius);
            return start.Concat(body).Concat(end).ToList();
        }

        /// <summary>
        /// A hooked end's curve reaches the outer face of the hook's bend (out to out), so the hook
        /// leaves the bar R + d/2 back from that end, where the body line is trimmed: it bends by its
        /// angle about the normal (Left: counter-clockwise seen from the normal, Right: clockwise) with
        /// the bar type's hook bend radius R, and runs on straight for multiplier × bar diameter d.
        /// Curves run from the start of the bar towards its end.
        /// </summary>
        private IEnumerable<Curve> HookCurves(int end, List<Curve> body, bool suppressBendRadius)
        {
            var hook = _hooks[end];
            if (hook is null || Normal is null) return Array.Empty<Curve>();
            double d = BarType.BarModelDiameter;
            double r = 0.5 * (d + (Style == RebarStyle.StirrupTie ? BarType.StirrupTieBendDiameter : BarType.StandardHookBendDiameter));
            double angle = (_orientations[end] == RebarHookOrientation.Left ? 1 : -1) * hook.HookAngle;
            var leaving = end == 0 ? -body[0].Tangent(0) : body[^1].Tangent(1);
            var barEnd = (end == 0 ? body[0].GetEndPoint(0) : body[^1].GetEndPoint(1)) - leaving * (r + 0.5 * d);
            if (end == 0) body[0] = Line.CreateBound(barEnd, body[0].GetEndPoint(1));
            else body[^1] = Line.CreateBound(body[^1].GetEndPoint(0), barEnd);
            var side = Normal.CrossProduct(leaving).Normalize() * Math.Sign(angle);
            var curves = new List<Curve>();
            var bendEnd = barEnd;
            if (!suppressBendRadius && r > Curve.ShortCurveTolerance)
            {
                var center = barEnd + side * r;
                bendEnd = center + (barEnd - center).Rotate(Normal, angle);
                var middle = center + (barEnd - center).Rotate(Normal, angle / 2);
                curves.Add(end == 0 ? Arc.Create(bendEnd, barEnd, middle) : Arc.Create(barEnd, bendEnd, middle));
            }
            var tip = bendEnd + leaving.Rotate(Normal, angle) * (hook.StraightLineMultiplier * d);
            if (tip.DistanceTo(bendEnd) > Curve.ShortCurveTolerance)
                curves.Add(end == 0 ? Line.CreateBound(tip, bendEnd) : Line.CreateBound(bendEnd, tip));
            if (end == 0) curves.Reverse();
            return curves;
        }

        private static void CheckInputs(Document doc, RebarBarType barType, Element host, IList<Curve> curves)
        {
            doc.AssertModifiable();
            if (barType is null || host is null)
                throw new ArgumentNullException(barType is null ? nameof(barType) : nameof(host));
            if (barType.Document != doc || host.Document != doc || !barType.IsValidObject || !host.IsValidObject)
                throw new ArgumentException("Bar type and host must be elements of the document.");
            if (curves.Count == 0)
                throw new ArgumentException("No curves given.", nameof(curves));
        }

        private static bool Contiguous(IList<Curve> curves)
            => curves.Count > 0 && Enumerable.Range(1, curves.Count - 1)
                .All(i => curves[i - 1].GetEndPoint(1).DistanceTo(curves[i].GetEndPoint(0)) <= Tolerance);
    }
}
