using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RhinoInside.Revit.Convert.Geometry;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using XYZ = Autodesk.Revit.DB.XYZ;
using Curve = Autodesk.Revit.DB.Curve;
using Line = Autodesk.Revit.DB.Line;
using Plane = Rhino.Geometry.Plane;

namespace GH_Bridge.Revit
{
    /// <summary>
    /// Builds Revit Rebar from Rhino polylines and curves. Planar shapes are
    /// built with Rebar.CreateFromCurves; open shapes that fail fall back to
    /// a free-form Rebar.
    /// </summary>
    internal static class RebarCurveBuilder
    {
        /// <summary>1 mm, the planarity limit.</summary>
        private const double PlanarityToleranceMm = 1.0;

        /// <summary>
        /// Corners that turn by less than this are removed by Clean. Its cosine is about 0.9999985.
        /// </summary>
        private const double CollinearAngleDeg = 0.1;

        // ------------------------------------------------------------- polyline

        public static Rebar CreateFromPolyline(
            Document doc, Element host, RebarBarType barType, Polyline pts, out string error)
        {
            error = null;
            if (pts == null || pts.Count < 2)
            {
                error = "needs at least 2 points";
                return null;
            }

            // With no Rhino document open, the tolerance falls back to 0.001 model units.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            var pl = Clean(pts, tol, out bool closed);
            if (pl.Count < 2)
            {
                error = "points are degenerate - all points coincide";
                return null;
            }

            // ----- the shape plane
            if (!TryGetNormal(pl, tol, out var normal, out var plane, out var deviation, out error))
                return null;

            // An invalid plane means the bar is already a straight line.
            double deviationMm = plane.IsValid ? ToMm(deviation) : 0.0;

            // Build on the plane's best fit - every point.
            if (plane.IsValid && deviationMm <= PlanarityToleranceMm)
                for (int i = 0; i < pl.Count; i++)
                    pl[i] = plane.ClosestPoint(pl[i]);

            var n = GeometryEncoder.ToXYZ(normal);

            // ----- the body
            var legs = new List<Curve>();
            for (int i = 0; i < pl.Count - 1; i++)
                legs.Add(GeometryEncoder.ToLine(new Rhino.Geometry.Line(pl[i], pl[i + 1])));

            // A straight bar has an invalid plane and zero deviation, so it also counts as planar.
            bool planar = deviationMm <= PlanarityToleranceMm;

            // ----- Revit's leg-length rule
            // Each leg must be longer than the bend(s) built on its ends, so
            // check before calling in - Revit's own message gives no numbers.
            if (planar && !CheckLegs(pl, closed, barType, out error))
                return null;

            // Shaped creation is tried only on planar shapes, and only open shapes fall back to
            // free form. A closed non-planar polyline therefore always fails here.
            string firstError = null;
            Rebar result = planar
                ? TryCreateShaped(doc, host, barType, n, legs, closed, ref firstError)
                : null;
            if (result == null && !closed)
                result = TryCreateFreeForm(doc, host, barType, legs, ref firstError);

            if (result != null)
                return result;

            string planarNote = planar
                ? string.Empty
                : $", non-planar: deviates up to {deviationMm:0.##} mm from its best-fit plane";
            // The first Revit message is kept and the shape summary appended, e.g. "... [4
            // segment(s), closed, shortest 150 mm, sharpest bend 90°]".
            error = $"{firstError ?? "Revit returned no rebar"} [{Describe(pl, closed, tol)}{planarNote}]";
            return null;
        }

        // ------------------------------------------------------ arbitrary curve

        /// <summary>
        /// Builds a Rebar from a Rhino curve. A curve that is a polyline takes
        /// the point path; any other curve is split into lines and arcs and
        /// tried on its fitted plane first, then as a free-form bar.
        /// </summary>
        public static Rebar CreateFromCurve(
            Document doc, Element host, RebarBarType barType, Rhino.Geometry.Curve curve, out string error)
        {
            error = null;
            if (curve == null || !curve.IsValid)
            {
                error = "curve is null or invalid";
                return null;
            }

            // A straight multi-segment curve collapses to its corner points.
            if (curve.TryGetPolyline(out var pl))
                return CreateFromPolyline(doc, host, barType, pl, out error);

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            var segs = ToLinesAndArcs(curve, tol);
            if (segs.Count == 0)
            {
                error = "curve could not be split into lines and arcs";
                return null;
            }

            // ----- the shape plane, fitted to samples along every segment
            var samples = new List<Point3d>();
            foreach (var seg in segs)
            {
                foreach (double u in new[] { 0.0, 0.25, 0.5, 0.75, 1.0 })
                    samples.Add(seg.PointAtNormalizedLength(u));
            }
            bool closed = curve.IsClosed;
            Plane plane = Plane.Unset;
            // MaxValue makes a failed plane fit count as non-planar.
            double deviation = double.MaxValue;
            if (Plane.FitPlaneToPoints(
                    samples,
                    out var fitted, out double maxDeviation) == PlaneFitResult.Success)
            {
                plane = fitted;
                // Unlike the polyline path, the deviation here is already in millimetres.
                deviation = ToMm(maxDeviation);
            }

            bool planar = plane.IsValid && deviation <= PlanarityToleranceMm;

            string firstError = null;
            Rebar result = null;

            // Pass 1 - flattened onto the fit plane, as a shaped bar.
            if (planar)
            {
                // A conversion error is reported only when no earlier error was recorded.
                var flat = ToRevitCurves(segs, plane, tol, out string flatErr);
                if (flat != null)
                    result = TryCreateShaped(
                        doc, host, barType,
                        GeometryEncoder.ToXYZ(plane.Normal), flat, closed, ref firstError);
                else if (firstError == null)
                    firstError = flatErr;
            }

            // Pass 2 - the curve as it is, with no plane set.
            if (result == null)
            {
                // Unlike the polyline path, this pass also runs for closed curves.
                var unprojected = ToRevitCurves(
                    segs, Plane.Unset, tol, out string unprojectedErr);
                if (unprojected != null)
                    result = TryCreateFreeForm(
                        doc, host, barType, unprojected, ref firstError);
                else if (firstError == null)
                    firstError = unprojectedErr;
            }

            if (result != null)
                return result;

            // Every segment is a line or an arc, so the non-linear segments are the arcs.
            int arcs = segs.Count(s => !s.IsLinear(tol));
            string planarNote = planar
                ? "planar"
                : $"non-planar: deviates up to {deviation:0.##} mm from its best-fit plane";
            error = $"{firstError ?? "Revit returned no rebar"} " +
                    $"[{segs.Count} segment(s) ({arcs} arc(s)), " +
                    $"{(closed ? "closed" : "open")}, " +
                    $"length {ToMm(curve.GetLength()):0} mm, {planarNote}]";
            return null;
        }

        /// <summary>
        /// Build a Rebar whose hooked ends carry Revit hook types of the given
        /// angle and end extension. An end is hooked when its angle is a
        /// number; its first (or last) point is then the hook tip and is
        /// dropped from the body. Both hook orientations start Left; an end
        /// that reads back pointing away from its hook leg is flipped and the
        /// bar built once more.
        /// </summary>
        public static Rebar CreateWithHookTypes(
            Document doc, Element host, RebarBarType barType, Polyline pts,
            double startAngle, double startExt, double endAngle, double endExt,
            bool stirrup, out string error)
        {
            error = null;
            // NaN marks an end with no hook.
            bool hasStart = !double.IsNaN(startAngle);
            bool hasEnd = !double.IsNaN(endAngle);
            if (!hasStart && !hasEnd)
            {
                error = "no hooks";
                return null;
            }
            // The built-in hook types span 90 to 180 degrees only.
            if ((hasStart && (startAngle < 89.5 || startAngle > 180.5)) ||
                (hasEnd && (endAngle < 89.5 || endAngle > 180.5)))
            {
                error = "Revit hook types are used for 90-180 degree hooks only";
                return null;
            }

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // Only repeated points are dropped, each compared with its input neighbour. Collinear
            // corners stay, because the hook tips sit at the first and last points.
            var all = pts
                .Where((q, i) => i == 0 || q.DistanceTo(pts[i - 1]) > tol)
                .Select(GeometryEncoder.ToXYZ).ToList();
            int firstBody = hasStart ? 1 : 0;
            int lastBody = hasEnd ? all.Count - 2 : all.Count - 1;
            // Passing this check guarantees at least three points, so all[2] and all[k - 3] below
            // exist. Example: four points with both hooks give body indices 1 to 2, one body leg.
            if (lastBody - firstBody < 1)
            {
                error = "the bar has no body between its hooks";
                return null;
            }
            var style = stirrup ? RebarStyle.StirrupTie : RebarStyle.Standard;
            // R = (bend diameter + bar diameter) / 2 - the bend radius of the
            // bar's centreline.
            double bendDiameter = stirrup
                ? barType.StirrupTieBendDiameter
                : barType.StandardHookBendDiameter;
            double d = barType.BarModelDiameter;
            // Example: a bend diameter of 96 mm and a 16 mm bar give R = 56 mm.
            double r = 0.5 * (bendDiameter + d);

            var body = all.GetRange(firstBody, lastBody - firstBody + 1);
            // The hook segments are dropped: the hook carries the bend.
            XYZ startTangent = null;
            XYZ endTangent = null;
            if (hasStart)
            {
                // This points from the hook corner out to the hook tip. The read-back hook leg
                // must match this direction.
                startTangent = (all[0] - all[1]).Normalize();
                // The body end is moved off the drawn corner so that the hook's own bend reaches
                // it; see HookBodyPoint.
                body[0] = HookBodyPoint(all[1], (all[2] - all[1]).Normalize(), startAngle, r, d);
            }
            if (hasEnd)
            {
                int k = all.Count;
                endTangent = (all[k - 1] - all[k - 2]).Normalize();
                body[^1] = HookBodyPoint(all[k - 2], (all[k - 3] - all[k - 2]).Normalize(), endAngle, r, d);
            }

            // Body planarity orientates the bend plane; a bar whose whole
            // body is collinear does not constrain it at all, its hook legs
            // alone have to.
            XYZ n = null;
            // The normal comes from the first body corner that is not straight ahead. The 1e-9
            // limit applies to the length of the unnormalised cross product.
            var bodyDir = (body[^1] - body[0]).Normalize();
            for (int i = 1; i < body.Count - 1 && n == null; i++)
            {
                var c = (body[i] - body[0]).CrossProduct(body[i + 1] - body[i]);
                if (c.GetLength() > 1e-9)
                    n = c.Normalize();
            }
            // The start hook is tried first, so it decides the normal when both hooks could.
            foreach (var hookTangent in new[] { startTangent, endTangent })
            {
                if (n == null && hookTangent != null)
                {
                    var c = bodyDir.CrossProduct(hookTangent);
                    if (c.GetLength() > 1e-6)
                        n = c.Normalize();
                }
            }
            // A straight body whose hook legs run along it (180° hooks) lies in any plane through
            // it: a perpendicular will do, taken from Z unless the bar is vertical.
            if (n == null)
            {
                var c = bodyDir.CrossProduct(new XYZ(0, 0, 1));
                if (c.GetLength() <= 1e-6) c = bodyDir.CrossProduct(new XYZ(1, 0, 0));
                if (c.GetLength() > 1e-6) n = c.Normalize();
            }
            if (n == null)
            {
                error = "could not find the plane of the hooks";
                return null;
            }

            var curves = new List<Curve>();
            for (int i = 0; i < body.Count - 1; i++)
            {
                // HookBodyPoint can pull a short body end onto or past its neighbour, leaving a
                // zero-length or reversed leg.
                if (body[i].DistanceTo(body[i + 1]) < 1e-6
                    || (body[i + 1] - body[i]).DotProduct(all[firstBody + i + 1] - all[firstBody + i]) <= 0)
                {
                    error = "the body is too short for its hooks";
                    return null;
                }
                curves.Add(Line.CreateBound(body[i], body[i + 1]));
            }

            RebarHookType sh = null;
            RebarHookType eh = null;
            // Hook types are committed in their own subtransaction, so rolling back a failed bar
            // attempt below keeps them.
            using (var tx = new SubTransaction(doc))
            {
                tx.Start();
                try
                {
                    sh = hasStart ? FindOrCreateHookType(doc, startAngle, startExt, style) : null;
                    eh = hasEnd ? FindOrCreateHookType(doc, endAngle, endExt, style) : null;
                    // A hook can only bend a bar its type permits.
                    foreach (var h in new[] { sh, eh })
                        if (h != null && !barType.GetHookPermission(h.Id))
                            barType.SetHookPermission(h.Id, true);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    error = ex.Message;
                    return null;
                }
            }

            // The side that Left gives is not predicted here. It is checked on the read-back bar
            // and flipped if wrong.
            var startOrient = RebarHookOrientation.Left;
            var endOrient = RebarHookOrientation.Left;

            // Attempt 0 uses Left/Left; attempt 1 flips only the ends that read back wrong. A
            // second mismatch gives up.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                using (var tx = new SubTransaction(doc))
                {
                    tx.Start();
                    try
                    {
                        // The last two arguments are Revit's use-existing-shape and
                        // create-new-shape flags.
                        var rb = Rebar.CreateFromCurves(
                            doc, style, barType, sh, eh, host, n, curves,
                            startOrient, endOrient, true, true);
                        if (rb == null)
                        {
                            tx.RollBack();
                            error = "Revit returned no rebar";
                            return null;
                        }
                        // Regenerate so that the centerline read back includes the hooks just
                        // applied.
                        doc.Regenerate();
                        // Each hooked end must read back pointing along its requested hook leg.
                        var readback = rb.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                        // Curves are read back with hooks and bend radii kept, so the first and
                        // last curves are the hook tails. A dot product of 0.99 allows about 8
                        // degrees between a tail and its drawn hook leg.
                        bool startOk = !hasStart || Tail(readback[0], true).DotProduct(startTangent) > 0.99;
                        bool endOk = !hasEnd || Tail(readback[^1], false).DotProduct(endTangent) > 0.99;
                        if (startOk && endOk)
                        {
                            tx.Commit();
                            return rb;
                        }
                        // Rolling back discards the mis-oriented bar before the retry; the hook
                        // types stay committed.
                        tx.RollBack();
                        if (!startOk) startOrient = Opposite(startOrient);
                        if (!endOk) endOrient = Opposite(endOrient);
                    }
                    catch (Exception ex)
                    {
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        error = ex.Message;
                        return null;
                    }
                }
            }
            error = "the hook directions could not be matched";
            return null;
        }

        /// <summary>Direction of travel into an end of the bar, leaving it.</summary>
        private static XYZ Tail(Curve c, bool atStart)
        {
            // At the start the vector runs from the curve's second end to its first. Both ends
            // therefore give the direction leaving the bar.
            return (atStart
                ? c.GetEndPoint(0) - c.GetEndPoint(1)
                : c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
        }

        private static RebarHookOrientation Opposite(RebarHookOrientation o)
        {
            return o == RebarHookOrientation.Left
                ? RebarHookOrientation.Right : RebarHookOrientation.Left;
        }

        /// <summary>
        /// The body endpoint for a hooked end: the hook corner moved against
        /// <paramref name="inward"/> by R plus half the bar diameter, less the
        /// bend's tangent length R·tan(angle / 2) for hooks under 180 degrees.
        /// </summary>
        private static XYZ HookBodyPoint(XYZ cornerPoint, XYZ inward, double angleDeg, double r, double d)
        {
            // Near 180 degrees tan(angle / 2) diverges, so a 180 degree hook uses R + d/2 alone.
            // Example with R = 56 mm and d = 16 mm: 90 degrees gives 8 mm and 180 degrees gives 64
            // mm, both past the corner. 135 degrees gives 8 − 135.2 = −127.2 mm, so the point
            // moves along inward instead.
            double len = angleDeg > 179.5
                ? r + 0.5 * d
                : r + 0.5 * d - r * Math.Tan(RhinoMath.ToRadians(angleDeg) / 2.0);
            return cornerPoint - inward * len;
        }

        /// <summary>
        /// Reuse any model hook type with the same angle, end-extension
        /// multiplier and style, else create one with this importer's name -
        /// Revit does not let two hook types share a name.
        /// </summary>
        private static RebarHookType FindOrCreateHookType(
            Document doc, double angleDeg, double multiplier, RebarStyle style)
        {
            // HookAngle is in radians, and 1e-3 rad is about 0.06 degrees. The multiplier must
            // agree within 0.05.
            double angle = RhinoMath.ToRadians(angleDeg);
            // Types named by this importer sort last, so a matching user type is preferred.
            // OrderBy keeps the collector order among equals.
            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(RebarHookType))
                .Cast<RebarHookType>()
                .Where(h => h.Style == style
                         && Math.Abs(h.HookAngle - angle) < 1e-3
                         && Math.Abs(h.StraightLineMultiplier - multiplier) < 0.05)
                .OrderBy(h => h.Name.StartsWith("GH_Bridge") ? 1 : 0)
                .FirstOrDefault();
            if (existing != null)
                return existing;

            var ht = RebarHookType.Create(doc, angle, multiplier);
            ht.Style = style;
            // Example: 135 degrees, multiplier 6, standard gives "GH_Bridge 135° 6d Standard".
            string baseName = $"GH_Bridge {angleDeg:0.#}° {multiplier:0.#}d {(style == RebarStyle.StirrupTie ? "Stirrup" : "Standard")}";
            var taken = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Select(e => e.Name));
            string name = baseName;
            // A name already taken gets a suffix: "(2)", "(3)" and so on.
            for (int i = 2; taken.Contains(name); i++)
                name = $"{baseName} ({i})";
            ht.Name = name;
            return ht;
        }

        private static Rebar TryCreateShaped(
            Document doc, Element host, RebarBarType barType,
            XYZ normal, IList<Curve> curves, bool closed, ref string firstError)
        {
            // Closed shapes are tried as stirrups or ties first, then as standard bars.
            var style = closed ? RebarStyle.StirrupTie : RebarStyle.Standard;
            // The two flags fill CreateFromCurves' use-existing-shape and create-new-shape
            // parameters. The second combination skips matching an existing shape.
            var combos = new List<(RebarStyle style, bool useExistingShape, bool createNewShape)>
            {
                (style, true, true),
                (style, false, true),
            };
            if (closed)
                combos.Add((RebarStyle.Standard, false, true));

            foreach (var (st, useExistingShape, createNewShape) in combos)
            {
                // Each attempt has its own subtransaction, so a failed one leaves nothing in the
                // document.
                using var tx = new SubTransaction(doc);
                tx.Start();
                try
                {
                    var rb = Rebar.CreateFromCurves(
                        doc, st, barType,
                        null, null,
                        host, normal, curves,
                        RebarHookOrientation.Left,
                        RebarHookOrientation.Left,
                        useExistingShape, createNewShape);
                    if (rb != null)
                    {
                        tx.Commit();
                        return rb;
                    }
                    tx.RollBack();
                }
                catch (Exception ex)
                {
                    // Only the first exception message is kept, even if later combinations fail
                    // differently.
                    if (firstError == null) firstError = ex.Message;
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                }
            }
            return null;
        }

        private static Rebar TryCreateFreeForm(
            Document doc, Element host, RebarBarType barType,
            IList<Curve> curves, ref string firstError)
        {
            using (var tx = new SubTransaction(doc))
            {
                tx.Start();
                try
                {
                    var loops = new List<IList<Curve>> { curves };
                    var rb = Rebar.CreateFreeForm(doc, barType, host, loops,
                        out RebarFreeFormValidationResult status);
                    // A bar returned with a non-success status is rolled back as well.
                    if (rb != null && status == RebarFreeFormValidationResult.Success)
                    {
                        tx.Commit();
                        return rb;
                    }
                    if (firstError == null)
                        firstError = $"free form: {status}";
                    tx.RollBack();
                }
                catch (Exception ex)
                {
                    if (firstError == null) firstError = "free form: " + ex.Message;
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                }
            }
            return null;
        }

        /// <summary>
        /// Split a Rhino curve into segments Revit accepts: lines and arcs are
        /// kept (a closed one halved at its mid parameter), anything else is
        /// approximated with arcs and lines to the given tolerance.
        /// </summary>
        private static List<Rhino.Geometry.Curve> ToLinesAndArcs(Rhino.Geometry.Curve curve, double tol)
        {
            var result = new List<Rhino.Geometry.Curve>();

            // Convert segment by segment, so lines and arcs stay as drawn.
            var pieces = curve.DuplicateSegments();
            if (pieces == null || pieces.Length == 0)
                pieces = new Rhino.Geometry.Curve[] { curve };

            foreach (var piece in pieces)
            {
                // Pieces within tolerance are skipped; ToRevitCurves starts each segment at the
                // previous end anyway.
                if (piece == null || piece.GetLength() <= tol) continue;
                if (piece.IsLinear(tol) || piece.IsArc(tol))
                {
                    // A closed line or arc has coinciding ends, which a Revit arc built from two
                    // ends and a midpoint cannot express. It is therefore split into two.
                    var halves = piece.IsClosed ? piece.Split(piece.Domain.Mid) : null;
                    if (halves != null && halves.Length == 2)
                        result.AddRange(halves);
                    else
                        result.Add(piece);
                    continue;
                }

                // Pieces that are neither lines nor arcs are approximated within tol, using a 1
                // degree angle tolerance.
                var arcsLines = piece.ToArcsAndLines(tol,
                    RhinoMath.DefaultAngleTolerance, 0.0, 0.0);
                var fragments = arcsLines?.DuplicateSegments();
                if (fragments != null && fragments.Length > 0)
                    result.AddRange(fragments.Where(s => s != null && s.GetLength() > tol));
            }
            return result;
        }

        /// <summary>
        /// Revit lines and arcs for the segments, chained end to end and
        /// projected onto the plane when it is valid; a last segment that
        /// returns to the start closes on it exactly.
        /// </summary>
        private static List<Curve> ToRevitCurves(
            List<Rhino.Geometry.Curve> segs, Plane plane, double tol, out string error)
        {
            error = null;
            var curves = new List<Curve>();

            // With Plane.Unset the points pass through unchanged, as pass 2 needs.
            Point3d P(Point3d p) => plane.IsValid ? plane.ClosestPoint(p) : p;

            // Each segment starts at the previous computed end. This keeps the chain continuous
            // even when projection or gaps within tolerance move the ends.
            var prevEnd = P(segs[0].PointAtStart);
            for (int i = 0; i < segs.Count; i++)
            {
                var sc = segs[i];
                var e = P(sc.PointAtEnd);
                // A last segment ending within tol of the start is snapped onto it exactly, so the
                // loop closes.
                if (i == segs.Count - 1 && !sc.IsClosed
                    && segs[0].PointAtStart.DistanceTo(sc.PointAtEnd) <= tol)
                {
                    e = P(segs[0].PointAtStart);
                }

                try
                {
                    if (sc.IsLinear(tol))
                    {
                        curves.Add(Line.CreateBound(
                            GeometryEncoder.ToXYZ(prevEnd), GeometryEncoder.ToXYZ(e)));
                    }
                    else
                    {
                        // The arc passes through the projected point at half the Rhino segment's
                        // length.
                        curves.Add(Autodesk.Revit.DB.Arc.Create(
                            GeometryEncoder.ToXYZ(prevEnd), GeometryEncoder.ToXYZ(e),
                            GeometryEncoder.ToXYZ(P(sc.PointAtNormalizedLength(0.5)))));
                    }
                }
                catch (Exception ex)
                {
                    error = $"segment {i} ({ToMm(sc.GetLength()):0.#} mm) could not be converted: {ex.Message}";
                    return null;
                }

                prevEnd = e;
            }
            return curves;
        }

        // ----------------------------------------------------------------- core

        /// <summary>
        /// Drop repeated points and collinear corners. A polyline whose ends
        /// meet is marked closed and its last point snapped to the first.
        /// </summary>
        private static List<Point3d> Clean(Polyline pts, double tol, out bool closed)
        {
            var pl = new List<Point3d>();
            foreach (var p in pts)
            {
                // Each point is compared with the last kept point, so a run of close points
                // collapses to its first.
                if (pl.Count == 0 || pl[pl.Count - 1].DistanceTo(p) > tol)
                    pl.Add(p);
            }

            // More than three points are required: a triangle needs its three corners plus the
            // repeated start.
            closed = pl.Count > 3 && pl[0].DistanceTo(pl[pl.Count - 1]) <= tol;
            if (closed)
                pl[pl.Count - 1] = pl[0];

            double cos = Math.Cos(RhinoMath.ToRadians(CollinearAngleDeg));
            // Walking backwards keeps the unvisited indices valid after RemoveAt. The first and
            // last points are never removed, even on a closed shape.
            for (int i = pl.Count - 2; i >= 1; i--)
            {
                var a = pl[i] - pl[i - 1];
                var b = pl[i + 1] - pl[i];
                // Only near straight-ahead corners go. A reversal has a dot product near −1 and
                // stays.
                if (a.Unitize() && b.Unitize() && a * b >= cos)
                    pl.RemoveAt(i);
            }
            return pl;
        }

        /// <summary>
        /// The shape-plane normal; false with <paramref name="error"/> set
        /// when the points are degenerate.
        /// </summary>
        private static bool TryGetNormal(List<Point3d> pts, double tol,
            out Vector3d normal, out Plane plane, out double deviation, out string error)
        {
            error = null;
            deviation = 0.0;
            plane = Plane.Unset;

            // Three or more points take a fitted plane.
            var chord = pts[pts.Count - 1] - pts[0];
            // Two points cannot define a plane, so the fit is skipped for them.
            if (pts.Count != 2 &&
                Plane.FitPlaneToPoints(pts, out var fitted, out double maxDeviation)
                    == PlaneFitResult.Success)
            {
                plane = fitted;
                deviation = maxDeviation;               // largest distance from the plane, model units
                normal = fitted.Normal;
                return true;
            }

            if (!chord.IsValid || chord.Length <= tol)
            {
                normal = Vector3d.Unset;
                error = "points are degenerate - all points coincide";
                return false;
            }
            chord.Unitize();

            // A straight bar: any perpendicular normal will do, taken from Z
            // unless the bar is vertical.
            normal = Vector3d.CrossProduct(chord, Vector3d.ZAxis);
            if (normal.IsTiny()) normal = Vector3d.CrossProduct(chord, Vector3d.XAxis);
            if (normal.IsTiny())
            {
                error = "could not compute a shape-plane normal for this straight bar";
                return false;
            }
            normal.Unitize();
            return true;
        }

        /// <summary>
        /// Reject a leg whose bends are longer than the leg: Revit then fails
        /// at transaction commit with nothing but "there is a problem with one
        /// or more of the supplied curves", and the user cannot tell which leg
        /// to lengthen or which bar type to pick.
        /// </summary>
        private static bool CheckLegs(
            List<Point3d> pts, bool closed, RebarBarType barType, out string error)
        {
            error = null;
            int n = pts.Count;
            // Fewer than three points means no bend, so there is nothing to check.
            if (n < 3)
                return true;
            double bendDiameter = closed
                ? barType.StirrupTieBendDiameter
                : barType.StandardBendDiameter;
            // This is the centreline bend radius, in Revit internal units like the bar type's
            // diameters.
            double radius = 0.5 * (bendDiameter + barType.BarModelDiameter);
            if (radius <= 0.0)
                return true;

            var shorten = new double[n - 1];
            for (int i = 1; i < n - 1; i++)
            {
                var u = pts[i] - pts[i - 1];
                var v = pts[i + 1] - pts[i];
                if (!u.Unitize() || !v.Unitize())
                    continue;
                // Each bend takes its tangent length R·tan(θ/2) from both adjacent legs, θ being
                // the turn. Example: R = 56 mm and a 90 degree turn take 56 mm from each leg.
                double shortening = radius * Math.Tan(0.5 * Vector3d.VectorAngle(u, v));
                // A leg between two bends must hold both. With R = 56 mm and 90 degree turns at
                // both ends, it needs 112 mm.
                shorten[i - 1] += shortening;
                shorten[i] += shortening;
            }

            for (int i = 0; i < n - 1; i++)
            {
                // The leg is converted to internal units to match the bend radius.
                double leg = GeometryEncoder.ToInternalLength(pts[i].DistanceTo(pts[i + 1]));
                // The 1e-9 relative slack lets a leg exactly as long as its bends pass.
                if (shorten[i] <= leg * (1.0 + 1e-9))
                    continue;
                error = $"segment {i + 1} of {n - 1} is {FtToMm(leg):0.#} mm but its bend(s) " +
                        $"need {FtToMm(shorten[i]):0.#} mm " +
                        $"(bend radius {FtToMm(radius):0.#} mm = (bend diameter " +
                        $"{FtToMm(bendDiameter):0.#} " +
                        $"+ bar {FtToMm(barType.BarModelDiameter):0.#}) / 2, bar type " +
                        $"\"{barType.Name}\"): lengthen that leg or use a smaller bar";
                return false;
            }
            return true;
        }

        private static double FtToMm(double internalLength)
        {
            return UnitUtils.ConvertFromInternalUnits(internalLength, UnitTypeId.Millimeters);
        }

        private static string Describe(List<Point3d> pts, bool closed, double tol)
        {
            int segments = pts.Count - 1;
            double shortest = double.MaxValue;
            for (int i = 0; i < segments; i++)
                shortest = Math.Min(shortest, pts[i].DistanceTo(pts[i + 1]));

            double sharpest = 0.0;
            // For a closed shape the corner at the start is included. Its next point is pts[1],
            // because the last point equals the first.
            for (int i = 1; i < pts.Count - (closed ? 0 : 1); i++)
            {
                var u = pts[i] - pts[i - 1];
                var v = pts[(i == pts.Count - 1 ? 1 : i + 1)] - pts[i];
                if (u.Unitize() && v.Unitize())
                    sharpest = Math.Max(sharpest, RhinoMath.ToDegrees(Vector3d.VectorAngle(u, v)));
            }

            int crossings = 0;
            try
            {
                crossings = Rhino.Geometry.Intersect.Intersection
                    .CurveSelf(new PolylineCurve(pts), tol)?.Count ?? 0;
            }
            catch { /* diagnostics must never mask the real error */ }

            return $"{segments} segment(s), {(closed ? "closed" : "open")}, " +
                   $"shortest {ToMm(shortest):0.#} mm, sharpest bend {sharpest:0.#}°" +
                   (crossings > 0 ? $", {crossings} self-intersection(s)/overlap(s)" : string.Empty);
        }

        /// <summary>
        /// The model length goes to Revit internal units, then to millimetres.
        /// </summary>
        private static double ToMm(double modelLength)
        {
            return UnitUtils.ConvertFromInternalUnits(
                GeometryEncoder.ToInternalLength(modelLength), UnitTypeId.Millimeters);
        }
    }
}
