/*
 * Splits each RebarBar in the input list into four parallel lists holding its mark, diameter,
 * steel grade and centerline polyline.
 */
using GH_Bridge.Classes.Rebar;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Bridge.Components.Utilities;

public class DeconstructRebarBarComponent : GH_Component
{
    public DeconstructRebarBarComponent()
        : base("Deconstruct Rebar", "DeBar",
            "Breaks a list of Rebar Bars down into their mark, diameter, steel grade and geometry",
            "Bridge", "7. Tools") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Bars", "Bars", "Reinforcement bars",
            GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Mark", "Mk", "Bar mark", GH_ParamAccess.list);
        pManager.AddNumberParameter("Diameter", "Ø", "Bar diameter", GH_ParamAccess.list);
        pManager.AddTextParameter("Steel Grade", "Grd", "Reinforcement steel grade", GH_ParamAccess.list);
        pManager.AddCurveParameter("Geometry", "G", "Bar centerline geometry", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var bars = new List<RebarBar>();
        // An input with no data leaves all four outputs unset.
        if (!DA.GetDataList(0, bars)) return;

        var marks = new List<string>();
        var diameters = new List<double>();
        var grades = new List<string>();
        var geometry = new List<Polyline>();

        foreach (var bar in bars)
        {
            // A null bar adds nothing to any list, so the outputs stay aligned with each other,
            // but they are shorter than the input and their indices can shift against it.
            if (bar is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Null bar in list - skipped.");
                continue;
            }
            marks.Add(bar.Mark);
            diameters.Add(bar.Diameter);
            grades.Add(bar.SteelGrade);
            geometry.Add(bar.Geometry);
        }

        DA.SetDataList(0, marks);
        DA.SetDataList(1, diameters);
        DA.SetDataList(2, grades);
        DA.SetDataList(3, geometry);
    }

    protected override System.Drawing.Bitmap? Icon => GH_Bridge.Resources.Icons.Get("DeBar");
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override Guid ComponentGuid => new("8d3c1a4f-5b6e-4f2a-9c7d-1e2b3a4c5d6e");
}
