using System;
using System.IO;

namespace GH_Bridge.Classes.Serialization
{
    /// <summary>
    /// Resolves a path string input either as given, or relative to the running .gh
    /// document's folder, with the active Rhino document's folder as a fallback.
    /// </summary>
    internal static class RelativeFileResolver
    {
        /// <summary>
        /// Resolution order:
        /// 1. Empty/null input → null.
        /// 2. Path that already exists → returned as-is.
        /// 3. JSON-looking input (starts with {), input with invalid path chars, or a rooted
        ///    path that does not exist → null.
        /// 4. Relative path resolved a) against the running .gh file's directory
        ///    (ghDocumentPath), then b) against the active Rhino document's folder
        ///    (RhinoDoc.ActiveDoc?.Path) as a fallback; null if neither exists.
        ///
        /// `ghDocumentPath` is passed in (rather than pulled off a component instance) so
        /// this stays a pure static helper callable from any GH_Component subclass.
        /// </summary>
        public static string ResolveExistingPath(string input, string ghDocumentPath)
        {
            // Whitespace-only input counts as empty.
            if (string.IsNullOrWhiteSpace(input))
                return null;

            // Already a valid, existing absolute (or working-directory-relative) path.
            if (File.Exists(input))
                return input;

            // JSON-looking input, or a string with path-invalid characters, is not a filepath.
            if (input.TrimStart().StartsWith("{") ||
                input.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
                Path.IsPathRooted(input))
            {
                // A rooted path that failed File.Exists cannot be rescued, since Path.Combine
                // would return it unchanged.
                return null;
            }

            if (!string.IsNullOrEmpty(ghDocumentPath))
            {
                // GetDirectoryName gives null for a drive root; the empty fallback makes Combine
                // return input itself, checked against the working directory.
                var candidate = Path.Combine(Path.GetDirectoryName(ghDocumentPath) ?? string.Empty, input);
                if (File.Exists(candidate))
                    return candidate;
            }

            // Only tried after the .gh folder misses; ActiveDoc is null with no model open and
            // Path is empty for an unsaved model.
            var activePath = Rhino.RhinoDoc.ActiveDoc?.Path;
            if (!string.IsNullOrEmpty(activePath))
            {
                var candidate = Path.Combine(Path.GetDirectoryName(activePath) ?? string.Empty, input);
                if (File.Exists(candidate))
                    return candidate;
            }

            return null;
        }
    }
}
