/*
 * Wraps a curve and an optional name in the plugin's axis object so that downstream components can
 * take it as a single generic value. An absent or invalid curve stops the solve, and an invalid
 * one also raises an error. A missing name is left as an empty string.
 */
using System;
using System.Drawing;
using GH_Bridge.Resources;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace GH_Bridge.Components.Axis
{
    /// <summary>
    /// Bridge alignment axis component
    /// </summary>
    public class AxisFromCurveComponent : GH_Component
    {
        /// <summary>
        /// Registers the component under the "Bridge" tab in the "2. Alignment" panel.
        /// </summary>
        public AxisFromCurveComponent()
            : base(
                "Axis From Curve",
                "Axis",
                "Builds a station-parametrized bridge alignment axis from a Rhino curve",
                "Bridge",
                "2. Alignment")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "Crv", "Alignment curve", GH_ParamAccess.item);
            // The default empty string means the name input can be left unwired.
            pManager.AddTextParameter("Name", "N", "Axis name", GH_ParamAccess.item, String.Empty);

            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Axis", "Ax", "bridge axis", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve geometry = null;
            String name = String.Empty;

            // If the curve input gives no data, the solve ends with no output and no message.
            if (!DA.GetData(0, ref geometry)) return;
            // The return value is ignored because the name is optional, so a failed read leaves it
            // as String.Empty.
            DA.GetData(1, ref name);

            // A curve that was read but is null or fails Rhino's validity check produces an error
            // rather than an axis.
            if (geometry is null || !geometry.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve input is null or invalid.");
                return;
            }

            Classes.Axis.Axis output = new Classes.Axis.Axis
            {
                Name = name,
                Geometry = geometry
            };

            // The axis object is wrapped in the GH_Axis goo type so that Grasshopper can pass it
            // through the generic output.
            DA.SetData(0, new Parameters.GH_Axis(output));
        }

        protected override Bitmap Icon => Icons.Get("Axis");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("d7c03033-47a4-484c-b528-c6a09f2b5d78");
    }
}
