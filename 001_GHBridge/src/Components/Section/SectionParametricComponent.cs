using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using GH_Bridge.Classes.Section;
using GH_Bridge.Parameters;
using GH_Bridge.Resources;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace GH_Bridge.Components.Section;

/// <summary>
/// Bridge-level counterpart of RdSecJ's "Parametric Section".
///
/// Exposes one input per Variable picked up anywhere in the chain, and hands each incoming
/// section back with its Variables overridden, so the whole downstream assembly re-solves
/// live. It accepts RdSecJ's assembled lists, one block per section.
///
/// A single-section chain is the degenerate case: one block, one row of inputs, one output,
/// same pins as ever. Change what is flowing in and the pins follow - rows are added and
/// removed, never renamed under the user.
/// </summary>
public class SectionParametricComponent : GH_Component, IGH_VariableParameterComponent
{
    /// <summary>
    /// Input 0 is the section list; value pins start at this index, where the pin counter in
    /// SolveInstance starts.
    /// </summary>
    private const int FixedInputCount = 1;

    /// <summary>
    /// Allows only one pending sync at a time, so that repeated solutions before the scheduled
    /// callback runs don't queue duplicate param rebuilds. It is cleared inside the callback.
    /// </summary>
    private bool _syncScheduled;

    /// <summary>Inputs owned by each block - the shape the attributes lay out from.</summary>
    internal List<int> BlockSizes { get; private set; } = new();

    public SectionParametricComponent()
      : base("Parametric Section", "ParamSec",
             "Exposes one input per Section Variable so its dimensions can be driven live. " +
             "Accepts RdSecJ's assembled list: one block of inputs and one output per section " +
             "(receiver on top, shared variables only in the receiver's block)",
             "Bridge", "3. Section")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Section", "Sec",
            "Parametric section template (Variables + expressions), or RdSecJ's receiver + adhered sections",
            GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Section", "Sec",
            "Modified section (same geometry/topology, Variables overridden)",
            GH_ParamAccess.list);
    }

    public override void CreateAttributes()
    {
        m_attributes = new SectionParametricAttributes(this);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var sections = new List<GH_Section>();
        if (!DA.GetDataList(0, sections))
        {
            return;
        }

        // Null items are dropped. If every item is null, the warning below is raised and no
        // outputs are set.
        var template = sections.Where(s => s?.Value != null).Select(s => s.Value).ToList();
        if (template.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Section input is null.");
            return;
        }

        var blocks = BuildBlocks(template);

        if (!PinsMatch(blocks))
        {
            // The inputs don't match the blocks yet. Params changes can't be made during a
            // solution, so they are scheduled; the solution that follows sees the new pins.
            if (DA.Iteration == 0)
            {
                ScheduleSync(blocks);
                return;
            }
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                              "Every branch must carry the same sections - the inputs follow the first branch.");
            return;
        }

        // Collect the (possibly user-overridden) value of every pin, once - the same value
        // feeds every adhered section that shares the variable.
        int pin = FixedInputCount;
        var perBlockValues = new List<Dictionary<string, double>>();
        foreach (Block block in blocks)
        {
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in block.Names)
            {
                double v = 0d;
                // If a pin has no value, its name stays out of the dictionary, so the section
                // keeps its own value for that variable.
                if (DA.GetData(pin, ref v))
                {
                    values[name] = v;
                }
                pin++;
            }
            perBlockValues.Add(values);
        }

        // Receiver sections are cached by their originals so adherends attached to them can
        // be pointed at the rebuilt host.
        var remapped = new Dictionary<GH_Bridge.Classes.Section.Section, GH_Bridge.Classes.Section.Section>(ReferenceEqualityComparer.Instance);

        // Blocks must run in ascending order. Block 0's rebuilt sections go into the remap first,
        // so adherends in later blocks can find their rebuilt host.
        for (int bi = 0; bi < blocks.Count; bi++)
        {
            var output = new List<GH_Section>();
            foreach (GH_Bridge.Classes.Section.Section section in blocks[bi].Sections)
            {
                // Start from the section's own values, so a variable no pin drives keeps the
                // value it was built with.
                var values = new Dictionary<string, double>(section.Variables, StringComparer.OrdinalIgnoreCase);
                foreach (string shared in blocks[bi].Shared)
                {
                    if (perBlockValues[0].TryGetValue(shared, out double v))
                    {
                        values[shared] = v;
                    }
                }
                foreach (KeyValuePair<string, double> value in perBlockValues[bi])
                {
                    values[value.Key] = value.Value;
                }
                GH_Bridge.Classes.Section.Section next = section.WithVariables(values);

                // Its attachment named its host by reference; remap that host if it was also
                // modified here, so the re-solved section reports against its own geometry.
                if (section.Attachment?.Host is { } host && remapped.TryGetValue(host, out GH_Bridge.Classes.Section.Section? rebuiltHost))
                {
                    next.Attachment = new SectionAttachment
                    {
                        Host = rebuiltHost,
                        HostAnchorId = section.Attachment.HostAnchorId,
                        OwnAnchorId = section.Attachment.OwnAnchorId
                    };
                }

                // Only receiver-block sections can act as hosts for the remap.
                if (bi == 0)
                {
                    remapped[section] = next;
                }
                output.Add(new GH_Section(next));
            }
            // Output index equals block index. PinsMatch has already confirmed there is one output
            // per block.
            DA.SetDataList(bi, output);
        }

        // One loose section with nothing on it is lossless pass-through - worth saying once
        // rather than leaving the user to wonder whether the component ran.
        if (blocks.Count == 1 && blocks[0].Names.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Section has no Variables - nothing to modify, passing it through unchanged.");
        }

        for (int bi = 1; bi < blocks.Count; bi++)
        {
            // A shared variable is driven by the receiver block's pin, so say which block
            // takes which variables from there.
            if (blocks[bi].Shared.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"\"{BaseName(blocks[bi].Sections[0])}\" takes {string.Join(", ", blocks[bi].Shared.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))} from the receiver block.");
            }
        }
    }

    private static List<Block> BuildBlocks(List<GH_Bridge.Classes.Section.Section> sections)
    {
        var blocks = new List<Block>();
        foreach (GH_Bridge.Classes.Section.Section section in sections)
        {
            // Sections are grouped by reference equality of their Loops. The first section's group
            // becomes blocks[0], the receiver block, so input order decides which block is the
            // receiver.
            Block? found = blocks.FirstOrDefault(b => ReferenceEquals(b.Sections[0].Loops, section.Loops));
            if (found == null)
            {
                found = new Block();
                blocks.Add(found);
            }
            found.Sections.Add(section);
        }

        // A variable is shared when it appears in an adherend *and* in the receiver. Anything
        // else stays in the block that declared it.
        var receiverNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // blocks[0] always exists here, because SolveInstance returns early when no section
        // survives the null filter.
        foreach (GH_Bridge.Classes.Section.Section section in blocks[0].Sections)
        {
            receiverNames.UnionWith(section.Variables.Keys);
        }

        for (int i = 0; i < blocks.Count; i++)
        {
            Block block = blocks[i];
            var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GH_Bridge.Classes.Section.Section section in block.Sections)
            {
                own.UnionWith(section.Variables.Keys);
            }
            // Only a block whose sections actually adhere to the receiver shares its
            // variables; blocks without such attachments keep every variable to themselves.
            bool adheres = i > 0 && block.Sections.Any(s => s.Attachment?.Host != null &&
                blocks[0].Sections.Any(r => ReferenceEquals(r.Loops, s.Attachment!.Host!.Loops)));
            if (adheres)
            {
                block.Shared.UnionWith(own.Where(receiverNames.Contains));
                own.ExceptWith(receiverNames);
            }
            // Names are sorted case-insensitively, so pin order doesn't depend on dictionary
            // order. For example, {"t", "B", "h"} becomes B, h, t.
            block.Names = own.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        return blocks;
    }

    private bool PinsMatch(List<Block> blocks)
    {
        var expected = blocks.SelectMany(b => b.Names).ToList();
        // Compares the value pins' nicknames, case-insensitively, against every block's names
        // flattened in block order. Each pin's block is recovered from BlockSizes, not from its
        // nickname.
        if (!Params.Input.Skip(FixedInputCount).Select(p => p.NickName).SequenceEqual(expected,
                StringComparer.OrdinalIgnoreCase) ||
            Params.Output.Count != blocks.Count)
        {
            return false;
        }

        var sizes = blocks.Select(b => b.Names.Count).ToList();
        // BlockSizes is updated, and the layout expired, only when the block shape changes. This
        // avoids relaying out on every solution.
        if (!sizes.SequenceEqual(BlockSizes))
        {
            BlockSizes = sizes;
            Attributes?.ExpireLayout();
        }
        return true;
    }

    private void ScheduleSync(List<Block> blocks)
    {
        if (_syncScheduled)
        {
            return;
        }
        GH_Document document = OnPingDocument();
        if (document == null)
        {
            return;
        }
        _syncScheduled = true;

        // Param changes are deferred to the scheduled callback. The blocks are captured as they
        // were when the sync was scheduled.
        document.ScheduleSolution(1, _ =>
        {
            _syncScheduled = false;
            SyncParams(blocks);
            // Passes false because a solution is already scheduled. The new pins are read there.
            ExpireSolution(false);
        });
    }

    /// <summary>
    /// Brings the value inputs and the output count in line with the blocks.
    ///
    /// Existing pins are kept where their variable is still declared - otherwise every edit
    /// would wipe the numbers the user has already settled on. Pins no longer needed are
    /// removed; new ones take their defaults. The inputs are never renamed.
    /// </summary>
    private void SyncParams(List<Block> blocks)
    {
        var existing = Params.Input.Skip(FixedInputCount).ToList();
        var expected = new HashSet<string>(blocks.SelectMany(b => b.Names), StringComparer.OrdinalIgnoreCase);
        // Every value pin comes off and is re-added in block order; only those whose
        // variable is gone lose their wires.
        foreach (IGH_Param pin in existing)
        {
            Params.UnregisterInputParameter(pin, !expected.Contains(pin.NickName));
        }
        foreach (Block block in blocks)
        {
            foreach (string name in block.Names)
            {
                // A kept pin is taken out of the list, so it is re-registered exactly once and
                // keeps its wires and persistent value.
                IGH_Param? param = existing.FirstOrDefault(p => string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase));
                if (param != null)
                {
                    existing.Remove(param);
                }
                else
                {
                    // The first section in the block that declares it supplies the default.
                    GH_Bridge.Classes.Section.Section owner = block.Sections.First(s => s.Variables.ContainsKey(name));
                    double value = owner.Variables[name];

                    string description = owner.VariableDescriptions.TryGetValue(name, out string? d) && !string.IsNullOrWhiteSpace(d)
                        ? d!
                        : $"Variable \"{name}\"";
                    var pin = new Param_Number
                    {
                        Name = name,
                        NickName = name,
                        Description = $"{description} (default = {value})",
                        Access = GH_ParamAccess.item
                    };
                    // A new pin carries the section's built-in value as persistent data, so it
                    // solves without any wire attached.
                    pin.SetPersistentData(new GH_Number(value));
                    param = pin;
                }
                Params.RegisterInputParam(param);
            }
        }

        // Surplus outputs are removed from the end, so the main output at index 0 is never
        // touched.
        while (Params.Output.Count > blocks.Count)
        {
            Params.UnregisterOutputParameter(Params.Output[^1]);
        }
        while (Params.Output.Count < blocks.Count)
        {
            Params.RegisterOutputParam(new Param_GenericObject());
        }

        // The main output keeps its own description; the rest report what they modified.
        for (int bi = 1; bi < blocks.Count; bi++)
        {
            Params.Output[bi].Description = $"Modified \"{BaseName(blocks[bi].Sections[0])}\" ({blocks[bi].Sections.Count}x)";
        }

        BlockSizes = blocks.Select(b => b.Names.Count).ToList();
        // Sets access levels and names the extra outputs "Adhered i"/"Adhi". This has to run
        // before the change is announced.
        VariableParameterMaintenance();
        Params.OnParametersChanged();
    }

    private static string BaseName(GH_Bridge.Classes.Section.Section section)
    {
        // Drop the " @ ..." suffix from the section's name.
        int at = section.Name.LastIndexOf(" @ ", StringComparison.Ordinal);
        // Uses the last " @ ", so "Deck @ A @ B" becomes "Deck @ A". When the suffix starts at
        // index 0, the whole name is kept.
        return at > 0 ? section.Name[..at] : section.Name;
    }

    /// <summary>
    /// Pins are only added or removed by SyncParams; the user can't insert or delete them.
    /// </summary>
    public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
    public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;

    public IGH_Param CreateParameter(GH_ParameterSide side, int index)
    {
        return side == GH_ParameterSide.Input
            ? new Param_Number { Access = GH_ParamAccess.item }
            : new Param_GenericObject { Access = GH_ParamAccess.list };
    }

    public bool DestroyParameter(GH_ParameterSide side, int index) => true;

    public void VariableParameterMaintenance()
    {
        // The section input must stay list access. Every value pin reads a single number.
        Params.Input[0].Access = GH_ParamAccess.list;
        foreach (IGH_Param pin in Params.Input.Skip(FixedInputCount))
        {
            pin.Access = GH_ParamAccess.item;
        }
        // Every output past the first carries one adhered block.
        for (int i = 0; i < Params.Output.Count; i++)
        {
            IGH_Param param = Params.Output[i];
            param.Access = GH_ParamAccess.list;
            if (i != 0)
            {
                param.Name = $"Adhered {i}";
                param.NickName = $"Adh{i}";
            }
        }
    }

    protected override System.Drawing.Bitmap Icon => Icons.Get("ParamSec");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    public override Guid ComponentGuid => new("6a2f9e3d-1c4a-4e6b-9d7f-3b8c5a0e2f61");

    /// <summary>
    /// One section's input rows. <c>Sections</c> holds every section of the block, which
    /// share the same loops.
    ///
    /// <c>Shared</c> are the variables this block takes from the receiver block instead of
    /// declaring - listed so a runtime message can name them.
    /// </summary>
    private class Block
    {
        public List<GH_Bridge.Classes.Section.Section> Sections = new();
        public List<string> Names = new();
        public HashSet<string> Shared = new(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Lays the rows out one block per section: the receiver's on top with the section input
/// itself. Each block sits against its own output.
/// </summary>
internal class SectionParametricAttributes : GH_ComponentAttributes
{
    private const float RowHeight = 20f;
    private const float Gap = 12f;

    // Where to draw the dividers, in canvas units, worked out in Layout().
    private readonly List<float> _dividers = new();

    public SectionParametricAttributes(SectionParametricComponent owner)
      : base(owner)
    { }

    protected override void Layout()
    {
        base.Layout();
        // Cleared on every layout, so stale dividers aren't drawn after falling back to the
        // default layout.
        _dividers.Clear();

        var owner = (SectionParametricComponent)Owner;
        List<int> blockSizes = owner.BlockSizes;
        List<IGH_Param> inputs = Owner.Params.Input;
        List<IGH_Param> outputs = Owner.Params.Output;

        // Pins that don't line up with the layout (for a frame, while a change is still
        // scheduled) fall back to the generic rows rather than half-moving.
        if (blockSizes.Count < 2 || outputs.Count != blockSizes.Count || blockSizes.Sum() + 1 != inputs.Count)
        {
            return;
        }

        float top = m_innerBounds.Top;
        float y = top;
        int pin = 0;

        for (int b = 0; b < blockSizes.Count; b++)
        {
            if (b > 0)
            {
                // A dashed divider in the middle of the gap between two blocks.
                _dividers.Add(y + Gap / 2f);
                y += Gap;
            }

            float start = y;
            // The receiver block also holds the section input row.
            int rows = blockSizes[b] + (b == 0 ? 1 : 0);
            for (int i = 0; i < rows; i++)
            {
                IGH_Attributes row = inputs[pin].Attributes;
                row.Bounds = new RectangleF(row.Bounds.X, y, row.Bounds.Width, RowHeight);
                row.Pivot = new PointF(row.Pivot.X, y + RowHeight / 2f);
                y += RowHeight;
                pin++;
            }
            // A block with no variables still gets one row of height, so its output has room.
            if (rows == 0)
            {
                y += RowHeight;
            }

            // Each output spans its own block's rows rather than the whole list.
            IGH_Attributes output = outputs[b].Attributes;
            // Worked example: with BlockSizes [2, 1] and top at 0, block 0 spans 0 to 60 (three
            // rows). A divider goes at 66, block 1 spans 72 to 92, and the inner height becomes
            // 92.
            output.Bounds = new RectangleF(output.Bounds.X, start, output.Bounds.Width, y - start);
            output.Pivot = new PointF(output.Pivot.X, (start + y) / 2f);
        }

        // Never shrinks below the height the base layout computed.
        m_innerBounds = new RectangleF(
            m_innerBounds.X, top,
            m_innerBounds.Width,
            Math.Max(y - top, m_innerBounds.Height));

        // The component's bounds cover the inner bounds and every moved input and output.
        RectangleF bounds = m_innerBounds;
        foreach (IGH_Param param in inputs.Concat(outputs))
        {
            bounds = RectangleF.Union(bounds, param.Attributes.Bounds);
        }
        Bounds = bounds;
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);

        // Dividers are drawn on the Objects channel only, after the component body, so they are
        // drawn once per canvas render and not painted over.
        if (channel != GH_CanvasChannel.Objects || _dividers.Count == 0)
        {
            return;
        }

        using var pen = new Pen(Color.FromArgb(120, 0, 0, 0), 1f)
        {
            DashStyle = DashStyle.Dash
        };
        foreach (float y in _dividers)
        {
            graphics.DrawLine(pen, Bounds.Left, y, Bounds.Right, y);
        }
    }
}
