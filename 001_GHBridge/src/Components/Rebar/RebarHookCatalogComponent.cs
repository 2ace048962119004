/*
 * Loads the hook shape catalog as a list of RebarHook values and also lists their Ids. The one
 * text input is treated as a file path, resolved against the document's folder, or else as literal
 * JSON. When the input is blank, an embedded default resource is used instead. The text is then
 * parsed by RebarHookCatalogJson.Read. Reading and parsing sit in separate try blocks, so the
 * Error message says which stage failed, and either failure leaves the outputs empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Classes.Serialization;

namespace GH_Bridge.Components.Rebar
{
    public class RebarHookCatalogComponent : GH_Component
    {
        public RebarHookCatalogComponent()
            : base("Hook Catalog", "RbCat", "Reads the hook shape catalog (Id/angle/extension in bar diameters) from a JSON string or file path, or the built-in default if none is given", "Bridge", "5. Transversal")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("File Path", "Path", "File path to a .json file, or a JSON description pasted in directly - leave empty to use the built-in default catalog (H90/H135/H180)", GH_ParamAccess.item);
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Hooks", "Hks", "hook shapes in the catalog", GH_ParamAccess.list);
            pManager.AddTextParameter("Ids", "Ids", "hook Ids only, same order as Hooks - handy to feed a Value List", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string pathOrJson = null;
            // The return value is ignored because the input is optional; pathOrJson stays null
            // when nothing is wired.
            DA.GetData(0, ref pathOrJson);

            string json;
            try
            {
                // Whitespace-only text counts as empty and selects the embedded default.
                if (string.IsNullOrWhiteSpace(pathOrJson))
                {
                    json = ReadEmbeddedDefault();
                }
                else
                {
                    // Relative paths are resolved against the containing .gh's own directory; anything that
                    // doesn't resolve to an existing file is kept as literal JSON text (pasted-in content).
                    string resolvedPath = RelativeFileResolver.ResolveExistingPath(pathOrJson, OnPingDocument()?.FilePath);
                    // A mistyped path does not match an existing file, so it falls through as JSON
                    // text and shows up as a parse error rather than a file-not-found error. For
                    // an unsaved document the base directory passed is null.
                    json = resolvedPath != null ? File.ReadAllText(resolvedPath) : pathOrJson;
                }
            }
            catch (Exception ex)
            {
                // This also catches the exception ReadEmbeddedDefault throws when the resource is
                // missing, so that case ends in this message as well.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not read the hook catalog: " + ex.Message);
                return;
            }

            List<RebarHook> hooks;
            try
            {
                hooks = RebarHookCatalogJson.Read(json);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not parse hook catalog JSON: " + ex.Message);
                return;
            }

            DA.SetDataList(0, hooks);
            // Ids are projected from the same list, so index i of Ids always names the hook at
            // index i of Hooks.
            DA.SetDataList(1, hooks.Select(h => h.Id).ToList());
        }

        /// <summary>
        /// The manifest resource name follows the .NET default-namespace-plus-folder convention. If
        /// the file is moved or the namespace is renamed, the stream comes back null and the
        /// explicit throw below takes effect.
        /// </summary>
        private static string ReadEmbeddedDefault()
        {
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("GH_Bridge.Resources.HookCatalog.json"))
            {
                if (stream == null)
                    throw new InvalidOperationException("Embedded default hook catalog (Resources/HookCatalog.json) is missing.");
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("RbCat");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("2a7e5c4d-6f19-4b83-a2d0-7c1e9f4b6a53");
    }
}
