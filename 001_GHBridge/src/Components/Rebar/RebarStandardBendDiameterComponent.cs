/*
 * Turns a bar diameter in inches and a stirrup/tie flag into a minimum bend diameter by calling
 * RebarBendRules.StandardBendDiameterInches. The component only reads the inputs, rejects
 * diameters that are not positive, and passes the result through.
 */
using System;
using System.Drawing;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Resources;
using Grasshopper.Kernel;

namespace GH_Bridge.Components.Rebar
{
    /// <summary>
    /// Returns the standard (ACI 318-style) minimum bend diameter for a bar, tiered by
    /// bar size, optionally scaled up for stirrup/tie bars.
    /// </summary>
    public class RebarStandardBendDiameterComponent : GH_Component
    {
        #region Constructor
        public RebarStandardBendDiameterComponent()
          : base("Bend Diameter", "RbBD",
            "Standard (ACI 318-style) minimum bend diameter for a bar diameter in inches, tiered by bar size",
            "Bridge", "7. Tools")
        {
        }
        #endregion

        #region Inputs & Outputs
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The value is taken as inches with no conversion from document units, so a diameter
            // in other units gives a wrong tier.
            pManager.AddNumberParameter("Diameter", "Ø", "Bar diameter in inches (e.g. from the Rebar Size value list)", GH_ParamAccess.item);
            // The false default selects the straight/longitudinal rule when the input is left
            // empty.
            pManager.AddBooleanParameter("Stirrup Or Tie", "St", "True for a stirrup/tie (closed loop) bar, false for a straight/longitudinal bar", GH_ParamAccess.item, false);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Bend Diameter", "Bd", "Standard minimum bend (mandrel) diameter, in inches", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double diameterInches = 0;
            bool stirrupOrTie = false;
            // Diameter has no default, so an empty input ends the solve without any message.
            if (!DA.GetData(0, ref diameterInches)) return;
            DA.GetData(1, ref stirrupOrTie);

            // Zero and negative diameters are rejected before the rule lookup, and the output
            // stays unset.
            if (diameterInches <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameter must be > 0.");
                return;
            }

            // The result is also in inches, because the rule function returns inches and nothing
            // here scales it.
            DA.SetData(0, RebarBendRules.StandardBendDiameterInches(diameterInches, stirrupOrTie));
        }
        #endregion

        #region Rendering
        protected override Bitmap Icon => Icons.Get("RebarBD");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("5e6f7a8b-9c0d-4e1f-b023-4c5d6e7f8091");
        #endregion
    }
}
