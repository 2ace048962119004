/*
 * Finds pairs of bars whose round sections overlap, either set A against set B or A against
 * itself. Each hit is sorted into contact or crossing by a tolerance given in millimetres. Both
 * trees are flattened into RebarOverlap items, and set B is indexed once. Each A item then queries
 * that index for hits, each with its overlap depth and midpoint. The hits feed three parallel
 * per-clash lists and a per-pair tally that becomes the Summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Resources;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    public class RebarClashComponent : GH_Component
    {
        public RebarClashComponent()
            : base("Rebar Clash", "RbClash",
                "Finds bars that cut into each other, using their real diameters: contact (overlap up to a few mm) vs crossing",
                "Bridge", "7. Tools")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars A", "A", "Rebar Bars to check (any tree shape)", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Bars B", "B", "Optional second set; empty = check A against itself", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Contact", "Ct", "Overlap still counted as contact, in mm", GH_ParamAccess.item, 3.0);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Midpoint between the two bars at each clash", GH_ParamAccess.list);
            pManager.AddTextParameter("Clashes", "Cl", "\"MarkA x MarkB: crossing|contact, overlap N mm\" per clash", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Crossing", "X", "True for a real crossing, false for contact - one per clash", GH_ParamAccess.list);
            pManager.AddTextParameter("Summary", "S", "Clash count per pair of Marks", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!DA.GetDataTree(0, out GH_Structure<IGH_Goo> treeA)) return;
            DA.GetDataTree(1, out GH_Structure<IGH_Goo> treeB);
            // Contact defaults to 3 mm, and a negative value is clamped to 0 below.
            double contactMm = 3.0;
            DA.GetData(2, ref contactMm);

            var doc = RhinoDoc.ActiveDoc;
            // Without an active document, millimetres are taken as model units. Example: in a
            // metre model mmToModel is 0.001, so 3 mm becomes a contact limit of 0.003.
            double mmToModel = doc != null ? RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem) : 1.0;
            double contactModel = Math.Max(0, contactMm) * mmToModel;

            var setA = Collect(treeA, mmToModel);
            // An absent or empty B switches to self mode, where both sets are the same list.
            bool self = treeB == null || treeB.DataCount == 0;
            var setB = self ? setA : Collect(treeB, mmToModel);

            // With no usable bars in A, SolveInstance returns before setting any output.
            if (setA.Count == 0) return;

            var index = new RebarOverlap(setB);
            var points = new List<Point3d>();
            var descriptions = new List<string>();
            var crossings = new List<bool>();
            var pairCounts = new Dictionary<string, (int Crossing, int Contact)>();

            for (int i = 0; i < setA.Count; i++)
            {
                var a = setA[i];
                // The predicate is true for B bars whose Mark matches A's, compared
                // case-insensitively. In self mode it is also true for indices up to i, which
                // excludes A's own bar and pairs already visited.
                foreach (var (j, overlap, midpoint) in index.Hits(a.Curve, a.Radius, other =>
                         (self && other <= i) || string.Equals(a.Mark, setB[other].Mark, StringComparison.OrdinalIgnoreCase)))
                {
                    var b = setB[j];
                    // An overlap exactly at the limit still counts as contact.
                    bool crossing = overlap > contactModel;

                    points.Add(midpoint);
                    crossings.Add(crossing);
                    // The overlap is divided by mmToModel so it is reported in millimetres
                    // whatever the model unit is.
                    descriptions.Add($"{a.Mark} x {b.Mark}: {(crossing ? "crossing" : "contact")}, overlap {overlap / mmToModel:0.#} mm");

                    // Marks are ordered ordinally so both orientations share one key: "S2" against
                    // "S1" is tallied under "S1 x S2".
                    string pairKey = string.CompareOrdinal(a.Mark, b.Mark) <= 0 ? $"{a.Mark} x {b.Mark}" : $"{b.Mark} x {a.Mark}";
                    // A missing key leaves counts at (0, 0), so the first hit starts the tally at
                    // one.
                    pairCounts.TryGetValue(pairKey, out var counts);
                    pairCounts[pairKey] = crossing ? (counts.Crossing + 1, counts.Contact) : (counts.Crossing, counts.Contact + 1);
                }
            }

            DA.SetDataList(0, points);
            DA.SetDataList(1, descriptions);
            DA.SetDataList(2, crossings);
            // Pairs with the most crossings come first, and ties are broken by key.
            DA.SetDataList(3, pairCounts
                .OrderByDescending(kv => kv.Value.Crossing)
                .ThenBy(kv => kv.Key)
                .Select(kv => $"{kv.Key}: {kv.Value.Crossing} crossing, {kv.Value.Contact} contact"));

            int crossingCount = crossings.Count(x => x);
            if (crossingCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{crossingCount} crossing(s) between bars - see Clashes/Summary.");
        }

        private static List<RebarOverlap.Item> Collect(GH_Structure<IGH_Goo> tree, double mmToModel)
        {
            var list = new List<RebarOverlap.Item>();
            foreach (var goo in tree.AllData(true))
            {
                // Items that are not a RebarBar, or that have no geometry or fewer than two
                // points, are dropped. The indices used above therefore refer to this filtered
                // list, not to the tree.
                if (goo?.ScriptVariable() is not RebarBar bar || bar.Geometry == null || bar.Geometry.Count < 2) continue;
                list.Add(RebarOverlap.FromBar(bar, mmToModel));
            }
            return list;
        }

        protected override Bitmap Icon => Icons.Get("RbClash");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override Guid ComponentGuid => new Guid("df1c9ea3-9b3d-4c4b-9857-5bc9571ccf22");
    }
}
