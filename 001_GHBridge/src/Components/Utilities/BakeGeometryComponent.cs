/*
 * Adds geometry to the active Rhino document on a named and possibly nested layer when the Bake
 * input is true, and passes the geometry and object color through on every solve where geometry
 * arrives. SolveInstance reads the six inputs and resolves or creates the layer path through
 * EnsureLayer. It then builds one ObjectAttributes that every added object shares, and adds the
 * objects inside a single undo record, grouping them if asked. Read and Write go through
 * PortLayout with layout version 2, so a file without that marker is read with inputs 4 and 5
 * swapped back into place.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GH_Bridge.Components.Utilities;

public class BakeGeometryComponent : GH_Component
{
    public BakeGeometryComponent()
        : base("Bake Geometry", "Bake",
            "Bakes geometry into the Rhino document under a given (nested) layer, with optional colors and grouping",
            "Bridge", "7. Tools") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGeometryParameter("Geometry", "G", "Geometry to bake",
            GH_ParamAccess.list);
        pManager.AddTextParameter("Layer", "Layer",
            "Target layer path, e.g. \"Bridge::Rebar::Stirrups\" (created if missing)",
            GH_ParamAccess.item, string.Empty);
        pManager.AddColourParameter("Layer Color", "LCol",
            "Color to (re)apply to the target layer",
            GH_ParamAccess.item, System.Drawing.Color.Empty);
        pManager.AddColourParameter("Object Color", "GCol",
            "Per-object color override; leave unset to use the layer's color",
            GH_ParamAccess.item, System.Drawing.Color.Empty);
        pManager.AddBooleanParameter("Group", "Group",
            "Group the baked objects together",
            GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Bake", "Bake",
            "Set True to actually bake", GH_ParamAccess.item, false);

        // Indices 1 to 5 are optional, so only Geometry is required; an unset Layer stays empty,
        // which turns baking off.
        for (int i = 1; i <= 5; i++) pManager[i].Optional = true;
    }

    /// <summary>
    /// Maps each input index as stored in a pre-version-2 file to its current index: stored input 4
    /// becomes Bake (5) and stored input 5 becomes Group (4), while the first four keep their
    /// place.
    /// </summary>
    private static readonly int[] Legacy = { 0, 1, 2, 3, 5, 4 };

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
        => PortLayout.Read(this, reader, 2, Legacy, base.Read);

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        => PortLayout.Write(writer, 2, base.Write);

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("IDs", "IDs", "Object IDs of the baked geometry",
            GH_ParamAccess.list);
        pManager.AddGeometryParameter("Geometry", "G", "Passthrough of the input geometry, for wiring straight into Custom Preview",
            GH_ParamAccess.list);
        pManager.AddColourParameter("Object Color", "GCol", "Passthrough of the input object color, for wiring straight into Custom Preview",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var geometry = new List<GeometryBase>();
        var layerName = string.Empty;
        var layerColor = System.Drawing.Color.Empty;
        var objectColor = System.Drawing.Color.Empty;
        bool group = false, bake = false;

        // Without geometry the component returns before setting any output.
        if (!DA.GetDataList(0, geometry)) return;
        DA.GetData(1, ref layerName);
        DA.GetData(2, ref layerColor);
        DA.GetData(3, ref objectColor);
        DA.GetData(4, ref group);
        DA.GetData(5, ref bake);

        var ids = new List<Guid>();
        // Trimming means a whitespace-only layer name, like an empty one, skips baking while the
        // outputs still pass through.
        layerName = (layerName ?? string.Empty).Trim();

        if (bake && layerName.Length > 0)
        {
            var doc = RhinoDoc.ActiveDoc;
            // With no open document the component warns, outputs an empty ID list and still passes
            // the inputs through.
            if (doc is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No active Rhino document.");
                DA.SetDataList(0, ids);
                DA.SetDataList(1, geometry);
                DA.SetData(2, objectColor);
                return;
            }

            int layerIndex = EnsureLayer(doc, layerName, layerColor);

            var attributes = new ObjectAttributes { LayerIndex = layerIndex };
            // Color.Empty is the "unset" default; objects then take their color from the layer. A
            // reopened file gives it back as transparent black, so any color with alpha 0 is unset.
            if (objectColor.A != 0)
            {
                attributes.ColorSource = ObjectColorSource.ColorFromObject;
                attributes.ObjectColor = objectColor;
            }
            else
            {
                attributes.ColorSource = ObjectColorSource.ColorFromLayer;
            }

            // Null items are left out of the bake but stay in the passthrough Geometry output.
            var valid = geometry.Where(g => g is not null).ToList();
            if (valid.Count > 0)
            {
                // A single undo record covers every add and the grouping, so one Undo in Rhino
                // removes the whole bake.
                uint record = doc.BeginUndoRecord("GH Bridge Bake");
                foreach (var geo in valid)
                {
                    var id = doc.Objects.Add(geo, attributes);
                    // A failed add returns Guid.Empty and is dropped, so IDs can be shorter than
                    // the geometry list and need not line up with it index by index.
                    if (id != Guid.Empty) ids.Add(id);
                }

                if (group && ids.Count > 0)
                {
                    // The millisecond timestamp gives repeated bakes distinct group names.
                    string groupName = $"GH_Bake_{DateTime.Now:yyyyMMdd_HHmmss_fff}";
                    int groupIndex = doc.Groups.Add(groupName);
                    doc.Groups.AddToGroup(groupIndex, ids);
                }

                doc.EndUndoRecord(record);
                doc.Views.Redraw();
            }
        }

        DA.SetDataList(0, ids);
        DA.SetDataList(1, geometry);
        DA.SetData(2, objectColor);
    }

    private static int EnsureLayer(RhinoDoc doc, string fullPath, System.Drawing.Color layerColor)
    {
        // A result of -1 means no layer has this exact full path, so the path is built below.
        int existing = doc.Layers.FindByFullPath(fullPath, -1);
        if (existing >= 0)
        {
            // An existing layer is recolored only when the layer color has nonzero alpha and
            // differs from the layer's current color.
            if (layerColor.A != 0)
            {
                var layer = doc.Layers[existing];
                if (layer.Color != layerColor)
                {
                    layer.Color = layerColor;
                    doc.Layers.Modify(layer, existing, quiet: true);
                }
            }
            return existing;
        }

        int parentIndex = -1;
        // For "Bridge::Rebar::Stirrups" the loop checks "Bridge", then "Bridge::Rebar", then the
        // full path, and adds each missing level under the index found or created one step before.
        var segments = fullPath.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
        string built = string.Empty;
        foreach (var segment in segments)
        {
            built = built.Length == 0 ? segment : built + "::" + segment;
            int found = doc.Layers.FindByFullPath(built, -1);
            if (found < 0)
            {
                var child = new Layer
                {
                    Name = segment,
                    ParentLayerId = parentIndex >= 0 ? doc.Layers[parentIndex].Id : Guid.Empty,
                };
                // Only the final level gets the layer color; intermediate parents are created with
                // Rhino's default layer color.
                if (built == fullPath && layerColor.A != 0)
                    child.Color = layerColor;
                found = doc.Layers.Add(child);
            }
            parentIndex = found;
        }
        return parentIndex;
    }

    protected override System.Drawing.Bitmap? Icon => GH_Bridge.Resources.Icons.Get("Bake");

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    public override Guid ComponentGuid => new("56a0daa6-f551-4dc2-bf5d-2e8446e835a2");
}
