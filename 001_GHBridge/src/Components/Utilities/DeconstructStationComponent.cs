/*
 * Splits each AxisStation in the input list into three parallel lists holding its name, running
 * length along the axis and plane.
 */
using GH_Bridge.Classes.Axis;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Bridge.Components.Utilities;

public class DeconstructStationComponent : GH_Component
{
    public DeconstructStationComponent()
        : base("Deconstruct Station", "DeStn",
            "Breaks a list of Stations down into their name, running length and plane",
            "Bridge", "2. Alignment") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Stations", "Stns", "Axis stations",
            GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Name", "Nm", "Station name", GH_ParamAccess.list);
        pManager.AddNumberParameter("Station", "Stn", "Running length along the axis", GH_ParamAccess.list);
        pManager.AddPlaneParameter("Plane", "Pl", "Station plane", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var stations = new List<AxisStation>();
        // An input with no data leaves all three outputs unset.
        if (!DA.GetDataList(0, stations)) return;

        var names = new List<string>();
        var values = new List<double>();
        var planes = new List<Plane>();

        foreach (var station in stations)
        {
            // A null station adds nothing to any list, so the three outputs stay aligned with each
            // other but may be shorter than the input.
            if (station is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Null station in list - skipped.");
                continue;
            }
            names.Add(station.Name);
            values.Add(station.Station);
            planes.Add(station.Plane);
        }

        DA.SetDataList(0, names);
        DA.SetDataList(1, values);
        DA.SetDataList(2, planes);
    }

    protected override System.Drawing.Bitmap? Icon => GH_Bridge.Resources.Icons.Get("DeStn");
    public override GH_Exposure Exposure => GH_Exposure.tertiary;
    public override Guid ComponentGuid => new("2f6b4a35-2c62-4d9b-9d0b-77a1b0dab6b8");
}
