/*
 * Provides a dropdown of standard bar sizes, ordered smallest to largest, where each item's value
 * is the bar diameter in inches. The values stay in inches whatever the document's unit is.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
namespace GH_Bridge.Components.Rebar {
/// <summary>
/// Standard rebar sizes offered as a dropdown; each value is the bar diameter in inches.
/// </summary>
public class RebarSizeValueList : GH_ValueList {
	public RebarSizeValueList() {
		Name = "Rebar Size";
		NickName = "Ø";
		Description = "Standard rebar bar sizes with their diameter in inches, smallest to largest";
		Category = "Bridge";
		SubCategory = "7. Tools";
		// Dropdown mode shows a single selected item, which becomes the list's output.
		ListMode = GH_ValueListMode.DropDown;

		// Clearing first removes any items the base constructor added, so only the sizes below are
		// offered.
		ListItems.Clear();
		// Values are text, parsed as numbers by whatever consumes them.
		ListItems.Add(new GH_ValueListItem("1/4\" (#2)", "0.250"));
		ListItems.Add(new GH_ValueListItem("3/8\" (#3)", "0.375"));
		ListItems.Add(new GH_ValueListItem("1/2\" (#4)", "0.500"));
		ListItems.Add(new GH_ValueListItem("5/8\" (#5)", "0.625"));
		ListItems.Add(new GH_ValueListItem("3/4\" (#6)", "0.750"));
		ListItems.Add(new GH_ValueListItem("7/8\" (#7*)", "0.875"));
		ListItems.Add(new GH_ValueListItem("1\" (#8)", "1.000"));
		ListItems.Add(new GH_ValueListItem("1-1/8\" (#9*)", "1.125"));
		ListItems.Add(new GH_ValueListItem("1-1/4\" (#10*)", "1.250"));
		ListItems.Add(new GH_ValueListItem("1-3/8\" (#11*)", "1.375"));
		ListItems.Add(new GH_ValueListItem("1-1/2\" (#12)", "1.500"));
		ListItems.Add(new GH_ValueListItem("1-3/4\" (#14)", "1.750"));
		ListItems.Add(new GH_ValueListItem("2-1/4\" (#18)", "2.250"));
	}

	public override GH_Exposure Exposure => GH_Exposure.primary;
	/// <summary>
	/// Saved documents find this list by its Guid, so it must not change.
	/// </summary>
	public override Guid ComponentGuid => new Guid("4d5e6f7a-8b9c-4d0e-af12-3b4c5d6e7f80");
}
}
