/*
 * Finds the From and To stations by name among the input stations, orders them into a low end and
 * a high end by Station, and lays out points every Spacing of running length between them on the
 * Axis curve. A point's position is the arc length from the low end's projected point plus its
 * offset. Its direction comes from AxisDirectionInterpolation.GuideAt, fed with the sign-aligned X
 * axes of every input station inside the domain. Each in-domain named station that coincides with
 * a laid-out offset passes its name on, and all other points are left unnamed. Outputs run from
 * low to high Station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Axis;
using GH_Bridge.Parameters;
using Rhino.Geometry;

namespace GH_Bridge.Components.Axis;

/// <summary>
/// Picks the two named stations defining a tramo (portion), e.g. Stn1..Stn2, and infills intermediate stations
/// every <c>Spacing</c> along running length between them. Direction is interpolated between the stations that
/// fall inside the domain, so the rebar flex reads smoothly between them rather than jogging at each original
/// control line.
/// </summary>
public class DivideAxisComponent : GH_Component
{
    public DivideAxisComponent()
        : base("Divide Axis", "DivAx",
              "Subdivides the domain between two named stations at a fixed spacing, for rebar placement along one tramo",
              "Bridge", "2. Alignment")
    {
    }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Axis", "Ax", "bridge axis (needed to evaluate points/tangents between the two named stations)", GH_ParamAccess.item);
        pManager.AddGenericParameter("Stations", "Stns", "already-resolved stations to pick the domain from (e.g. StnCL/StnD output) - also used as direction-interpolation guides inside the domain", GH_ParamAccess.list);
        pManager.AddTextParameter("From", "From", "name of the station marking one end of the domain (e.g. \"Stn1\")", GH_ParamAccess.item);
        pManager.AddTextParameter("To", "To", "name of the station marking the other end of the domain (e.g. \"Stn2\") - order doesn't matter, the domain always runs low-to-high running length", GH_ParamAccess.item);
        pManager.AddNumberParameter("Spacing", "Sp", "running-length spacing between infill stations inside the domain", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Stations", "Stns", "From, To (with their original names) and the fixed-spacing infill stations between them (unnamed)", GH_ParamAccess.list);
        pManager.AddPlaneParameter("Planes", "Pl", "Station planes (same order as Stations)", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_Axis axis = null;
        var guides = new List<AxisStation>();
        string fromName = null;
        string toName = null;
        double spacing = 0;

        // If any input is missing, the solve stops with no output and no message.
        if (!DA.GetData(0, ref axis)) return;
        if (!DA.GetDataList(1, guides)) return;
        if (!DA.GetData(2, ref fromName)) return;
        if (!DA.GetData(3, ref toName)) return;
        if (!DA.GetData(4, ref spacing)) return;

        if (axis?.Value?.Geometry == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Axis input has no geometry.");
            return;
        }

        if (spacing <= 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Spacing must be > 0.");
            return;
        }

        // Names match without regard to case. When several stations share a name, the first in
        // input order is used.
        AxisStation fromStation = guides.FirstOrDefault(s => string.Equals(s.Name, fromName, StringComparison.OrdinalIgnoreCase));
        if (fromStation == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"No station named \"{fromName}\" in Stations.");
            return;
        }

        AxisStation toStation = guides.FirstOrDefault(s => string.Equals(s.Name, toName, StringComparison.OrdinalIgnoreCase));
        if (toStation == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"No station named \"{toName}\" in Stations.");
            return;
        }

        // Equal Station values put fromStation at both ends. The domain check below then stops the
        // solve.
        AxisStation lowEnd = fromStation.Station <= toStation.Station ? fromStation : toStation;
        AxisStation highEnd = fromStation.Station <= toStation.Station ? toStation : fromStation;
        double sLo = lowEnd.Station;
        double sHi = highEnd.Station;
        double domain = sHi - sLo;
        if (domain < 1e-9)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "From and To are (nearly) the same station.");
            return;
        }

        Curve curve = axis.Value.Geometry;
        // Infill points sit at arc length lLo + offset, measured from the low end's projected
        // point. Station differences are therefore applied directly as lengths along the curve.
        if (!curve.ClosestPoint(lowEnd.Plane.Origin, out double tLo))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not locate the lower-bound station's point on the Axis curve.");
            return;
        }
        double lLo = curve.GetLength(new Interval(curve.Domain.T0, tLo));

        // The 1e-6 slack keeps both end stations in the list despite floating-point drift. Sorting
        // by Station gives GuideAt its guides in ascending order.
        var inDomain = guides
            .Where(s => s.Station >= sLo - 1e-6 && s.Station <= sHi + 1e-6)
            .OrderBy(s => s.Station)
            .ToList();
        if (inDomain.Count < 2)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Fewer than 2 stations fall inside the [From, To] domain - cannot interpolate direction.");
            return;
        }

        var guideStations = inDomain.Select(g => g.Station).ToList();
        var guideDirections = inDomain.Select(g => g.Plane.XAxis).ToList();
        // A station plane's X axis may point either way. Flipping each direction to agree with the
        // previous one keeps neighbouring guides in the same half-space before they reach GuideAt.
        for (int i = 1; i < guideDirections.Count; i++)
        {
            if (Vector3d.Multiply(guideDirections[i - 1], guideDirections[i]) < 0)
                guideDirections[i] = -guideDirections[i];
        }

        // Named guides are stored as offsets from sLo, so they can be matched against the laid-out
        // offsets below.
        var labeledPositions = inDomain
            .Where(g => !string.IsNullOrEmpty(g.Name))
            .Select(g => (Distance: g.Station - sLo, g.Name))
            .ToList();

        var distances = new List<double>();
        // When Spacing reaches or exceeds the domain, only the two ends are produced.
        if (spacing >= domain - 1e-12)
        {
            distances.Add(0);
            distances.Add(domain);
        }
        else
        {
            // Example: a domain of 10 with spacing 3 gives 0, 3, 6, 9, then 10 is appended. A
            // domain of 9 gives 0, 3, 6, 9 and nothing is appended. A domain of 0.3 with spacing
            // 0.1 truncates 2.999… to 2, giving 0, 0.1, 0.2, then 0.3.
            for (int s = 0; s <= (int)(domain / spacing); s++)
                distances.Add(s * spacing);
            if (Math.Abs(distances[distances.Count - 1] - domain) > 1e-9)
                distances.Add(domain);
        }
        // Sorting and then removing offsets within 1e-6 of the previous one keeps the first of
        // each near-duplicate.
        distances.Sort();
        var uniqueDistances = new List<double>();
        foreach (double sd in distances)
        {
            if (uniqueDistances.Count == 0 || sd - uniqueDistances[uniqueDistances.Count - 1] > 1e-6)
                uniqueDistances.Add(sd);
        }
        distances = uniqueDistances;

        var outStations = new List<AxisStation>();
        var outPlanes = new List<Plane>();
        Vector3d? previousDir = null;

        foreach (double sd in distances)
        {
            double station = sLo + sd;
            Vector3d guideDir = AxisDirectionInterpolation.GuideAt(station, guideStations, guideDirections);
            // Flips a direction that opposes the previous point's, so consecutive planes face the
            // same way.
            if (previousDir.HasValue && Vector3d.Multiply(guideDir, previousDir.Value) < 0)
                guideDir.Reverse();
            previousDir = guideDir;

            // An offset the curve cannot map is skipped silently, so the outputs can be shorter
            // than the offset list.
            if (!curve.LengthParameter(lLo + sd, out double tParam))
                continue;
            Point3d point = curve.PointAt(tParam);
            // With X along the guide and world Z as the second direction, the plane stands
            // vertical, assuming the guide is not vertical.
            var plane = new Plane(point, guideDir, Vector3d.ZAxis);

            // Unnamed points get an empty string. The first label within 1e-6 of the offset wins.
            string stationName = string.Empty;
            foreach (var pos in labeledPositions)
            {
                if (Math.Abs(sd - pos.Distance) <= 1e-6)
                {
                    stationName = pos.Name;
                    break;
                }
            }
            // Station is sLo plus the offset, so it shares the input stations' zero.
            outStations.Add(new AxisStation { Station = station, Name = stationName, Plane = plane });
            outPlanes.Add(plane);
        }

        DA.SetDataList(0, outStations);
        DA.SetDataList(1, outPlanes);
    }

    protected override System.Drawing.Bitmap Icon => GH_Bridge.Resources.Icons.Get("DivAx");
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    public override Guid ComponentGuid => new Guid("ff322d25-fac9-460f-b427-b9a4b43e6cb1");
}
