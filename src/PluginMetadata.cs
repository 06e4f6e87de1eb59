namespace LocalStuff;

/// <summary>
/// Common plugin metadata.
/// </summary>
public static class PluginMetadata
{
    /// <summary>
    /// The plugin GUID
    /// </summary>
    public const string GUID = "melsatec.LocalStuff";

    /// <summary>
    /// The plugin NAME
    /// </summary>
    public const string NAME = "LocalStuff";

    /// <summary>
    /// The plugin VERSION
    /// </summary>
    public const string VERSION = "1.1.0";

    /// <summary>
    /// The plugin AUTHOR
    /// </summary>
    public const string AUTHORS = "melsatec";

    /// <summary>
    /// The plugin REPOSITORY_URL
    /// </summary>
    public const string REPOSITORY_URL = "https://github.com/melsatec/LocalStuff";
}
