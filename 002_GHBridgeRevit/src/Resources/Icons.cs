using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;

namespace GH_Bridge.Revit.Resources
{
  internal static class Icons
  {
    static readonly ConcurrentDictionary<string, Bitmap> Cache = new ConcurrentDictionary<string, Bitmap>();

    /// <summary>
    /// Gets an embedded Resource icon by name, e.g. <c>Icons.Get("Rebar2Rvt")</c>.
    /// The image is embedded into the assembly and cached, so returning the same
    /// Bitmap instance to several parameters is safe.
    /// </summary>
    public static Bitmap Get(string name)
    {
      // A missing resource is cached as null, so later calls for that name return null without
      // looking the resource up again.
      return Cache.GetOrAdd(name, n =>
      {
        var assembly = Assembly.GetExecutingAssembly();
        // For example, "Rebar2Rvt" becomes GH_Bridge.Revit.Resources.Rebar2Rvt.png.
        var resource = $"{typeof(Icons).Namespace}.{n}.png";

        using (var stream = assembly.GetManifestResourceStream(resource))
          return stream is null ? null : new Bitmap(stream);
      });
    }
  }
}
