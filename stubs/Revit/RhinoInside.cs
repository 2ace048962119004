// Stand-in for Rhino.Inside.Revit (RhinoInside.Revit.*): the Revit session it runs in, the
// Grasshopper component bases that declare their ports as templates and run their solve inside
// Revit transactions, the Revit element parameters and goo, and the Rhino-to-Revit geometry encoder.
using Autodesk.Revit.DB;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using DB = Autodesk.Revit.DB;

namespace RhinoInside.Revit
{
    public static class Revit
    {
        /// <summary>The Revit session Rhino.Inside runs in.</summary>
        public static Autodesk.Revit.ApplicationServices.Application ActiveDBApplication { get; set; } = new();
    }
}

namespace RhinoInside.Revit.Convert.Geometry
{
    /// <summary>Rhino geometry in model units to Revit geometry in feet.</summary>
    public static class GeometryEncoder
    {
        /// <summary>Feet per model unit of the active Rhino document (1 without one).</summary>
        private static double ModelScale
            => RhinoMath.UnitScale(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Feet, UnitSystem.Feet);

        public static double ToInternalLength(double value) => value * ModelScale;

        public static XYZ ToXYZ(Point3d value) => Scaled(value.X, value.Y, value.Z);

        public static XYZ ToXYZ(Vector3d value) => Scaled(value.X, value.Y, value.Z);

        public static DB.Line ToLine(Rhino.Geometry.Line value) => DB.Line.CreateBound(ToXYZ(value.From), ToXYZ(value.To));

        private static XYZ Scaled(double x, double y, double z)
        {
            double s = ModelScale;
            return new XYZ(x * s, y * s, z * s);
        }
    }
}

namespace RhinoInside.Revit.GH.Types
{
    /// <summary>A reference to a Revit element by document and id; its value is null once the element is gone.</summary>
    public abstract class ElementReference<T> : GH_Goo<T> where T : DB.Element
    {
        public DB.Document Document { get; protected set; }
        public ElementId Id { get; protected set; }

        public override T Value
        {
            get => Document?.GetElement(Id) as T;
            set { Document = value?.Document; Id = value?.Id; }
        }

        public override bool IsValid => Value is not null;
        public override string TypeName => "Revit " + typeof(T).Name;
        public override string TypeDescription => "A reference to a Revit " + typeof(T).Name;
        public override IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public override string ToString() => Value?.ToString() ?? $"Invalid {typeof(T).Name} {Id}";
    }

    public class Element : ElementReference<DB.Element>
    {
        public static Element FromElementId(DB.Document doc, ElementId id) => new() { Document = doc, Id = id };
    }

    public class Material : ElementReference<DB.Material> { }
}

namespace RhinoInside.Revit.GH.Parameters
{
    public class Element : GH_PersistentParam<Types.Element>
    {
        public override Guid ComponentGuid => new("7f1c2a4e-3b5d-4e6f-8a9b-0c1d2e3f4a5b");
    }

    public class Material : GH_PersistentParam<Types.Material>
    {
        public override Guid ComponentGuid => new("8a2d3b5f-4c6e-4f70-9bac-1d2e3f4a5b6c");
    }
}

namespace RhinoInside.Revit.GH.Components
{
    /// <summary>A component that declares its ports as templates; each instance registers its own copies.</summary>
    public abstract class ZuiComponent : GH_Component
    {
        protected ZuiComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public class ParamDefinition
        {
            public ParamDefinition(IGH_Param param) => Param = param;
            public IGH_Param Param { get; }
        }

        protected abstract ParamDefinition[] Inputs { get; }
        protected abstract ParamDefinition[] Outputs { get; }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            foreach (var definition in Inputs) pManager.AddParameter(Copy(definition.Param));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            foreach (var definition in Outputs) pManager.AddParameter(Copy(definition.Param));
        }

        private static IGH_Param Copy(IGH_Param template)
        {
            var param = (IGH_Param)Activator.CreateInstance(template.GetType())!;
            param.Name = template.Name;
            param.NickName = template.NickName;
            param.Description = template.Description;
            param.Access = template.Access;
            param.Optional = template.Optional;
            return param;
        }
    }

    /// <summary>
    /// A component whose solve changes Revit: every iteration of one solution shares one
    /// transaction per document, committed when the solution ends; an exception becomes an Error.
    /// </summary>
    public abstract class TransactionalChainComponent : ZuiComponent
    {
        private readonly Dictionary<DB.Document, Transaction> _transactions = new();

        protected TransactionalChainComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        /// <summary>Failures the transaction resolves on its own.</summary>
        protected virtual IEnumerable<FailureDefinitionId> FailureDefinitionIdsToFix => Array.Empty<FailureDefinitionId>();

        protected abstract void TrySolveInstance(IGH_DataAccess DA);

        protected sealed override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                TrySolveInstance(DA);
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
            }
        }

        /// <summary>Opens this solution's transaction on the document unless it is already open.</summary>
        protected void StartTransaction(DB.Document document)
        {
            if (_transactions.ContainsKey(document)) return;
            var transaction = new Transaction(document, Name);
            transaction.Start();
            _transactions.Add(document, transaction);
        }

        protected override void AfterSolveInstance()
        {
            foreach (var transaction in _transactions.Values)
                using (transaction) transaction.Commit();
            _transactions.Clear();
            base.AfterSolveInstance();
        }
    }
}
