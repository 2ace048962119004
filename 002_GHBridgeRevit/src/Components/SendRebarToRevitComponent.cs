/*
 * Reads an any-depth tree of generic Grasshopper items, unwraps each to a RebarBar, and builds one
 * SendItem per item carrying the bar's point geometry, Mark, hooks and stirrup data for the
 * RebarSenderComponentBase it derives from. TryGetItems holds the only logic; the inputs and
 * outputs arrays just declare parameters, and the first input is the tree read at index 0. Every
 * position in every branch gets a SendItem, bar or not, and the paths list records each branch's
 * path in tree order.
 */
using System.Drawing;
using GH_Bridge.Classes.Rebar;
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
/// Consumes the project's own <see cref="RebarBar"/> model (RbGroup's Bars output) and hands
/// each bar, with its Mark, hooks and stirrup data, to the Revit rebar sender. Any-depth tree in;
/// items that are not Rebar Bars are skipped with a warning.
/// </summary>
public class SendRebarToRevitComponent : RebarSenderComponentBase
{
    public SendRebarToRevitComponent()
        : base(
            "Send Rebar To Revit",
            "Rebar2Rvt",
            "Creates native Revit Rebar elements from Rebar Bars (e.g. RbGroup's Bars output), writing each bar's Mark; pinned and tracked like Rhino.Inside's own element components",
            "Bridge",
            "8. Revit"
        ) { }

    /// <summary>
    /// Distinct from the curve sender's GUID; Grasshopper uses it to find this component in saved
    /// definitions, so it must not change.
    /// </summary>
    public override System.Guid ComponentGuid => new("9f1e2d3c-4b5a-4c6d-8e7f-0a1b2c3d4e5f");

    protected override Bitmap? Icon => Icons.Get("Rebar2Rvt");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <summary>
    /// Unlike the curve sender there is no Marks input, because each bar carries its own Mark, so
    /// Host is the second entry here rather than the third.
    /// </summary>
    private static readonly ZUIParamDefinition[] inputs =
    [
        new(new Param_GenericObject
        {
            Name = "Rebar Bars",
            NickName = "Bars",
            Description = "GH_Bridge reinforcement bars to create in Revit - any tree shape (e.g. RbGroup's Bars, one branch per Mark); Elements output keeps the same branches. Catalog hooks (H90, H135...) and RbStir's closing hooks go to Revit as Rebar Hook Types (library shapes such as 02, 08, T1; a matching hook type is created when the project has none); other hooks go as drawn. Disconnecting it removes the bars this component sent",
            Access = GH_ParamAccess.tree,
            Optional = true,
        }),
        new(new Element
        {
            Name = "Host",
            NickName = "H",
            Description = "Revit element the rebar will be hosted on - Rebar.CreateFromCurves only needs a generic Element (a DirectShape works fine), not a true HostObject",
            Optional = true,
        }),
        new(new Element
        {
            Name = "Bar Type",
            NickName = "BT",
            Description = "Revit RebarBarType (e.g. #4 for a 1/2\" bar), one per branch of Bars (last one repeats; a single one applies to every bar)",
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
            Description = "Created Revit Rebar elements, same branches as Bars (null where a bar was skipped)",
            Access = GH_ParamAccess.tree,
        }),
    ];

    protected override ZUIParamDefinition[] Inputs => inputs;
    protected override ZUIParamDefinition[] Outputs => outputs;

    protected override bool TryGetItems(IGH_DataAccess DA, out List<SendItem> items, out List<GH_Path> paths)
    {
        items = [];
        paths = [];

        // Reads items as IGH_Goo rather than a typed goo so any wrapped object can arrive, with
        // the type check done per item below; returns false with empty lists if reading fails.
        if (!DA.GetDataTree<IGH_Goo>(0, out var tree))
            return false;

        for (int b = 0; b < tree.PathCount; b++)
        {
            var path = tree.Paths[b];
            // The path is added before any item is inspected, so empty branches still appear in
            // paths.
            paths.Add(path);
            var branch = tree.Branches[b];

            for (int i = 0; i < branch.Count; i++)
            {
                // ScriptVariable unwraps the goo to the object it holds; the pattern fails both
                // for null entries and for objects of any other type.
                if (branch[i]?.ScriptVariable() is not RebarBar bar)
                {
                    // Only non-null items that are not bars produce a warning; null entries are
                    // skipped silently.
                    if (branch[i] is not null)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Item on branch {path} is not a Rebar Bar - skipped.");
                    // A skipped item is sent without a Label, so its Elements slot holds null;
                    // later bars keep their original position in the branch.
                    items.Add(new SendItem { Path = path, Index = i, BranchIndex = b });
                    continue;
                }

                // Without a Mark the label is the branch path alone, for example "Bar on {0;2}",
                // so every unmarked bar on that branch shares it; a marked bar uses its Mark as
                // the label. Geometry, hooks and stirrup data are passed through from the bar as
                // they are.
                items.Add(new SendItem
                {
                    Label = string.IsNullOrWhiteSpace(bar.Mark) ? $"Bar on {path}" : bar.Mark,
                    Points = bar.Geometry,
                    Mark = bar.Mark,
                    Path = path,
                    Index = i,
                    BranchIndex = b,
                    StartHook = bar.StartHook,
                    EndHook = bar.EndHook,
                    Stirrup = bar.Stirrup,
                });
            }
        }
        // Returns true even for an empty tree or one in which every item was skipped.
        return true;
    }
}
