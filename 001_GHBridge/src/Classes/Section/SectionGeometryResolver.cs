using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using static GH_Bridge.Classes.Serialization.ExpressionEvaluator;

namespace GH_Bridge.Classes.Section
{
    /// <summary>
    /// Resolves every point in a <see cref="Section"/> into a concrete 2D section-plane
    /// coordinate (Y=first axis, Z=second axis - mapped onto a real 3D plane by
    /// <see cref="ToPoint3d"/>), recursively following the points' references.
    /// Coordinates are evaluated against the section's variables.
    /// </summary>
    public class SectionGeometryResolver
    {
        private readonly IVariableLookup _variables;
        private readonly Dictionary<string, SectionPoint> _pointsById = new Dictionary<string, SectionPoint>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Points already resolved, reused by every later reference.
        /// </summary>
        private readonly Dictionary<string, Point2d> _resolved = new Dictionary<string, Point2d>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids on the current resolution path. Meeting one of them again means there is a reference
        /// cycle.
        /// </summary>
        private readonly HashSet<string> _resolving = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Added only to absolute points (Euclidean with no references). Points built on them
        /// inherit it through their references.
        /// </summary>
        private Vector2d _offset = Vector2d.Zero;

        public SectionGeometryResolver(Section section)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));
            _variables = new DictionaryLookup(section.Variables);

            // Points from every part share one Id namespace, and a repeated Id throws here.
            foreach (var point in section.Points) AddPoint(point);
            foreach (var loop in section.Loops)
                foreach (var point in loop.Points) AddPoint(point);
            foreach (var circle in section.Circles)
                if (circle.Point != null) AddPoint(circle.Point);
            foreach (var segment in section.ThinWalledSegments)
            {
                if (segment.PointStart != null) AddPoint(segment.PointStart);
                if (segment.PointEnd != null) AddPoint(segment.PointEnd);
            }

            // Computed last, because the anchor lookup needs every point to be registered already.
            if (section.Attachment != null)
                _offset = ComputeAttachmentOffset(section);
        }

        /// <summary>
        /// The section's own <c>OwnAnchorId</c> point must land on the host's <c>HostAnchorId</c>
        /// point: both are resolved without offset, and the difference becomes this section's
        /// offset. The host is resolved by a separate resolver so the two don't share any
        /// per-point cache or cycle detection.
        /// </summary>
        private Vector2d ComputeAttachmentOffset(Section section)
        {
            var attachment = section.Attachment!;
            if (attachment.Host == null)
                throw new InvalidOperationException("Adhered section has no receiver section.");
            if (!_pointsById.ContainsKey(attachment.OwnAnchorId ?? string.Empty))
                throw new KeyNotFoundException($"Adhered section has no \"{attachment.OwnAnchorId}\" point to seat on the receiver.");

            // Resolved while _offset is still zero, so the anchor is in this section's own frame.
            var own = Resolve(attachment.OwnAnchorId!);
            // Drops the offset-free results cached by the step above. Without this, absolute
            // points reached from the anchor would keep missing the offset.
            _resolved.Clear();
            // If the host is itself attached, its constructor seats it first, so this section
            // follows the host's placement.
            var host = new SectionGeometryResolver(attachment.Host!);
            var hostPoint = host.Resolve(attachment.HostAnchorId!);

            // The host point is converted from the host's unit into this section's unit.
            var scale = RhinoMath.UnitScale(SectionUnits.Parse(attachment.Host!.Unit), SectionUnits.Parse(section.Unit));
            // Example: host point (2, 1) in m, this section in mm, own anchor (500, 0). The scale
            // is 1000 and the offset is (1500, 1000).
            return new Vector2d(hostPoint.X * scale - own.X, hostPoint.Y * scale - own.Y);
        }

        private void AddPoint(SectionPoint point)
        {
            if (string.IsNullOrEmpty(point.Id))
                throw new FormatException("A section point is missing its Id - every point needs a unique Id to be resolved or referenced.");
            if (_pointsById.ContainsKey(point.Id))
                throw new FormatException($"Duplicate point Id \"{point.Id}\" - point Ids must be unique across the whole section.");
            _pointsById[point.Id] = point;
        }

        /// <summary>Resolves every registered point, so circular and unknown references are
        /// reported regardless of which point is asked for later.</summary>
        public IReadOnlyDictionary<string, Point2d> ResolveAll()
        {
            // Returns the live cache, not a copy, so later Resolve calls show up in it.
            foreach (var id in _pointsById.Keys)
                Resolve(id);
            return _resolved;
        }

        public Point2d Resolve(string id)
        {
            // The cache is checked before the cycle test, so a point reached along several paths
            // is computed only once.
            if (_resolved.TryGetValue(id, out var cached)) return cached;
            if (!_pointsById.TryGetValue(id, out var point))
                throw new KeyNotFoundException($"Unknown point reference \"{id}\" - no point with this Id exists in the section.");
            if (!_resolving.Add(id))
                throw new InvalidOperationException($"Circular point reference detected while resolving \"{id}\".");
            try
            {
                var result = ResolveCore(point);
                _resolved[id] = result;
                return result;
            }
            finally
            {
                // Runs even when resolution throws, so a failed point is not reported as circular
                // on a later call.
                _resolving.Remove(id);
            }
        }

        /// <summary>
        /// Each type checks its reference count before any reference is resolved.
        /// </summary>
        private Point2d ResolveCore(SectionPoint point)
        {
            // A null reference list counts as zero references.
            var refCount = point.Reference?.Count ?? 0;
            switch (point.Type)
            {
                case PointReferenceType.Euclidean:
                    return ResolveEuclidean(point, refCount);
                case PointReferenceType.Polar:
                    if (refCount != 2)
                        throw new FormatException($"Point \"{point.Id}\" is Polar but has {refCount} reference(s) - exactly 2 are required.");
                    return ResolvePolar(point);
                case PointReferenceType.CY:
                    if (refCount != 3)
                        throw new FormatException($"Point \"{point.Id}\" is CY but has {refCount} reference(s) - exactly 3 are required.");
                    return ResolveCyCz(point, useY: true);
                case PointReferenceType.CZ:
                    if (refCount != 3)
                        throw new FormatException($"Point \"{point.Id}\" is CZ but has {refCount} reference(s) - exactly 3 are required.");
                    return ResolveCyCz(point, useY: false);
                default:
                    throw new NotSupportedException($"Unsupported point reference type \"{point.Type}\" on point \"{point.Id}\".");
            }
        }

        // Euclidean: 0 refs = absolute coordinates (plus the attachment offset), 1 ref = offset
        // relative to that point, 2 refs = Y relative to the first and Z relative to the second.
        private Point2d ResolveEuclidean(SectionPoint point, int refCount)
        {
            var ownY = point.Y.Resolve(_variables);
            var ownZ = point.Z.Resolve(_variables);
            switch (refCount)
            {
                case 0:
                    return new Point2d(ownY + _offset.X, ownZ + _offset.Y);
                case 1:
                {
                    var p = Resolve(point.Reference![0]);
                    return new Point2d(p.X + ownY, p.Y + ownZ);
                }
                case 2:
                {
                    var q = Resolve(point.Reference![0]);
                    var r = Resolve(point.Reference![1]);
                    // Example: first reference (3, 5), second (7, 2) and own (1, 0.5) give (4,
                    // 2.5).
                    return new Point2d(q.X + ownY, r.Y + ownZ);
                }
                default:
                    throw new FormatException($"Point \"{point.Id}\" is Euclidean but has {refCount} references - at most 2 are supported.");
            }
        }

        // Polar: local 2D frame at the first reference, tangent = normalized direction towards the
        // second reference, normal = the tangent rotated 90 degrees counter-clockwise; Y is measured
        // along the tangent and Z along the normal.
        private Point2d ResolvePolar(SectionPoint point)
        {
            var refStart = Resolve(point.Reference![0]);
            var refEnd = Resolve(point.Reference![1]);
            var edge = refEnd - refStart;
            if (edge.Length < 1e-12)
                throw new FormatException($"Point \"{point.Id}\" is Polar but its two reference points coincide - cannot define a local axis.");
            edge.Unitize();
            // Example: references (0, 0) and (2, 0) give tangent (1, 0) and normal (0, 1). Y=1,
            // Z=0.5 then gives (1, 0.5).
            var normal = new Vector2d(-edge.Y, edge.X);

            var ownY = point.Y.Resolve(_variables);
            var ownZ = point.Z.Resolve(_variables);
            return refStart + ownY * edge + ownZ * normal;
        }

        // CY / CZ: the first two references define a line; the result is the point on that line
        // with the same Y (CY) or Z (CZ) as the third reference.
        private Point2d ResolveCyCz(SectionPoint point, bool useY)
        {
            var start = Resolve(point.Reference![0]);
            var end = Resolve(point.Reference![1]);
            var match = Resolve(point.Reference![2]);

            double ratio;
            if (useY)
            {
                var denominator = end.X - start.X;
                if (Math.Abs(denominator) < 1e-12)
                    throw new FormatException($"Point \"{point.Id}\" is CY but its reference line is vertical (constant Y) - cannot solve for a Y match.");
                // The ratio is not limited to 0..1, so the result may lie on the line's extension.
                // Example: line (0, 0)-(4, 2) with match Y=1 gives ratio 0.25 and point (1, 0.5).
                ratio = (match.X - start.X) / denominator;
            }
            else
            {
                var denominator = end.Y - start.Y;
                if (Math.Abs(denominator) < 1e-12)
                    throw new FormatException($"Point \"{point.Id}\" is CZ but its reference line is horizontal (constant Z) - cannot solve for a Z match.");
                ratio = (match.Y - start.Y) / denominator;
            }

            return new Point2d(
                start.X + ratio * (end.X - start.X),
                start.Y + ratio * (end.Y - start.Y));
        }

        /// <summary>Maps a resolved section-plane coordinate (Y, Z) onto a 3D point on the
        /// given section plane.</summary>
        public static Point3d ToPoint3d(Point2d yz, Plane sectionPlane)
            => sectionPlane.PointAt(yz.X, -yz.Y);
    }
}
