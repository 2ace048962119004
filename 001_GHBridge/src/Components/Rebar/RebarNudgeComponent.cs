/*
 * Moves each movable bar along the normal of its best-fit plane to reduce clashes with a fixed set
 * of obstacle bars. Candidate shifts are tried from smallest to largest magnitude. A bar stops at
 * the first shift whose overlap is within the contact tolerance; if none qualifies, it takes the
 * shift with the least overlap found. Inputs and outputs are in millimetres, and geometry is
 * measured in model units via one scale factor. The output trees keep the input paths, with one
 * entry per input item.
 */
using GH_Bridge.Classes.Rebar;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>Shifts clashing bars along the deck, a few mm at a time, until they clear the
    /// obstacles - or to the least-intrusion position when none is clear within reach (reported
    /// as a warning, not an error).</summary>
    public class RebarNudgeComponent : GH_Component
    {
        public RebarNudgeComponent()
            : base("Rebar Nudge", "RbNudge",
                "Shifts clashing bars (e.g. stirrups) along the deck, a few mm at a time, until they clear the "
                + "obstacles - or to the least-intrusion position",
                "Bridge", "7. Tools")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "Bars allowed to move (planar, e.g. stirrups) - any tree shape, kept in the output",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter("Obstacles", "Obs", "Bars that stay where they are (e.g. longitudinal bars)", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Max Shift", "Max", "Largest shift either way, in mm", GH_ParamAccess.item, 60.0);
            pManager.AddNumberParameter("Step", "St", "Shift increment, in mm", GH_ParamAccess.item, 5.0);
            pManager.AddNumberParameter("Contact", "Ct", "Overlap still accepted as contact, in mm", GH_ParamAccess.item, 3.0);
            for (int i = 2; i < 5; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "Bars at their final position, same tree as the input", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Shift", "Sh", "Shift applied to each bar, in mm (+ along its plane normal)", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Overlap", "Ov", "Remaining overlap of each bar, in mm (0 = clear)", GH_ParamAccess.tree);
            pManager.AddTextParameter("Summary", "S", "How many bars stayed, moved, or stay with an overlap", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Both trees are required. Without either, no outputs are set.
            if (!DA.GetDataTree(0, out GH_Structure<IGH_Goo> treeBars)) return;
            if (!DA.GetDataTree(1, out GH_Structure<IGH_Goo> treeObstacles)) return;
            double maxShift = 60.0, step = 5.0, contact = 3.0;
            DA.GetData(2, ref maxShift);
            DA.GetData(3, ref step);
            DA.GetData(4, ref contact);

            // A zero or negative step would keep the candidate loop from ever passing Max Shift.
            if (step <= 0 || maxShift < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Step must be > 0 and Max Shift >= 0.");
                return;
            }

            // Converts millimetres to model units, for example 0.001 for a model in metres.
            // Without an active document, values are treated as model units.
            double unitScale = RhinoDoc.ActiveDoc != null
                ? RhinoMath.UnitScale(UnitSystem.Millimeters, RhinoDoc.ActiveDoc.ModelUnitSystem)
                : 1.0;
            double contactModel = contact * unitScale;

            var obstacleSet = new List<RebarOverlap.Item>();
            // Only RebarBars with at least two points can act as obstacles. Anything else in the
            // tree is ignored.
            foreach (var goo in treeObstacles.AllData(true))
                if (goo?.ScriptVariable() is RebarBar ob && ob.Geometry != null && ob.Geometry.Count >= 2)
                    obstacleSet.Add(RebarOverlap.FromBar(ob, unitScale));
            var obstacles = new RebarOverlap(obstacleSet);

            var shifts = new List<double> { 0.0 };
            // Builds candidates ordered by size, positive before negative. Max 60 and Step 5 give
            // 0, 5, -5, 10, -10, up to ±60, which is 25 candidates. The 1e-9 slack keeps the last
            // step even if accumulated rounding lands just above Max.
            for (double s = step; s <= maxShift + 1e-9; s += step) { shifts.Add(s); shifts.Add(-s); }

            var outBars = new GH_Structure<IGH_Goo>();
            var outShift = new GH_Structure<GH_Number>();
            var outOverlap = new GH_Structure<GH_Number>();
            int stayed = 0, moved = 0, compromise = 0;

            foreach (var path in treeBars.Paths)
            {
                foreach (var goo in treeBars.get_Branch(path))
                {
                    // A bar needs at least three points and a successful plane fit to have a
                    // normal to move along. Anything else passes through unchanged, with shift 0
                    // and overlap 0, and is not counted in the summary.
                    if (!(goo?.ScriptVariable() is RebarBar bar)
                        || bar.Geometry == null || bar.Geometry.Count < 3
                        || Plane.FitPlaneToPoints(bar.Geometry, out Plane pl) != PlaneFitResult.Success)
                    {
                        outBars.Append(goo, path);
                        outShift.Append(new GH_Number(0.0), path);
                        outOverlap.Append(new GH_Number(0.0), path);
                        continue;
                    }

                    var orig = RebarOverlap.FromBar(bar, unitScale);
                    double best = 0.0, bestOverlap = double.MaxValue;
                    foreach (double s in shifts)
                    {
                        // Each candidate translates a fresh duplicate, so shifts never add up.
                        var curve = (Curve)orig.Curve.Duplicate();
                        curve.Translate(pl.ZAxis * s * unitScale);
                        double ov = obstacles.MaxOverlap(curve, orig.Radius);
                        // The first test records any strict improvement, which gives the
                        // least-intrusion fallback. The second stops at the first shift within
                        // contact tolerance. Given the ordering, that is the smallest clearing
                        // shift.
                        if (ov < bestOverlap - 1e-9) { bestOverlap = ov; best = s; }    // least intrusion
                        if (ov <= contactModel) { bestOverlap = ov; best = s; break; }     // clear
                    }

                    // The chosen shift is applied to the bar's own points; the test curve above is
                    // only used for measuring.
                    var pts = new Polyline(bar.Geometry);
                    pts.Transform(Transform.Translation(pl.ZAxis * best * unitScale));
                    var updated = bar.With(pts);
                    outBars.Append(new GH_ObjectWrapper(updated), path);
                    outShift.Append(new GH_Number(best), path);
                    // Overlap is measured in model units and converted back to millimetres for the
                    // output.
                    outOverlap.Append(new GH_Number(bestOverlap / unitScale), path);
                    // A bar still beyond contact counts as a compromise. Otherwise it counts as
                    // moved if its shift is non-zero, and as stayed if it is not.
                    if (bestOverlap > contactModel) compromise++;
                    else if (Math.Abs(best) > 1e-9) moved++;
                    else stayed++;
                }
            }

            DA.SetDataTree(0, outBars);
            DA.SetDataTree(1, outShift);
            DA.SetDataTree(2, outOverlap);
            DA.SetData(3, $"{stayed} in place, {moved} moved (<= {maxShift:0} mm), {compromise} at least-intrusion position");
            if (compromise > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{compromise} bar(s) found no clear position within {maxShift:0} mm - left at the least "
                    + "intrusion (see Ov).");
        }

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("RbNudge");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("00e2f4d4-a5fa-40a4-8fbe-07c18f8decd8");
    }
}
