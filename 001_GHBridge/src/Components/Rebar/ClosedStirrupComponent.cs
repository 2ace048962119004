/*
 * Turns a closed stirrup polyline into an open one that starts and ends at a chosen corner. Both
 * legs meeting at that corner are extended past it so they cross, and each end gets a hook tilted
 * toward the loop's vertex average. SolveInstance drops the repeated closing vertex and passes
 * open or degenerate bars through unchanged. Otherwise it builds the new polyline in model units
 * from millimetre inputs and emits a RebarBar flagged as a stirrup, with one RebarHook shared by
 * both ends. Hook supplies the tilted unit direction for each end.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Rebar;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Rebar
{
    public class ClosedStirrupComponent : GH_Component
    {
        public ClosedStirrupComponent()
            : base("Closed Stirrup", "RbStir",
                "Opens closed stirrups at a corner with crossing overruns and inward hooks, the shape Revit recognizes as a closed stirrup",
                "Bridge", "5. Transversal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars",
                "Closed Rebar Bars (e.g. RbSec stirrups); open bars pass through unchanged", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Corner", "Cn",
                "Index of the loop vertex where the stirrup closes", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Overrun", "Ov",
                "How far each leg runs past the corner, in mm", GH_ParamAccess.item, 50);
            pManager.AddNumberParameter("Hook", "Hk",
                "Hook length at each end, in mm", GH_ParamAccess.item, 200);
            pManager.AddNumberParameter("Angle", "A",
                "Angle between each hook and its leg, in degrees (the hook turns back into the stirrup)",
                GH_ParamAccess.item, 45);
            // Only Bars is required; inputs 1 to 4 fall back to their registered defaults when
            // left unconnected.
            for (int i = 1; i < 5; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Bars", "Bars", "Open stirrups ready for Rebar2Rvt", GH_ParamAccess.item);
            pManager.AddCurveParameter("Geometry", "G", "The open stirrup polyline", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            RebarBar bar = null;
            int corner = 0;
            double overrun = 50, hook = 200, angle = 45;
            if (!DA.GetData(0, ref bar) || bar?.Geometry == null) return;
            DA.GetData(1, ref corner);
            DA.GetData(2, ref overrun);
            DA.GetData(3, ref hook);
            DA.GetData(4, ref angle);

            var pts = bar.Geometry.ToList();
            // A closed polyline repeats its first point at the end, and dropping it leaves n
            // distinct corners, so the modulo indexing below visits each corner once.
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < RhinoMath.ZeroTolerance) pts.RemoveAt(pts.Count - 1);

            // open bars pass through untouched, and so do bars whose two ends leave the same
            // corner (hooked at both ends, their hook tips meeting)
            if (!bar.Geometry.IsClosed || pts.Count < 3 || pts[1].DistanceTo(pts[pts.Count - 1]) < RhinoMath.ZeroTolerance)
            {
                DA.SetData(0, bar);
                DA.SetData(1, new PolylineCurve(bar.Geometry));
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            // UnitScale converts millimetres to model units, e.g. 0.001 in a metre model, which
            // turns a 50 mm overrun into 0.05; with no active document the inputs are used as they
            // are.
            double scale = doc != null ? RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem) : 1.0;

            int n = pts.Count;
            // Wraps any index into 0..n-1, negatives included: with n = 4, corner -1 gives 3 and
            // corner 5 gives 1.
            int ci = ((corner % n) + n) % n;
            var tip = pts[ci];
            var next = pts[(ci + 1) % n];
            var prev = pts[(ci - 1 + n) % n];

            // ex points along the outgoing leg (tip to next) and ey along the incoming leg (prev
            // to tip), so far1 lies behind the corner on the outgoing leg and far2 lies beyond it
            // on the incoming leg.
            var ex = next - tip; ex.Unitize();
            var ey = tip - prev; ey.Unitize();

            // cross both legs past the corner
            var far1 = tip - ex * overrun * scale;
            var far2 = tip + ey * overrun * scale;

            // centroid of the closed loop, for pointing the hooks inward
            var centroid = new Point3d(
                pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));

            // hook end of each leg: turned back toward the centroid
            var h1Tip = far1 + Hook(far1, next, centroid, angle) * hook * scale;
            // Each hook starts at its overrun point and is tilted off the leg it ends: the first
            // off the tip-to-next direction, the second off the tip-to-prev direction. Each is
            // hook millimetres long after scaling.
            var h2Tip = far2 + Hook(far2, prev, centroid, angle) * hook * scale;

            var open = new Polyline();
            open.Add(h1Tip); open.Add(far1);
            // The point order is first hook tip, first overrun end, then every original vertex
            // except the corner, from next round to prev, then the second overrun end and its hook
            // tip; a 4-corner loop gives 7 points.
            for (int i = 1; i < n; i++) open.Add(pts[(ci + i) % n]);
            open.Add(far2); open.Add(h2Tip);

            // both ends carry the same hook shape
            RebarHook stirrupHook = null;
            if (bar.Diameter > 0 && hook > 0)
            {
                // Diameter is in model units, so dividing by scale gives millimetres to match
                // hook: a 0.012 bar in a metre model is 12 mm, and a 200 mm hook becomes about
                // 16.7 diameters.
                double dia = bar.Diameter / scale;
                // The stored angle is the bend, the supplement of the leg-to-hook angle: 45 gives
                // 135 degrees and the Id "RbStir135". Without a diameter or a hook length, both
                // ends get null.
                stirrupHook = new RebarHook
                {
                    Id = $"RbStir{180 - angle:0.#}",
                    AngleDeg = 180 - angle,
                    ExtensionDiameters = hook / dia,
                };
            }

            // From the input only mark, diameter and grade are set here; the geometry is replaced
            // by the open polyline.
            var output = new RebarBar
            {
                Mark = bar.Mark,
                Diameter = bar.Diameter,
                SteelGrade = bar.SteelGrade,
                Geometry = open,
                StartHook = stirrupHook,
                EndHook = stirrupHook,
                Stirrup = true,
            };

            DA.SetData(0, output);
            DA.SetData(1, new PolylineCurve(open));
        }

        /// <summary>
        /// Unit vector at `tip` along the leg toward `along`, tilted `angle` degrees toward the
        /// loop's `centroid`.
        /// </summary>
        private static Vector3d Hook(Point3d tip, Point3d along, Point3d centroid, double angle)
        {
            var legDir = along - tip; legDir.Unitize();
            var inward = centroid - tip;
            // Subtracting the projection onto the leg leaves the part of the centroid direction
            // that is perpendicular to the leg, so the tilt below is measured from the leg itself.
            var inwardPerp = inward - legDir * (inward * legDir);
            inwardPerp.Unitize();

            double theta = RhinoMath.ToRadians(angle);
            // An angle of 0 lays the hook along the leg, and 90 points it straight inward; 45
            // weighs both directions equally.
            var dir = legDir * Math.Cos(theta) + inwardPerp * Math.Sin(theta);
            dir.Unitize();
            return dir;
        }

        protected override Bitmap Icon => Resources.Icons.Get("RbStir");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("f402318b-b1ee-4d58-8536-28e923cf397d");
    }
}
