using System.Collections.Generic;
using Rhino.Geometry;

namespace GH_Bridge.Classes.Axis
{
    /// <summary>
    /// Horizontal station-plane directions along an axis.
    /// </summary>
    public static class AxisDirectionInterpolation
    {
        /// <summary>
        /// The direction at station, blended linearly between the two guides that bracket it and
        /// unitized. Guide stations ascend; a station before the first guide or past the last
        /// takes that guide's direction.
        /// </summary>
        public static Vector3d GuideAt(double station, IReadOnlyList<double> guideStations, IReadOnlyList<Vector3d> guideDirections)
        {
            int last = guideStations.Count - 1;
            if (station <= guideStations[0]) return guideDirections[0];
            if (station >= guideStations[last]) return guideDirections[last];

            int i = 1;
            while (guideStations[i] < station) i++;
            // Example: guides at 0 and 10 with directions X and Y give (0.5, 0.5) unitized at 5.
            double f = (station - guideStations[i - 1]) / (guideStations[i] - guideStations[i - 1]);
            Vector3d dir = guideDirections[i - 1] * (1.0 - f) + guideDirections[i] * f;
            dir.Unitize();
            return dir;
        }

        /// <summary>
        /// The tangent at t flattened to XY and turned 90° counterclockwise (to the left of
        /// travel). As a plane's X axis with world Z as its Y axis, the plane's normal points along
        /// the axis.
        /// </summary>
        public static Vector3d PerpendicularXY(Curve curve, double t)
        {
            Vector3d tangent = curve.TangentAt(t);
            var perp = new Vector3d(-tangent.Y, tangent.X, 0.0);
            perp.Unitize();
            return perp;
        }
    }
}
