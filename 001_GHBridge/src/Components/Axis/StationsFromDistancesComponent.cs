/*
 * Places one station at each given running length from the start of the Axis curve. Each plane is
 * oriented by AxisDirectionInterpolation.PerpendicularXY at that point. Distances the curve cannot
 * map are skipped with a warning. The rest keep their input order and raw distance values, with no
 * sorting or rebasing. Gaps and total length are taken from the stations in output order.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Axis;
using GH_Bridge.Parameters;
using Rhino.Geometry;

namespace GH_Bridge.Components.Axis;

public class StationsFromDistancesComponent : GH_Component
{
    public StationsFromDistancesComponent()
        : base("Stations From Distances", "StnD",
              "Stations an Axis at explicit running-length distances, oriented perpendicular to the Axis (no Control Lines)",
              "Bridge", "2. Alignment")
    {
    }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Axis", "Ax", "bridge axis", GH_ParamAccess.item);
        pManager.AddNumberParameter("Distances", "D", "Running-length distances from the start of the Axis curve, e.g. 0, 25, 50, 75, 100; named Stn1, Stn2, ... in the order given here", GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Stations", "Stns", "Stations at the requested distances, perpendicular to the Axis", GH_ParamAccess.list);
        pManager.AddPlaneParameter("Planes", "Pl", "Station planes (same order as Stations)", GH_ParamAccess.list);
        pManager.AddNumberParameter("Gaps", "Gaps", "Running-length gap from each station to the next, in output order (Count - 1 values) - not the same thing as Divide Axis's own Sp input, which sets the rebar spacing WITHIN a tramo", GH_ParamAccess.list);
        pManager.AddNumberParameter("Length", "L", "Total length covered, from the first distance given to the last", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_Axis axisGoo = null;
        var distances = new List<double>();

        if (!DA.GetData(0, ref axisGoo)) return;
        if (!DA.GetDataList(1, distances)) return;

        if (axisGoo?.Value?.Geometry == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Axis input has no geometry.");
            return;
        }

        if (distances.Count < 1)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "At least 1 distance is required.");
            return;
        }

        Curve axisCurve = axisGoo.Value.Geometry;

        var outStations = new List<AxisStation>();
        var outPlanes = new List<Plane>();
        for (int i = 0; i < distances.Count; i++)
        {
            double distance = distances[i];
            // When LengthParameter fails, the distance is skipped but its index still counts. If
            // the second of three fails, the output names are Stn1 and Stn3.
            if (!axisCurve.LengthParameter(distance, out double tParam))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Distance [{i}] ({distance}) is outside the Axis curve's length - skipped.");
                continue;
            }

            Point3d point = axisCurve.PointAt(tParam);
            Vector3d yAxis = AxisDirectionInterpolation.PerpendicularXY(axisCurve, tParam);
            // The plane's X axis is the perpendicular direction, and world Z completes it as a
            // vertical plane.
            var plane = new Plane(point, yAxis, Vector3d.ZAxis);

            outStations.Add(new AxisStation
            {
                Station = distance,
                Name = $"Stn{i + 1}",
                Plane = plane
            });
            outPlanes.Add(plane);
        }

        var outGaps = new List<double>();
        // Input order is kept, so a decreasing list yields negative gaps: distances 50 then 0 give
        // a gap of -50.
        for (int i = 1; i < outStations.Count; i++)
            outGaps.Add(outStations[i].Station - outStations[i - 1].Station);
        // The guard covers the case where every distance was skipped, which gives 0. Otherwise the
        // result is the last Station minus the first, in output order, which can be negative for a
        // decreasing list.
        double totalLength = outStations.Count > 0 ? outStations[outStations.Count - 1].Station - outStations[0].Station : 0;

        DA.SetDataList(0, outStations);
        DA.SetDataList(1, outPlanes);
        DA.SetDataList(2, outGaps);
        DA.SetData(3, totalLength);
    }

    protected override System.Drawing.Bitmap Icon => GH_Bridge.Resources.Icons.Get("StnList");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override Guid ComponentGuid => new Guid("2eb61553-3b3b-4e4a-b0b6-75afaffcd868");
}
