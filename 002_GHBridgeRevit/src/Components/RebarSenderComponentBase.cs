using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using GH_Bridge.Classes.Rebar;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RhinoInside.Revit.GH.Components;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GH_Bridge.Revit.Components
{
  /// <summary>
  /// Shared logic for the Rebar senders. Derivates gather and convert their input into
  /// a flat list of <see cref="SendItem"/>; everything with Revit - bar types, pinned
  /// Rebar, extensible storage - lives here.
  /// </summary>
  public abstract class RebarSenderComponentBase : TransactionalChainComponent
  {
    /// <summary>
    /// One bar to send. Path and Index together form the key stored on the Rebar, so the same slot
    /// finds its bar on the next solve.
    /// </summary>
    protected struct SendItem
    {
      /// <summary>Human readable name used in runtime messages.</summary>
      public string Label;
      /// <summary>Bar centre line. Used when <see cref="Curve"/> is null.</summary>
      public Polyline Points;
      /// <summary>Bar centre line. Preferred over <see cref="Points"/> when set.</summary>
      public Rhino.Geometry.Curve Curve;
      /// <summary>Revit Mark parameter set on the Rebar right after creation; null or
      /// blank leaves Revit to assign one on its own.</summary>
      public string Mark;

      /// <summary>Output slot, for creating and updating the matching entry on the wire.</summary>
      public GH_Path Path;
      /// <summary>Index inside its branch - the rebar's identity across solves.</summary>
      public int Index;
      /// <summary>Branch index, used to pick Bar Type and Material by position.</summary>
      public int BranchIndex;

      /// <summary>Hooks at the ends of the bar; null where an end has none.</summary>
      public RebarHook StartHook;
      public RebarHook EndHook;
      /// <summary>Stirrup/Tie intent, selecting the Stirrup/Tie end treatments.</summary>
      public bool Stirrup;
    }

    const string SchemaName = "GH_Bridge_RebarSender_v2";
    const string OwnerField = "Owner";
    const string KeyField = "Key";
    /// <summary>
    /// FindOwned and GetOrCreateSchema look the schema up by this GUID. If the GUID changes, bars
    /// sent earlier are no longer recognised, and they are never replaced or deleted.
    /// </summary>
    static readonly Guid SchemaGuid = new Guid("b7e2c4a1-3f58-4d9b-8a6e-1c0f5e7d2a93");

    /// <summary>
    /// Guards the cleanup so it runs once per solution. A second iteration would otherwise delete
    /// the pinned bars the first iteration just created.
    /// </summary>
    bool _cleanedThisSolution;
    // Pinned Rebar of the previous solve deleted during this solve.
    int _replacedThisSolution;
    // Grasshopper document whose deletions are watched.
    Grasshopper.Kernel.GH_Document _ghDocument;

    protected RebarSenderComponentBase(string name, string nickname, string description,
                                       string category, string subCategory)
      : base(name, nickname, description, category, subCategory) { }

    /// <summary>
    /// Converts the component input into <see cref="SendItem"/>s - Path, Index, BranchIndex
    /// and Curve/Points are the ones to fill. Implementations are Grasshopper data access
    /// only - no Revit calls, they run outside the component transaction.
    ///
    /// Returning false sends nothing and removes the Rebar sent before, so it is only for
    /// input that could not be read at all.
    /// </summary>
    protected abstract bool TryGetItems(IGH_DataAccess DA, out List<SendItem> items, out List<GH_Path> paths);

    /// <summary>
    /// Duplicate-value failures, such as two bars given the same Mark, are listed here for the base
    /// transaction to fix.
    /// </summary>
    protected override IEnumerable<FailureDefinitionId> FailureDefinitionIdsToFix =>
      new[] { BuiltInFailures.GeneralFailures.DuplicateValue };

    protected override void BeforeSolveInstance()
    {
      base.BeforeSolveInstance();
      // Reset per solution, not per iteration, so every iteration of one solve shares one cleanup
      // and one replaced count.
      _cleanedThisSolution = false;
      _replacedThisSolution = 0;
      _released.Clear();
    }

    protected override void TrySolveInstance(IGH_DataAccess DA)
    {
      // Stays true when Run has no data, so an unconnected Run sends.
      bool run = true;
      DA.GetData("Run", ref run);

      if (!run)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Run is False - Revit document left untouched.");
        return;
      }

      // Convert first, so input that could not be read at all is told apart from an empty one
      bool readOk = TryGetItems(DA, out var items, out var paths);

      RhinoInside.Revit.GH.Types.Element host = null;
      DA.GetData("Host", ref host);

      var barTypeRefs = new List<RhinoInside.Revit.GH.Types.Element>();
      DA.GetDataList("Bar Type", barTypeRefs);
      // Null references are dropped, so a list of only nulls counts as empty.
      barTypeRefs.RemoveAll(g => g?.Value is null);

      // Missing or unreadable input sends nothing and removes what was sent before
      string missing = !readOk ? Params.Input[0].NickName :
                       host?.Value is null || host.Document is null ? "H" :
                       barTypeRefs.Count == 0 ? "BT" :
                       null;

      if (missing is not null)
      {
        // Deletes pinned bars this component owns in every open document, not only the Host's.
        int removed = CleanupAllDocuments();

        DA.SetDataTree(0, new DataTree<RhinoInside.Revit.GH.Types.Element>());
        // Missing Host or Bar Type warns. Unreadable main input is only a remark.
        AddRuntimeMessage(readOk ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Remark,
          $"Input {missing} is empty - nothing sent" +
          (removed > 0 ? $"; {removed} previously sent Rebar removed from Revit." : "."));
        return;
      }

      var document = host.Document;
      var hostElement = host.Value;

      var barTypes = new List<RebarBarType>();
      foreach (var barTypeRef in barTypeRefs)
      {
        // These errors return before any cleanup, so the bars from the previous solve stay in
        // Revit.
        if (barTypeRef.Value is not RebarBarType barType)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
            $"Bar Type \"{barTypeRef.Value.Name}\" is not a Rebar Bar Type.");
          return;
        }

        if (!barTypeRef.Document.Equals(document))
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
            "Bar Type belongs to a different Revit document than Host.");
          return;
        }

        barTypes.Add(barType);
      }

      var materials = new List<RhinoInside.Revit.GH.Types.Material>();
      int materialParam = Params.IndexOfInputParam("Material");

      if (materialParam >= 0)
      {
        DA.GetDataList(materialParam, materials);
      }

      // Cleanup must run before creating bars. If it ran afterwards, the new pinned bars, which
      // carry the same owner, would be deleted too.
      CleanupAllDocuments();
      StartTransaction(document);

      // No entry means the Host document had no owned bars, so nothing is reused.
      if (!_released.TryGetValue(document, out var released))
      {
        released = new Dictionary<string, Element>();
      }

      var schema = GetOrCreateSchema();
      var owner = InstanceGuid.ToString();
      var applied = new Dictionary<ElementId, ElementId>();
      int created = 0, reused = 0, hooked = 0, fallback = 0;
      string firstFallbackLabel = null;
      var output = new DataTree<RhinoInside.Revit.GH.Types.Element>();

      // Branches that produce nothing still need an (empty) entry
      foreach (var branch in paths)
        output.EnsurePath(branch);

      foreach (var info in items)
      {
        // An item skipped on input keeps its slot as null.
        if (info.Label is null) { output.Add(null, info.Path); continue; }

        // For example, path {0;1} and index 3 give "{0;1}|3". Reordering branches or items changes
        // keys, so bars are matched to different slots.
        string key = $"{info.Path}|{info.Index}";

        // A released bar is output as it is. Its geometry, type, material and Mark are not
        // updated. IsValidObject skips bars deleted since the cleanup.
        if (released.TryGetValue(key, out var ownedBar) && ownedBar.IsValidObject)
        {
          reused++;
          output.Add(RhinoInside.Revit.GH.Types.Element.FromElementId(document, ownedBar.Id), info.Path);
          continue;
        }

        // Indices are clamped. With two bar types, branch 5 gets the second and a negative branch
        // gets the first.
        var barType = PickPerBranch(barTypes, info.BranchIndex);
        var material = PickPerBranch(materials, info.BranchIndex);

        // Material is written to the bar type, so every bar of that type in the model changes.
        if (material?.Value is not null)
        {
          ApplyMaterial(document, barType, material.Value, applied);
        }

        Rebar rebar = null;
        string failure = null;
        string hookFallback = null;

        // Polyline bars with hooks try Revit hook types first
        if (info.Curve is null && (info.StartHook is not null || info.EndHook is not null))
        {
          rebar = RebarCurveBuilder.CreateWithHookTypes(document, hostElement, barType, info.Points,
                    info.StartHook?.AngleDeg ?? double.NaN, info.StartHook?.ExtensionDiameters ?? double.NaN,
                    info.EndHook?.AngleDeg ?? double.NaN, info.EndHook?.ExtensionDiameters ?? double.NaN,
                    info.Stirrup,
                    out var hookFailure);

          if (rebar is not null)
          {
            hooked++;
          }
          else
          {
            hookFallback = $"\"{info.Label}\": {hookFailure}";
          }
        }

        // A hooked polyline that no hook type fits is created from its points as drawn.
        if (rebar is null)
        {
          rebar = info.Curve is not null
            ? RebarCurveBuilder.CreateFromCurve(document, hostElement, barType, info.Curve, out failure)
            : RebarCurveBuilder.CreateFromPolyline(document, hostElement, barType, info.Points, out failure);
        }

        if (rebar is null)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"\"{info.Label}\" could not be created: {failure}");
          // A null entry keeps the output branch aligned with the input items.
          output.Add(null, info.Path);
          continue;
        }

        // A hooked bar counts as sent with its hooks as drawn only once it is created; only the
        // first fallback reason is kept for the remark.
        if (hookFallback is not null)
        {
          fallback++;
          firstFallbackLabel ??= hookFallback;
        }

        // Owner and Key are what FindOwned and DeleteOwnedPinned read back. A bar without them is
        // never replaced or deleted.
        var entity = new Entity(schema);
        entity.Set(OwnerField, owner);
        entity.Set(KeyField, key);
        rebar.SetEntity(entity);

        // Pinned bars are the ones this component replaces on the next solve; a bar
        // unpinned in Revit is kept as it is.
        try { rebar.Pinned = true; }
        catch (InvalidOperationException) { }

        if (!string.IsNullOrWhiteSpace(info.Mark))
        {
          var mark = rebar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);

          if (mark is not null && !mark.IsReadOnly)
          {
            mark.Set(info.Mark.Trim());
          }
        }

        created++;

        output.Add(RhinoInside.Revit.GH.Types.Element.FromElementId(document, rebar.Id), info.Path);
      }

      // The replaced count covers deletions in all open documents during this solution.
      AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
        $"{created} Rebar sent to Revit" +
        (_replacedThisSolution > 0 ? $", replacing the {_replacedThisSolution} from the previous solve." : "."));

      if (hooked > 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{hooked} bar(s) sent with Revit hook types.");
      }

      if (fallback > 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
          $"{fallback} hooked bar(s) sent with their hooks as drawn (Revit hook types did not fit), first: {firstFallbackLabel}");
      }

      if (reused > 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
          $"{reused} Rebar were not updated because they are unpinned in Revit - pin them again to let this component update them.");
      }

      DA.SetDataTree(0, output);
    }

    static T PickPerBranch<T>(List<T> list, int index) where T : class
    {
      if (list is null || list.Count == 0)
        return null;

      return list[Math.Min(Math.Max(index, 0), list.Count - 1)];
    }

    /// <summary>
    /// Material is kept per bar type in Revit, so the first Material given to a bar type
    /// in a solve is the one applied.
    /// </summary>
    void ApplyMaterial(Document doc, RebarBarType barType, Autodesk.Revit.DB.Material material, Dictionary<ElementId, ElementId> applied)
    {
      // A material from another document is not recorded, so a later same-document material for
      // this bar type can still apply.
      if (!material.Document.Equals(doc))
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
          $"Material \"{material.Name}\" belongs to a different Revit document - ignored.");
        return;
      }

      // A repeated identical material stays silent. Only a different one warns.
      if (applied.TryGetValue(barType.Id, out var appliedId))
      {
        if (appliedId != material.Id)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
            $"Bar type \"{barType.Name}\" was given more than one Material in this solve - Revit keeps material per bar type, not per bar, so the first one wins.");
        }

        return;
      }

      // Recorded before the parameter check, so a bar type without a writable Material parameter
      // warns once per call.
      applied[barType.Id] = material.Id;

      var parameter = barType.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM) ?? barType.LookupParameter("Material");

      if (parameter is null || parameter.IsReadOnly || parameter.StorageType != StorageType.ElementId)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
          $"Bar type \"{barType.Name}\" has no writable Material parameter - material not applied.");
        return;
      }

      // Skipping an unchanged value avoids modifying the bar type for nothing.
      if (parameter.AsElementId() != material.Id)
      {
        parameter.Set(material.Id);
      }
    }

    /// <summary>Returns every open, writable main document of this Revit session.</summary>
    static IEnumerable<Document> OpenDocuments() =>
      RhinoInside.Revit.Revit.ActiveDBApplication.Documents.Cast<Document>().Where(d => !d.IsLinked && !d.IsReadOnly && !d.IsFamilyDocument);

    /// <summary>
    /// Unpinned Rebar this component owns, per document and key; they are kept and
    /// reused instead of being created again.
    /// </summary>
    readonly Dictionary<Document, Dictionary<string, Element>> _released = new Dictionary<Document, Dictionary<string, Element>>();

    /// <summary>
    /// No schema in the session means no bar was ever tagged, so nothing is owned. Bars are matched
    /// to this instance by its InstanceGuid, in any document.
    /// </summary>
    List<Element> FindOwned(Document doc, out Schema schema)
    {
      schema = Schema.Lookup(SchemaGuid);

      if (schema is null)
      {
        return new List<Element>();
      }

      var owner = InstanceGuid.ToString();
      var s = schema;

      return new FilteredElementCollector(doc)
        .OfClass(typeof(Rebar))
        .WherePasses(new ExtensibleStorageFilter(SchemaGuid))
        .Where(e =>
        {
          var entity = e.GetEntity(s);
          return entity.IsValid() && entity.Get<string>(OwnerField) == owner;
        })
        .ToList();
    }

    /// <summary>
    /// Deletes owned pinned bars and returns the unpinned ones by key. If two unpinned bars share a
    /// key, the later one wins.
    /// </summary>
    Dictionary<string, Element> DeleteOwnedPinned(Document doc, out int deleted)
    {
      var released = new Dictionary<string, Element>();
      var owned = FindOwned(doc, out var schema);
      var pinned = new List<ElementId>();

      foreach (var element in owned)
      {
        if (!element.Pinned)
        {
          released[element.GetEntity(schema).Get<string>(KeyField)] = element;
          continue;
        }

        pinned.Add(element.Id);
      }

      deleted = 0;

      if (pinned.Count == 0)
      {
        return released;
      }

      // Deleting is a document modification, only possible inside an open transaction;
      // otherwise the leftovers stay and the user is told.
      if (!doc.IsModifiable)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
          $"{pinned.Count} previously sent Rebar could not be deleted: document '{doc.Title}' is not in an open transaction.");
        return released;
      }

      string deleteFailure = null;

      try
      {
        doc.Delete(pinned);
        deleted = pinned.Count;
      }
      catch (Exception batch)
      {
        // One element that can not be deleted - hosted, protected, already removed by
        // the document - must not keep the others. Delete one at a time, and name the
        // cause: silent retention reads as "why is old geometry still there".
        deleteFailure = batch.GetType().Name + ": " + batch.Message;

        foreach (var id in pinned)
        {
          try { doc.Delete(id); deleted++; }
          catch (Exception one) { deleteFailure ??= one.GetType().Name + ": " + one.Message; }
        }
      }

      int retained = pinned.Count - deleted;

      if (retained > 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{retained} previously sent Rebar could not be deleted and were left in Revit ({deleteFailure}).");
      }

      return released;
    }

    /// <summary>
    /// Returns the number of bars deleted. Each document with owned bars gets a fresh entry in
    /// _released.
    /// </summary>
    int CleanupAllDocuments()
    {
      if (_cleanedThisSolution)
      {
        return 0;
      }

      _cleanedThisSolution = true;
      int deleted = 0;

      foreach (var document in OpenDocuments())
      {
        var owned = FindOwned(document, out _);

        if (owned.Count == 0)
          continue;

        // A transaction is started only where something will be deleted. Documents holding only
        // unpinned bars stay unmodified.
        if (owned.Any(e => e.Pinned))
          StartTransaction(document);

        _released[document] = DeleteOwnedPinned(document, out int removed);
        deleted += removed;
        _replacedThisSolution += removed;
      }

      return deleted;
    }

    public override void AddedToDocument(GH_Document document)
    {
      base.AddedToDocument(document);

      // Only one document is watched at a time
      if (_ghDocument is not null)
      {
        _ghDocument.ObjectsDeleted -= OnObjectsDeleted;
      }

      _ghDocument = document;

      if (_ghDocument is not null)
      {
        _ghDocument.ObjectsDeleted += OnObjectsDeleted;
      }
    }

    void OnObjectsDeleted(object sender, GH_DocObjectEventArgs e)
    {
      // Fires for every deletion in the document. Only this component's own removal matters.
      if (e?.Objects is null || !e.Objects.Contains(this))
        return;

      // The component is gone from the document - stop listening before reacting
      e.Document.ObjectsDeleted -= OnObjectsDeleted;
      _ghDocument = null;

      // Only react to deletions in a loaded document; Revit documents already in a
      // transaction are skipped.
      if (e.Document.Context != GH_DocumentContext.Loaded)
      {
        return;
      }

      try
      {
        // Documents that already have an open transaction cannot start one here, so their bars are
        // left as they are.
        var owned = OpenDocuments()
          .Where(d => !d.IsModifiable)
          .Select(d => (Document: d, Bars: FindOwned(d, out var s), Schema: s))
          .Where(x => x.Bars.Count > 0)
          .ToList();

        int count = owned.Sum(x => x.Bars.Count);

        if (count == 0)
        {
          return;
        }

        var dialog = new TaskDialog("GH_Bridge - " + NickName)
        {
          MainInstruction = $"Delete the {count} Rebar that {NickName} sent to Revit?",
          MainContent = "Yes: remove them from the model (recommended - a new component would otherwise send a second copy on top).\n" +
                        "No: keep them as ordinary, unpinned Rebar that Grasshopper no longer tracks.",
          CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
          DefaultButton = TaskDialogResult.Yes
        };

        // Anything other than No deletes.
        bool release = dialog.Show() == TaskDialogResult.No;

        int failed = 0;
        string deleteFailure = null;

        foreach (var (document, bars, schema) in owned)
        {
          using var transaction = new Transaction(document, release ? "GH_Bridge: release Rebar" : "GH_Bridge: delete Rebar");

          // A document that cannot start a transaction keeps its bars, with no message.
          if (transaction.Start() != TransactionStatus.Started)
          {
            continue;
          }

          // Bars deleted since the lookup are skipped.
          var live = bars.Where(el => el.IsValidObject).ToList();

          if (release)
          {
            foreach (var el in live)
            {
              try { el.Pinned = false; }
              catch (InvalidOperationException) { }
              // Removing the entity means no component finds these bars again, so they are neither
              // replaced nor deleted later.
              el.DeleteEntity(schema);
            }
          }
          else
          {
            var ids = live.Select(el => el.Id).ToList();

            try
            {
              document.Delete(ids);
            }
            catch (Exception batch)
            {
              // One element that can not be deleted - hosted, protected, already
              // removed by the document - must not keep the others. Delete one at a
              // time, and name the cause: "why is old geometry still there" is
              // otherwise unanswerable.
              deleteFailure = batch.GetType().Name + ": " + batch.Message;

              // failed is counted only in this per-element pass, summed over all documents.
              foreach (var id in ids)
              {
                try { document.Delete(id); }
                catch (Exception one) { failed++; deleteFailure ??= one.GetType().Name + ": " + one.Message; }
              }
            }
          }

          // Committed even after partial failures, so the deletions that succeeded persist.
          transaction.Commit();
        }

        if (failed > 0)
        {
          TaskDialog.Show("GH_Bridge - " + NickName,
            $"{failed} Rebar could not be deleted and were left in Revit ({deleteFailure}).");
        }
      }
      catch (Exception ex)
      {
        // Never let a Revit-side failure escape into Grasshopper's deletion handling
        Rhino.RhinoApp.WriteLine("GH_Bridge: could not clean up Rebar of deleted component " + NickName + ": " + ex.Message);
      }
    }

    /// <summary>
    /// Read and write access are public, so any add-in can read or change the Owner and Key fields.
    /// </summary>
    static Schema GetOrCreateSchema()
    {
      var existing = Schema.Lookup(SchemaGuid);

      if (existing is not null)
      {
        return existing;
      }

      var builder = new SchemaBuilder(SchemaGuid);
      builder.SetSchemaName(SchemaName);
      builder.SetDocumentation("GH_Bridge: which Grasshopper component instance (Owner) and output slot (Key) created this Rebar.");
      builder.SetReadAccessLevel(AccessLevel.Public);
      builder.SetWriteAccessLevel(AccessLevel.Public);
      builder.AddSimpleField(OwnerField, typeof(string));
      builder.AddSimpleField(KeyField, typeof(string));

      // Finish registers the schema in the Revit session, so later Lookup calls find it.
      return builder.Finish();
    }
  }
}
