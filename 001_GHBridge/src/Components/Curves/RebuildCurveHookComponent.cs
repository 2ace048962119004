/*
 * Rebuilds polyline curves that carry a single-segment hook at one end. The first and last
 * segments of each curve are compared with a known hook length to pick the hook side. The rest of
 * the curve's arc length is then resampled at a spacing close to the target, and the hook's outer
 * vertex is re-attached. Every output list stays index-aligned with the input by adding null
 * entries for curves that are skipped. The point tree, by contrast, gets a branch only for curves
 * that were rebuilt, keyed by their input index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using GH_Bridge.Resources;

namespace GH_Bridge.Components.Curves
{
    /// <summary>
    /// Re-spaces a densely-discretized curve into a clean set of
    /// points. This component auto-detects which end (if either) holds
    /// the hook by its end segment's length matching the known hook
    /// length, keeps that segment as it is, then rebuilds the rest of
    /// the curve uniformly across its own, remaining arc length.
    /// </summary>
    public class RebuildCurveHookComponent : GH_Component
    {
        /// <summary>
        /// Registers the component in the "9. Curves" panel of the "Bridge" tab.
        /// </summary>
        public RebuildCurveHookComponent()
            : base(
                "Rebuild Curve With Hook",
                "RebuildCrvH",
                "Re-spaces a densely-discretized curve to uniform spacing, preserving an auto-detected hook segment at one end",
                "Bridge",
                "9. Curves"
            )
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Densely-discretized curves to rebuild", GH_ParamAccess.list);
            pManager.AddNumberParameter("Spacing", "S", "Target spacing for the longitudinal (non-hook) span", GH_ParamAccess.item);
            pManager.AddNumberParameter("Hook Length", "Hk", "Known length of the hook's single end segment, used to detect it", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "Tol", "Length-match tolerance for hook detection", GH_ParamAccess.item, 0.01);
            pManager.AddBooleanParameter("Prefer End", "E", "If both ends match the hook length: False prefers Start, True prefers End", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Interpolated", "I", "False: rebuild the longitudinal span as a Polyline / True: as an interpolated curve (the hook always keeps its original points)", GH_ParamAccess.item, false);

            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Rebuilt curves (null where no hook was detected)", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "P", "New points, one branch per curve", GH_ParamAccess.tree);
            pManager.AddTextParameter("Side", "Side", "\"S\" (hook at Start), \"E\" (hook at End), or null if not detected", GH_ParamAccess.list);
            pManager.AddPointParameter("Hook Point", "HP", "Vertex where the hook begins", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Count", "N", "Number of points in the rebuilt curve", GH_ParamAccess.list);
            pManager.AddNumberParameter("Actual Spacing", "AS", "Actual resulting spacing of the longitudinal span", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> curves = new List<Curve>();
            double targetSpacing = 0, hookLength = 0, tolerance = 0.01;
            bool preferEnd = false, interpolated = false;

            if (!DA.GetDataList(0, curves)) return;
            if (!DA.GetData(1, ref targetSpacing)) return;
            if (!DA.GetData(2, ref hookLength)) return;
            // The optional inputs keep their local defaults if unwired: tolerance 0.01, start
            // preferred, and polyline output.
            DA.GetData(3, ref tolerance);
            DA.GetData(4, ref preferEnd);
            DA.GetData(5, ref interpolated);

            // This one check rejects non-positive values for the whole list, so no curve is
            // processed.
            if (targetSpacing <= 0 || hookLength <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Spacing and Hook Length must both be > 0.");
                return;
            }

            var outCurves = new List<Curve>();
            var outSides = new List<string>();
            // These lists are typed as object so they can hold null for skipped curves beside the
            // points, integers and doubles.
            var outHookPoints = new List<object>();
            var outCounts = new List<object>();
            var outActualSpacing = new List<object>();
            var outPoints = new DataTree<Point3d>();

            for (int i = 0; i < curves.Count; i++)
            {
                Curve src = curves[i];
                Polyline poly;
                // Curves that cannot be read as a polyline, or that have fewer than three
                // vertices, are skipped. Three vertices is the minimum for a hook segment plus at
                // least one span segment.
                if (src == null || !src.TryGetPolyline(out poly) || poly.Count < 3)
                {
                    outCurves.Add(null); outSides.Add(null); outHookPoints.Add(null); outCounts.Add(null); outActualSpacing.Add(null);
                    continue;
                }

                // Auto-detect which end, if either, holds the hook by
                // matching the distance between its own 2 endpoints to
                // the known hook length.
                double endSeg = poly[poly.Count - 2].DistanceTo(poly[poly.Count - 1]);
                double startSeg = poly[0].DistanceTo(poly[1]);
                bool endMatch = Math.Abs(endSeg - hookLength) <= tolerance;
                bool startMatch = Math.Abs(startSeg - hookLength) <= tolerance;

                // If both ends match, Prefer End breaks the tie. If neither end matches, no hook
                // is assumed and the curve is skipped.
                string side = endMatch && startMatch
                    ? (preferEnd ? "E" : "S")
                    : endMatch ? "E"
                    : startMatch ? "S"
                    : null;

                if (side == null)
                {
                    outCurves.Add(null); outSides.Add(null); outHookPoints.Add(null); outCounts.Add(null); outActualSpacing.Add(null);
                    continue;
                }

                double length = src.GetLength();
                // The hook's known length is used here, not the measured segment, so the span
                // starts or ends at exactly that arc length. This can differ from the nearby
                // vertex by up to the tolerance.
                double hookStartLen = side == "S" ? hookLength : 0;
                double hookEndLen = side == "S" ? 0 : hookLength;
                double spanLength = length - hookStartLen - hookEndLen;
                // This catches curves no longer than the hook itself.
                if (spanLength <= 0)
                {
                    outCurves.Add(null); outSides.Add(null); outHookPoints.Add(null); outCounts.Add(null); outActualSpacing.Add(null);
                    continue;
                }

                // Math.Round uses banker's rounding by default, and Math.Max keeps at least one
                // segment. For a span of 10.0 and a spacing of 1.5, 6.67 rounds to 7 segments of
                // about 1.4286. A spacing of 4 gives 2.5, which rounds to 2.
                int segments = Math.Max(1, (int)Math.Round(spanLength / targetSpacing));
                double actual = spanLength / segments;

                // Longitudinal span measured along the curve, starting
                // after a start hook (or at the curve start otherwise).
                var span = new List<Point3d>();
                // This samples segments + 1 points by arc length, covering both span ends. Any
                // length that fails to map to a parameter is left out without a message.
                for (int s = 0; s <= segments; s++)
                {
                    double len = hookStartLen + s * actual;
                    double t;
                    if (src.LengthParameter(len, out t)) span.Add(src.PointAt(t));
                }

                List<Point3d> pts;
                Point3d hookPoint;
                if (side == "S")
                {
                    // For a start hook, only the original first vertex is kept, and the hook point
                    // is the first sampled span point.
                    pts = new List<Point3d> { poly[0] };
                    pts.AddRange(span);
                    hookPoint = span[0];
                }
                else
                {
                    // The collection initializer appends the original last vertex after the span
                    // copy, so an end hook closes the list.
                    pts = new List<Point3d>(span) { poly[poly.Count - 1] };
                    hookPoint = span[span.Count - 1];
                }

                // A degree-3 interpolated curve passes through the same points, so the hook vertex
                // is kept but the segment into it may curve.
                Curve rebuilt = interpolated
                    ? Curve.CreateInterpolatedCurve(pts, 3)
                    : new PolylineCurve(pts);

                outCurves.Add(rebuilt);
                outSides.Add(side);
                outHookPoints.Add(hookPoint);
                // The count includes the re-attached hook vertex, which is normally segments + 2.
                // In the 7-segment example that is 9.
                outCounts.Add(pts.Count);
                outActualSpacing.Add(actual);
                // The branch path uses the input index i, so the point branches line up with the
                // curve list even when some curves were skipped.
                outPoints.AddRange(pts, new GH_Path(i));
            }

            DA.SetDataList(0, outCurves);
            DA.SetDataTree(1, outPoints);
            DA.SetDataList(2, outSides);
            DA.SetDataList(3, outHookPoints);
            DA.SetDataList(4, outCounts);
            DA.SetDataList(5, outActualSpacing);
        }

        protected override Bitmap Icon => Icons.Get("RebuildCrvH");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => new Guid("c1f13e9c-6235-4021-9c14-e4e7ff3e6ea5");
    }
}
