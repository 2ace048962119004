/*
 * Describes the plugin assembly to Grasshopper's loader through GH_AssemblyInfo overrides: name,
 * icon, description, identifier, author fields and version.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using GH_Bridge.Revit.Resources;

namespace GH_Bridge.Revit
{
    public class GH_BridgeRevitInfo : GH_AssemblyInfo
    {
        public override string Name => "GH_Bridge.Revit";

        public override Bitmap Icon => Icons.Get("GH_Bridge");

        public override string Description =>
            "Rhino.Inside.Revit bridge for GH_Bridge: sends generated Rebar Bars into Revit as native Rebar elements. Only loads inside a Revit + Rhino.Inside.Revit session.";

        /// <summary>
        /// Each read builds a new Guid from the same literal, so the identifier stays fixed across
        /// loads.
        /// </summary>
        public override Guid Id => new Guid("6a7b8c9d-0e1f-4a2b-9c3d-4e5f6a7b8c9d");

        public override string AuthorName => "Jordan Sample (JS)";

        public override string AuthorContact => "author@contact.example";

        /// <summary>
        /// Read at runtime from the loaded assembly's metadata, so it tracks the assembly's
        /// version.
        /// </summary>
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
