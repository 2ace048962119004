/*
 * Extends a 2D bar path with hook points at both ends. ExtendWithHooks resolves each end through
 * TryResolveEnd, which builds catalog, straight, directional, forward or ray geometry depending on
 * the token's mode. It then checks every hook point against the Outer rail polygon and any other
 * rails, and stitches the start points (reversed), the path and the end points into one list.
 * Failures come back as null with a message in the error out parameter rather than as exceptions.
 */
using GH_Bridge.Classes.Section;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Rebar
{ 
    internal static class RebarHookGeometry
    {
        /// <summary>
        /// Returns null with error set when either end fails to resolve or leaves cover. A path
        /// with fewer than two points is returned as the same list, with no hooks added.
        /// </summary>
        public static List<Point2d>? ExtendWithHooks(List<Point2d> path, RebarHookToken startToken,
            RebarHookToken endToken, Double diameter, IReadOnlyList<RebarRail> rails,
            IReadOnlyDictionary<String, RebarHook> hooksById, List<Point2d> containmentPolygon, Boolean wantInside,
            out String? error)
        {
            error = null;
            if (path.Count < 2) return path;

            // The start end is resolved with from = path[1] and to = path[0], so its bar direction
            // points outward past the first point: for a path (0,0),(10,0) the start direction is
            // (-1,0).
            if (!TryResolveEnd(startToken, path[1], path[0], rails, hooksById, diameter,
                    containmentPolygon, wantInside, out List<Point2d>? startPts, out error))
                return null;

            // The end hook uses the last segment in its own direction, outward past the final
            // point.
            if (!TryResolveEnd(endToken, path[path.Count - 2], path[path.Count - 1], rails, hooksById, diameter,
                    containmentPolygon, wantInside, out List<Point2d>? endPts, out error))
                return null;

            //Reject any hook point that resolved outside the enclosing Outer rail's polygon.
            RebarRail? outerRail = rails.FirstOrDefault(r => r.Type == LoopType.Outer);
            // Every rail that is not Outer is treated as a hole, so points strictly inside any of
            // them fail the cover check.
            List<RebarRail> innerRails = rails.Where(r => r.Type != LoopType.Outer).ToList(); // all non-Outer rails
            // The cover check runs only when an Outer rail with at least three points exists, and
            // only the first Outer rail is used. Without one, hook points are accepted unchecked.
            if (outerRail != null && outerRail.Points.Count >= 3)
            {
                List<Point2d> outerRailPoly = outerRail.Points.Select(p => p.Position).ToList();
                List<List<Point2d>> innerRailPolys = innerRails.Where(r => r.Points.Count >= 3)
                    .Select(r => r.Points.Select(p => p.Position).ToList()).ToList();

                // The 1e-6 boundary tolerance lets a point lying on the Outer edge pass, and it
                // also lets a point lying on an inner rail's edge pass.
                Boolean CoverOk(Point2d pt)
                {
                    // Inside the Outer rail's polygon or on its edge (within tolerance),
                    // and not strictly inside an Inner rail's polygon.
                    if (!(RebarRailBuilder.PointInPolygon(pt, outerRailPoly) ||
                          DistanceToPolygonBoundary(pt, outerRailPoly) <= 1e-6)) return false;
                    foreach (List<Point2d> innerPoly in innerRailPolys)
                    {
                        if (RebarRailBuilder.PointInPolygon(pt, innerPoly) &&
                            DistanceToPolygonBoundary(pt, innerPoly) > 1e-6)
                            return false;
                    }

                    return true;
                }
                
                // Start points are checked before end points, so when both ends fail the error
                // names the Start hook.
                foreach (Point2d pt in startPts)
                    if (!CoverOk(pt))
                    {
                        error = "the Start hook ends up outside cover - check its length(s)/reference direction.";
                        return null;
                    }

                foreach (Point2d pt in endPts)
                    if (!CoverOk(pt))
                    {
                        error = "the End hook ends up outside cover - check its length(s)/reference direction.";
                        return null;
                    }
            }
            
            // Order: start hook points reversed, then the original anchor path unchanged,
            // then the end hook.
            List<Point2d> result = new List<Point2d>(path.Count + startPts.Count + endPts.Count);

            // Start points are produced outward from path[0], so reversing them puts the farthest
            // tip first. With start points [A1, A2], the result runs A2, A1, path..., then the end
            // points.
            for (Int32 i = startPts.Count - 1; i >= 0; i--)
                result.Add(startPts[i]);

            result.AddRange(path);
            result.AddRange(endPts);

            return result;
        }

        /// <summary>
        /// Here 'to' is the path end the hook attaches to and 'from' is its neighbour. An empty
        /// points list with a true result means no hook is needed at this end.
        /// </summary>
        private static Boolean TryResolveEnd(RebarHookToken token, Point2d from, Point2d to, IReadOnlyList<RebarRail> rails,
            IReadOnlyDictionary<String, RebarHook> hooksById, Double diameter, List<Point2d> containmentPolygon,
            Boolean wantInside, out List<Point2d> points, out String? error)
        {
            points = new List<Point2d>();
            error = null;

            if (token.Mode == RebarHookMode.Catalog)
            {
                // A catalog tag is not validated when it is parsed, so an unknown tag is first
                // reported here.
                if (!hooksById.TryGetValue(token.CatalogId, out RebarHook? def))
                {
                    error = $"hook \"{token.CatalogId}\" not found in Hooks.";
                    return false;
                }

                // A zero or negative extension adds no point but still counts as success.
                if (def.ExtensionDiameters <= 0) return true;

                // The hook length scales with the bar: 10 diameters on a 12 bar gives 120.
                Double hookLength = def.ExtensionDiameters * diameter;
                Double angleRad = def.AngleDeg * Math.PI / 180.0;
                points.Add(CatalogHookPoint(from, to, angleRad, hookLength, containmentPolygon, wantInside));

                return true;
            }

            // Straight continues the end segment by Leg1. A length at or below 1e-9 adds nothing.
            if (token.Mode == RebarHookMode.Straight)
            {
                Vector2d dir = to - from;
                if (!dir.Unitize())
                {
                    error = "cannot extend a hook from a zero-length path segment.";
                    return false;
                }
                if (token.Leg1 > 1e-9)
                    points.Add(to + dir * token.Leg1);
                return true;
            }

            // The remaining modes all need both reference ids. Each id takes the position from the
            // first rail that contains it.
            if (!TryFindPoint(rails, token.RefFromId, out Point2d refA) || !TryFindPoint(rails, token.RefToId, out Point2d refB))
            {
                error = $"hook reference \"{token.RefFromId}:{token.RefToId}\" not found on any rail.";
                return false;
            }

            // Distinct ids can still share one position, which defines no direction.
            if (token.Mode == RebarHookMode.Directional)
            {
                Vector2d refDir = refB - refA;
                if (!refDir.Unitize())
                {
                    error = $"hook reference \"{token.RefFromId}:{token.RefToId}\" points coincide - cannot define a direction.";
                    return false;
                }
                (Point2d legOneEnd, Point2d legTwoEnd) = DirectionalHookPoints(to, refA, refB, token.Leg1, token.Leg2);

                // Each leg is added independently. With Leg1 = 0 and Leg2 > 0, only legTwoEnd is
                // added, and it starts from the anchor itself.
                if (token.Leg1 > 1e-9) points.Add(legOneEnd);
                if (token.Leg2 > 1e-9) points.Add(legTwoEnd);

                return true;
            }

            // Forward runs Leg1 along the bar, then Leg2 along A→B. For example, to (0,0), bar
            // (1,0), Leg1 50, reference (0,1), Leg2 30 gives (50,0) and then (50,30).
            if (token.Mode == RebarHookMode.Forward)
            {
                Vector2d barDir = to - from;
                if (!barDir.Unitize())
                {
                    error = "cannot extend a hook from a zero-length path segment.";
                    return false;
                }
            
                Vector2d refDir = refB - refA;
                if ( !refDir.Unitize())
                {
                    error = $"hook reference \"{token.RefFromId}:{token.RefToId}\" points coincide - cannot define a direction.";
                    return false;
                }
            
                // Both points are computed even when a leg is zero, so a zero Leg1 makes the
                // second leg start at the anchor.
                Point2d forwardStage = to + barDir * token.Leg1; 
                Point2d forwardEnd = forwardStage + refDir * token.Leg2;
                
                if (token.Leg1 > 1e-9) 
                    points.Add(forwardStage);
                if (token.Leg2 > 1e-9)
                    points.Add(forwardEnd);
            
                return true;
            }

            // Mode == RebarHookMode.RayExtend  (Ray:A:B or Ray:A:B@len)
            {
                // RayExtend extends the bar along its own direction until it meets segment A–B.
                // The hit point is always added, and Leg2 optionally adds a second point along
                // A→B.
                Vector2d barDir = to - from;
                if (!barDir.Unitize())
                {
                    error = "cannot ray-extend a hook from a zero-length path segment.";
                    return false;
                }

                if (!TryRaySegmentIntersect(to, barDir, refA, refB, out Point2d hit))
                {
                    error = $"bar does not reach segment \"{token.RefFromId}:{token.RefToId}\" when extended in its own direction.";
                    return false;
                }

                points.Add(hit);
                if (token.Leg2 > 1e-9)
                {
                    Vector2d refDir = refB - refA;
                    // This cannot fail: coincident A and B form a zero segment, which
                    // TryRaySegmentIntersect has already rejected as parallel.
                    refDir.Unitize();
                    points.Add(hit + refDir * token.Leg2);
                }

                return true;
            }
        }
        
        
        /// <summary>
        /// Gives the minimum distance to any edge, including the closing edge from last to first
        /// via the modulo. An empty polygon yields Double.MaxValue.
        /// </summary>
        private static Double DistanceToPolygonBoundary(Point2d pt, List<Point2d> poly)
        {
            Double best = Double.MaxValue;
            Int32 n = poly.Count;
            for (Int32 i = 0; i < n; i++)
            {
                Double d = DistancePointToSegment(pt, poly[i], poly[(i + 1) % n]);
                if (d < best) best = d;
            }

            return best;
        }
        
        private static Double DistancePointToSegment(Point2d p, Point2d a, Point2d b)
        {
            Vector2d ab = b - a;
            Double len2 = ab.SquareLength;
            // A degenerate segment falls back to the distance to its start point.
            if (len2 < 1e-18) return p.DistanceTo(a);
            Double t = ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2;
            // Clamping t to [0,1] measures past the ends to the nearest endpoint. For a = (0,0), b
            // = (10,0), p = (15,3), t = 1.5 clamps to 1, so the distance is √34 ≈ 5.83.
            t = Math.Max(0.0, Math.Min(1.0, t));
            Point2d proj = a + ab * t;
            return p.DistanceTo(proj);
        }

        /// <summary>
        /// The first rail that contains the id wins. On failure pos is left as the default point.
        /// </summary>
        private static Boolean TryFindPoint(IReadOnlyList<RebarRail> rails, String id, out Point2d pos)
        {
            foreach (RebarRail rail in rails)
            {
                if (RebarAnchorResolver.TryIndexOf(rail, id, out Int32 idx))
                {
                    pos = rail.Points[idx].Position;
                    return true;
                }
            }
            
            pos = default;
            return false;
        }

        /// <summary>
        /// Rotates the bar direction by +angle and −angle and picks the candidate whose containment
        /// matches wantInside. For to = (0,0), bar (1,0), 90° and length 100, the options are
        /// (0,100) and (0,−100).
        /// </summary>
        private static Point2d CatalogHookPoint(Point2d from, Point2d to, Double angleRad,
            Double length, List<Point2d> containmentPolygon, Boolean wantInside)
        {
            Vector2d barDir = to - from;
            barDir.Unitize();

            Point2d optionA = to + Rotate(barDir, angleRad) * length;
            Point2d optionB = to + Rotate(barDir, -angleRad) * length;

            Boolean aInside = RebarRailBuilder.PointInPolygon(optionA, containmentPolygon);
            Boolean bInside = RebarRailBuilder.PointInPolygon(optionB, containmentPolygon);

            // When both candidates or neither lie inside the polygon, the +angle
            // (counterclockwise) option is used.
            if (aInside == bInside) return optionA;
            if (wantInside ? aInside : !aInside) return optionA;
            return optionB;
        }

        /// <summary>
        /// The first leg goes perpendicular to the reference edge, toward its line from the
        /// anchor's side; the second runs along A→B. For reference (0,0)→(10,0), anchor (5,20),
        /// legs 15 and 10, the points are (5,5) and (15,5).
        /// </summary>
        private static (Point2d refOutEnd, Point2d hookPoint) DirectionalHookPoints(Point2d anchor, Point2d refFrom, Point2d refTo,
            Double leg1, Double leg2)
        {
            Vector2d refDir = refTo - refFrom;
            if (!refDir.Unitize())
                throw new InvalidOperationException("Directional hook reference points coincide - cannot define a direction.");

            // perp is refDir turned 90° counterclockwise. anchorSide is the signed offset of the
            // anchor along it.
            Vector2d perp = new Vector2d(-refDir.Y, refDir.X);
            Double anchorSide = (anchor.X - refFrom.X) * perp.X + (anchor.Y - refFrom.Y) * perp.Y;
            // An anchor lying exactly on the reference line moves along −perp.
            Vector2d normal = anchorSide >= 0 ? -perp : perp;

            Point2d refOutEnd = anchor + normal * leg1;
            Point2d hookPoint = refOutEnd + refDir * leg2;

            return (refOutEnd, hookPoint);
        }
        
        /// <summary>Ray/segment intersection. tRay >= 0: the direction is forward only, so
        /// hits behind the origin are rejected.</summary>
        internal static Boolean TryRaySegmentIntersect(Point2d origin, Vector2d dir, Point2d segA, Point2d segB, out Point2d hit)
        {
            Vector2d segDir = segB - segA;
            Vector2d toSegment = segA - origin;
            // Solved by Cramer's rule, where det is the cross product of the two directions. With
            // a unit dir, tRay is the true distance along the ray.
            Double det = segDir.X * dir.Y - segDir.Y * dir.X;

            hit = Point2d.Unset;
            if (Math.Abs(det) < 1e-12) return false; // parallel (or the ray is a zero vector - defensive; callers unitize first)

            Double tRay = (segDir.X * toSegment.Y - segDir.Y * toSegment.X) / det;
            Double tSeg = (dir.X * toSegment.Y - dir.Y * toSegment.X) / det;
            // The 1e-6 tolerances accept hits marginally behind the origin or just past either end
            // of the segment. For origin (0,0), dir (1,0) and segment (5,−1)–(5,1): det = −2, tRay
            // = 5 and tSeg = 0.5, giving a hit at (5,0).
            if (tRay < -1e-6 || tSeg < -1e-6 || tSeg > 1.0 + 1e-6) return false;

            hit = origin + dir * tRay;
            return true;
        }

        /// <summary>
        /// A positive angle rotates counterclockwise, using the standard 2D rotation matrix.
        /// </summary>
        private static Vector2d Rotate(Vector2d v, Double angleRad)
        {
            Double cos = Math.Cos(angleRad);
            Double sin = Math.Sin(angleRad);
            return new Vector2d(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }
    }
}
