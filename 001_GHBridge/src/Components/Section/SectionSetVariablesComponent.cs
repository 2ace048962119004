/*
 * Builds one Section per input station from a single template, where each station's Variables are
 * the template's values plus every override at or before that station's position along the axis.
 * Override entries are parsed first into a case-insensitive map keyed by station name, and any
 * parse error or duplicate target stops the solve with no output. The stations are then walked in
 * ascending Station order, folding each matching override into a running variable set. A copy of
 * that set is stored at the station's original input index, so the output keeps the input order
 * even though carry-forward follows axis position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GH_Bridge.Classes.Section;
using GH_Bridge.Parameters;
using GH_Bridge.Resources;
using Grasshopper.Kernel;

namespace GH_Bridge.Components.Section
{
    public class SectionSetVariablesComponent : GH_Component
    {
        public SectionSetVariablesComponent()
            : base("Section Set Variables", "SecVars",
                   "Builds one Section per station from a template, carrying Variable overrides forward tramo by tramo",
                   "Bridge", "3. Section") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec",
                "parametric template (Variables + expressions)", GH_ParamAccess.item);
            pManager.AddGenericParameter("Stations", "Stns",
                "stations to build one Section per - order can be arbitrary, matched by Name", GH_ParamAccess.list);
            pManager.AddTextParameter("Overrides", "Ov",
                "\"StationName: Var=Value, Var2=Value2\" entries - one per station where a change starts; later stations carry it forward until the next override",
                GH_ParamAccess.list);

            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Sections", "Sec",
                "one Section per station, same order as Stations", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Section? template = null;
            var stations    = new List<GH_Bridge.Classes.Axis.AxisStation>();
            var overrideText = new List<string>();

            // Template and stations are both required, and failing to read either ends the solve
            // silently; the overrides input is optional, so its read result is ignored and an
            // empty list means no overrides.
            if (!DA.GetData<GH_Section>(0, ref template)) return;
            if (!DA.GetDataList<GH_Bridge.Classes.Axis.AxisStation>(1, stations)) return;
            DA.GetDataList(2, overrideText);

            if (template?.Value is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Section input is null."); return;
            }
            if (stations.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stations contains no entries."); return;
            }

            // Parse every override entry up front so a typo anywhere fails the whole
            // component.
            var overridesByStation = new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in overrideText)
            {
                // Blank or whitespace-only entries are skipped rather than treated as format
                // errors.
                if (string.IsNullOrWhiteSpace(entry)) continue;
                (string name, Dictionary<string, double> values) parsed;
                // Only FormatException is turned into a component error here, with its message
                // shown as-is; any other exception type from ParseEntry is not caught.
                try { parsed = SectionVariableOverrides.ParseEntry(entry); }
                catch (FormatException ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); return;
                }

                // The check is case-insensitive because of the dictionary's comparer, so entries
                // for "P1" and "p1" count as duplicates.
                if (overridesByStation.ContainsKey(parsed.name))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"More than one override entry targets station \"{parsed.name}\".");
                    return;
                }
                overridesByStation[parsed.name] = parsed.values;
            }

            // Null station names become the empty string, and the ignore-case comparer matches the
            // override keys, so this warning never fires for a case-only difference.
            var stationNames = new HashSet<string>(
                stations.Select(s => s.Name ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            foreach (var name in overridesByStation.Keys)
            {
                // An override for an unknown station is never applied, which is easy to miss.
                if (!stationNames.Contains(name))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Override entry targets station \"{name}\", which is not in Stations - check for a typo.");
            }

            // Each station is paired with its input index before sorting so its result can be
            // written back to that slot; LINQ OrderBy is stable, so stations with equal Station
            // values keep their input order.
            var stationsAscending = stations
                .Select((s, idx) => (s, idx))
                .OrderBy(x => x.s.Station)
                .ToList();
            // Starts from the template's Variables (empty if null). Because of the ignore-case
            // comparer, an override of "Width" replaces a template key "width". Override keys not
            // in the template are added.
            var currentVariables = new Dictionary<string, double>(template.Value.Variables ?? new(), StringComparer.OrdinalIgnoreCase);
            var variablesByIndex = new Dictionary<string, double>[stations.Count];
            foreach (var (station, originalIndex) in stationsAscending)
            {
                // Example: stations given as C(20), A(0), B(10) with override "B: W=2". Walking A,
                // B, C, A keeps the template W while B and C get 2; these land at indices 1, 2 and
                // 0. Several stations sharing one name each apply the same override.
                if (overridesByStation.TryGetValue(station.Name ?? string.Empty, out var newValues))
                    foreach (var kv in newValues) currentVariables[kv.Key] = kv.Value;
                // Snapshot, not the live dictionary - each station's Section must own
                // its own variable set.
                variablesByIndex[originalIndex] = new Dictionary<string, double>(currentVariables, StringComparer.OrdinalIgnoreCase);
            }

            var output = new List<GH_Section>(stations.Count);
            // Every slot is filled, because each original index appears exactly once in
            // stationsAscending.
            for (int i = 0; i < stations.Count; i++)
                output.Add(new GH_Section(template.Value.WithVariables(variablesByIndex[i])));

            DA.SetDataList(0, output);
        }

        protected override System.Drawing.Bitmap Icon => Icons.Get("SecVars");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new("d4f0a716-3b8e-4c2f-9a71-6e5d2c4b8f01");
    }
}
