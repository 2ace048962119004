// Stand-in for RhinoCommon's solid-modelling members that Rhino3dm lacks: Brep.CreatePlanarBreps,
// CreateFromSweep, JoinBreps, CreateBooleanDifference, Brep.GetVolume, SweepOneRail and
// AreaMassProperties. They are CAD-kernel work and stay plain here: a planar Brep is Rhino3dm's trimmed
// plane; a sweep is ruled facets between consecutive profiles; a join welds the faces' boundary
// polygons and builds one faceted Brep per connected piece with Rhino3dm's Brep.CreateFromMesh (closed
// pieces turned outward); a difference only hollows out bodies lying wholly inside; volumes and areas
// come from the faces' polygons (divergence theorem) and the curve's polygon (shoelace).
namespace Rhino.Geometry;

public class AreaMassProperties
{
    public double Area { get; private init; }

    /// <summary>Area enclosed by a closed planar curve (its fine polygon, by the shoelace formula); null otherwise.</summary>
    public static AreaMassProperties? Compute(Curve closedPlanarCurve)
    {
        if (closedPlanarCurve is null || !closedPlanarCurve.IsClosed) return null;
        double size = closedPlanarCurve.GetBoundingBox(false).Diagonal.Length;
        if (!closedPlanarCurve.TryGetPlane(out Plane plane, 1e-6 * size)) return null;
        var poly = RhinoCommonExtensions.Discretize(closedPlanarCurve, 1e-7 * size).Select(p => RhinoCommonExtensions.ToPlane(plane, p)).ToList();
        double twice = 0;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) twice += poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
        return new AreaMassProperties { Area = Math.Abs(twice) / 2 };
    }
}

public class SweepOneRail
{
    public double AngleToleranceRadians { get; set; }
    public double SweepTolerance { get; set; }
    public bool ClosedSweep { get; set; }

    public Brep[]? PerformSweep(Curve rail, IEnumerable<Curve> crossSections) =>
        Brep.CreateFromSweep(rail, crossSections, ClosedSweep, SweepTolerance);
}

public static partial class RhinoCommonExtensions
{
    extension(Brep)
    {
        /// <summary>A trimmed plane bounded by a closed planar curve; null when the curve is open or not planar.</summary>
        public static Brep[]? CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            if (inputLoop is null || !inputLoop.IsClosed) return null;
            if (!inputLoop.TryGetPlane(out Plane plane, tolerance > 0 ? tolerance : 1e-6)) return null;
            var brep = Brep.CreateTrimmedPlane(plane, inputLoop);
            return brep is null ? null : new[] { brep };
        }

        /// <summary>
        /// The skin through the shapes in order: each pair of consecutive shapes (as polylines within
        /// tolerance) is joined by ruled facets, vertex to vertex when their counts match, else by even
        /// share of length. The shapes are taken where they lie; the rail is not followed between them.
        /// </summary>
        public static Brep[]? CreateFromSweep(Curve rail, IEnumerable<Curve> shapes, bool closed, double tolerance)
        {
            var profiles = shapes?.Where(s => s is not null).ToList();
            if (rail is null || profiles is null || profiles.Count < 2) return null;
            if (tolerance <= 0) tolerance = 1e-6;
            var rings = profiles.Select(p =>
            {
                var pts = Discretize(p, tolerance);
                if (p.IsClosed && pts.Count > 1) pts.RemoveAt(pts.Count - 1);
                return pts;
            }).ToList();
            if (closed) rings.Add(rings[0]);
            bool ring = profiles[0].IsClosed;
            var polys = new List<List<Point3d>>();
            for (int i = 0; i + 1 < rings.Count; i++) Strip(rings[i], rings[i + 1], ring, polys);
            var joined = Join(polys, tolerance, outward: true);
            return joined.Length > 0 ? joined : null;
        }

        /// <summary>The breps' faces welded along shared boundaries into one faceted Brep per connected piece.</summary>
        public static Brep[]? JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var breps = brepsToJoin?.Where(b => b is not null).ToList();
            if (breps is null || breps.Count == 0) return null;
            if (tolerance <= 0) tolerance = 1e-6;
            var joined = Join(breps.SelectMany(b => FacePolygons(b, tolerance)).ToList(), tolerance, outward: true);
            return joined.Length > 0 ? joined : null;
        }

        /// <summary>
        /// Each closed Brep of the first set minus the closed Breps of the second, for the cases that need
        /// no surface-surface intersection: a Brep lying inside (its faces within or on the first's faces)
        /// leaves a void or, where its faces lie on the first's faces, a hole through them; one lying
        /// apart changes nothing; one swallowing the first removes it. Shells that cross: null.
        /// </summary>
        public static Brep[]? CreateBooleanDifference(IEnumerable<Brep> firstBrep, IEnumerable<Brep> secondBrep, double tolerance)
        {
            var firsts = firstBrep?.Where(b => b is not null).ToList();
            var seconds = secondBrep?.Where(b => b is not null).ToList() ?? new List<Brep>();
            if (firsts is null || firsts.Count == 0 || firsts.Concat(seconds).Any(b => !b.IsSolid)) return null;
            if (tolerance <= 0) tolerance = 1e-6;
            var result = new List<Brep>();
            foreach (var a in firsts)
            {
                var faces = FacePolygons(a, tolerance);
                var aTris = Triangles(faces);
                var cuts = new List<List<Point3d>>();
                var voids = new List<List<Point3d>>();
                bool gone = false;
                foreach (var b in seconds)
                {
                    if (BoundingBox.Intersection(a.GetBoundingBox(false), b.GetBoundingBox(false)) is { IsValid: false }) continue;
                    var bFaces = FacePolygons(b, tolerance);
                    var bTris = Triangles(bFaces);
                    // each face of b against a: inside 1, on a's faces 0, outside -1, across 2 (and a's faces against b)
                    var sides = bFaces.Select(p => FaceSide(aTris, p, tolerance)).ToList();
                    var aSides = faces.Select(p => FaceSide(bTris, p, tolerance)).ToList();
                    if (sides.Contains(2) || aSides.Contains(2)) return null;
                    if (aSides.All(x => x >= 0) && (aSides.Any(x => x > 0) || sides.All(x => x == 0))) { gone = true; break; }
                    if (sides.All(x => x <= 0) && aSides.All(x => x <= 0)) continue;
                    if (sides.Any(x => x < 0)) return null;
                    for (int k = 0; k < bFaces.Count; k++)
                        if (sides[k] > 0) voids.Add(Enumerable.Reverse(bFaces[k]).ToList()); else cuts.Add(bFaces[k]);
                }
                if (gone) continue;
                // the cuts are taken out of a's faces in their plane
                while (cuts.Count > 0)
                {
                    var plane = new Plane(cuts[0][0], Normal(cuts[0]));
                    bool On(List<Point3d> p) => Dot(Normal(p), plane.Normal) > 0 && p.All(x => Math.Abs(plane.DistanceTo(x)) <= tolerance);
                    var holes = cuts.Where(On).ToList();
                    var outer = faces.Where(On).ToList();
                    var region = outer.Count > 0 ? Region(outer, holes, plane, tolerance) : null;
                    if (region is null) return null;
                    cuts.RemoveAll(holes.Contains);
                    faces.RemoveAll(outer.Contains);
                    faces.AddRange(region);
                }
                var pieces = Join(faces.Concat(voids).ToList(), tolerance, outward: false);
                if (pieces.Length == 0) return null;
                for (int k = 1; k < pieces.Length; k++) pieces[0].Append(pieces[k]);
                result.Add(pieces[0]);
            }
            return result.ToArray();
        }
    }

    /// <summary>Volume enclosed by the faces (divergence theorem over their boundary polygons).</summary>
    public static double GetVolume(this Brep brep)
    {
        double size = brep.GetBoundingBox(false).Diagonal.Length;
        return Math.Abs(SignedVolume(FacePolygons(brep, 1e-6 * Math.Max(size, 1e-9))));
    }

    // ---------------------------------------------------------------- faceted breps

    /// <summary>Ruled facets between two polylines, vertex to vertex, else zipped by share of length.</summary>
    static void Strip(List<Point3d> a, List<Point3d> b, bool ring, List<List<Point3d>> polys)
    {
        if (ring) { a = a.Append(a[0]).ToList(); b = b.Append(b[0]).ToList(); }
        if (a.Count == b.Count)
        {
            for (int k = 0; k + 1 < a.Count; k++) polys.Add(new List<Point3d> { a[k], a[k + 1], b[k + 1], b[k] });
            return;
        }
        double[] sa = Shares(a), sb = Shares(b);
        int i = 0, j = 0;
        while (i < a.Count - 1 || j < b.Count - 1)
        {
            if (j == b.Count - 1 || (i < a.Count - 1 && sa[i + 1] <= sb[j + 1])) { polys.Add(new List<Point3d> { a[i], a[i + 1], b[j] }); i++; }
            else { polys.Add(new List<Point3d> { a[i], b[j + 1], b[j] }); j++; }
        }
    }

    /// <summary>Each vertex's share of the polyline's length from its start (0 to 1).</summary>
    static double[] Shares(List<Point3d> pts)
    {
        var s = new double[pts.Count];
        for (int i = 1; i < pts.Count; i++) s[i] = s[i - 1] + pts[i].DistanceTo(pts[i - 1]);
        double total = s[^1] > 0 ? s[^1] : 1;
        return s.Select(v => v / total).ToArray();
    }

    /// <summary>Outer boundary polygon of every face, turned with the face's normal.</summary>
    static List<List<Point3d>> FacePolygons(Brep brep, double tol)
    {
        var polys = new List<List<Point3d>>();
        foreach (var face in brep.Faces)
        {
            var poly = new List<Point3d>();
            foreach (var trim in face.OuterLoop.Trims)
            {
                var edge = trim.Edge;
                if (edge is null) continue;
                var pts = Discretize(edge.DuplicateCurve(), tol);
                if (trim.IsReversed()) pts.Reverse();
                poly.AddRange(pts.Take(pts.Count - 1));
            }
            if (face.OrientationIsReversed) poly.Reverse();
            if (poly.Count >= 3) polys.Add(poly);
        }
        return polys;
    }

    static double SignedVolume(IEnumerable<List<Point3d>> polys)
    {
        double v = 0;
        foreach (var p in polys)
            for (int k = 1; k + 1 < p.Count; k++)
                v += Dot((Vector3d)p[0], Vector3d.CrossProduct((Vector3d)p[k], (Vector3d)p[k + 1])) / 6;
        return v;
    }

    /// <summary>Corners within tol of each other share one index.</summary>
    sealed class Welder(double tol)
    {
        public readonly List<Point3d> Verts = new();
        readonly Dictionary<(long, long, long), List<int>> _grid = new();
        (long, long, long) Cell(Point3d p, int dx = 0, int dy = 0, int dz = 0) =>
            ((long)Math.Floor(p.X / tol) + dx, (long)Math.Floor(p.Y / tol) + dy, (long)Math.Floor(p.Z / tol) + dz);
        public int Index(Point3d p)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (_grid.TryGetValue(Cell(p, dx, dy, dz), out var list))
                            foreach (int i in list) if (Verts[i].DistanceTo(p) <= tol) return i;
            Verts.Add(p);
            var key = Cell(p);
            if (!_grid.TryGetValue(key, out var l)) _grid[key] = l = new List<int>();
            l.Add(Verts.Count - 1);
            return Verts.Count - 1;
        }
    }

    /// <summary>
    /// Welds the polygons' corners within tol, turns the polygons of each connected piece one way (outward
    /// when asked and the piece is closed, else the way most of them came) and makes each piece a Brep
    /// from its mesh of triangles and quads.
    /// </summary>
    static Brep[] Join(List<List<Point3d>> polys, double tol, bool outward)
    {
        var weld = new Welder(tol);
        var verts = weld.Verts;
        var faces = new List<List<int>>();
        foreach (var poly in polys)
        {
            var f = new List<int>();
            foreach (var p in poly) { int w = weld.Index(p); if (f.Count == 0 || f[^1] != w) f.Add(w); }
            while (f.Count > 1 && f[0] == f[^1]) f.RemoveAt(f.Count - 1);
            if (f.Distinct().Count() >= 3) faces.Add(f);
        }

        var edgeFaces = new Dictionary<(int, int), List<int>>();
        for (int i = 0; i < faces.Count; i++)
            foreach (var (u, v) in Edges(faces[i]))
            {
                var key = (Math.Min(u, v), Math.Max(u, v));
                if (!edgeFaces.TryGetValue(key, out var l)) edgeFaces[key] = l = new List<int>();
                l.Add(i);
            }

        var piece = Enumerable.Repeat(-1, faces.Count).ToArray();
        var turned = new bool[faces.Count];
        var pieces = new List<List<int>>();
        for (int s = 0; s < faces.Count; s++)
        {
            if (piece[s] >= 0) continue;
            var members = new List<int> { s };
            piece[s] = pieces.Count;
            for (int q = 0; q < members.Count; q++)
                foreach (var (u, v) in Edges(faces[members[q]]).ToList())
                    foreach (int g in edgeFaces[(Math.Min(u, v), Math.Max(u, v))])
                    {
                        if (piece[g] >= 0) continue;
                        // a neighbour must run the shared edge the other way
                        if (Edges(faces[g]).Contains((u, v))) { faces[g].Reverse(); turned[g] = true; }
                        piece[g] = pieces.Count;
                        members.Add(g);
                    }
            pieces.Add(members);
        }

        var result = new List<Brep>();
        foreach (var members in pieces)
        {
            var own = members.Select(i => faces[i]).ToList();
            bool closed = own.SelectMany(Edges).All(e => edgeFaces[(Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))].Count == 2);
            bool flip = outward && closed
                ? SignedVolume(own.Select(f => f.Select(i => verts[i]).ToList())) < 0
                : 2 * members.Count(i => turned[i]) > members.Count;
            if (flip) own.ForEach(f => f.Reverse());
            var mesh = new Mesh();
            mesh.Vertices.UseDoublePrecisionVertices = true;
            var local = new Dictionary<int, int>();
            int L(int i) { if (!local.TryGetValue(i, out int k)) { k = mesh.Vertices.Add(verts[i]); local[i] = k; } return k; }
            foreach (var f in own)
            {
                if (f.Count == 3) mesh.Faces.AddFace(L(f[0]), L(f[1]), L(f[2]));
                else if (f.Count == 4) mesh.Faces.AddFace(L(f[0]), L(f[1]), L(f[2]), L(f[3]));
                else foreach (var t in EarClip(f.Select(i => verts[i]).ToList())) mesh.Faces.AddFace(L(f[t[0]]), L(f[t[1]]), L(f[t[2]]));
            }
            var brep = Brep.CreateFromMesh(mesh, false);
            if (brep is not null) result.Add(brep);
        }
        return result.ToArray();
    }

    static IEnumerable<(int, int)> Edges(List<int> f) => f.Select((v, k) => (v, f[(k + 1) % f.Count]));

    static Vector3d Normal(List<Point3d> p)
    {
        var n = Vector3d.Zero;
        for (int k = 0; k < p.Count; k++) n += Vector3d.CrossProduct((Vector3d)p[k], (Vector3d)p[(k + 1) % p.Count]);
        return n;
    }

    static Point3d Centroid(List<Point3d> p) => new(p.Average(x => x.X), p.Average(x => x.Y), p.Average(x => x.Z));

    /// <summary>Triangles (as corner indices) covering a simple polygon, by ear clipping in its own plane.</summary>
    static List<int[]> EarClip(List<Point3d> p)
    {
        var plane = new Plane(p[0], Normal(p));
        var q = p.Select(x => ToPlane(plane, x)).ToList();
        double Cross(int a, int b, int c) => (q[b].X - q[a].X) * (q[c].Y - q[a].Y) - (q[b].Y - q[a].Y) * (q[c].X - q[a].X);
        var rem = Enumerable.Range(0, p.Count).ToList();
        var tris = new List<int[]>();
        while (rem.Count > 3)
        {
            int c = rem.Count, ear = -1;
            for (int k = 0; k < c && ear < 0; k++)
            {
                int a = rem[(k + c - 1) % c], b = rem[k], d = rem[(k + 1) % c];
                if (Cross(a, b, d) <= 0) continue;
                // no other corner may lie in the ear; copies of its own corners (bridged holes) do not count
                bool empty = rem.All(m => m == a || m == b || m == d
                    || q[m].DistanceTo(q[a]) == 0 || q[m].DistanceTo(q[b]) == 0 || q[m].DistanceTo(q[d]) == 0
                    || Cross(a, b, m) < 0 || Cross(b, d, m) < 0 || Cross(d, a, m) < 0);
                if (empty) ear = k;
            }
            if (ear < 0) ear = 0;
            tris.Add(new[] { rem[(ear + c - 1) % c], rem[ear], rem[(ear + 1) % c] });
            rem.RemoveAt(ear);
        }
        tris.Add(rem.ToArray());
        return tris;
    }

    static List<(Point3d, Point3d, Point3d)> Triangles(List<List<Point3d>> polys) =>
        polys.SelectMany(p => EarClip(p).Select(t => (p[t[0]], p[t[1]], p[t[2]]))).ToList();

    /// <summary>
    /// A face against a closed surface, from its corners, centroid and the points halfway between: 1 inside,
    /// 0 on the surface, -1 outside, 2 partly inside and partly outside.
    /// </summary>
    static int FaceSide(List<(Point3d a, Point3d b, Point3d c)> tris, List<Point3d> face, double tol)
    {
        var c = Centroid(face);
        var sides = face.Append(c).Concat(face.Select(v => c + (v - c) * 0.5)).Select(p => Side(tris, p, tol)).ToList();
        bool inside = sides.Contains(1), outside = sides.Contains(-1);
        return inside && outside ? 2 : inside ? 1 : outside ? -1 : 0;
    }

    /// <summary>1 inside the closed surface, 0 on it (within tol), -1 outside.</summary>
    static int Side(List<(Point3d a, Point3d b, Point3d c)> tris, Point3d p, double tol)
    {
        foreach (var (a, b, c) in tris)
        {
            var n = Vector3d.CrossProduct(b - a, c - a);
            if (!n.Unitize() || Math.Abs(Dot(p - a, n)) > tol) continue;
            var pp = p - n * Dot(p - a, n);
            if (Dot(Vector3d.CrossProduct(b - a, pp - a), n) >= -tol * (b - a).Length
                && Dot(Vector3d.CrossProduct(c - b, pp - b), n) >= -tol * (c - b).Length
                && Dot(Vector3d.CrossProduct(a - c, pp - c), n) >= -tol * (a - c).Length) return 0;
        }
        return Inside(tris, p) ? 1 : -1;
    }

    /// <summary>Inside a closed surface: a ray from the point crosses its triangles an odd number of times.</summary>
    static bool Inside(List<(Point3d a, Point3d b, Point3d c)> tris, Point3d p)
    {
        var dir = new Vector3d(0.5291502622129181, 0.6480740698407860, 0.5477225575051661);
        int hits = 0;
        foreach (var (a, b, c) in tris)
        {
            Vector3d e1 = b - a, e2 = c - a, h = Vector3d.CrossProduct(dir, e2);
            double det = Dot(e1, h);
            if (Math.Abs(det) < 1e-300) continue;
            Vector3d s = p - a;
            double u = Dot(s, h) / det;
            if (u < 0 || u > 1) continue;
            var qv = Vector3d.CrossProduct(s, e1);
            double v = Dot(dir, qv) / det;
            if (v < 0 || u + v > 1) continue;
            if (Dot(e2, qv) / det > 0) hits++;
        }
        return hits % 2 == 1;
    }

    /// <summary>
    /// Triangles covering the coplanar faces minus the holes in them (all turned with the plane's normal):
    /// the outline of the faces and, reversed, of the holes, chained into loops; each hole is bridged to
    /// its outer loop by the shortest link crossing no edge, then the loop is ear-clipped.
    /// </summary>
    static List<List<Point3d>>? Region(List<List<Point3d>> faces, List<List<Point3d>> holes, Plane plane, double tol)
    {
        var weld = new Welder(tol);
        var edges = new List<(int, int)>();
        void Outline(List<List<Point3d>> group, bool reverse)
        {
            var es = group.SelectMany(p => Edges(p.Select(weld.Index).ToList())).Where(e => e.Item1 != e.Item2).ToList();
            var set = es.ToHashSet();
            foreach (var e in es) if (!set.Contains((e.Item2, e.Item1))) edges.Add(reverse ? (e.Item2, e.Item1) : e);
        }
        Outline(faces, false);
        Outline(holes, true);
        var loops = new List<List<int>>();
        while (edges.Count > 0)
        {
            var e = edges[0];
            edges.RemoveAt(0);
            var loop = new List<int> { e.Item1 };
            while (e.Item2 != loop[0])
            {
                int k = edges.FindIndex(x => x.Item1 == e.Item2);
                if (k < 0) return null;
                e = edges[k];
                edges.RemoveAt(k);
                loop.Add(e.Item1);
            }
            loops.Add(loop);
        }
        var q = weld.Verts.Select(p => ToPlane(plane, p)).ToList();
        double Area(List<int> l) => Enumerable.Range(0, l.Count).Sum(k => q[l[k]].X * q[l[(k + 1) % l.Count]].Y - q[l[(k + 1) % l.Count]].X * q[l[k]].Y);
        bool In(List<int> l, Point3d t)
        {
            bool inside = false;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                if ((q[l[i]].Y > t.Y) != (q[l[j]].Y > t.Y)
                    && t.X < q[l[j]].X + (t.Y - q[l[j]].Y) * (q[l[i]].X - q[l[j]].X) / (q[l[i]].Y - q[l[j]].Y)) inside = !inside;
            return inside;
        }
        bool Crosses(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            double D(Point3d p, Point3d r, Point3d s) => (r.X - p.X) * (s.Y - p.Y) - (r.Y - p.Y) * (s.X - p.X);
            return D(a, b, c) * D(a, b, d) < 0 && D(c, d, a) * D(c, d, b) < 0;
        }
        var outers = loops.Where(l => Area(l) > 0).ToList();
        var inners = loops.Where(l => Area(l) <= 0).OrderByDescending(l => l.Max(i => q[i].X)).ToList();
        var result = new List<List<Point3d>>();
        foreach (var outer in outers)
        {
            var poly = new List<int>(outer);
            foreach (var hole in inners.Where(h => In(outer, q[h[0]])).ToList())
            {
                int hi = hole.IndexOf(hole.OrderByDescending(i => q[i].X).First());
                var all = loops.SelectMany(l => Edges(l)).ToList();
                int best = -1;
                for (int k = 0; k < poly.Count; k++)
                {
                    Point3d o = q[poly[k]], h = q[hole[hi]];
                    if (all.Any(e => e.Item1 != poly[k] && e.Item2 != poly[k] && e.Item1 != hole[hi] && e.Item2 != hole[hi]
                                     && Crosses(o, h, q[e.Item1], q[e.Item2]))) continue;
                    if (best < 0 || o.DistanceTo(h) < q[poly[best]].DistanceTo(h)) best = k;
                }
                if (best < 0) return null;
                var around = hole.Skip(hi).Concat(hole.Take(hi + 1));
                poly = poly.Take(best + 1).Concat(around).Concat(poly.Skip(best)).ToList();
                inners.Remove(hole);
            }
            var pts = poly.Select(i => weld.Verts[i]).ToList();
            result.AddRange(EarClip(pts).Select(t => new List<Point3d> { pts[t[0]], pts[t[1]], pts[t[2]] }));
        }
        return inners.Count == 0 ? result : null;
    }
}
