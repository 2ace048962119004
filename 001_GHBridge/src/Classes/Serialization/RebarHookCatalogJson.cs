using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GH_Bridge.Classes.Rebar;

namespace GH_Bridge.Classes.Serialization
{
    /// <summary>
    /// Deserializer for the user-editable fabrication hook catalog, using System.Text.Json.
    /// </summary>
    public static class RebarHookCatalogJson
    {
        /// <summary>
        /// Mirrors the JSON shape; property names match case-insensitively, so "hooks" and "Hooks"
        /// both bind.
        /// </summary>
        private class CatalogFile
        {
            public List<HookEntry> Hooks { get; set; } = new List<HookEntry>();
        }

        private class HookEntry
        {
            public string Id { get; set; }
            public double AngleDeg { get; set; }
            public double ExtensionDiameters { get; set; }
        }

        /// <summary>
        /// Parse catalog JSON into hooks. Throws FormatException (carrying the underlying
        /// JsonException as the inner exception) on malformed JSON, a missing "Hooks" array,
        /// a hook entry without an Id, a negative ExtensionDiameters or a duplicate hook Id.
        /// </summary>
        public static List<RebarHook> Read(string json)
        {
            CatalogFile file;
            try
            {
                file = JsonSerializer.Deserialize<CatalogFile>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (JsonException e)
            {
                throw new FormatException("Invalid hook catalog JSON: " + e.Message, e);
            }

            // An absent "Hooks" property leaves the initializer's empty list, so this only fires
            // for a JSON null document or an explicit "Hooks": null.
            if (file?.Hooks == null)
                throw new FormatException("Hook catalog JSON has no \"Hooks\" array.");

            var results = new List<RebarHook>();
            foreach (var entry in file.Hooks)
            {
                if (string.IsNullOrWhiteSpace(entry.Id))
                    throw new FormatException("A hook entry is missing its Id.");

                // Zero is accepted; a missing ExtensionDiameters or AngleDeg deserializes as 0.
                if (entry.ExtensionDiameters < 0.0)
                    throw new FormatException($"Hook \"{entry.Id}\" has a negative ExtensionDiameters.");

                results.Add(new RebarHook
                {
                    Id = entry.Id,
                    AngleDeg = entry.AngleDeg,
                    ExtensionDiameters = entry.ExtensionDiameters
                });
            }

            // Runs after every entry passed its own checks, and compares ignoring case, so "L90"
            // and "l90" collide.
            var duplicate = results.GroupBy(h => h.Id, StringComparer.OrdinalIgnoreCase)
                                   .FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
                throw new FormatException($"Duplicate hook Id \"{duplicate.Key}\" in catalog.");

            return results;
        }
    }
}
