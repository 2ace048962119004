// The start: does the host's part that Grasshopper would. Loads the built plug-in assemblies, runs
// their priority load, prints their assembly info, creates every component and value list found in
// them (as Grasshopper does) and lists them by tab panel, then solves one small wired definition.
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Geometry;

// Loads every GH_Bridge*.dll next to the host, in file-name order, and handles each assembly the
// way Grasshopper would. It runs the priority load of each public concrete type found there and
// prints what it returns, prints each assembly-info type's details, and creates every component or
// value list that has a parameterless constructor. The created objects are then grouped into
// "Category > SubCategory" panels and listed. After that it makes a metric active Rhino document
// and uses Add to find three components by nickname and wire them into one GH_Document. Finally it
// solves that document once and prints each component's runtime messages and output data.
var plugins = Directory.GetFiles(AppContext.BaseDirectory, "GH_Bridge*.dll").OrderBy(f => f).Select(Assembly.LoadFrom).ToList();
var objects = new List<IGH_DocumentObject>();
foreach (var assembly in plugins)
{
    // GetTypes throws ReflectionTypeLoadException if any type in a plug-in cannot be loaded, and
    // nothing here catches it, so one bad assembly stops the host.
    var types = assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract).ToList();
    foreach (var type in types.Where(typeof(GH_AssemblyPriority).IsAssignableFrom))
        Console.WriteLine($"{type.Name}.PriorityLoad: {((GH_AssemblyPriority)Activator.CreateInstance(type)!).PriorityLoad()}");
    foreach (var type in types.Where(typeof(GH_AssemblyInfo).IsAssignableFrom))
    {
        var info = (GH_AssemblyInfo)Activator.CreateInstance(type)!;
        Console.WriteLine($"{info.Name} {info.AssemblyVersion} ({info.Id})\n  {info.Description}\n  {info.AuthorName} <{info.AuthorContact}>, licence: {info.License}");
    }
    // Types that need constructor arguments are filtered out first, because
    // Activator.CreateInstance(Type) throws for them; constructing a GH_Component here also
    // registers its parameters.
    objects.AddRange(types
        .Where(t => typeof(GH_Component).IsAssignableFrom(t) || typeof(GH_ValueList).IsAssignableFrom(t))
        .Where(t => t.GetConstructor(Type.EmptyTypes) is not null)
        .Select(t => (IGH_DocumentObject)Activator.CreateInstance(t)!));
}

// Panels are sorted by their combined key text, and objects by Name inside each panel; the
// NickName is left-aligned and padded to 12 characters.
foreach (var panel in objects.GroupBy(o => $"{o.Category} > {o.SubCategory}").OrderBy(g => g.Key))
{
    Console.WriteLine($"\n[{panel.Key}]");
    foreach (var obj in panel.OrderBy(o => o.Name))
        Console.WriteLine($"  {obj.NickName,-12} {obj.Name}");
}
Console.WriteLine($"\n{objects.Count} objects");

// Set before the solve, so anything that reads RhinoDoc.ActiveDoc during it sees metres and a
// 0.001 tolerance.
RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };

// A curved alignment: Axis From Curve -> Stations From Distances -> Deconstruct Station.
var document = new GH_Document();
// Searches all plug-ins for the first public concrete GH_Component whose instance has this
// NickName. It creates a throwaway instance of every candidate up to the match, so each of those
// needs a parameterless constructor. First throws InvalidOperationException when nothing matches.
// A fresh instance of the match is added to the document.
GH_Component Add(string nickName)
{
    var type = plugins.SelectMany(a => a.GetTypes()).First(t => t.IsPublic && !t.IsAbstract && typeof(GH_Component).IsAssignableFrom(t)
        && ((GH_Component)Activator.CreateInstance(t)!).NickName == nickName);
    var component = (GH_Component)Activator.CreateInstance(type)!;
    document.AddObject(component, false);
    return component;
}
var axis = Add("Axis");
var stations = Add("StnD");
var deconstruct = Add("DeStn");
// The arc runs through three points: chord 100 m, rise 10 m. That gives radius (2500 + 100) / 20 =
// 130 m and angle 2·asin(50/130) ≈ 0.7896 rad, so the length is about 102.645 m and the 200 m
// station lies past the end.
var arc = new ArcCurve(new Arc(new Point3d(0, 0, 0), new Point3d(50, 10, 0), new Point3d(100, 0, 0)));
((IGH_PersistentParam)axis.Params.Input[0]).SetPersistentData(arc);
((IGH_PersistentParam)axis.Params.Input[1]).SetPersistentData("A1");
// Wires the axis output into the first StnD input; the distances below go in as four persistent
// items on its second input.
stations.Params.Input[0].AddSource(axis.Params.Output[0]);
((IGH_PersistentParam)stations.Params.Input[1]).SetPersistentData(0.0, 25.0, 50.0, 200.0);
// Wires the station output into DeStn, completing the chain before the document is solved.
deconstruct.Params.Input[0].AddSource(stations.Params.Output[0]);
document.NewSolution(false);

Console.WriteLine($"\nSolved: curved axis A1 (arc, length {arc.GetLength():0.###} m), stations at 0, 25, 50, 200 m");
// For each component, messages are printed in the order error, warning, remark. Each output is
// then flattened across all its branches, and string.Join prints a null item as empty text between
// the separators.
foreach (var component in document.Objects.OfType<GH_Component>())
{
    Console.WriteLine($"{component.Name} ({component.NickName})");
    foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
        foreach (var message in component.RuntimeMessages(level)) Console.WriteLine($"  {level}: {message}");
    foreach (var output in component.Params.Output)
    {
        var items = output.VolatileData.Paths.SelectMany(p => output.VolatileData.GetGooBranch(p)).Select(g => g?.ToString());
        Console.WriteLine($"  {output.NickName}: {string.Join(" | ", items)}");
    }
}
