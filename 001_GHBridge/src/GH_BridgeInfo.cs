/*
 * Supplies the library metadata Grasshopper shows for this plugin: name, icon, description,
 * identifier, author, contact, license kind and version.
 */
using System.Drawing;
using GH_Bridge.Resources;
using Grasshopper.Kernel;

namespace GH_Bridge;

public class GH_BridgeInfo : GH_AssemblyInfo
{
    internal const string Author = "Sample Author (SA)";
    internal const string Contact = "contact@plugin-author.example";
    internal const string LicenseText =
        "Freeware - free to use, including commercial work; no resale, modification or decompiling. " +
        "Copyright (c) 2026 Sample Author";
    internal const string Website = "https://plugin-site.example/gh-bridge";
    internal const string Signature =
        "SA - Cuando pases por las aguas, Él estará contigo (Is 43:2). " +
        "Como Caleb, de todo corazón y por el siguiente monte (Jos 14). " +
        "Esperanza diaria: https://daily-hope.example/";

    public override string Name => "GH_Bridge";

    public override Bitmap Icon => Icons.Get("GH_Bridge");

    public override string Description =>
        "Bridge authoring system for Rhino/Grasshopper: parametric cross sections " +
        "evaluated along a 3D alignment, with transversal/longitudinal reinforcement " +
        "generation and export to Revit. Freeware.";
    /// <summary>
    /// Grasshopper identifies the library by this Guid, so changing it makes saved files see it as
    /// a different library.
    /// </summary>
    public override System.Guid Id => new("44f62446-fff8-4de2-a1ef-dd8de7a95108");
    public override string AuthorName => Author;
    public override string AuthorContact => Contact;
    public override GH_LibraryLicense License => GH_LibraryLicense.free;
    /// <summary>
    /// The version is read from the compiled assembly's own metadata, so it follows the build
    /// settings rather than a constant here.
    /// </summary>
    public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
}
