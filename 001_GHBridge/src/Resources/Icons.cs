using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;

namespace GH_Bridge.Resources;

/// <summary>
/// Loads PNG icons embedded in the assembly by short name and caches each bitmap, so every caller
/// of a name shares one instance.
/// </summary>
internal static class Icons
{
    private static readonly ConcurrentDictionary<string, Bitmap> Cache = new();

    public static Bitmap? Get(string name)
        => Cache.GetOrAdd(name, n =>
        {
            var asm = Assembly.GetExecutingAssembly();
            // "Bake" resolves to "GH_Bridge.Resources.Bake.png"; a name with no matching resource
            // caches null, and that lookup is not retried.
            var res = $"GH_Bridge.Resources.{n}.png";
            using var s = asm.GetManifestResourceStream(res);
            return s is null ? null : new Bitmap(s);
        });
}
