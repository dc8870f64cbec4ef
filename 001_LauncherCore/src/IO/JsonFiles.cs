using System.Text.Json;
using Launcher.Core.Contracts;

namespace Launcher.Core.IO;

/// <summary>
/// The one JSON format of every document on disk and in the repository.
/// </summary>
public static class JsonFiles
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// A document that is JSON null is invalid data; malformed JSON throws JsonException.
    /// </summary>
    public static T Read<T>(string path)
    {
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Options) ?? throw Empty(path);
    }

    public static async Task<T> ReadAsync<T>(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken) ?? throw Empty(path);
    }

    /// <summary>
    /// Writes a temporary sibling, flushes it to disk and moves it over the target, so a reader
    /// sees the old file or the new one, never half of one.
    /// </summary>
    public static async Task WriteAtomicAsync<T>(string path, T value, CancellationToken cancellationToken = default)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temporary = full + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(output, value, Options, cancellationToken);
                await output.FlushAsync(cancellationToken);
                output.Flush(flushToDisk: true);
            }

            File.Move(temporary, full, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Refuses a schema version other than the one this build knows for the document's type, then
    /// applies the document's own rules.
    /// </summary>
    public static void ValidateKnownSchema(object document)
    {
        var (actual, expected) = document switch
        {
            ChannelDocument value => (value.SchemaVersion, SchemaVersions.Channel),
            ConnectionDocument value => (value.SchemaVersion, SchemaVersions.Connection),
            PackManifest value => (value.SchemaVersion, SchemaVersions.PackManifest),
            LauncherUpdateDocument value => (value.SchemaVersion, SchemaVersions.LauncherUpdate),
            LauncherState value => (value.SchemaVersion, SchemaVersions.LocalState),
            ProviderSourceDocument value => (value.SchemaVersion, SchemaVersions.ProviderSources),
            _ => throw new ArgumentException("Unbekannter Dokumenttyp.", nameof(document))
        };
        if (actual != expected)
            throw new InvalidDataException($"Nicht unterstützte Schemaversion {actual} für {document.GetType().Name} (erwartet: {expected}).");
        DocumentValidation.Validate(document);
    }

    private static InvalidDataException Empty(string path) => new($"JSON-Dokument ist leer: {Path.GetFileName(path)}");
}
