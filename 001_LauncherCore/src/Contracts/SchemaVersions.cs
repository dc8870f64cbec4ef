/*
 * Schema version numbers for each kind of document, each currently set to 1.
 */
namespace Launcher.Core.Contracts;

public static class SchemaVersions
{
    public const int Channel = 1;
    public const int Connection = 1;
    public const int PackManifest = 1;
    public const int LauncherUpdate = 1;
    public const int LocalState = 1;
    public const int ProviderSources = 1;
}
