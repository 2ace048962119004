/*
 * Places new stations along an axis curve between two named stations, using offsets produced by
 * StationDistributionTokens from a list of distribution tokens. The two stations are put in order
 * by their Station value, and the curve length up to the lower one's plane origin is used as the
 * base arc length. Each offset is then evaluated on the curve at that base length plus the offset.
 * Each new station's X direction comes from AxisDirectionInterpolation, using the input stations
 * inside the domain as guides. The guide directions are first chained into one consistent sense,
 * and each output direction is flipped if it opposes the one before it. An output station takes a
 * guide's name when its offset matches that guide's offset within 1e-6, and is unnamed otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GH_Bridge.Classes.Axis;
using GH_Bridge.Parameters;
using GH_Bridge.Resources;

namespace GH_Bridge.Components.Axis
{
    /// <summary>
    /// Subdivides the domain between two named, already-resolved
    /// stations using a symmetric token distribution (see
    /// <see cref="StationDistributionTokens"/>). The domain always runs
    /// from the lower to the higher running length of the 2 named
    /// stations regardless of order wired in. Intermediate stations'
    /// directions are interpolated between the domain stations' own
    /// directions and oriented to stay consistent with each preceding
    /// station's direction.
    /// </summary>
    public class DivideAxisByDistributionComponent : GH_Component
    {
        /// <summary>
        /// Registers the component in the same tab and panel as the axis component.
        /// </summary>
        public DivideAxisByDistributionComponent()
            : base(
                "Divide Axis By Distribution",
                "DivAxD",
                "Subdivides the domain between two named stations using a symmetric N@val/R@val token distribution",
                "Bridge",
                "2. Alignment"
               )
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Axis", "Ax",
                "bridge axis (needed to evaluate points/tangents between the two named stations)",
                GH_ParamAccess.item);
            pManager.AddGenericParameter("Stations", "Stns",
                "already-resolved stations to pick the domain from (e.g. StnCL/StnD output) - also used as direction-interpolation guides inside the domain",
                GH_ParamAccess.list);
            pManager.AddTextParameter("From", "From",
                "name of the station marking one end of the domain (e.g. \"Stn1\")",
                GH_ParamAccess.item);
            pManager.AddTextParameter("To", "To",
                "name of the station marking the other end of the domain (e.g. \"Stn2\") - order doesn't matter, the domain always runs low-to-high running length",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Distribution", "Dist",
                "Tokens ordered start-to-end, e.g. \"3@0.5\", \"R@2.0\", \"3@0.5\" (mirrored) - see component description",
                GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Stations", "Stns",
                "From, To (with their original names) and the distribution's infill stations between them (unnamed)",
                GH_ParamAccess.list);
            pManager.AddPlaneParameter("Planes", "Pl", "Station planes (same order as Stations)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Axis axis = null;
            var stations = new List<AxisStation>();

            string fromName = null;
            string toName = null;

            List<string> distributionText = new List<string>();

            // Every input is required, and any failed read ends the solve silently before
            // validation.
            if (!DA.GetData(0, ref axis)) return;
            if (!DA.GetDataList(1, stations)) return;
            if (!DA.GetData(2, ref fromName)) return;
            if (!DA.GetData(3, ref toName)) return;
            if (!DA.GetDataList(4, distributionText)) return;

            // The null-conditional chain catches a missing wrapper, a missing axis value and a
            // missing curve in one test.
            if (axis?.Value?.Geometry == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Axis input has no geometry.");
                return;
            }

            List<(int n, double r)> entries;
            double? remainder;
            try
            {
                // The parser reports bad tokens by throwing FormatException, which is turned into
                // an error message. Any other exception type is not caught here.
                StationDistributionTokens.Parse(distributionText, out entries, out remainder);
            }
            catch (FormatException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            // Names are matched case-insensitively, and the first station in list order wins if
            // names repeat.
            AxisStation from = stations.FirstOrDefault(s =>
                string.Equals(s.Name, fromName, StringComparison.OrdinalIgnoreCase));
            if (from == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"No station named \"{fromName}\" in Stations.");
                return;
            }
            AxisStation to = stations.FirstOrDefault(s =>
                string.Equals(s.Name, toName, StringComparison.OrdinalIgnoreCase));
            if (to == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"No station named \"{toName}\" in Stations.");
                return;
            }

            // Domain always runs lower -> higher running length, so
            // From/To order can be wired either way without affecting
            // the output.
            AxisStation lo = from.Station <= to.Station ? from : to;
            AxisStation hi = from.Station <= to.Station ? to : from;

            double sLo = lo.Station;
            double sHi = hi.Station;
            // Because lo and hi are ordered, the domain is never negative, so this check rejects
            // only coincident stations. For example, stations 120 and 150 give a domain of 30
            // whichever one is wired to From.
            double domain = sHi - sLo;
            if (domain < 1e-9)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "From and To are (nearly) the same station.");
                return;
            }

            Curve curve = axis.Value.Geometry;
            double tLo;
            // The lower station is found on the curve by its plane origin rather than its Station
            // value. The curve's own arc length is what positions the new points.
            if (!curve.ClosestPoint(lo.Plane.Origin, out tLo))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not locate the lower-bound station's point on the Axis curve.");
                return;
            }
            // distLo is the arc length from the curve start to the lower station's projection. If
            // that is 12.5 and an offset is 3, the point is evaluated at length 15.5.
            double distLo = curve.GetLength(new Interval(curve.Domain.T0, tLo));

            // Guide stations inside the domain (both ends inclusive)
            // ordered by running length, used for direction
            // interpolation - not emitted as outputs themselves.
            var guides = stations
                .Where(s => s.Station >= sLo - 1e-6 && s.Station <= sHi + 1e-6)
                .OrderBy(s => s.Station)
                .ToList();
            if (guides.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Fewer than 2 stations fall inside the [From, To] domain - cannot interpolate direction.");
                return;
            }

            var guideStations = guides.Select(g => g.Station).ToList();
            var guideDirs = guides.Select(g => g.Plane.XAxis).ToList();
            // Each guide X axis is flipped to have a non-negative dot product with the one before
            // it. All guides then share the first guide's sense, so interpolating between
            // opposite-pointing neighbours cannot cancel out. Vector3d.Multiply on two vectors
            // returns their dot product.
            for (int i = 1; i < guideDirs.Count; i++)
            {
                if (Vector3d.Multiply(guideDirs[i - 1], guideDirs[i]) < 0)
                    guideDirs[i] = -guideDirs[i];
            }

            // Which domain-local distances correspond to existing
            // named stations - those keep their own name; every
            // other distance is an infill station emitted unnamed.
            var namedAtDistance = guides
                .Where(g => !string.IsNullOrEmpty(g.Name))
                .Select(g => (localDist: g.Station - sLo, name: g.Name))
                .ToList();

            // Each returned distance is treated as an offset from sLo within the domain length.
            List<double> localDistances = StationDistributionTokens.BuildDistances(domain, entries, remainder);

            var outStations = new List<AxisStation>();
            var outPlanes = new List<Plane>();
            Vector3d? prevDir = null;

            foreach (double local in localDistances)
            {
                double absStation = sLo + local;
                Vector3d dir = AxisDirectionInterpolation.GuideAt(absStation, guideStations, guideDirs);
                // This second flip keeps consecutive output planes pointing the same way even if
                // the interpolated direction reverses. prevDir is updated before the point lookup,
                // so a distance skipped below still sets the reference for the next one.
                if (prevDir.HasValue && Vector3d.Multiply(dir, prevDir.Value) < 0)
                    dir.Reverse();
                prevDir = dir;

                double curveParam;
                // If the arc length cannot be mapped to a curve parameter, the station is dropped
                // from both outputs. Both lists stay the same length.
                if (!curve.LengthParameter(distLo + local, out curveParam)) continue;
                Point3d pt = curve.PointAt(curveParam);
                // The plane's X axis is the station direction, and world Z is the second vector.
                // This gives a plane that contains the vertical.
                var plane = new Plane(pt, dir, Vector3d.ZAxis);

                string name = string.Empty;
                // The first named guide within 1e-6 of this offset supplies the name, and ties go
                // to the lower Station value because the guides are sorted.
                foreach (var nm in namedAtDistance)
                {
                    if (Math.Abs(local - nm.localDist) <= 1e-6)
                    {
                        name = nm.name;
                        break;
                    }
                }

                outStations.Add(new AxisStation { Station = absStation, Name = name, Plane = plane });
                outPlanes.Add(plane);
            }

            DA.SetDataList(0, outStations);
            DA.SetDataList(1, outPlanes);
        }

        protected override Bitmap Icon => Icons.Get("DivAxDist");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override Guid ComponentGuid => new Guid("8b0dfc6e-9b46-4290-9961-b3ab692dea0f");
    }
}
