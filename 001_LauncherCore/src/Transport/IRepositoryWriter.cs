namespace Launcher.Core.Transport;

/// <summary>
/// Reader for whole objects; implementations resume from an existing smaller local fragment.
/// </summary>
public interface IRepositoryReader
{
    /// <summary>Lädt ein Repositoryobjekt lokal herunter; ein vorhandenes kleineres Fragment wird mit der Protokoll-API fortgesetzt.</summary>
    Task DownloadAsync(string remotePath, string localPartPath, long? expectedSize, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Write operations on the repository; remote paths are relative to the repository root.
/// </summary>
public interface IRepositoryWriter
{
    Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    /// <summary>
    /// The file at remotePath appears only complete; intermediate state lives under a temporary
    /// name.
    /// </summary>
    Task UploadAtomicAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    Task DeleteAsync(string remotePath, CancellationToken cancellationToken = default);
    /// <summary>Löscht ein bereits geleertes Repository-Verzeichnis.</summary>
    Task RemoveDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// TotalBytes is null when the size is not known in advance.
/// </summary>
public sealed record TransferProgress(string Artifact, long TransferredBytes, long? TotalBytes);

/// <summary>
/// Derives from IOException, so callers catching I/O errors also catch missing objects unless they
/// test for this type first.
/// </summary>
public sealed class RepositoryObjectMissingException : IOException
{
    public RepositoryObjectMissingException(string message) : base(message)
    {
    }
}
