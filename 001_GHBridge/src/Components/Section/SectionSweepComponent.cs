/*
 * Sweeps per-station cross-section curves along a rail into closed solid Breps, one per piece.
 * SolveInstance reads the curve tree and finds the path index that carries the station. It groups
 * branches into pieces, sorts each piece's branches by station, and passes the curve lists to
 * SweepPiece. SweepPiece sweeps each loop into a skin, caps it with planar end faces and joins it
 * into a closed tube. With more than one loop, it subtracts all other tubes from the
 * largest-volume one. Every loop skin swept successfully goes to the Walls output, even for a
 * piece that later fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_Bridge.Resources;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Section
{
    public class SectionSweepComponent : GH_Component
    {
        public SectionSweepComponent()
            : base("Section Sweep", "SecSwp",
                   "Sweeps a Section's loops along the Axis, through stationed curves (from EvalSec fed a list of station planes), into a solid Brep",
                   "Bridge", "4. Model") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Rail", "R",
                "The Axis alignment curve the sweep follows between stations", GH_ParamAccess.item);
            pManager.AddCurveParameter("Curves", "C", GH_Bridge.Resources.TreeAdvisory.Compose(
                "Per-station loop curves - one branch per station, one curve per loop in the same order at every station (EvalSec's Curves output, fed a list of station planes). Branches {piece; station} (grafted Sections) are swept piece by piece - the station index is the last path index that varies"),
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Tolerance", "Tol",
                "Sweep/join/cap tolerance; defaults to the active document's absolute tolerance",
                GH_ParamAccess.item, 0.0);

            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Solid", "S",
                "One solid per piece (one for a single Section; deck + each girder for a grafted assembly) - a capped tube, or (for a hollow section) the outer tube minus every inner tube", GH_ParamAccess.list);
            pManager.AddBrepParameter("Walls", "W",
                "The per-loop swept skin surfaces (open, before capping), for inspection", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve? rail = null;
            // The rail is required; without it nothing is output.
            if (!DA.GetData(0, ref rail)) return;

            if (!DA.GetDataTree(1, out GH_Structure<GH_Curve> tree)) return;

            double tol = 0;
            DA.GetData(2, ref tol);
            // The default of 0.0, or any negative value, falls back to the active document's
            // absolute tolerance, or to 0.001 when no document is open.
            if (tol <= 0) tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            // Group the tree by the station index, which is the last path index that
            // varies across branches - treated as a constant for a uniform single Section.
            var branches = tree.Paths.Select((p, idx) => (path: p, goo: tree.Branches[idx])).ToList();
            // Depth comes from the first branch, and an empty tree gives depth 0, so no station
            // index is found.
            int depth = branches.Count == 0 ? 0 : branches[0].path.Length;
            int stationIndex = -1;
            // The station index is only sought when every path has the same length. Scanning from
            // the last index backwards, the first position whose values differ between branches
            // wins. Example: paths {0;0},{0;1},{1;0},{1;1} give index 1, while {0},{1},{2} give
            // index 0. A single branch, or mixed lengths, leaves it at -1.
            if (branches.All(e => e.path.Length == depth))
            {
                for (int i = depth - 1; i >= 0; i--)
                {
                    if (branches.Select(e => e.path[i]).Distinct().Count() > 1)
                    {
                        stationIndex = i;
                        break;
                    }
                }
            }

            List<(GH_Path group, List<(GH_Path path, List<GH_Curve> goo)> pieces)> pieceGroups;
            // At -1 the whole tree is one piece in tree order, so a lone branch ends in
            // SweepPiece's "at least 2 stations" error.
            if (stationIndex >= 0)
            {
                // Branches are keyed by their path with the station index removed, joined as a
                // string. Within each group they are ordered by the station value, and groups are
                // ordered by GH_Path. Example: {0;0},{0;1},{1;0},{1;1} become pieces {0} and {1},
                // each with stations 0 then 1.
                pieceGroups = branches
                    .GroupBy(e => string.Join(";", e.path.Indices.Where((_, i) => i != stationIndex)))
                    .Select(g => (group: new GH_Path(g.First().path.Indices.Where((_, i) => i != stationIndex).ToArray()),
                                  pieces: g.OrderBy(e => e.path[stationIndex]).ToList()))
                    .OrderBy(x => x.group)
                    .ToList();
            }
            else
            {
                // No station index - treat as one piece (single-Section behavior).
                pieceGroups = new List<(GH_Path, List<(GH_Path, List<GH_Curve>)>)>
                {
                    (new GH_Path(0), branches)
                };
            }

            var allSolids = new List<Brep>();
            var allWalls  = new List<Brep>();

            foreach (var entry in pieceGroups)
            {
                // The piece path prefixes messages only when there is more than one piece.
                string prefix = pieceGroups.Count > 1 ? $"Piece {entry.group}: " : string.Empty;
                // Null goo items become null curves, which SweepPiece rejects with a per-station
                // message.
                var stations = entry.pieces.Select(e => e.goo.Select(gc => gc?.Value).ToList()).ToList();

                // A failing piece only adds an error; the remaining pieces are still swept and
                // output.
                if (SweepPiece(rail, stations, tol, allWalls, out var solid) is { } error)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, prefix + error);
                else
                    allSolids.Add(solid!);
            }

            DA.SetDataList(0, allSolids);
            DA.SetDataList(1, allWalls);
        }

        /// <summary>
        /// Returns null with solid set on success, otherwise an error message with solid left null.
        /// Skins are appended to walls loop by loop before later checks can fail.
        /// </summary>
        private static string? SweepPiece(Curve rail, List<List<Curve?>> stations, double tol, List<Brep> walls, out Brep? solid)
        {
            solid = null;
            if (stations.Count < 2) return "Need at least 2 stations (branches) to sweep.";
            int loopCount = stations[0].Count;
            if (loopCount == 0) return "The first station has no curves.";
            // Every station must have the same loop count as station 0 and no nulls, because loop
            // k is swept through the k-th curve of every station.
            for (int i = 0; i < stations.Count; i++)
            {
                if (stations[i].Count != loopCount)
                    return $"Station [{i}] has {stations[i].Count} loop curve(s), expected {loopCount} (from station [0]) - " +
                           "the section's topology changes along this run. Split the sweep at that station instead.";
                if (stations[i].Any(c => c is null)) return $"Station [{i}] has a null curve.";
            }

            var tubes = new List<Brep>();

            for (int loop = 0; loop < loopCount; loop++)
            {
                // The loop-th curve from each station, in station order, forms the section
                // sequence for this loop's sweep.
                var loopCurves = stations.Select(s => s[loop]!).ToList();

                // Try Brep.CreateFromSweep first; fall back to SweepOneRail when it
                // returns nothing.
                var skinArr = Brep.CreateFromSweep(rail, loopCurves, closed: false, tol);
                // SweepOneRail is the fallback, with a 1° angle tolerance and the same sweep
                // tolerance.
                if (skinArr is null || skinArr.Length == 0)
                {
                    var sweep = new SweepOneRail
                    {
                        AngleToleranceRadians = RhinoMath.ToRadians(1.0),
                        SweepTolerance = tol,
                        ClosedSweep = false
                    };
                    skinArr = sweep.PerformSweep(rail, loopCurves);
                }

                if (skinArr is null || skinArr.Length == 0)
                    return $"Could not sweep loop [{loop}] along the Rail.";
                walls.AddRange(skinArr);

                // Caps come from the first and last station curves only; intermediate stations
                // shape the skin but not the ends.
                var startCap = Brep.CreatePlanarBreps(loopCurves[0], tol);
                var endCap   = Brep.CreatePlanarBreps(loopCurves[^1], tol);
                if (startCap is null || startCap.Length == 0 || endCap is null || endCap.Length == 0)
                    return $"Could not build a planar cap for loop [{loop}] - check that its end stations are closed, planar curves.";

                var parts = new List<Brep>();
                parts.AddRange(skinArr);
                parts.AddRange(startCap);
                parts.AddRange(endCap);

                var joined = Brep.JoinBreps(parts, tol);
                // Exactly one closed Brep is required; extra or open pieces mean the caps did not
                // meet the skin edges within tolerance.
                if (joined is null || joined.Length != 1 || !joined[0].IsSolid)
                    return $"Loop [{loop}]'s skin and caps did not join into one closed solid - inspect [W] and check the end curves are planar and match the skin's boundary.";

                var tube = joined[0];
                // Each tube is made outward-facing before tubes are compared by volume and
                // subtracted.
                if (tube.SolidOrientation == BrepSolidOrientation.Inward) tube.Flip();
                tubes.Add(tube);
            }

            // A single loop needs no Boolean operation; its tube is the solid.
            if (tubes.Count == 1)
            {
                solid = tubes[0];
                return null;
            }

            // Multiple loops (Hollow mode): the largest-volume tube is the outer surface,
            // every other tube becomes an "inner" cut out of it.
            int outerIndex = 0;
            // The comparison is strict, so ties keep the earlier loop. Example: volumes 120, 30,
            // 25 make tube 0 the outer, and tubes 1 and 2 are subtracted from it.
            for (int i = 1; i < tubes.Count; i++)
                if (tubes[i].GetVolume() > tubes[outerIndex].GetVolume()) outerIndex = i;

            var outer  = tubes[outerIndex];
            var others = tubes.Where((_, i) => i != outerIndex);
            var diff = Brep.CreateBooleanDifference(new[] { outer }, others, tol);
            // A void that pokes through the outer tube can split the result or leave nothing, so
            // any count other than one is reported as an error.
            if (diff is null || diff.Length != 1)
                return $"Boolean Difference produced {(diff?.Length ?? 0)} piece(s) instead of 1 - check that every inner void tube sits fully inside the outer tube at every station.";

            solid = diff[0];
            // The difference result gets the same outward orientation as the tubes.
            if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
            return null;
        }

        protected override System.Drawing.Bitmap Icon => Icons.Get("SecSwp");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new("6a2f8b1e-9c4d-4a7f-8e2b-3d5c6f0a1b7d");
    }
}
