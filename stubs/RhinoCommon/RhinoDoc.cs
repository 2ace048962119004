// Stand-in for RhinoCommon's Rhino.RhinoDoc and Rhino.RhinoApp: an in-memory Rhino document
// (units, tolerances, path, objects, layers, groups) that a host or test sets as the active one.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        /// <summary>The document the plug-in works in; null until a host or test sets one.</summary>
        public static RhinoDoc? ActiveDoc { get; set; }

        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        /// <summary>Full path of the saved .3dm file, or null for an unsaved document.</summary>
        public string? Path { get; set; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new();
        public GroupTable Groups { get; }
        public Rhino.Display.ViewTable Views { get; } = new();

        public RhinoDoc()
        {
            Objects = new ObjectTable();
            Groups = new GroupTable(Objects);
        }

        private uint _undoSerial;
        private uint _openUndo;

        /// <summary>Opens an undo record; returns its serial number (never 0).</summary>
        public uint BeginUndoRecord(string description)
        {
            if (_openUndo != 0) return 0;
            return _openUndo = ++_undoSerial;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != _openUndo) return false;
            _openUndo = 0;
            return true;
        }
    }

    public static class RhinoApp
    {
        /// <summary>Rhino's command line is the console here.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
    }
}

namespace Rhino.DocObjects
{
    /// <summary>An object added to the document: its id, its own copy of the geometry and attributes.</summary>
    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = id; Geometry = geometry; Attributes = attributes;
        }
        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new();

        public int Count => _objects.Count;

        /// <summary>Adds a copy of the geometry with a copy of the attributes; Guid.Empty when nothing is added.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry is null) return Guid.Empty;
            var id = Guid.NewGuid();
            var attr = attributes?.Duplicate() ?? new ObjectAttributes();
            attr.ObjectId = id;
            _objects.Add(new RhinoObject(id, geometry.Duplicate(), attr));
            return id;
        }

        public RhinoObject? FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new();

        public int Count => _layers.Count;

        public Layer this[int index] => _layers[index];

        /// <summary>Adds the layer and returns its index; -1 when a sibling already has that name.</summary>
        public int Add(Layer layer)
        {
            if (layer is null || string.IsNullOrEmpty(layer.Name)) return -1;
            if (FindByFullPath(FullPath(layer), -1) >= 0) return -1;
            if (layer.Id == Guid.Empty) layer.Id = Guid.NewGuid();
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        /// <summary>Replaces the settings of the layer at index with those of the given layer.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (newSettings is null || layerIndex < 0 || layerIndex >= _layers.Count) return false;
            newSettings.Id = _layers[layerIndex].Id;
            newSettings.Index = layerIndex;
            _layers[layerIndex] = newSettings;
            return true;
        }

        /// <summary>Index of the layer whose "Parent::Child" path matches (case-insensitive), else notFoundReturnValue.</summary>
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            int i = _layers.FindIndex(l => string.Equals(FullPath(l), layerPath, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : notFoundReturnValue;
        }

        /// <summary>The layer's names from the top-level parent down, joined by "::".</summary>
        public string FullPath(Layer layer)
        {
            var parent = _layers.FirstOrDefault(l => layer.ParentLayerId != Guid.Empty && l.Id == layer.ParentLayerId);
            return parent is null ? layer.Name : FullPath(parent) + "::" + layer.Name;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupTable
    {
        private readonly List<string> _names = new();
        private readonly ObjectTable _objects;

        internal GroupTable(ObjectTable objects) => _objects = objects;

        public int Count => _names.Count;

        /// <summary>Adds a named group and returns its index; -1 when the name is taken.</summary>
        public int Add(string groupName)
        {
            if (string.IsNullOrEmpty(groupName) || _names.Contains(groupName, StringComparer.OrdinalIgnoreCase)) return -1;
            _names.Add(groupName);
            return _names.Count - 1;
        }

        /// <summary>Puts every listed object into the group; false when the group or an object is missing.</summary>
        public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds)
        {
            if (groupIndex < 0 || groupIndex >= _names.Count || objectIds is null) return false;
            bool all = true;
            foreach (var id in objectIds)
            {
                var obj = _objects.FindId(id);
                if (obj is null) { all = false; continue; }
                obj.Attributes.AddToGroup(groupIndex);
            }
            return all;
        }

        public RhinoObject[] GroupMembers(int groupIndex) =>
            _objects.Where(o => o.Attributes.IsInGroup(groupIndex)).ToArray();
    }
}

namespace Rhino.Display
{
    public class ViewTable
    {
        /// <summary>No viewport is shown here, so there is nothing to redraw.</summary>
        public void Redraw() { }
    }
}
