using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_Bridge.Resources;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Curves
{
    /// <summary>
    /// Discretizes curves by segment type: straight segments keep just their endpoints,
    /// arcs/curvilinear segments are subdivided by a fixed distance.
    /// </summary>
    public class DiscretizeCurveComponent : GH_Component
    {
        public DiscretizeCurveComponent()
          : base("Discretize Curve", "DiscCrv",
            "Discretizes a curve by segment type: straight segments keep just their endpoints, arcs are subdivided by distance",
            "Bridge", "9. Curves")
        {
        }
        #region Inputs & Outputs

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves to discretize", GH_ParamAccess.list);
            // Defaults: a distance of 1.0 and Vertex Mode off.
            pManager.AddNumberParameter("Distance", "D", "Subdivision distance for arc segments", GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Vertex Mode", "V", "Add points just before/after every straight-segment vertex instead of only at it", GH_ParamAccess.item, false);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Discretization points, one branch per curve", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Polylines", "Pl", "Polyline through the discretization points, one branch per curve", GH_ParamAccess.tree);
        }
        #endregion

        #region SolveInstance

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> curves = new List<Curve>();
            double dist = 1.0;
            bool vertexMode = false;

            if (!DA.GetDataList(0, curves)) return;
            DA.GetData(1, ref dist);
            DA.GetData(2, ref vertexMode);

            // A zero or negative distance would never advance the arc-length loops, so it is
            // rejected here.
            if (dist <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Distance must be > 0.");
                return;
            }

            DataTree<Point3d> ptTree = new DataTree<Point3d>();
            DataTree<Curve> plTree = new DataTree<Curve>();

            for (int k = 0; k < curves.Count; k++)
            {
                Curve crv = curves[k];
                // Skipped curves leave their branch empty, and branch k always matches input index
                // k.
                if (crv == null || !crv.IsValid) continue;

                GH_Path path = new GH_Path(k);
                List<Point3d> pts = vertexMode ? ProcessVertices(crv, dist) : ProcessNormal(crv, dist);

                foreach (Point3d p in pts) ptTree.Add(p, path);
                // A polyline needs at least two points, so a curve that yields a single point gets
                // a point branch but no polyline.
                if (pts.Count >= 2) plTree.Add(new PolylineCurve(pts), path);
            }

            DA.SetDataTree(0, ptTree);
            DA.SetDataTree(1, plTree);
        }
        #endregion

        #region Helpers

        private static List<Curve> ExplodeCurve(Curve crv)
        {
            Curve[] segs = crv.DuplicateSegments();
            // When no segments come back, the whole curve is treated as a single segment.
            if (segs == null || segs.Length == 0) return new List<Curve> { crv };
            return segs.ToList();
        }

        /// <summary>
        /// Curvature is sampled at only three interior parameters (25%, 50%, 75%). A segment that
        /// is straight at those three points but curved elsewhere counts as linear.
        /// </summary>
        private static bool IsLinear(Curve seg, double tol = 1e-6)
        {
            Interval d = seg.Domain;

            foreach (double u in new[] { 0.25, 0.5, 0.75 })
            {
                double t = d.ParameterAt(u);
                if (seg.CurvatureAt(t).Length > tol) return false;
            }

            return true;
        }

        private static void AddUnique(List<Point3d> pts, Point3d p, double tol = 1e-6)
        {
            // Only the previous point is checked, so a closed curve keeps both its start and its
            // repeated end, and the polyline closes.
            if (pts.Count == 0 || pts[^1].DistanceTo(p) > tol) pts.Add(p);
        }

        // Points every `dist` along the segment's arc length, plus its end point.
        private static List<Point3d> DiscretizeArcSeg(Curve seg, double dist)
        {
            double total = seg.GetLength();
            List<Point3d> pts = new List<Point3d>();

            // The 1e-9 slack keeps a final step that lands on the end despite rounding. With total
            // 3 and dist 1 this gives 0, 1, 2, 3; with total 2.5 it gives 0, 1, 2, and the end is
            // added below.
            for (double s = 0; s <= total + 1e-9; s += dist)
            {
                if (seg.LengthParameter(Math.Min(s, total), out double t)) pts.Add(seg.PointAt(t));
            }

            Point3d end = seg.PointAtEnd;
            // The end is appended only when at least one sample succeeded.
            if (pts.Count > 0 && pts[^1].DistanceTo(end) > 1e-6) pts.Add(end);
            return pts;
        }

        // Unified entry point: explode once, then route each segment through its own
        // discretization. Linear segments only ever contribute their two endpoints,
        // regardless of their length (subdivision is meaningless for a straight line).
        private static List<Point3d> ProcessNormal(Curve crv, double dist)
        {
            List<Point3d> pts = new List<Point3d>();

            foreach (Curve seg in ExplodeCurve(crv))
            {
                if (IsLinear(seg))
                {
                    AddUnique(pts, seg.PointAtStart);
                    AddUnique(pts, seg.PointAtEnd);
                }
                else
                {
                    foreach (Point3d p in DiscretizeArcSeg(seg, dist)) AddUnique(pts, p);
                }
            }

            return pts;
        }

        // Walks the whole curve by arc length (positions clamped to the curve's ends):
        // straight segments add points `dist` before, at and `dist` after their end vertex,
        // arc segments are subdivided every `dist` and add their end plus a point `dist`
        // past it. The last segment only adds its end.
        private static List<Point3d> ProcessVertices(Curve crv, double dist)
        {
            List<Curve> segments = ExplodeCurve(crv);
            double totalLength = crv.GetLength();

            // Segment start positions are running sums of segment lengths, so they can be used as
            // arc-length positions on the whole curve.
            List<double> sStart = new List<double>();
            double s = 0;
            foreach (Curve seg in segments)
            {
                sStart.Add(s);
                s += seg.GetLength();
            }
            List<Point3d> pts = new List<Point3d>();
            Point3d? PtAtS(double arcS)
            {
                // Positions before 0 or past the total length clamp to the curve's ends. The
                // repeated end points this produces are removed by AddUnique when they are
                // consecutive.
                arcS = Math.Max(0, Math.Min(arcS, totalLength));
                return crv.LengthParameter(arcS, out double t) ? crv.PointAt(t) : null;
            }
            double lastS = 0;
            void AddS(double arcS)
            {
                // A position behind the last one added is skipped, so the points never run
                // backwards where segments are shorter than twice dist.
                if (arcS < lastS) return;
                lastS = arcS;
                Point3d? p = PtAtS(arcS);
                if (p.HasValue) AddUnique(pts, p.Value);
            }
            // The curve's start always comes first.
            AddS(0);
            for (int i = 0; i < segments.Count; i++)
            {
                double segStart = sStart[i];
                double segEnd = segStart + segments[i].GetLength();
                bool isLastSeg = i == segments.Count - 1;

                if (IsLinear(segments[i]))
                {
                    // Points just before, at and just after the segment's end vertex - unless
                    // this is the curve's last segment, in which case nothing comes after it.
                    if (!isLastSeg)
                    {
                        // When dist is longer than this segment, segEnd - dist falls inside an
                        // earlier segment; AddS skips it when it lies behind the last point.
                        AddS(segEnd - dist);
                        AddS(segEnd);
                        AddS(segEnd + dist);
                    }
                    else
                    {
                        AddS(segEnd);
                    }
                }
                else
                {
                    // Subdivided within the arc normally (start excluded - came right after
                    // the previous junction, if any)
                    double segLen = segments[i].GetLength();
                    // The strict bound leaves the end to the next call, so it is not added twice.
                    // The first sample here, segStart + dist, equals the previous junction's
                    // segEnd + dist, and AddUnique drops that repeat.
                    for (double local = dist; local < segLen - 1e-9; local += dist) AddS(segStart + local);
                    AddS(segEnd);
                    if (!isLastSeg) AddS(segEnd + dist);
                }
            }
            return pts;
        }
        #endregion

        #region Rendering
        protected override Bitmap Icon => Icons.Get("DiscretCrv");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("51d13369-e0ae-4bbe-a281-97550aa97cdf");
        #endregion
    }
}
