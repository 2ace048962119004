/*
 * Checks the plugin's load hook and its assembly info, then the full set of components it ships,
 * found by reflecting over every public, concrete document object in the assembly.
 */
using GH_Bridge.Components.Info;
using Grasshopper.Kernel;

namespace GH_Bridge.Tests;

public class PluginTests
{
    [Fact]
    public void PriorityLoadRegistersTheBridgeTabAndInfoDescribesTheAssembly()
    {
        var priority = new GH_BridgePriority();
        Assert.Equal(GH_LoadingInstruction.Proceed, priority.PriorityLoad());
        // PriorityLoad must register 'B' as the short symbol of the Bridge tab in Grasshopper's
        // component server.
        Assert.Equal('B', Grasshopper.Instances.ComponentServer.CategorySymbols["Bridge"]);

        var info = new GH_BridgeInfo();
        Assert.Equal("GH_Bridge", info.Name);
        Assert.Equal(typeof(GH_BridgeInfo).Assembly.GetName().Version!.ToString(), info.AssemblyVersion);
        Assert.Equal(GH_LibraryLicense.free, info.License);
    }

    [Fact]
    public void EveryComponentOfTheBridgeTabIsFoundAndUnique()
    {
        var types = typeof(GH_BridgeInfo).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && t.IsPublic && typeof(GH_DocumentObject).IsAssignableFrom(t)).ToList();
        // Each such type is built through its parameterless constructor, so a type without one
        // makes Activator throw and fails the test.
        var objects = types.Select(t => (GH_DocumentObject)Activator.CreateInstance(t)!).ToList();
        Assert.All(objects, o => Assert.Equal("Bridge", o.Category));
        Assert.Equal(objects.Count, objects.Select(o => o.ComponentGuid).Distinct().Count());
        // This is a fixed count, so adding or removing a component type means changing this
        // number.
        Assert.Equal(58, objects.Count);
    }

    [Fact]
    public void BridgeInfoReportsVersionLicenseAndLinks()
    {
        var canvas = new Canvas();
        var info = canvas.Add<BridgeInfoComponent>();
        canvas.Solve();

        var plugin = Canvas.Out<string>(info, 0).Single();
        Assert.StartsWith("GH_Bridge v" + typeof(GH_BridgeInfo).Assembly.GetName().Version, plugin);
        Assert.Contains("Freeware", Canvas.Out<string>(info, 1).Single());
        // Output 2 must hold exactly two link strings.
        Assert.Equal(2, Canvas.Out<string>(info, 2).Count);
    }
}
