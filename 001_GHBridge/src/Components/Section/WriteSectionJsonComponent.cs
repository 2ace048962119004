/*
 * Serializes the incoming section with SectionParametricJson.Write and outputs the JSON string,
 * pretty-printed unless Indented is false. A missing section value or a serialization exception is
 * reported as an error and leaves the output empty.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using GH_Bridge.Parameters;
using GH_Bridge.Classes.Serialization;

namespace GH_Bridge.Components.Section
{
    public class WriteSectionJsonComponent : GH_Component
    {
        public WriteSectionJsonComponent()
            : base("Write Section JSON", "WrSecJ",
                "Serializes a Section to a JSON string compatible with the reference schema's section JSON format",
                "Bridge", "3. Section") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec", "cross section", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Indented", "I", "Pretty-print the JSON output",
                GH_ParamAccess.item, true);
            // When Indented is left unconnected, it defaults to true.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Json Text", "Txt", "JSON description", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Section goo = null;
            bool indented = true;
            // With no data at all the component returns quietly; a wrapper that holds no section
            // is reported below as an error.
            if (!DA.GetData(0, ref goo)) return;
            DA.GetData(1, ref indented);

            if (goo?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Section input is null.");
                return;
            }

            // Any exception from the writer becomes an error message carrying its text, and
            // nothing is written to the output.
            try
            {
                DA.SetData(0, SectionParametricJson.Write(goo.Value, indented));
            }
            catch (System.Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Could not serialize section: " + ex.Message);
            }
        }

        protected override Bitmap Icon => Resources.Icons.Get("WrSecJ");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("97ec5ca9-2bcf-4ac0-bbe2-ad928a07d383");
    }
}
