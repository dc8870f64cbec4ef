namespace Launcher.Core.Transport;

/// <summary>
/// Reader for whole objects; implementations resume from an existing smaller local fragment.
/// </summary>
public interface IRepositoryReader
{
    /// <summary>Lädt ein Repositoryobjekt lokal herunter; ein vorhandenes kleineres Fragment wird mit der Protokoll-API fortgesetzt.</summary>
    /// <remarks>Downloads to a partial local path; a null size skips the size check.</remarks>
    Task DownloadAsync(string remotePath, string localPartPath, long? expectedSize = null,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
}
