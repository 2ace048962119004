/*
 * Turns each control line that crosses the Axis into a named station.
 * AxisControlLineResolver.TryResolve supplies a running length from the curve start and a
 * direction for each line. Lines that fail are skipped with a warning. The rest are sorted by that
 * length and rebased so the first station along the axis is 0. Gaps between consecutive stations
 * and the total length are derived from the sorted list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Axis;
using GH_Bridge.Parameters;
using Rhino.Geometry;

namespace GH_Bridge.Components.Axis;

public class StationsFromControlLinesComponent : GH_Component
{
    public StationsFromControlLinesComponent()
        : base("Stations From Control Lines", "StnCL",
              "One station per control line crossing the Axis (e.g. abutment/pier/skew lines), ordered and measured along the axis",
              "Bridge", "2. Alignment")
    {
    }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Axis", "Ax", "bridge axis", GH_ParamAccess.item);
        pManager.AddCurveParameter("Control Lines", "CL", "Lines/curves crossing the axis, one per station (e.g. abutment, pier or skew lines); named Stn1, Stn2, ... in the order given here", GH_ParamAccess.list);
        pManager.AddNumberParameter("Tolerance", "Tol", "Intersection tolerance", GH_ParamAccess.item, 0.001);
        // Tolerance is optional. Its registered default and the local initial value are both
        // 0.001.
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Stations", "Stns", "Stations, one per control line, ordered along the axis; Station = running length from the first one", GH_ParamAccess.list);
        pManager.AddPlaneParameter("Planes", "Pl", "Station planes (same order as Stations) - feed into EvaluateSectionComponent's Plane input", GH_ParamAccess.list);
        pManager.AddNumberParameter("Gaps", "Gaps", "Running-length gap from each station to the next (Count - 1 values) - not the same thing as Divide Axis's own Sp input, which sets the rebar gaps WITHIN a tramo", GH_ParamAccess.list);
        pManager.AddNumberParameter("Length", "L", "Total bridge length, from the first station to the last", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_Axis axisGoo = null;
        var controlLines = new List<Curve>();
        double tolerance = 0.001;

        if (!DA.GetData(0, ref axisGoo)) return;
        if (!DA.GetDataList(1, controlLines)) return;
        // The return value is ignored, so an empty Tolerance input keeps 0.001.
        DA.GetData(2, ref tolerance);

        if (axisGoo?.Value?.Geometry == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Axis input has no geometry.");
            return;
        }

        if (controlLines.Count < 1)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "At least 1 control line is required.");
            return;
        }

        Curve axisCurve = axisGoo.Value.Geometry;

        var resolved = new List<(double Distance, Vector3d YAxis, int Index)>();
        for (int i = 0; i < controlLines.Count; i++)
        {
            Curve line = controlLines[i];
            // A null entry is skipped without a warning, but it still uses up its index. If the
            // second line is null, the third is still named Stn3.
            if (line == null) continue;

            if (!AxisControlLineResolver.TryResolve(axisCurve, line, tolerance, out double distance, out Vector3d yAxis))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Control Line [{i}] does not cross the Axis (or is vertical) - skipped.");
                continue;
            }

            resolved.Add((distance, yAxis, i));
        }

        if (resolved.Count < 1)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "None of the control lines cross the Axis.");
            return;
        }

        // OrderBy is stable, so lines resolving to the same distance keep their input order.
        resolved = resolved.OrderBy(r => r.Distance).ToList();

        // Re-expressed relative to the first station along the axis.
        double firstStation = resolved[0].Distance;
        var outStations = new List<AxisStation>();
        for (int i = 0; i < resolved.Count; i++)
        {
            var r = resolved[i];
            // r.Distance is a length from the curve start, so it is converted back to a curve
            // parameter to get the point. A failure here aborts with no output, unlike the
            // per-line skip above.
            if (!axisCurve.LengthParameter(r.Distance, out double tAxis))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not re-evaluate a control line's position on the Axis.");
                return;
            }
            Point3d point = axisCurve.PointAt(tAxis);
            // The plane's X axis is the resolved direction, and world Z completes it as a vertical
            // plane.
            var plane = new Plane(point, r.YAxis, Vector3d.ZAxis);
            outStations.Add(new AxisStation
            {
                Station = r.Distance - firstStation, // offset so the first station along the axis = 0
                Name = $"Stn{r.Index + 1}",
                Plane = plane
            });
        }

        var outPlanes = outStations.Select(st => st.Plane).ToList();
        var outGaps = new List<double>();
        // Gaps come from the sorted stations, so none is negative. Example: stations 0, 30, 75
        // give gaps 30 and 45. A single station gives none.
        for (int i = 1; i < outStations.Count; i++)
            outGaps.Add(outStations[i].Station - outStations[i - 1].Station);

        DA.SetDataList(0, outStations);
        DA.SetDataList(1, outPlanes);
        DA.SetDataList(2, outGaps);
        // The first Station is 0, so the last Station is the full length. One station gives 0.
        DA.SetData(3, outStations[outStations.Count - 1].Station);
    }

    protected override System.Drawing.Bitmap Icon => GH_Bridge.Resources.Icons.Get("StnCL");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override Guid ComponentGuid => new Guid("c5084d8d-3214-489c-9715-5fc9f3ff16ef");
}
