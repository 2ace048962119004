// Stand-in for Grasshopper's parameters (Grasshopper.Kernel.IGH_Param, GH_Param<T>,
// Grasshopper.Kernel.Parameters.Param_*): a parameter collects data from its sources (wires),
// else from its persistent data, converting each item to its own goo type.
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Parameters take data from their wired sources and convert each item to their goo type. When
    /// unwired, they fall back to their persistent data. Adding or removing a wire expires the
    /// parameter. Wires read from a file wait as ids until the first read of Sources resolves them
    /// through the document. Persistent values are written as typed chunk entries and restored
    /// through SetPersistentData.
    /// </summary>
    public interface IGH_Param : IGH_DocumentObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        bool Hidden { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        IGH_Structure VolatileData { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        void ClearData();
        void AddVolatileData(GH_Path path, object? value);
    }

    internal interface IGH_OwnedParam
    {
        GH_Component? Owner { get; set; }
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_OwnedParam where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new();
        private readonly List<IGH_Param> _sources = new();
        private readonly List<IGH_Param> _recipients = new();
        private List<Guid> _pendingSources = new();

        /// <summary>The component this parameter belongs to, or null when it stands free on the canvas.</summary>
        public GH_Component? Owner { get; set; }

        protected GH_Param() { }

        public GH_ParamAccess Access { get; set; } = GH_ParamAccess.item;
        public bool Optional { get; set; }
        public bool Hidden { get; set; }
        public IList<IGH_Param> Sources { get { ResolveSources(); return _sources; } }
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => Sources.Count;
        public IGH_Structure VolatileData => m_data;

        public override GH_Document? OnPingDocument() => Owner?.OnPingDocument() ?? base.OnPingDocument();

        public void AddSource(IGH_Param source)
        {
            if (_sources.Contains(source)) return;
            _sources.Add(source);
            source.Recipients.Add(this);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (_sources.Remove(source)) source.Recipients.Remove(this);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            foreach (var source in _sources.ToList()) RemoveSource(source);
        }

        public void ClearData() => m_data.Clear();

        /// <summary>Converts a value to this parameter's goo and appends it (null stays null).</summary>
        public void AddVolatileData(GH_Path path, object? value) => m_data.Append(Cast(value), path);

        /// <summary>
        /// A value that cannot be converted silently becomes null here. Grasshopper also flags the
        /// parameter with a data-conversion-failed runtime message.
        /// </summary>
        protected virtual T? Cast(object? value)
        {
            if (value is null) return null;
            return GH_Convert.TryCast<T>(value, out var goo) ? goo : null;
        }

        internal override IEnumerable<IGH_DocumentObject> Downstream()
            => Owner is not null && Owner.Params.Input.Contains(this)
                ? new IGH_DocumentObject[] { Owner }
                : _recipients.Select(GH_Document.TopLevel);

        /// <summary>Takes the data of every source, else the persistent data.</summary>
        internal override void ComputeData()
        {
            // No flatten, graft, reverse or simplify is applied to the collected data here, unlike
            // Grasshopper's parameters.
            m_data.Clear();
            if (SourceCount > 0)
            {
                foreach (var source in Sources)
                    foreach (var path in source.VolatileData.Paths)
                    {
                        var branch = m_data.EnsurePath(path);
                        foreach (var item in source.VolatileData.GetGooBranch(path)) branch.Add(Cast(item)!);
                    }
            }
            else
            {
                // A non-optional parameter that ends up empty gets no runtime message here.
                // Grasshopper warns that the input failed to collect data.
                CollectPersistentData();
            }
            Expired = false;
        }

        protected virtual void CollectPersistentData() { }

        /// <summary>Wires read from a file are kept as ids until the document can resolve them.</summary>
        private void ResolveSources()
        {
            if (_pendingSources.Count == 0) return;
            var document = OnPingDocument();
            if (document is null) return;
            foreach (var id in _pendingSources.ToList())
                if (document.FindParameter(id) is IGH_Param source)
                {
                    _pendingSources.Remove(id);
                    if (!_sources.Contains(source)) { _sources.Add(source); source.Recipients.Add(this); }
                }
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Description", Description);
            writer.SetBoolean("Optional", Optional);
            writer.SetInt32("SourceCount", _sources.Count + _pendingSources.Count);
            var ids = _sources.Select(s => s.InstanceGuid).Concat(_pendingSources).ToList();
            for (int i = 0; i < ids.Count; i++) writer.SetGuid("Source", i, ids[i]);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Description")) Description = reader.GetString("Description");
            if (reader.ItemExists("Optional")) Optional = reader.GetBoolean("Optional");
            RemoveAllSources();
            int count = reader.ItemExists("SourceCount") ? reader.GetInt32("SourceCount") : 0;
            _pendingSources = Enumerable.Range(0, count).Select(i => reader.GetGuid("Source", i)).ToList();
            ExpireSolution(false);
            return true;
        }

        public override string ToString() => $"{NickName}: {m_data}";
    }

    public interface IGH_PersistentParam
    {
        void SetPersistentData(params object[] values);
    }

    /// <summary>A parameter that keeps values typed in by the user (its persistent data).</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentParam where T : class, IGH_Goo
    {
        private readonly GH_Structure<T> _persistent = new();

        protected GH_PersistentParam() { }

        public void SetPersistentData(params object[] values)
        {
            _persistent.Clear();
            foreach (var value in values)
            {
                if (value is System.Collections.IEnumerable list && value is not string && value is not IGH_Goo)
                    foreach (var item in list) _persistent.Append(Cast(item)!, new GH_Path(0));
                else
                    _persistent.Append(Cast(value)!, new GH_Path(0));
            }
            ExpireSolution(false);
        }

        protected override void CollectPersistentData()
        {
            foreach (var path in _persistent.Paths)
                m_data.AppendRange(_persistent.get_Branch(path)!, path);
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var items = _persistent.AllData(false).ToList();
            var chunk = writer.CreateChunk("PersistentData");
            chunk.SetInt32("Count", items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                object? value = items[i]?.ScriptVariable();
                switch (value)
                {
                    case double d: chunk.SetDouble("Number", i, d); break;
                    case int n: chunk.SetInt32("Integer", i, n); break;
                    case bool b: chunk.SetBoolean("Boolean", i, b); break;
                    case Color c: chunk.SetInt32("Colour", i, c.ToArgb()); break;
                    case string s: chunk.SetString("Text", i, s); break;
                    case Rhino.Geometry.GeometryBase g: chunk.SetString("Geometry", i, g.ToJSON(null)); break;
                    case IFormattable f: chunk.SetString("Text", i, f.ToString(null, CultureInfo.InvariantCulture)); break;
                }
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var chunk = reader.FindChunk("PersistentData");
            if (chunk is null) return true;
            var values = new List<object>();
            for (int i = 0; i < chunk.GetInt32("Count"); i++)
            {
                if (chunk.ItemExists("Number", i)) values.Add(chunk.GetDouble("Number", i));
                else if (chunk.ItemExists("Integer", i)) values.Add(chunk.GetInt32("Integer", i));
                else if (chunk.ItemExists("Boolean", i)) values.Add(chunk.GetBoolean("Boolean", i));
                else if (chunk.ItemExists("Colour", i)) values.Add(Color.FromArgb(chunk.GetInt32("Colour", i)));
                else if (chunk.ItemExists("Text", i)) values.Add(chunk.GetString("Text", i));
                else if (chunk.ItemExists("Geometry", i)) values.Add(Rhino.Runtime.CommonObject.FromJSON(chunk.GetString("Geometry", i)));
            }
            if (values.Count > 0) SetPersistentData(values.ToArray());
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number> { public override Guid ComponentGuid => new("3e8ca6be-fda8-4aaf-b5c0-3c54c8bb7312"); }
    public class Param_Integer : GH_PersistentParam<GH_Integer> { public override Guid ComponentGuid => new("2e3ab970-8545-46bb-836c-1c11e5610bce"); }
    public class Param_String : GH_PersistentParam<GH_String> { public override Guid ComponentGuid => new("3ede854e-c753-40eb-84cb-b48008f14fd4"); }
    public class Param_Boolean : GH_PersistentParam<GH_Boolean> { public override Guid ComponentGuid => new("cb95db89-6165-43b6-9c41-5702bc5bf137"); }
    public class Param_Colour : GH_PersistentParam<GH_Colour> { public override Guid ComponentGuid => new("203a91c3-287a-43b6-a9c5-ebb96240a650"); }
    public class Param_Point : GH_PersistentParam<GH_Point> { public override Guid ComponentGuid => new("fbac3e32-f100-4292-8692-77240a42fd1a"); }
    public class Param_Plane : GH_PersistentParam<GH_Plane> { public override Guid ComponentGuid => new("4f8984c4-7c7a-4d69-b0a2-183cbb330d20"); }
    public class Param_Curve : GH_PersistentParam<GH_Curve> { public override Guid ComponentGuid => new("d5967b9f-e8ee-436b-a8ad-29fdcecf32d5"); }
    public class Param_Brep : GH_PersistentParam<GH_Brep> { public override Guid ComponentGuid => new("919e146f-30ae-4aae-be34-4d72f555e7da"); }
    public class Param_Geometry : GH_PersistentParam<GH_GeometricGoo> { public override Guid ComponentGuid => new("ac2bc2cb-70fb-4dd5-9c78-7e1ea97fe278"); }
    public class Param_GenericObject : GH_PersistentParam<IGH_Goo> { public override Guid ComponentGuid => new("8ec86459-bf01-4409-baee-174d0d2b13d0"); }
}
