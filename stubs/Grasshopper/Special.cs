// Stand-in for Grasshopper.Kernel.Special.GH_ValueList: a canvas object offering named values,
// whose output is the value (expression) of the selected item.
using System.Globalization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>
    /// The value list outputs the evaluated expression of the selected item, or the first item when
    /// none is selected. Only drop-down mode exists, so at most one item is output. Only quoted
    /// text, numbers and booleans evaluate, where Grasshopper parses full expressions.
    /// </summary>
    public enum GH_ValueListMode { DropDown }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression)
        {
            Name = name;
            Expression = expression;
        }

        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>The evaluated expression: a quoted text, a number or a boolean.</summary>
        public IGH_Goo? Value
        {
            get
            {
                var text = Expression.Trim();
                if (text.Length >= 2 && text.StartsWith('"') && text.EndsWith('"')) return new GH_String(text[1..^1]);
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return new GH_Number(number);
                if (bool.TryParse(text, out var flag)) return new GH_Boolean(flag);
                return null;
            }
        }
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList()
        {
            Name = "Value List";
            NickName = "List";
            Category = "Params";
            SubCategory = "Input";
            Access = GH_ParamAccess.list;
        }

        public List<GH_ValueListItem> ListItems { get; } = new();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public override Guid ComponentGuid => new("00027467-0d24-4fa7-b178-8dc0ac5f42ec");

        public List<GH_ValueListItem> SelectedItems
        {
            get
            {
                var selected = ListItems.Where(i => i.Selected).ToList();
                if (selected.Count == 0 && ListItems.Count > 0) selected.Add(ListItems[0]);
                return selected.Take(1).ToList();
            }
        }

        public void SelectItem(int index)
        {
            for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
            ExpireSolution(true);
        }

        protected override void CollectPersistentData()
        {
            foreach (var item in SelectedItems) m_data.Append(item.Value!, new Data.GH_Path(0));
        }
    }
}
