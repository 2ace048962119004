using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace GH_Bridge.Classes.Axis
{
    /// <summary>
    /// Where a control line (abutment, pier or skew line) crosses an axis.
    /// </summary>
    public static class AxisControlLineResolver
    {
        /// <summary>
        /// distance is the length along the axis from its start to the crossing, the first one
        /// along the axis if there are several. yAxis is the control line's direction there,
        /// flattened to XY and turned to the same side as <see cref="AxisDirectionInterpolation.PerpendicularXY"/>.
        /// False when the line only overlaps or misses the axis, or is vertical at the crossing.
        /// </summary>
        public static bool TryResolve(Curve axis, Curve controlLine, double tolerance, out double distance, out Vector3d yAxis)
        {
            distance = 0.0;
            yAxis = Vector3d.Unset;

            var hit = Intersection.CurveCurve(axis, controlLine, tolerance, tolerance)?
                .Where(e => e.IsPoint).OrderBy(e => e.ParameterA).FirstOrDefault();
            if (hit == null) return false;

            Vector3d along = controlLine.TangentAt(hit.ParameterB);
            yAxis = new Vector3d(along.X, along.Y, 0.0);
            if (!yAxis.Unitize()) return false;
            if (yAxis * AxisDirectionInterpolation.PerpendicularXY(axis, hit.ParameterA) < 0) yAxis.Reverse();

            distance = axis.GetLength(new Interval(axis.Domain.T0, hit.ParameterA));
            return true;
        }
    }
}
