// Stand-in for Grasshopper's GH_Document: holds the objects of one definition and solves them
// (sources before recipients), then runs the callbacks scheduled during the solution.
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel
{
    public delegate void GH_ScheduleDelegate(GH_Document document);

    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new();
        private readonly List<GH_ScheduleDelegate> _scheduled = new();
        private bool _solving;

        public IList<IGH_DocumentObject> Objects => _objects;
        /// <summary>Where the definition is saved; null while it has never been saved.</summary>
        public string? FilePath { get; set; }
        /// <summary>The stand-in's document is the one loaded on the canvas.</summary>
        public GH_DocumentContext Context { get; set; } = GH_DocumentContext.Loaded;

        public event EventHandler<GH_DocObjectEventArgs>? ObjectsDeleted;

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (_objects.Contains(obj)) return false;
            _objects.Add(obj);
            if (obj is GH_DocumentObject docObject) docObject.m_document = this;
            obj.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update) => RemoveObjects(new[] { obj }, update) > 0;

        public int RemoveObjects(IEnumerable<IGH_DocumentObject> objects, bool update)
        {
            var removed = objects.Where(_objects.Contains).ToList();
            foreach (var obj in removed)
            {
                foreach (var param in Parameters(obj))
                {
                    param.RemoveAllSources();
                    foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
                }
                _objects.Remove(obj);
                if (obj is GH_DocumentObject docObject) docObject.m_document = null;
            }
            if (removed.Count > 0) ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(this, removed));
            if (update) NewSolution(false);
            return removed.Count;
        }

        internal IGH_Param? FindParameter(Guid id) => _objects.SelectMany(Parameters).FirstOrDefault(p => p.InstanceGuid == id);

        private static IEnumerable<IGH_Param> Parameters(IGH_DocumentObject obj) => obj switch
        {
            GH_Component c => c.Params.Input.Concat(c.Params.Output),
            IGH_Param p => new[] { p },
            _ => Array.Empty<IGH_Param>()
        };

        /// <summary>The object a parameter belongs to on the canvas: its component, or itself.</summary>
        internal static IGH_DocumentObject TopLevel(IGH_Param param)
            => param is IGH_OwnedParam { Owner: GH_Component owner } ? owner : param;

        /// <summary>Runs a callback after the current (or next) solution, as Grasshopper does.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            // The delay argument is ignored here: the callback is queued at once and, outside a
            // solution, a solution runs synchronously right away, whereas Grasshopper waits delay
            // milliseconds before starting the scheduled solution.
            _scheduled.Add(callback);
            if (!_solving) NewSolution(false);
        }

        /// <summary>Recomputes every expired object (all of them with expireAllObjects), then runs scheduled callbacks.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (_solving) return;
            _solving = true;
            try
            {
                if (expireAllObjects)
                    foreach (var obj in _objects.OfType<GH_ActiveObject>()) obj.Expired = true;
                for (int round = 0; round < 10; round++)
                {
                    var visiting = new HashSet<IGH_DocumentObject>();
                    foreach (var obj in _objects.ToList()) Solve(obj, visiting);
                    if (_scheduled.Count == 0) break;
                    var callbacks = _scheduled.ToList();
                    _scheduled.Clear();
                    foreach (var callback in callbacks) callback(this);
                }
            }
            finally { _solving = false; }
        }

        private void Solve(IGH_DocumentObject obj, HashSet<IGH_DocumentObject> visiting)
        {
            if (obj is not GH_ActiveObject active || !active.Expired || !visiting.Add(obj)) return;
            var inputs = obj is GH_Component c ? c.Params.Input : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
            foreach (var source in inputs.SelectMany(i => i.Sources))
            {
                var upstream = TopLevel(source);
                if (_objects.Contains(upstream)) Solve(upstream, visiting);
            }
            active.ComputeData();
        }
    }
}
