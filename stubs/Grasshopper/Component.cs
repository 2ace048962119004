// Stand-in for Grasshopper's GH_Component, its parameter server and managers, and IGH_DataAccess:
// a component solves once per iteration (item access: longest-list matching; list access: one
// branch; tree access: the whole structure) and collects what it sets into its outputs' trees.
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public class GH_ComponentParamServer
    {
        internal GH_ComponentParamServer(GH_Component owner) => Owner = owner;

        public GH_Component Owner { get; }
        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();

        public bool RegisterInputParam(IGH_Param param) => RegisterInputParam(param, Input.Count);
        public bool RegisterInputParam(IGH_Param param, int index)
        {
            Adopt(param);
            Input.Insert(Math.Clamp(index, 0, Input.Count), param);
            return true;
        }

        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);
        public bool RegisterOutputParam(IGH_Param param, int index)
        {
            Adopt(param);
            Output.Insert(Math.Clamp(index, 0, Output.Count), param);
            return true;
        }

        /// <summary>Removes an input; isolate also removes its wires.</summary>
        public bool UnregisterInputParameter(IGH_Param param, bool isolate)
        {
            if (isolate) param.RemoveAllSources();
            return Input.Remove(param);
        }

        public bool UnregisterOutputParameter(IGH_Param param) => UnregisterOutputParameter(param, true);
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate)
        {
            if (isolate)
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            return Output.Remove(param);
        }

        public int IndexOfInputParam(string name)
            => Input.FindIndex(p => string.Equals(p.Name, name, StringComparison.Ordinal));

        /// <summary>Called by the component after it changed its parameter lists.</summary>
        public void OnParametersChanged() => Owner.Attributes.ExpireLayout();

        /// <summary>What the canvas does when the user adds a parameter to a variable component.</summary>
        public bool InsertParameter(GH_ParameterSide side, int index)
        {
            if (Owner is not IGH_VariableParameterComponent variable || !variable.CanInsertParameter(side, index)) return false;
            var param = variable.CreateParameter(side, index);
            if (side == GH_ParameterSide.Input) RegisterInputParam(param, index); else RegisterOutputParam(param, index);
            variable.VariableParameterMaintenance();
            OnParametersChanged();
            Owner.ExpireSolution(false);
            return true;
        }

        /// <summary>What the canvas does when the user removes a parameter from a variable component.</summary>
        public bool RemoveParameter(GH_ParameterSide side, int index)
        {
            if (Owner is not IGH_VariableParameterComponent variable || !variable.CanRemoveParameter(side, index)) return false;
            var param = (side == GH_ParameterSide.Input ? Input : Output)[index];
            if (!variable.DestroyParameter(side, index)) return false;
            if (side == GH_ParameterSide.Input) UnregisterInputParameter(param, true); else UnregisterOutputParameter(param);
            variable.VariableParameterMaintenance();
            OnParametersChanged();
            Owner.ExpireSolution(false);
            return true;
        }

        private void Adopt(IGH_Param param)
        {
            if (param is IGH_OwnedParam owned) owned.Owner = Owner;
        }
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object? data);
        bool SetDataList(int index, System.Collections.IEnumerable? data);
        bool SetDataTree(int index, IGH_DataTree tree);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    /// <summary>One iteration's view of the inputs and outputs.</summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _owner;
        private int _branch;
        private int _item;
        private GH_Path _path = new(0);
        private bool _subBranches;

        public GH_DataAccess(GH_Component owner) => _owner = owner;

        public int Iteration { get; private set; }

        internal void Next(int iteration, int branch, int item, GH_Path path, bool subBranches)
        {
            Iteration = iteration; _branch = branch; _item = item; _path = path; _subBranches = subBranches;
        }

        private IList<IGH_Goo> Branch(IGH_Param param)
        {
            var paths = param.VolatileData.Paths;
            return paths.Count == 0 ? new List<IGH_Goo>() : param.VolatileData.GetGooBranch(paths[Math.Min(_branch, paths.Count - 1)]);
        }

        private int In(string name) => _owner.Params.Input.FindIndex(p => p.Name == name || p.NickName == name);

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= _owner.Params.Input.Count) return false;
            var branch = Branch(_owner.Params.Input[index]);
            if (branch.Count == 0) return false;
            var goo = branch[Math.Min(_item, branch.Count - 1)];
            if (!GH_Convert.TryCast<T>(goo, out var value)) return false;
            destination = value;
            return true;
        }

        public bool GetData<T>(string name, ref T destination) => GetData(In(name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= _owner.Params.Input.Count) return false;
            var branch = Branch(_owner.Params.Input[index]);
            if (branch.Count == 0) return false;
            foreach (var goo in branch)
            {
                // A null item stays null where T can hold it; an item that doesn't convert is left out.
                if (goo is null) { if (default(T) is null) list.Add(default!); }
                else if (GH_Convert.TryCast<T>(goo, out var value)) list.Add(value);
            }
            return true;
        }

        public bool GetDataList<T>(string name, List<T> list) => GetDataList(In(name), list);

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            if (index < 0 || index >= _owner.Params.Input.Count) return false;
            var data = _owner.Params.Input[index].VolatileData;
            foreach (var path in data.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (var goo in data.GetGooBranch(path))
                    branch.Add(GH_Convert.TryCast<T>(goo, out var value) ? value : default!);
            }
            return true;
        }

        public bool SetData(int index, object? data)
        {
            if (index < 0 || index >= _owner.Params.Output.Count) return false;
            _owner.Params.Output[index].AddVolatileData(_path, data);
            return true;
        }

        public bool SetDataList(int index, System.Collections.IEnumerable? data)
        {
            if (index < 0 || index >= _owner.Params.Output.Count) return false;
            var param = _owner.Params.Output[index];
            var path = _subBranches ? _path.AppendElement(_item) : _path;
            param.VolatileData.EnsureBranch(path);
            if (data is not null)
                foreach (var item in data) param.AddVolatileData(path, item);
            return true;
        }

        public bool SetDataTree(int index, IGH_DataTree tree)
        {
            if (index < 0 || index >= _owner.Params.Output.Count) return false;
            foreach (var (path, items) in tree.EnumerateBranches())
                foreach (var item in items) _owner.Params.Output[index].AddVolatileData(path, item);
            return true;
        }

        public bool SetDataTree(int index, IGH_Structure tree)
        {
            if (index < 0 || index >= _owner.Params.Output.Count) return false;
            foreach (var path in tree.Paths)
                foreach (var item in tree.GetGooBranch(path)) _owner.Params.Output[index].AddVolatileData(path, item);
            return true;
        }
    }

    public abstract class GH_Component : GH_ActiveObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description;
            Category = category; SubCategory = subCategory;
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public abstract class GH_ParamManager
        {
            private readonly GH_Component _owner;
            private readonly bool _input;

            protected GH_ParamManager(GH_Component owner, bool input) { _owner = owner; _input = input; }

            private List<IGH_Param> List => _input ? _owner.Params.Input : _owner.Params.Output;

            public IGH_Param this[int index] => List[index];

            public int AddParameter(IGH_Param param)
            {
                if (_input) _owner.Params.RegisterInputParam(param); else _owner.Params.RegisterOutputParam(param);
                return List.Count - 1;
            }

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name; param.NickName = nickname; param.Description = description; param.Access = access;
                return AddParameter(param);
            }

            protected int Add<P>(string name, string nickname, string description, GH_ParamAccess access, object? defaultValue)
                where P : IGH_Param, new()
            {
                var param = new P();
                int index = AddParameter(param, name, nickname, description, access);
                if (defaultValue is not null && param is IGH_PersistentParam persistent) persistent.SetPersistentData(defaultValue);
                return index;
            }

            public void HideParameter(int index) => List[index].Hidden = true;

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_Number>(name, nickname, description, access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_Integer>(name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_String>(name, nickname, description, access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_Boolean>(name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_Colour>(name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_Point>(name, nickname, description, access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_Plane>(name, nickname, description, access, null);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_Curve>(name, nickname, description, access, null);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_Brep>(name, nickname, description, access, null);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_Geometry>(name, nickname, description, access, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add<Param_GenericObject>(name, nickname, description, access, null);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner, true) { }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default)
                => Add<Param_Number>(name, nickname, description, access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
                => Add<Param_Integer>(name, nickname, description, access, @default);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default)
                => Add<Param_String>(name, nickname, description, access, @default);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
                => Add<Param_Boolean>(name, nickname, description, access, @default);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, System.Drawing.Color @default)
                => Add<Param_Colour>(name, nickname, description, access, @default);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default)
                => Add<Param_Plane>(name, nickname, description, access, @default);
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner, false) { }
        }

        public GH_ComponentParamServer Params { get; }
        public virtual Rhino.Geometry.BoundingBox ClippingBox => Rhino.Geometry.BoundingBox.Empty;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }
        /// <summary>
        /// An empty body in this stub, so nothing is drawn by default; Grasshopper's default draws
        /// the preview of the component's output parameters.
        /// </summary>
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }

        public override void CreateAttributes() => m_attributes = new Attributes.GH_ComponentAttributes(this);

        internal override IEnumerable<IGH_DocumentObject> Downstream()
            => Params.Output.SelectMany(p => p.Recipients).Select(GH_Document.TopLevel);

        internal override void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var param in Params.Input.OfType<GH_ActiveObject>()) param.ComputeData();
            foreach (var param in Params.Output) param.ClearData();
            Expired = false;

            foreach (var param in Params.Input.Where(p => !p.Optional && p.VolatileData.DataCount == 0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {param.NickName} failed to collect data");
            }
            if (RuntimeMessageLevel == GH_RuntimeMessageLevel.Warning) return;

            var access = new GH_DataAccess(this);
            var matched = Params.Input.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            var master = matched.OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            int branches = Math.Max(1, master?.VolatileData.PathCount ?? 1);
            int iteration = 0;
            try
            {
                BeforeSolveInstance();
                for (int b = 0; b < branches; b++)
                {
                    var masterPaths = master?.VolatileData.Paths;
                    var path = masterPaths is { Count: > 0 } ? masterPaths[Math.Min(b, masterPaths.Count - 1)] : new GH_Path(0);
                    int items = 1;
                    foreach (var param in matched.Where(p => p.Access == GH_ParamAccess.item))
                    {
                        var paths = param.VolatileData.Paths;
                        if (paths.Count > 0) items = Math.Max(items, param.VolatileData.GetGooBranch(paths[Math.Min(b, paths.Count - 1)]).Count);
                    }
                    for (int i = 0; i < items; i++)
                    {
                        access.Next(iteration++, b, i, path, items > 1);
                        SolveInstance(access);
                    }
                }
                AfterSolveInstance();
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + e.Message);
            }
        }

        /// <summary>Saves each input and output parameter as an indexed chunk (and the layout of a variable component).</summary>
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
            if (this is IGH_VariableParameterComponent)
            {
                var data = writer.CreateChunk("ParameterData");
                data.SetInt32("InputCount", Params.Input.Count);
                for (int i = 0; i < Params.Input.Count; i++)
                {
                    data.SetGuid("InputId", i, Params.Input[i].ComponentGuid);
                    Params.Input[i].Write(data.CreateChunk("InputParam", i));
                }
                data.SetInt32("OutputCount", Params.Output.Count);
                for (int i = 0; i < Params.Output.Count; i++)
                {
                    data.SetGuid("OutputId", i, Params.Output[i].ComponentGuid);
                    Params.Output[i].Write(data.CreateChunk("OutputParam", i));
                }
            }
            return true;
        }

        /// <summary>Reads the saved parameters onto the current ones by index.</summary>
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (this is IGH_VariableParameterComponent variable)
            {
                // A variable component rebuilds its parameters from ParameterData only.
                if (reader.FindChunk("ParameterData") is not GH_IReader data) return false;
                Resize(Params.Input, data.GetInt32("InputCount"), GH_ParameterSide.Input, variable);
                Resize(Params.Output, data.GetInt32("OutputCount"), GH_ParameterSide.Output, variable);
                for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Read(data.FindChunk("InputParam", i)!);
                for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Read(data.FindChunk("OutputParam", i)!);
                variable.VariableParameterMaintenance();
            }
            else
            {
                for (int i = 0; i < Params.Input.Count && reader.FindChunk("param_input", i) is GH_IReader chunk; i++) Params.Input[i].Read(chunk);
                for (int i = 0; i < Params.Output.Count && reader.FindChunk("param_output", i) is GH_IReader chunk; i++) Params.Output[i].Read(chunk);
            }
            ExpireSolution(false);
            return true;
        }

        private void Resize(List<IGH_Param> list, int count, GH_ParameterSide side, IGH_VariableParameterComponent variable)
        {
            while (list.Count > count) list.RemoveAt(list.Count - 1);
            while (list.Count < count)
            {
                var param = variable.CreateParameter(side, list.Count);
                if (side == GH_ParameterSide.Input) Params.RegisterInputParam(param); else Params.RegisterOutputParam(param);
            }
        }
    }
}
