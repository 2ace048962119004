/*
 * Reads a receiver section from a JSON file path or pasted JSON text, and can glue any number of
 * further sections onto it. SolveInstance parses every input through ReadSection, then resolves
 * the receiver's named points and picks the ones whose ids match G, G1, G2 and so on. Adhere makes
 * one copy of each adhered section per such point, links shared variables to the receiver and
 * checks each copy with IsSeated, which compares horizontal loop edges found by HorizontalEdgesAt.
 * The variable-parameter members keep input 0 fixed as the receiver and renumber the optional
 * inputs after it. Read converts older saved layouts into the one GH_Component expects before
 * deferring to the base reader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GH_Bridge.Classes.Section;
using GH_Bridge.Classes.Serialization;
using GH_Bridge.Parameters;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;

namespace GH_Bridge.Components.Section
{
    /// <summary>
    /// Reads a Section from a JSON file/string. Input <c>Adhered 1..n</c> behave like
    /// Grasshopper's lacing (+/-): zoomed in on the component, the designer presses "+" to add more,
    /// each one of which is a section to be glued onto the first one — seated by its own
    /// <c>TOPC</c> point at the receiver's <c>G</c> / <c>G1..Gn</c> point. The component then outputs
    /// the receiver followed by a copy of every adhered section, one per G point.
    /// </summary>
    public class ReadSectionJsonComponent : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Id of the point on each adhered section that is placed onto a receiver anchor.
        /// </summary>
        private const string OwnAnchorId = "TOPC";
        /// <summary>
        /// Matches "G" or "G" followed by digits, in any case, such as "g", "G1" or "G12"; group 1
        /// holds the digits, empty for a bare G.
        /// </summary>
        private static readonly Regex HostAnchorRe = new(@"^G(\d*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public ReadSectionJsonComponent()
            : base(
                "Read Section JSON",
                "RdSecJ",
                "Reads a Section from a JSON string or file path (own format or a reference-schema "
                + "section export). Zoom in and use \"+\" to adhere more sections: each one is seated "
                + "(its TOPC) on every G/G1..Gn point of the first section",
                "Bridge",
                "3. Section")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(
                "File Path",
                "Path",
                "Receiver section: file path to a .json file, or a JSON description pasted in directly",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Section",
                "Sec",
                "Receiver section, followed by one copy of each adhered section per G point",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string input = null;
            // Without a receiver there is nothing to output, so the solve stops with no data.
            if (!DA.GetData(0, ref input))
                return;

            // The input's nickname prefixes every error message, so the designer can tell which
            // input failed.
            var receiver = ReadSection(input, Params.Input[0].NickName);
            if (receiver == null)
                return;

            var result = new List<GH_Section> { new(receiver) };

            // Inputs 1 and up are the adhered sections; an unconnected or blank input is skipped
            // without a message.
            var adhered = new List<Classes.Section.Section>();
            for (int param = 1; param < Params.Input.Count; param++)
            {
                string other = null;
                if (!DA.GetData(param, ref other) || string.IsNullOrWhiteSpace(other))
                    continue;

                var section = ReadSection(other, Params.Input[param].NickName);
                // A single unreadable adhered input ends the solve with no output at all, not a
                // partial list; ReadSection has already reported the error.
                if (section == null)
                    return;
                adhered.Add(section);
            }

            if (adhered.Count > 0)
            {
                IReadOnlyDictionary<string, Point2d> receiverPoints;
                try
                {
                    // The receiver's geometry is only resolved when something is to be adhered,
                    // and the same point table is reused for every adhered section.
                    receiverPoints = new SectionGeometryResolver(receiver).ResolveAll();
                }
                catch (Exception e)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Could not resolve receiver section geometry: {e.Message}");
                    return;
                }

                // A bare G sorts as 0 and numbered ones sort by number, not by text: keys G10,
                // TOPC, G2 and G give G, G2, G10, and TOPC is dropped because it does not match.
                var anchors = receiverPoints.Keys
                    .Select(id => (id, match: HostAnchorRe.Match(id)))
                    .Where(anchor => anchor.match.Success)
                    .OrderBy(anchor => anchor.match.Groups[1].Value.Length == 0
                        ? 0 : int.Parse(anchor.match.Groups[1].Value))
                    .Select(anchor => anchor.id)
                    .ToList();
                if (anchors.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Receiver \"{receiver.Name}\" has no G / G1..Gn point to adhere to - only the receiver is output.");
                }
                else
                {
                    foreach (var section in adhered)
                    {
                        // A false return means Adhere could not resolve a copy; the solve stops
                        // before SetDataList, so copies already appended are never output.
                        if (!Adhere(receiver, receiverPoints, anchors, section, result))
                            return;
                    }
                }
            }

            DA.SetDataList(0, result);
        }

        /// <summary>
        /// Returns null after adding an error message, so callers only need a null check.
        /// </summary>
        private Classes.Section.Section ReadSection(string input, string inputName)
        {
            string text;
            try
            {
                // When the resolver finds no existing file, the input string itself is parsed as
                // JSON; relative paths are resolved against the open Grasshopper document's file
                // path, if any.
                string filePath = RelativeFileResolver.ResolveExistingPath(input, OnPingDocument()?.FilePath);
                text = filePath != null ? File.ReadAllText(filePath) : input;
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{inputName}: could not read \"{input}\": {e.Message}");
                return null;
            }

            try
            {
                return SectionParametricJson.Read(text);
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{inputName}: could not parse section JSON: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Seats <paramref name="section"/>'s TOPC on each of the receiver's G / G1..Gn anchors,
        /// one copy of the section per anchor, appended to <paramref name="result"/>.
        /// Variables the two sections share by name stay driven by the receiver.
        /// </summary>
        private bool Adhere(
            Classes.Section.Section receiver,
            IReadOnlyDictionary<string, Point2d> receiverPoints,
            List<string> anchors,
            Classes.Section.Section section,
            List<GH_Section> result)
        {
            var shared = new List<string>();
            // Starts from the adhered section's own values and then overwrites,
            // case-insensitively, every variable the receiver also defines, so the copies follow
            // the receiver's values.
            var variables = new Dictionary<string, double>(section.Variables, StringComparer.OrdinalIgnoreCase);
            var receiverVariables = new Dictionary<string, double>(receiver.Variables, StringComparer.OrdinalIgnoreCase);
            foreach (string name in section.Variables.Keys)
            {
                if (receiverVariables.TryGetValue(name, out double value))
                {
                    variables[name] = value;
                    shared.Add(name);
                }
            }

            // Factor that converts the adhered section's lengths into receiver units, for example
            // 0.001 for a section in mm placed on a receiver in m.
            double toReceiver = RhinoMath.UnitScale(
                SectionUnits.Parse(section.Unit), SectionUnits.Parse(receiver.Unit));

            var incomplete = new List<string>();
            foreach (string anchor in anchors)
            {
                // Each anchor gets its own copy, so copies share no attachment or name.
                var copy = section.WithVariables(variables);
                copy.Name = $"{section.Name} @ {anchor}";
                copy.Attachment = new SectionAttachment
                {
                    Host = receiver,
                    HostAnchorId = anchor,
                    OwnAnchorId = OwnAnchorId,
                };

                IReadOnlyDictionary<string, Point2d> copyPoints;
                try
                {
                    copyPoints = new SectionGeometryResolver(copy).ResolveAll();
                }
                catch (Exception e)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Could not seat \"{section.Name}\" on {anchor}: {e.Message} "
                        + $"(an adhered section needs a \"{OwnAnchorId}\" point).");
                    // A copy whose geometry fails to resolve aborts the whole adhesion; the
                    // message points to a missing TOPC point as the likely cause.
                    return false;
                }

                // The level tested is the anchor's vertical coordinate, meaning Point2d.Y, so only
                // copy edges lying at the anchor's height are checked.
                if (!IsSeated(
                        receiver, receiverPoints, copy, copyPoints, toReceiver, receiverPoints[anchor].Y, out string detail))
                {
                    incomplete.Add($"{anchor} ({detail})");
                }
                // A copy that is not fully seated is still output; the shortfall is reported only
                // as a warning after the loop.
                result.Add(new GH_Section(copy));
            }

            // A remark always records where the section was placed and which variables are linked,
            // so the designer can check the result even when nothing went wrong.
            string sharedNote = shared.Count > 0 ? $"; linked variables: {string.Join(", ", shared)}" : "; no shared variables";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                $"\"{section.Name}\" adhered at {string.Join(", ", anchors)} ({anchors.Count}x){sharedNote}.");
            if (incomplete.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"\"{section.Name}\" is not fully seated on the receiver at: {string.Join("; ", incomplete)}.");
            }
            return true;
        }

        /// <summary>
        /// True when every horizontal piece of <paramref name="copy"/> that rests on the
        /// receiver's level is carried by a receiver face around that piece.
        /// </summary>
        private static bool IsSeated(
            Classes.Section.Section receiver,
            IReadOnlyDictionary<string, Point2d> receiverPoints,
            Classes.Section.Section copy,
            IReadOnlyDictionary<string, Point2d> copyPoints,
            double toReceiver,
            double level,
            out string detail)
        {
            detail = null;
            // The tolerance scales with the largest absolute receiver coordinate, with a floor of
            // 1: coordinates up to 12.5 give tol = 1.25e-5, and a tiny section still gets 1e-6.
            double span = Math.Max(1.0, receiverPoints.Values
                .Select(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y)))
                .DefaultIfEmpty(0.0)
                .Max());
            double tol = span * 1e-6;

            // Point2d.X is the horizontal direction, reported as Y, and Point2d.Y is the vertical
            // one, reported as Z; receiver points are used as they are, while copy points are
            // scaled into receiver units first.
            var carried = HorizontalEdgesAt(receiver, id => receiverPoints[id], level, tol);
            var hanging = HorizontalEdgesAt(
                copy, id => new Point2d(copyPoints[id].X * toReceiver, copyPoints[id].Y * toReceiver), level, tol);
            if (hanging.Count == 0)
                return true; // the copy has no horizontal piece at this level to overhang with

            // Merge the receiver's faces at this level into disjoint spans first: the Y extent of a
            // piece that rests across two adjacent receiver faces is only carried by their union.
            var spans = new List<(double Left, double Right)>();
            // Sorting by left end lets one pass join overlapping or touching faces: faces (0,2),
            // (2,5) and (7,9) become spans (0,5) and (7,9).
            foreach (var face in carried.OrderBy(s => s.Left))
            {
                if (spans.Count > 0 && face.Left <= spans[^1].Right + tol)
                    spans[^1] = (spans[^1].Left, Math.Max(spans[^1].Right, face.Right));
                else
                    spans.Add(face);
            }

            foreach (var (left, right) in hanging)
            {
                // A hanging edge must fit inside one merged span, within tol: with spans (0,5) and
                // (7,9), an edge (1,4) is carried and an edge (4,8) is not.
                bool carriedOver = spans.Any(s => s.Left <= left + tol && s.Right >= right - tol);
                if (!carriedOver)
                {
                    detail = $"edge from Y={left:0.###} to Y={right:0.###} at Z={level:0.###} "
                        + "has no receiver face above it";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Spans (in Y) of the loop edges of <paramref name="section"/> lying on the horizontal
        /// line Z=<paramref name="level"/>.
        /// </summary>
        private static List<(double Left, double Right)> HorizontalEdgesAt(
            Classes.Section.Section section,
            Func<string, Point2d> point,
            double level,
            double tol)
        {
            var spans = new List<(double, double)>();
            foreach (var loop in section.Loops)
            {
                int n = loop.Points.Count;
                // Each loop is treated as closed: the modulo pairs the last point with the first,
                // so an n-point loop yields n edges.
                for (int i = 0; i < n; i++)
                {
                    var a = point(loop.Points[i].Id);
                    var b = point(loop.Points[(i + 1) % n].Id);
                    // Both ends must sit within tol of the level, and the edge must have
                    // horizontal length beyond tol, so vertical edges and single-point loops add
                    // nothing.
                    if (Math.Abs(a.Y - level) <= tol && Math.Abs(b.Y - level) <= tol
                        && Math.Abs(a.X - b.X) > tol)
                    {
                        spans.Add((Math.Min(a.X, b.X), Math.Max(a.X, b.X)));
                    }
                }
            }
            return spans;
        }

        #region IGH_VariableParameterComponent

        public bool CanInsertParameter(GH_ParameterSide side, int index)
        {
            // Index 0 is the receiver: nothing can be inserted before it and it cannot be removed,
            // so every added input is an adhered section.
            return side == GH_ParameterSide.Input && index >= 1;
        }

        public bool CanRemoveParameter(GH_ParameterSide side, int index)
        {
            return side == GH_ParameterSide.Input && index >= 1;
        }

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            // New inputs are optional single strings; their names are assigned afterwards in
            // VariableParameterMaintenance.
            var param = new Param_String();
            param.Access = GH_ParamAccess.item;
            param.Optional = true;
            return param;
        }

        public bool DestroyParameter(GH_ParameterSide side, int index)
        {
            return true;
        }

        /// <summary>
        /// definitions/*.ghx saved before adhered sections existed hold the single input and the
        /// output as bare chunks; lift them into the ParameterData layout GH_Component reads.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The conversion runs only when the ParameterData chunk is missing and the reader can
            // also be written to; otherwise base.Read handles the data unchanged.
            if (reader.FindChunk("ParameterData") is null && reader is GH_IO.Serialization.GH_IWriter writer)
            {
                var inputs = new List<IGH_Param>();
                var sourceChunks = new List<GH_IO.Serialization.GH_IReader>();
                // Collects param_input chunks at indices 0, 1, 2 and so on until the first missing
                // index, so a gap in the numbering ends the scan.
                for (var chunk = reader.FindChunk("param_input", 0); chunk is not null;
                     chunk = reader.FindChunk("param_input", inputs.Count))
                {
                    var input = new Param_String();
                    input.CreateAttributes();
                    input.Read(chunk);
                    inputs.Add(input);
                    sourceChunks.Add(chunk);
                }
                var output = new Param_GenericObject();
                output.CreateAttributes();
                var outputChunk = reader.FindChunk("param_output", 0);
                if (outputChunk is not null)
                    output.Read(outputChunk);

                // Rebuilds the chunk in the layout base.Read looks for: counts, a type id per
                // parameter, then each parameter's own chunk.
                var data = writer.CreateChunk("ParameterData");
                data.SetInt32("InputCount", inputs.Count);
                for (int i = 0; i < inputs.Count; i++)
                {
                    data.SetGuid("InputId", i, inputs[i].ComponentGuid);
                    var chunk = data.CreateChunk("InputParam", i);
                    inputs[i].Write(chunk);
                    // Write produced a fresh parameter chunk, so the wire links are copied over
                    // from the original chunk to keep existing connections.
                    CopySources(sourceChunks[i], (GH_IO.Serialization.GH_Chunk)chunk);
                }
                data.SetInt32("OutputCount", 1);
                data.SetGuid("OutputId", 0, output.ComponentGuid);
                output.Write(data.CreateChunk("OutputParam", 0));
            }
            return base.Read(reader);
        }

        /// <summary>Moves a read parameter's wire GUIDs into the chunk the component expects.</summary>
        private static void CopySources(GH_IO.Serialization.GH_IReader from, GH_IO.Serialization.GH_Chunk to)
        {
            // A chunk without SourceCount is taken as having no wires; items are removed before
            // being set so the copied values replace whatever Write stored.
            int count = from.ItemExists("SourceCount") ? from.GetInt32("SourceCount") : 0;
            to.RemoveItem("SourceCount");
            to.SetInt32("SourceCount", count);
            for (int i = 0; i < count; i++)
            {
                to.RemoveItem("Source", i);
                to.SetGuid("Source", i, from.GetGuid("Source", i));
            }
        }

        public void VariableParameterMaintenance()
        {
            // Renumbers every adhered input after an insert or removal, so the names stay Adhered
            // 1..n with no gaps; the nicknames are what ReadSection shows in its messages.
            for (int i = 1; i < Params.Input.Count; i++)
            {
                var param = Params.Input[i];
                param.Name = $"Adhered {i}";
                param.NickName = $"Adh{i}";
                param.Description = "Section to adhere: one copy seated (its TOPC) on every "
                    + "G / G1..Gn point of the receiver section. File path to a .json file, or a "
                    + "JSON description pasted in directly";
                param.Access = GH_ParamAccess.item;
                param.Optional = true;
            }
            // The output must stay a list, since it carries the receiver plus every adhered copy.
            Params.Output[0].Access = GH_ParamAccess.list;
        }

        #endregion

        protected override Bitmap Icon => Resources.Icons.Get("RdSecJ");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new("8d52a693-1545-4677-ac23-9f8282084d9a");
    }
}
