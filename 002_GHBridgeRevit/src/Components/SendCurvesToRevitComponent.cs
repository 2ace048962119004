/*
 * Reads a tree of Grasshopper curves and a list of Mark strings and turns them into SendItem
 * records, one per curve, in branch and item order, for the RebarSenderComponentBase it derives
 * from. TryGetItems holds the only logic; the inputs and outputs arrays just declare parameters,
 * and the order of inputs fixes the indices TryGetItems reads (0 Curves, 1 Marks). Each branch's
 * path is collected alongside the items so the Elements output can mirror the input tree.
 */
using System.Drawing;
using GH_Bridge.Revit.Resources;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using RhinoInside.Revit.GH.Components;
using RhinoInside.Revit.GH.Parameters;
using ZUIParamDefinition = RhinoInside.Revit.GH.Components.ZuiComponent.ParamDefinition;

namespace GH_Bridge.Revit.Components;

/// <summary>
/// Geometry-first sibling of <see cref="SendRebarToRevitComponent"/>: hands plain curves (polylines,
/// lines, arcs), grouped into branches, to the Revit rebar sender, with an optional single Mark per
/// branch (branches past a shorter Marks list reuse its last item). Null or invalid curves are
/// reported with a warning.
/// </summary>
public class SendCurvesToRevitComponent : RebarSenderComponentBase
{
    public SendCurvesToRevitComponent()
        : base(
            "Send Curves To Revit",
            "Crv2Rvt",
            "Creates native Revit Rebar elements from plain curves - polylines, lines and arcs; non-planar bars become free-form Rebar (manual rebar, or RbGroup's Geometry/Marks), with an optional Mark per branch; pinned and tracked like Rhino.Inside's own element components",
            "Bridge",
            "8. Revit"
        ) { }

    /// <summary>
    /// Grasshopper identifies this component by this GUID in saved definitions, so changing it
    /// stops existing files from finding the component.
    /// </summary>
    public override System.Guid ComponentGuid => new("2b3c4d5e-6f70-4a81-9b02-c3d4e5f6a7b8");

    protected override Bitmap? Icon => Icons.Get("Crv2Rvt");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <summary>
    /// Order matters: TryGetItems reads index 0 as Curves and index 1 as Marks, so inserting or
    /// reordering entries here shifts what those reads return.
    /// </summary>
    private static readonly ZUIParamDefinition[] inputs =
    [
        new(new Param_Curve
        {
            Name = "Curves",
            NickName = "C",
            Description = "Curves to turn into Revit Rebar: polylines, lines and arcs (arcs go to Revit as true arcs; a non-planar bar, e.g. an arc with a leg out of its plane, becomes free-form Rebar) - any tree shape; each branch is one group sharing a Mark/Bar Type/Material. Disconnecting it removes the bars this component sent",
            Access = GH_ParamAccess.tree,
            Optional = true,
        }),
        new(new Param_String
        {
            Name = "Marks",
            NickName = "Mk",
            Description = "optional - Revit Mark, one per branch of Curves (last one repeats; a single value marks everything)",
            Access = GH_ParamAccess.list,
            Optional = true,
        }),
        new(new Element
        {
            Name = "Host",
            NickName = "H",
            Description = "Revit element the rebar will be hosted on (a DirectShape works fine)",
            Optional = true,
        }),
        new(new Element
        {
            Name = "Bar Type",
            NickName = "BT",
            Description = "Revit RebarBarType (e.g. #4 for a 1/2\" bar), one per branch of Curves (last one repeats; a single one applies to every curve)",
            Access = GH_ParamAccess.list,
            Optional = true,
        }),
        new(new Material
        {
            Name = "Material",
            NickName = "Mat",
            Description = "optional - Revit material, one per branch (last one repeats). Revit keeps material per BAR TYPE, so this recolours every bar of that type in the project. Leave empty to keep the bar type's current material",
            Access = GH_ParamAccess.list,
            Optional = true,
        }),
        new(new Param_Boolean
        {
            Name = "Run",
            NickName = "Run",
            Description = "optional - False leaves Revit untouched (no delete, no create); empty or True sends",
            Optional = true,
        }),
    ];

    private static readonly ZUIParamDefinition[] outputs =
    [
        new(new Element
        {
            Name = "Elements",
            NickName = "E",
            Description = "Created Revit Rebar elements, same branches as Curves (null where a curve was skipped)",
            Access = GH_ParamAccess.tree,
        }),
    ];

    protected override ZUIParamDefinition[] Inputs => inputs;
    protected override ZUIParamDefinition[] Outputs => outputs;

    protected override bool TryGetItems(IGH_DataAccess DA, out List<SendItem> items, out List<GH_Path> paths)
    {
        items = [];
        paths = [];

        // If the Curves tree cannot be read, returns false with both lists still empty.
        if (!DA.GetDataTree<GH_Curve>(0, out var tree))
            return false;

        // The result of GetDataList is ignored: an unconnected or empty Marks input just leaves
        // the list empty, so every mark below is null.
        var marks = new List<string>();
        DA.GetDataList(1, marks);

        for (int b = 0; b < tree.PathCount; b++)
        {
            // Every path is recorded, empty branches included, so paths stays one-to-one with the
            // tree's branches even when a branch yields no items.
            var path = tree.Paths[b];
            paths.Add(path);
            // Branches beyond the Marks list reuse its last entry: with Marks [A, B] and four
            // branches, b = 2 gives Math.Min(2, 1) = 1, so branches 1 to 3 all get B.
            var mark = marks.Count > 0 ? marks[Math.Min(b, marks.Count - 1)] : null;
            var branch = tree.Branches[b];

            for (int i = 0; i < branch.Count; i++)
            {
                // A blank or missing mark falls back to "Curve"; for example, mark A on path
                // {0;1}, item 2 gives "A {0;1}[2]", and the path and index keep labels distinct
                // within a branch.
                var label = string.IsNullOrWhiteSpace(mark)
                    ? $"Curve {path}[{i}]"
                    : $"{mark} {path}[{i}]";
                // A null goo and a curve whose IsValid is false are handled alike: one warning
                // each, using the label built above.
                var curve = branch[i]?.Value;
                if (curve is null || !curve.IsValid)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"\"{label}\" is null or invalid.");
                // Bad curves are still added, with Curve possibly null, so Index and BranchIndex
                // stay matched to the item's position in its branch.
                items.Add(new SendItem
                {
                    Label = label,
                    Curve = curve,
                    Mark = mark,
                    Path = path,
                    Index = i,
                    BranchIndex = b,
                });
            }
        }
        // Returns true even for an empty tree or one in which every curve was null or invalid.
        return true;
    }
}
