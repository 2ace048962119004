using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

// Tests share the active Rhino document and the open Revit documents, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GH_Bridge.Tests;

/// <summary>
/// Wires components in a stand-in GH_Document the way a user does on the canvas: values typed
/// into inputs, wires between ports, one solution, outputs read back.
/// </summary>
internal sealed class Canvas
{
    public GH_Document Document { get; } = new();

    public T Add<T>(T obj) where T : IGH_DocumentObject
    {
        Document.AddObject(obj, false);
        return obj;
    }

    public T Add<T>() where T : IGH_DocumentObject, new() => Add(new T());

    /// <summary>Types values into an input (its persistent data).</summary>
    public static void Set(GH_Component component, int input, params object[] values)
        => ((IGH_PersistentParam)component.Params.Input[input]).SetPersistentData(values);

    public static void Set(GH_Component component, string nickName, params object[] values)
        => Set(component, component.Params.Input.FindIndex(p => p.NickName == nickName), values);

    public static void Wire(IGH_Param from, GH_Component to, int input) => to.Params.Input[input].AddSource(from);

    public static void Wire(GH_Component from, int output, GH_Component to, int input)
        => Wire(from.Params.Output[output], to, input);

    public void Solve() => Document.NewSolution(false);

    /// <summary>Every item of an output, flattened in path order, as plain values.</summary>
    public static List<T> Out<T>(GH_Component component, int output)
        => Items(component.Params.Output[output]).Select(v => v is T t ? t : Cast<T>(v)).ToList();

    public static List<object?> Items(IGH_Param param)
        => param.VolatileData.Paths.SelectMany(p => param.VolatileData.GetGooBranch(p)).Select(g => g?.ScriptVariable()).ToList();

    /// <summary>Branch paths of an output with their item counts, e.g. "{0;1}:3".</summary>
    public static List<string> Shape(GH_Component component, int output)
    {
        var data = component.Params.Output[output].VolatileData;
        return data.Paths.Select(p => $"{p}:{data.GetGooBranch(p).Count}").ToList();
    }

    public static List<string> Messages(GH_Component component, GH_RuntimeMessageLevel level)
        => component.RuntimeMessages(level).ToList();

    private static T Cast<T>(object? value)
        => GH_Convert.TryCast<T>(value, out var result) ? result : throw new InvalidCastException($"{value} is not {typeof(T).Name}");
}
