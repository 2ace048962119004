/*
 * Runs before the components load to give the Bridge tab its icon and one-letter symbol, then lets
 * loading continue.
 */
using GH_Bridge.Resources;
using Grasshopper.Kernel;
using static Grasshopper.Instances;

namespace GH_Bridge;

public class GH_BridgePriority : GH_AssemblyPriority
{
    public override GH_LoadingInstruction PriorityLoad()
    {
        ComponentServer.AddCategoryIcon("Bridge", Icons.Get("GH_Bridge"));
        ComponentServer.AddCategorySymbolName("Bridge", 'B');
        return GH_LoadingInstruction.Proceed;
    }
}
