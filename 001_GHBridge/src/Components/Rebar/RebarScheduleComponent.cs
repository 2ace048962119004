/*
 * Builds a steel take-off from any tree of RebarBars, grouping bars by Mark. Each Mark gets its
 * piece count, total and longest length in metres, and weight from the round-bar area at 7850
 * kg/m3. Rows are sorted with a natural-order comparer, and every list output and the text table
 * follow that order. The same rows can also be written to a CSV file, and a write failure only
 * raises a warning.
 */
using System.Globalization;
using System.Text;
using GH_Bridge.Classes.Rebar;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>Steel take-off per Mark - pieces, total length and weight - for bars that arrive as
    /// different shapes (e.g. cross-section frames and the longitudinal-joint splayed segments).
    /// Weight uses 7850 kg/m3 over the round bar cross-section.</summary>
    public class RebarScheduleComponent : GH_Component
    {
        private const double SteelDensity = 7850.0; // kg/m3

        public RebarScheduleComponent()
            : base("Rebar Schedule", "RbSched",
                "Steel take-off per Mark: diameter, pieces, total length and weight (kg), with an optional CSV",
                "Bridge", "7. Tools")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "Rebar Bars (any tree shape), e.g. RbSec and RbLongJoin outputs", GH_ParamAccess.tree);
            pManager.AddTextParameter("CSV Path", "Path", "Optional .csv file to write the schedule to", GH_ParamAccess.item);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Marks", "Mk", "One row per Mark, in natural order", GH_ParamAccess.list);
            pManager.AddNumberParameter("Diameter", "Ø", "Bar diameter, mm", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Pieces", "N", "Number of pieces", GH_ParamAccess.list);
            pManager.AddNumberParameter("Length", "L", "Total length, m", GH_ParamAccess.list);
            pManager.AddNumberParameter("Weight", "W", "Total weight, kg", GH_ParamAccess.list);
            pManager.AddTextParameter("Table", "T", "The schedule as text, with totals", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!DA.GetDataTree(0, out GH_Structure<IGH_Goo> tree)) return;
            string csvPath = null;
            DA.GetData(1, ref csvPath);

            // Converts model units to metres, for example 0.001 in a millimetre model, so a 2500
            // mm bar counts as 2.5 m.
            double unitScale = RhinoDoc.ActiveDoc != null
                ? RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, UnitSystem.Meters)
                : 1.0;

            // Marks are keyed without regard to case, so "b1" and "B1" share a row. Each row holds
            // diameter in mm, piece count, summed length and longest piece.
            var rows = new Dictionary<string, (double Mm, int N, double Length, double Max)>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var goo in tree.AllData(true))
                if (goo?.ScriptVariable() is RebarBar bar && bar.Geometry != null && bar.Geometry.Count >= 2)
                {
                    // Bars with no Mark are pooled under one "(no mark)" row.
                    string mark = string.IsNullOrWhiteSpace(bar.Mark) ? "(no mark)" : bar.Mark;
                    double len = bar.Geometry.Length * unitScale;
                    // For a new Mark the lookup fails and leaves r at its default of zeros, so the
                    // first bar starts the counts from nothing.
                    rows.TryGetValue(mark, out var r);
                    // The diameter is overwritten by each bar with that Mark, so the row shows the
                    // last one seen.
                    rows[mark] = (RebarColors.DiameterMm(bar.Diameter), r.N + 1, r.Length + len, Math.Max(r.Max, len));
                }

            // With no usable bars, no output is set and no CSV is written.
            if (rows.Count == 0) return;

            var marks = rows.Keys.OrderBy(k => k, NaturalOrder.Instance).ToList();
            // The invariant culture keeps a dot as the decimal separator in both the table and the
            // CSV.
            var inv = CultureInfo.InvariantCulture;
            var table = new StringBuilder();
            table.AppendLine("Mark       Ø mm   Pieces    Length m   Max piece m   kg/m     Weight kg");
            var csv = new StringBuilder("Mark,Diameter_mm,Pieces,Length_m,MaxPiece_m,kg_per_m,Weight_kg\n");
            double totalLen = 0, totalKg = 0;
            foreach (var m in marks)
            {
                var r = rows[m];
                // This is the weight of one metre of bar. For 16 mm: pi/4 * 0.016² * 7850 ≈ 1.578
                // kg/m.
                double kgPerM = Kg(r.Mm, 1.0);
                double kg = Kg(r.Mm, r.Length);
                totalLen += r.Length;
                totalKg += kg;
                // Column widths match the header above, so the numbers line up under their titles.
                table.AppendLine(string.Format(inv, "{0,-10} {1,5:0.0} {2,8} {3,11:0.00} {4,13:0.00} {5,6:0.000} {6,13:0.0}",
                    m, r.Mm, r.N, r.Length, r.Max, kgPerM, kg));
                // Commas inside a Mark become spaces so they do not split the CSV row into extra
                // columns.
                csv.AppendLine(string.Format(inv, "{0},{1:0.0},{2},{3:0.00},{4:0.00},{5:0.000},{6:0.0}",
                    m.Replace(",", " "), r.Mm, r.N, r.Length, r.Max, kgPerM, kg));
            }
            table.AppendLine(string.Format(inv, "TOTAL {0,30:0.00} m {1,26:0.0} kg", totalLen, totalKg));

            if (!string.IsNullOrWhiteSpace(csvPath))
            {
                try { File.WriteAllText(csvPath, csv.ToString()); }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not write the CSV: " + ex.Message); }
            }

            DA.SetDataList(0, marks);
            DA.SetDataList(1, marks.Select(m => rows[m].Mm));
            DA.SetDataList(2, marks.Select(m => rows[m].N));
            DA.SetDataList(3, marks.Select(m => rows[m].Length));
            // Weight is recomputed with Kg from each row's diameter and total length, the same
            // figures used in the table.
            DA.SetDataList(4, marks.Select(m => Kg(rows[m].Mm, rows[m].Length)));
            DA.SetData(5, table.ToString());
        }

        /// <summary>Steel weight (kg) of lenM metres of bar with diameter dMm (mm): pi/4 * (d/1000)^2 * L * 7850.</summary>
        internal static double Kg(double dMm, double lenM)
            => Math.PI / 4.0 * Math.Pow(dMm / 1000.0, 2.0) * lenM * SteelDensity;

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("RbSched");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("87d8ea7b-fbf4-4e1a-84b3-60be341b6ffd");
    }
}
