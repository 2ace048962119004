// Stand-in for Grasshopper.Kernel: document objects, runtime messages, assembly info and the
// component server. The solver itself lives in Component.cs, Params.cs and Document.cs.
using System.Drawing;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Declares the document object model: named instances, document objects that save their names
    /// and instance id, and active objects that keep runtime messages and an expired flag. Expiry
    /// spreads downstream and stops at objects that are already expired. The document then
    /// recomputes expired objects through ComputeData once their sources are solved.
    /// </summary>
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_LoadingInstruction { Proceed }
    public enum GH_LibraryLicense { unset, free }
    public enum GH_DocumentContext { Loaded }

    /// <summary>
    /// Only four exposure levels exist here. Grasshopper's enum also has hidden, obscure and
    /// further levels.
    /// </summary>
    [Flags]
    public enum GH_Exposure
    {
        primary = 2, secondary = 4, tertiary = 8, quarternary = 16
    }

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid ComponentGuid { get; }
        IGH_Attributes Attributes { get; }
        void AddedToDocument(GH_Document document);
        bool Read(GH_IReader reader);
        bool Write(GH_IWriter writer);
    }

    public abstract class GH_InstanceDescription : IGH_InstanceDescription
    {
        public string Name { get; set; } = "";
        public string NickName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public string SubCategory { get; set; } = "";
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        internal GH_Document? m_document;
        protected IGH_Attributes? m_attributes;

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap? Icon => null;

        public IGH_Attributes Attributes
        {
            get { if (m_attributes is null) CreateAttributes(); return m_attributes!; }
            set => m_attributes = value;
        }

        public virtual void CreateAttributes() => m_attributes = new GH_Attributes();
        public virtual GH_Document? OnPingDocument() => m_document;
        public virtual void AddedToDocument(GH_Document document) { }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetGuid("InstanceGuid", InstanceGuid);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("Name")) Name = reader.GetString("Name");
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            if (reader.ItemExists("InstanceGuid")) InstanceGuid = reader.GetGuid("InstanceGuid");
            return true;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new();

        /// <summary>True until the next solution has recomputed this object.</summary>
        public bool Expired { get; internal set; } = true;

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.Contains((level, text))) _messages.Add((level, text));
        }
        public void ClearRuntimeMessages() => _messages.Clear();
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
            => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public GH_RuntimeMessageLevel RuntimeMessageLevel
            => _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);

        /// <summary>Marks this object and everything downstream of it for recomputation.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            ExpireDownstream();
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        internal void ExpireDownstream()
        {
            Expired = true;
            foreach (var recipient in Downstream())
                if (recipient is GH_ActiveObject active && !active.Expired) active.ExpireDownstream();
        }

        internal abstract IEnumerable<IGH_DocumentObject> Downstream();

        /// <summary>Recomputes this object's data; the document calls it once its sources are solved.</summary>
        internal abstract void ComputeData();
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";
        public virtual Bitmap? Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual GH_LibraryLicense License => GH_LibraryLicense.unset;
        public virtual string AssemblyVersion => GetType().Assembly.GetName().Version?.ToString() ?? "";
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    /// <summary>The registry of categories (tabs) the host keeps.</summary>
    public class GH_ComponentServer
    {
        public Dictionary<string, Bitmap?> CategoryIcons { get; } = new();
        public Dictionary<string, char> CategorySymbols { get; } = new();

        public void AddCategoryIcon(string category, Bitmap? icon) => CategoryIcons[category] = icon;
        public void AddCategorySymbolName(string category, char symbol) => CategorySymbols[category] = symbol;
    }

    public class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(GH_Document document, IEnumerable<IGH_DocumentObject> objects)
        {
            Document = document;
            Objects = objects.ToList();
        }

        public GH_Document Document { get; }
        public IList<IGH_DocumentObject> Objects { get; }
    }

    public interface IGH_PreviewArgs
    {
        Rhino.Display.DisplayPipeline Display { get; }
    }

    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public GH_PreviewArgs(Rhino.Display.DisplayPipeline display) => Display = display;

        public Rhino.Display.DisplayPipeline Display { get; }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel;

    /// <summary>The host's singletons.</summary>
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new();
    }
}
