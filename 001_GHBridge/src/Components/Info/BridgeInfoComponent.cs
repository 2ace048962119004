/*
 * Reports the plugin's name and assembly version, its license text, and a list of contact strings
 * as three text outputs. It has no inputs, so its output changes only when the assembly does.
 */
using System;
using System.Drawing;
using GH_Bridge.Resources;
using Grasshopper.Kernel;

namespace GH_Bridge.Components.Info
{
    /// <summary>
    /// Reports GH_Bridge's version + author, its license terms, and the source/doc/
    /// contact links.
    /// </summary>
    public class BridgeInfoComponent : GH_Component
    {
        #region Constructor
        public BridgeInfoComponent()
          : base("Bridge Info", "BrInfo",
            "GH_Bridge version, author and license",
            "Bridge", "1. Info")
        {
        }
        #endregion

        #region Inputs & Outputs
        /// <summary>
        /// No inputs are registered, so the component solves as soon as it is placed.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Plugin", "P", "GH_Bridge version and author", GH_ParamAccess.item);
            pManager.AddTextParameter("License", "L", "License terms", GH_ParamAccess.item);
            pManager.AddTextParameter("Links", "U", "Source code, documentation and contact", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The version is read from the assembly that contains GH_BridgeInfo, so it follows
            // whatever version number the built assembly carries.
            Version ver = typeof(GH_BridgeInfo).Assembly.GetName().Version;

            // Environment.NewLine splits the version and the author into two lines in a text
            // panel.
            DA.SetData(0, $"GH_Bridge v{ver}{Environment.NewLine}Sample Author (SA)");
            DA.SetData(1, "Freeware - free to use, including commercial work; no resale, modification or decompiling. Copyright (c) 2026 Sample Author");
            // SetDataList makes each string a separate item in the list output.
            DA.SetDataList(2, new[] { "https://tools.example/gh-bridge", "contact@tools.example" });
        }
        #endregion

        #region Rendering
        protected override Bitmap Icon => Icons.Get("GH_Bridge");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("a207bf53-9f5c-4275-a798-df790a90c154");
        #endregion
    }
}
