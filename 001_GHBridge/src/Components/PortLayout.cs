using Grasshopper.Kernel;
using GH_IO.Serialization;

namespace GH_Bridge.Components;

/// <summary>
/// Grasshopper matches saved structure indices against the component's *current*
/// port layout, so reordering a port list reconnects wires to the wrong port.
/// Each port-reordering component calls Read/Write with its own layout version;
/// a file saved without a marker, or with an older version, is read against the
/// permutation its ports were written in.
/// </summary>
internal static class PortLayout
{
    private const string Key = "GHB_InputLayout";

    public static bool Read(GH_Component owner, GH_IReader reader, int layout,
        int[] legacyToCurrent, Func<GH_IReader, bool> baseRead)
    {
        // Files carrying this or a newer layout marker already match the current port order, so no
        // remapping is needed.
        if (reader.ItemExists(Key) && reader.GetInt32(Key) >= layout)
            return baseRead(reader);

        // Count the saved input chunks, so a file with fewer inputs than the map only gets the
        // ports it actually had.
        int legacyCount = 0;
        while (reader.FindChunk("param_input", legacyCount) is not null) legacyCount++;

        var live = owner.Params.Input;
        var currentOrder = live.ToList();
        var writeOrder = new List<IGH_Param>();
        // Entry i is the current port that was saved at index i; with {0,1,2,3,5,4}, saved slot 4
        // is read into current port 5.
        for (int i = 0; i < legacyToCurrent.Length && i < legacyCount; i++)
            writeOrder.Add(currentOrder[legacyToCurrent[i]]);

        live.Clear();
        live.AddRange(writeOrder);
        bool ok;
        // The live order is restored even if the base read throws, and listeners are then told the
        // parameters changed.
        try { ok = baseRead(reader); }
        finally { live.Clear(); live.AddRange(currentOrder); }
        owner.Params.OnParametersChanged();
        return ok;
    }

    public static bool Write(GH_IWriter writer, int layout, Func<GH_IWriter, bool> baseWrite)
    {
        // Stamps the layout version, so Read skips the remapping for files saved from now on.
        writer.SetInt32(Key, layout);
        return baseWrite(writer);
    }
}
