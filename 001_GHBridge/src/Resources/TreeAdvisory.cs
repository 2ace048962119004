namespace GH_Bridge.Resources;

/// <summary>
/// Shared help text for tree-access inputs.
/// </summary>
internal static class TreeAdvisory
{
    /// <summary>
    /// The input's own description followed by a note that its branch structure is read as given.
    /// </summary>
    public static string Compose(string description)
        => description + Environment.NewLine + "Tree input: the branches are read as they come - do not flatten it.";
}
