/*
 * Implements repository reading, ranged reading and writing over FTP with explicit TLS through
 * FluentFTP's AsyncFtpClient. Most operations run through RunSanitizedAsync, which borrows a
 * pooled client via WithClientAsync under a semaphore that caps concurrent connections, and maps
 * FluentFTP, socket, TLS and timeout failures to IOException or RepositoryObjectMissingException.
 * DownloadRangeAsync takes a slot from the same semaphore but uses its own client, which it
 * disposes afterwards. Every remote path goes through AbsolutePath, which canonicalizes it with
 * SafePaths and prefixes the normalized root. Uploads go to a uniquely named temporary file that
 * is then moved onto the target, with up to three attempts.
 */
using System.Collections.Concurrent;
using System.IO;
using FluentFTP;
using FluentFTP.Exceptions;
using Launcher.Core.IO;
using System.Security.Authentication;

namespace Launcher.Core.Transport;

public sealed class ExplicitFtpsTransport : IRepositoryWriter, IRepositoryReader, IRepositoryRangeReader
{
    /// <summary>
    /// 128 × 1024 × 1024 = 134,217,728 bytes, exposed as TargetSegmentBytes for callers that split
    /// files into range segments.
    /// </summary>
    private const long DefaultTargetSegmentBytes = 128L * 1024L * 1024L;
    private readonly string _host;
    private readonly int _port;
    private readonly string _root;
    private readonly string _username;
    private readonly string _password;
    private readonly int _maximumConnections;
    /// <summary>
    /// Starts with maximumConnections free slots, and every acquire is paired with a Release in a
    /// finally block, so at most that many FTP operations of this instance run at once.
    /// </summary>
    private readonly SemaphoreSlim _connectionSlots;
    /// <summary>
    /// Holds clients that were still connected after an action finished, so later calls can skip a
    /// new TLS handshake; clients from DownloadRangeAsync are never added here.
    /// </summary>
    private readonly ConcurrentBag<AsyncFtpClient> _clients = [];

    public ExplicitFtpsTransport(string host, int port, string root, string username, string password, int maximumConnections = 4)
    {
        if (string.IsNullOrWhiteSpace(host) || host.Contains('/') || host.Contains('\\')) throw new ArgumentException("Ungültiger FTPS-Hostname.", nameof(host));
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        if (string.IsNullOrWhiteSpace(username) || username.Any(char.IsControl)) throw new ArgumentException("Ungültiger FTPS-Benutzername.", nameof(username));
        if (maximumConnections is < 1 or > 30) throw new ArgumentOutOfRangeException(nameof(maximumConnections));
        _host = host;
        _port = port;
        // A root such as "\\games\\live\\" becomes "games/live" before canonicalization, and the
        // stored root then gets one leading slash; a null, empty or "/" root is stored as an empty
        // string.
        var normalizedRoot = (root ?? string.Empty).Replace('\\', '/').Trim('/');
        _root = normalizedRoot.Length == 0 ? string.Empty : "/" + SafePaths.CanonicalRelative(normalizedRoot);
        _username = username;
        _password = password;
        _maximumConnections = maximumConnections;
        _connectionSlots = new SemaphoreSlim(maximumConnections, maximumConnections);
    }

    public int MaximumParallelDownloads => _maximumConnections;
    public long TargetSegmentBytes => DefaultTargetSegmentBytes;

    /// <summary>
    /// The true argument to CreateDirectory asks FluentFTP to create missing parent directories as
    /// well.
    /// </summary>
    public async Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        var path = AbsolutePath(remoteDirectory);
        await RunSanitizedAsync("Verzeichnisanlage", async client =>
        {
            await client.CreateDirectory(path, true, cancellationToken);
            return true;
        }, cancellationToken);
    }

    public async Task DownloadAsync(
        string remotePath,
        string localPartPath,
        long? expectedSize,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var fullLocalPath = Path.GetFullPath(localPartPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullLocalPath)!);
        // Existing local bytes are kept and resumed, and progress adds them back: with 1,000 bytes
        // on disk and 500 reported by FluentFTP, the reported total is 1,500.
        var startingOffset = File.Exists(fullLocalPath) ? new FileInfo(fullLocalPath).Length : 0L;
        InlineFtpProgress? ftpProgress = progress is null
            ? null
            : new InlineFtpProgress(value => progress.Report(new TransferProgress(remotePath, startingOffset + value.TransferredBytes, expectedSize)));
        await RunSanitizedAsync("Download", async client =>
        {
            // Verification is off here because callers such as VerifiedDownload check size and
            // SHA-256 after the transfer.
            var status = await client.DownloadFile(
                fullLocalPath,
                AbsolutePath(remotePath),
                FtpLocalExists.Resume,
                FtpVerify.None,
                ftpProgress,
                cancellationToken);
            if (status != FtpStatus.Success) throw new IOException("Der Server hat den Download nicht bestätigt.");
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Fetches expectedLength bytes starting at remoteOffset into its own local part file, resuming
    /// from that file's current length.
    /// </summary>
    public async Task DownloadRangeAsync(string remotePath, string localPartPath, long remoteOffset, long expectedLength, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (remoteOffset < 0) throw new ArgumentOutOfRangeException(nameof(remoteOffset));
        if (expectedLength < 1) throw new ArgumentOutOfRangeException(nameof(expectedLength));
        var fullLocalPath = Path.GetFullPath(localPartPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullLocalPath)!);
        var localOffset = File.Exists(fullLocalPath) ? new FileInfo(fullLocalPath).Length : 0L;
        // A part file longer than its segment cannot be trusted, so it is deleted and the segment
        // starts over.
        if (localOffset > expectedLength)
        {
            File.Delete(fullLocalPath);
            localOffset = 0;
        }

        // An already complete segment only reports progress and returns, without taking a
        // connection slot.
        if (localOffset == expectedLength)
        {
            progress?.Report(new TransferProgress(remotePath, expectedLength, expectedLength));
            return;
        }

        await _connectionSlots.WaitAsync(cancellationToken);
        AsyncFtpClient? client = null;
        var completed = false;
        try
        {
            client = CreateClient();
            await client.Connect(cancellationToken);
            // The checked addition throws on overflow; with remoteOffset 268,435,456 and 1,000
            // bytes already local, reading starts at 268,436,456.
            var input = await client.OpenRead(AbsolutePath(remotePath), FtpDataType.Binary, checked(remoteOffset + localOffset), -1, cancellationToken);
            await using (input)
            {
                await using (var output = new FileStream(fullLocalPath, FileMode.Append, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                {
                    var buffer = new byte[1024 * 1024];
                    var transferred = localOffset;
                    while (transferred < expectedLength)
                    {
                        // Each read is capped at the remaining byte count, so with 300 bytes left
                        // at most 300 are requested and the file never grows past expectedLength,
                        // even though the stream continues toward the end of the remote file.
                        var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, expectedLength - transferred)), cancellationToken);
                        // A zero-byte read before expectedLength bytes are stored means the server
                        // closed the data stream early.
                        if (read == 0) throw new EndOfStreamException("Das FTPS-Downloadsegment endete vorzeitig.");
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        transferred += read;
                        progress?.Report(new TransferProgress(remotePath, transferred, expectedLength));
                    }
                    await output.FlushAsync(cancellationToken);
                }
                // Set only after the output stream is flushed and closed, so a later exception,
                // such as one thrown while disposing the input stream, is ignored when the file
                // already holds exactly expectedLength bytes.
                completed = true;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (FtpMissingObjectException)
        {
            throw new RepositoryObjectMissingException("FTPS-Download fehlgeschlagen: Das angeforderte Repositoryobjekt fehlt.");
        }
        catch (Exception) when (completed && File.Exists(fullLocalPath) && new FileInfo(fullLocalPath).Length == expectedLength)
        {
        }
        catch (Exception exception) when (exception is FtpException or IOException or AuthenticationException or System.Net.Sockets.SocketException or TimeoutException)
        {
            // Exception types outside this list propagate unchanged.
            throw new IOException($"FTPS-Segmentdownload fehlgeschlagen ({exception.GetType().Name}). Zertifikat, Zugang oder Serververfügbarkeit prüfen.", exception);
        }
        finally
        {
            // The client is always disposed rather than pooled, and the slot is released even on
            // failure.
            client?.Dispose();
            _connectionSlots.Release();
        }
    }

    public async Task UploadAtomicAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var fullLocalPath = Path.GetFullPath(localPath);
        var length = new FileInfo(fullLocalPath).Length;
        Exception? lastFailure = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every attempt uses a fresh name beside the target, so a failed attempt's leftover
            // never collides with the next one and the final path only changes through the move.
            var temporaryPath = remotePath + ".upload-" + Guid.NewGuid().ToString("N");
            InlineFtpProgress? ftpProgress = progress is null
                ? null
                : new InlineFtpProgress(value => progress.Report(new TransferProgress(remotePath, value.TransferredBytes, length)));
            try
            {
                await RunSanitizedAsync("Upload", async client =>
                {
                    // The upload writes only the temporary file; the following MoveFile puts it at
                    // remotePath, and either step reporting failure raises IOException, which
                    // triggers a retry.
                    var status = await client.UploadFile(fullLocalPath, AbsolutePath(temporaryPath), FtpRemoteExists.NoCheck, false, FtpVerify.None, ftpProgress, cancellationToken);
                    if (status != FtpStatus.Success) throw new IOException("Der Server hat den Upload nicht bestätigt.");
                    if (!await client.MoveFile(AbsolutePath(temporaryPath), AbsolutePath(remotePath), FtpRemoteExists.NoCheck, cancellationToken))
                        throw new IOException("Der Server hat die atomare Aktivierung nicht bestätigt.");
                    return true;
                }, cancellationToken);
                return;
            }
            catch (OperationCanceledException)
            {
                // On cancellation the temporary file is removed best-effort and the cancellation
                // is rethrown without retrying.
                await TryDeleteTemporaryAsync(temporaryPath);
                throw;
            }
            catch (IOException failure)
            {
                // RunSanitizedAsync turns transport failures into IOException, including
                // RepositoryObjectMissingException, so they are retried here; the waits are 250 ms
                // after the first failure and 500 ms after the second, with none after the third.
                lastFailure = failure;
                await TryDeleteTemporaryAsync(temporaryPath);
                if (attempt < 3) await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken);
            }
        }
        throw new IOException("FTPS-Upload ist nach drei sicheren Versuchen fehlgeschlagen. Letzter Fehler: " + lastFailure?.Message);
    }

    /// <summary>
    /// Each entry is cut to its last path segment after trailing slashes are removed, so
    /// "/root/dir/sub/" yields "sub"; empty names are dropped and ordinal sorting makes the order
    /// independent of the server and culture.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default)
        => await RunSanitizedAsync("Verzeichnisabfrage", async client =>
            (await client.GetNameListing(AbsolutePath(remoteDirectory), cancellationToken))
                .Select(value => Path.GetFileName(value.TrimEnd('/')))
                .Where(value => value.Length > 0)
                .Order(StringComparer.Ordinal)
                .ToArray(), cancellationToken);

    public async Task DeleteAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        await RunSanitizedAsync("Löschen", async client =>
        {
            await client.DeleteFile(AbsolutePath(remotePath), cancellationToken);
            return true;
        }, cancellationToken);
    }

    public async Task RemoveDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        await RunSanitizedAsync("Verzeichnislöschung", async client =>
        {
            // The raw RMD command is sent, so the directory must already be empty; any non-success
            // reply becomes an IOException.
            var response = await client.Execute("RMD " + AbsolutePath(remoteDirectory), cancellationToken);
            if (!response.Success) throw new IOException("Der Server hat die Löschung des leeren Verzeichnisses nicht bestätigt.");
            return true;
        }, cancellationToken);
    }

    public async Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken = default)
    {
        await RunSanitizedAsync("Aktivierung", async client =>
        {
            var source = AbsolutePath(fromRemotePath);
            var target = AbsolutePath(toRemotePath);
            // The source is tested first so that directories and files each go through the
            // matching FluentFTP move call.
            var moved = await client.DirectoryExists(source, cancellationToken)
                ? await client.MoveDirectory(source, target, FtpRemoteExists.NoCheck, cancellationToken)
                : await client.MoveFile(source, target, FtpRemoteExists.NoCheck, cancellationToken);
            if (!moved) throw new IOException("Der Server hat die atomare Aktivierung nicht bestätigt.");
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// The connection is configured for explicit TLS on the control channel, an encrypted
    /// passive-mode data channel, TLS 1.2 only and 30-second timeouts.
    /// </summary>
    private AsyncFtpClient CreateClient()
    {
        var client = new AsyncFtpClient(_host, _username, _password, _port);
        client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
        client.Config.DataConnectionEncryption = true;
        client.Config.DataConnectionType = FtpDataConnectionType.PASV;
        client.Config.SslProtocols = SslProtocols.Tls12;
        client.Config.ValidateAnyCertificate = false;
        client.Config.ValidateCertificateRevocation = true;
        client.Config.ConnectTimeout = 30_000;
        client.Config.DataConnectionConnectTimeout = 30_000;
        client.Config.DataConnectionReadTimeout = 30_000;
        client.Config.ReadTimeout = 30_000;
        client.Config.SocketKeepAlive = true;
        client.Config.RetryAttempts = 1;
        // The certificate is accepted only when the platform reports no policy errors.
        client.ValidateCertificate += (_, args) =>
        {
            args.Accept = args.PolicyErrors == System.Net.Security.SslPolicyErrors.None;
        };
        return client;
    }

    private async Task<T> RunSanitizedAsync<T>(string operation, Func<AsyncFtpClient, Task<T>> action, CancellationToken cancellationToken)
    {
        try
        {
            return await WithClientAsync(action, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed through unchanged instead of being wrapped as an IOException.
            throw;
        }
        catch (FtpMissingObjectException)
        {
            throw new RepositoryObjectMissingException($"FTPS-{operation} fehlgeschlagen: Das angeforderte Repositoryobjekt fehlt.");
        }
        catch (Exception exception) when (exception is FtpException or IOException or AuthenticationException or System.Net.Sockets.SocketException or TimeoutException)
        {
            throw new IOException($"FTPS-{operation} fehlgeschlagen ({exception.GetType().Name}). Zertifikat, Zugang oder Serververfügbarkeit prüfen.", exception);
        }
    }

    /// <summary>
    /// Takes a pooled client or creates one, reconnects it if needed, and runs the action; the
    /// client goes back to the pool only when the action returned and the client is still
    /// connected, otherwise it is disposed.
    /// </summary>
    private async Task<T> WithClientAsync<T>(Func<AsyncFtpClient, Task<T>> action, CancellationToken cancellationToken)
    {
        await _connectionSlots.WaitAsync(cancellationToken);
        AsyncFtpClient? client = null;
        var reusable = false;
        try
        {
            if (!_clients.TryTake(out client))
                client = CreateClient();
            if (!client.IsConnected)
                await client.Connect(cancellationToken);
            var result = await action(client);
            reusable = client.IsConnected;
            return result;
        }
        finally
        {
            if (client is not null)
            {
                if (reusable)
                    _clients.Add(client);
                else
                    client.Dispose();
            }
            _connectionSlots.Release();
        }
    }

    /// <summary>
    /// With root "/games", "\\data\\x.pak" becomes "data/x.pak" before canonicalization and
    /// resolves to "/games/data/x.pak"; with an empty root it resolves to "/data/x.pak".
    /// </summary>
    private string AbsolutePath(string remotePath)
    {
        var normalized = SafePaths.CanonicalRelative(remotePath.Replace('\\', '/').TrimStart('/'));
        return (_root.TrimEnd('/') + "/" + normalized).Replace("//", "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Best-effort cleanup: IO and cancellation failures are ignored so that they do not hide the
    /// original error, and no token is passed so cleanup can still run after cancellation.
    /// </summary>
    private async Task TryDeleteTemporaryAsync(string remotePath)
    {
        try { await DeleteAsync(remotePath); }
        catch (Exception exception) when (exception is IOException or OperationCanceledException) { }
    }

    /// <summary>
    /// Calls the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronization context.
    /// </summary>
    private sealed class InlineFtpProgress : IProgress<FtpProgress>
    {
        private readonly Action<FtpProgress> report;
        public InlineFtpProgress(Action<FtpProgress> report) => this.report = report;
        public void Report(FtpProgress value) => report(value);
    }
}
