using System;
using System.Collections.Generic;

namespace GH_Bridge.Classes.Section
{
    /// <summary>
    /// Optional "this section is adhered to another" record. The offset from this section's
    /// OwnAnchorId point to the host section's HostAnchorId point is computed up front and
    /// added to this section's absolute point coordinates at resolve time
    /// (see SectionGeometryResolver).
    /// </summary>
    public class SectionAttachment
    {
        /// <summary>The section this one is adhered to.</summary>
        public Section? Host { get; set; }

        /// <summary>This section's own anchor point (resolved in its own local frame) that seats
        /// onto the host - defaults to "TOPC".</summary>
        public string OwnAnchorId { get; set; } = "TOPC";

        /// <summary>The host's anchor point this section seats onto.</summary>
        public string? HostAnchorId { get; set; }

        /// <summary>Returns a copy of this attachment whose host takes over the given values of
        /// every variable it also declares, so the host resolves against the same values.</summary>
        public SectionAttachment WithSharedVariables(Dictionary<string, double> variables)
        {
            // With no host there is nothing to share, so the copy keeps only the anchor ids.
            if (Host == null) return new SectionAttachment { HostAnchorId = HostAnchorId, OwnAnchorId = OwnAnchorId };
            // Names match case-insensitively, so a value for "H" replaces the host's "h". Null
            // counts as no values, which leaves the host unchanged.
            var shared = new Dictionary<string, double>(variables ?? new Dictionary<string, double>(), StringComparer.OrdinalIgnoreCase);
            // Works on a copy, so the host's own dictionary is never modified.
            var hostVariables = new Dictionary<string, double>(Host.Variables, StringComparer.OrdinalIgnoreCase);
            var changed = false;
            // Only names the host declares are checked. Extra variables of this section are not
            // added to the host.
            foreach (var name in Host.Variables.Keys)
            {
                if (shared.TryGetValue(name, out var value) && hostVariables[name] != value)
                {
                    hostVariables[name] = value;
                    changed = true;
                }
            }
            // The host is copied only when some value differs. Otherwise the same host instance is
            // kept.
            return new SectionAttachment
            {
                Host = changed ? Host.WithVariables(hostVariables) : Host,
                HostAnchorId = HostAnchorId,
                OwnAnchorId = OwnAnchorId
            };
        }
    }
}
