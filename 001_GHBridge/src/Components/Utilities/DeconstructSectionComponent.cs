/*
 * Unwraps one GH_Section and sends its name, unit, points, loops and circles to five outputs for
 * inspection.
 */
using GH_Bridge.Classes.Section;
using GH_Bridge.Parameters;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Bridge.Components.Utilities;

public class DeconstructSectionComponent : GH_Component
{
    public DeconstructSectionComponent()
        : base("Deconstruct Section", "DeSec",
            "Breaks a Section down into its points, loops and circles for inspection",
            "Bridge", "3. Section") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Section", "Sec", "cross section",
            GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Name", "Nm", "Section name", GH_ParamAccess.item);
        pManager.AddTextParameter("Unit", "U", "Section unit", GH_ParamAccess.item);
        pManager.AddGenericParameter("Points", "P", "Top-level construction points", GH_ParamAccess.list);
        pManager.AddGenericParameter("Loops", "L", "Section loops", GH_ParamAccess.list);
        pManager.AddGenericParameter("Circles", "C", "Section circles", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_Section? ghSection = null;
        // The input is read as the GH_Section wrapper, so both a missing wrapper and an empty one
        // are caught below.
        if (!DA.GetData(0, ref ghSection)) return;

        // A wrapper with a null Value raises a warning and leaves every output unset.
        if (ghSection?.Value is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Section input is null.");
            return;
        }

        var section = ghSection.Value;
        DA.SetData(0, section.Name);
        DA.SetData(1, section.Unit);
        // The Points, Loops and Circles collections are handed over as they are, with no filtering
        // of their items.
        DA.SetDataList(2, section.Points);
        DA.SetDataList(3, section.Loops);
        DA.SetDataList(4, section.Circles);
    }

    protected override System.Drawing.Bitmap? Icon => GH_Bridge.Resources.Icons.Get("DeSec");
    public override GH_Exposure Exposure => GH_Exposure.tertiary;
    public override Guid ComponentGuid => new("4299be7a-d0d9-4c0f-9cb2-b0eefe96dd64");
}
