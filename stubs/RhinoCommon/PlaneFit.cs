// Stand-in for RhinoCommon's Plane.FitPlaneToPoints, which Rhino3dm lacks: a least-squares plane
// through the points' centroid, its normal the direction of least spread (covariance eigenvector).
namespace Rhino.Geometry;

public static partial class RhinoCommonExtensions
{
    extension(Plane)
    {
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) =>
            Plane.FitPlaneToPoints(points, out plane, out _);

        /// <summary>
        /// Success with the best-fit plane and the largest distance of a point from it; Inconclusive when
        /// the points are collinear (the plane is then one of many); Failure for fewer than 3 distinct points.
        /// The normal follows the points' winding (right-hand rule) where they have one.
        /// </summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            plane = Plane.Unset;
            maximumDeviation = 0;
            var pts = points?.Where(p => p.IsValid).ToList();
            if (pts is null || pts.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var m = new double[3, 3];
            foreach (var p in pts)
            {
                double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j];
            }
            var (values, vectors) = Jacobi(m);
            var order = new[] { 0, 1, 2 }.OrderByDescending(i => values[i]).ToArray();
            if (values[order[0]] <= 0) return PlaneFitResult.Failure;
            Vector3d Col(int k) => new(vectors[0, k], vectors[1, k], vectors[2, k]);
            var x = Col(order[0]);
            var n = Col(order[2]);
            var winding = Vector3d.Zero;
            for (int k = 0; k < pts.Count; k++)
                winding += Vector3d.CrossProduct(pts[k] - c, pts[(k + 1) % pts.Count] - c);
            if (Dot(winding, n) < 0) n = -n;
            plane = new Plane(c, x, Vector3d.CrossProduct(n, x));
            var fitted = plane;
            maximumDeviation = pts.Max(p => Math.Abs(fitted.DistanceTo(p)));
            return values[order[1]] <= 1e-20 * values[order[0]] ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
        }
    }

    /// <summary>Eigenvalues and eigenvectors (columns) of a symmetric 3x3 matrix by Jacobi rotations.</summary>
    static (double[] values, double[,] vectors) Jacobi(double[,] a)
    {
        var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        for (int sweep = 0; sweep < 50; sweep++)
        {
            double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
            if (off <= 1e-30 * (Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2]) + 1e-300)) break;
            for (int p = 0; p < 2; p++)
                for (int q = p + 1; q < 3; q++)
                {
                    if (a[p, q] == 0) continue;
                    double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                    double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                    for (int k = 0; k < 3; k++)
                    {
                        double akp = a[k, p], akq = a[k, q];
                        a[k, p] = cs * akp - sn * akq; a[k, q] = sn * akp + cs * akq;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        double apk = a[p, k], aqk = a[q, k];
                        a[p, k] = cs * apk - sn * aqk; a[q, k] = sn * apk + cs * aqk;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        double vkp = v[k, p], vkq = v[k, q];
                        v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq;
                    }
                }
        }
        return (new[] { a[0, 0], a[1, 1], a[2, 2] }, v);
    }
}
