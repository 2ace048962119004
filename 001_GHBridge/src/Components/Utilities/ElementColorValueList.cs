using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace GH_Bridge.Components.Utilities;

// Standard colors for the bridge's model elements, usable wherever a custom
// color is needed, e.g. Bake's "Layer Color".
public class ElementColorValueList : GH_ValueList
{
    public ElementColorValueList()
    {
        Name = "Element Color";
        NickName = "Color";
        Description = "Standard colors for bridge elements in Rhino (concrete grays per element, asphalt, steel)";
        Category = "Bridge";
        SubCategory = "7. Tools";

        // A drop-down shows the selected entry, and only that entry's quoted string flows out.
        ListMode = GH_ValueListMode.DropDown;
        // Starts from an empty list so that only the entries below are offered.
        ListItems.Clear();
        // Values are quoted "r,g,b" strings, read as colors by Color params.
        ListItems.Add(new GH_ValueListItem("Deck", "\"190,190,190\""));
        ListItems.Add(new GH_ValueListItem("Girder", "\"170,170,175\""));
        ListItems.Add(new GH_ValueListItem("Diaphragm", "\"150,150,155\""));
        ListItems.Add(new GH_ValueListItem("Sidewalk", "\"215,215,210\""));
        ListItems.Add(new GH_ValueListItem("Barrier", "\"205,205,200\""));
        ListItems.Add(new GH_ValueListItem("Asphalt", "\"70,70,72\""));
        ListItems.Add(new GH_ValueListItem("Pier", "\"160,160,165\""));
        ListItems.Add(new GH_ValueListItem("Abutment", "\"140,140,145\""));
        ListItems.Add(new GH_ValueListItem("Structural steel", "\"110,125,140\""));
    }

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    /// <summary>
    /// Keep this Guid unchanged, because saved files find the list by it.
    /// </summary>
    public override Guid ComponentGuid => new("7115914d-9050-4c11-bdf8-f2d2176c4ba4");
}
