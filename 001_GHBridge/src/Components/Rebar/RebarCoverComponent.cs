/*
 * Bundles two required cover numbers into one RebarCoverSpec (exterior into CoverExterior,
 * interior into CoverInterior) and passes an optional Section through beside it, so the Section
 * and its Cover can travel on together. When either cover is missing, nothing is output.
 */
using Grasshopper.Kernel;
using GH_Bridge.Classes.Rebar;
using GH_Bridge.Parameters;

namespace GH_Bridge.Components.Rebar
{
    public class RebarCoverComponent : GH_Component
    {
        public RebarCoverComponent()
            : base("Rebar Cover", "RbCov", "Bundles Cover Exterior/Interior into one Cover value for RbSec/RbLongAsm, passing the Section through", "Bridge", "5. Transversal")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec", "cross section, passed through unchanged (optional)", GH_ParamAccess.item);
            pManager.AddNumberParameter("Cover Exterior", "CovE", "Concrete cover for Outer loop(s) - the rail moves inward by this much", GH_ParamAccess.item);
            pManager.AddNumberParameter("Cover Interior", "CovI", "Concrete cover for Inner/void loop(s) - the rail moves outward by this much", GH_ParamAccess.item);
            // Only the Section may be left unwired; both covers must be supplied before the
            // component produces anything.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Section", "Sec", "the input Section, passed through", GH_ParamAccess.item);
            pManager.AddGenericParameter("Cover", "Cov", "CoverExterior/CoverInterior bundled - wire into RbSec/RbLongAsm's Cover input", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Section section = null;
            double covExt = 0, covInt = 0;
            DA.GetData(0, ref section);
            // An early return here leaves both outputs empty for this iteration, including the
            // Section pass-through.
            if (!DA.GetData(1, ref covExt)) return;
            if (!DA.GetData(2, ref covInt)) return;

            // The section stays null when Sec is unwired, and is forwarded as it is.
            DA.SetData(0, section);
            DA.SetData(1, new RebarCoverSpec { CoverExterior = covExt, CoverInterior = covInt });
        }

        protected override System.Drawing.Bitmap Icon => Resources.Icons.Get("RebarCov");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        /// <summary>
        /// Grasshopper identifies the component in saved documents by this Guid, so it has to stay
        /// constant.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("fc1b84bc-78a6-46a9-a09b-f8e32425e9ab");
    }
}
