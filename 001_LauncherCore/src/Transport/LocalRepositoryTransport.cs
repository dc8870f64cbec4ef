/*
 * Implements the repository reader and writer over a plain local directory, resolving each remote
 * path under the root through SafePaths.ResolveUnderRoot before touching the disk. Downloads
 * append to a local part file and resume from its current length, while uploads are written to a
 * uniquely named temporary file and then moved into place without overwriting. Both transfers
 * share CopyAsync, which reports cumulative byte counts after each chunk. Every other operation
 * runs synchronously and returns an already completed task.
 */
using Launcher.Core.IO;

namespace Launcher.Core.Transport;

/// <summary>Repository backend backed by a local directory. Useful for deterministic tests and NAS mounts.</summary>
public sealed class LocalRepositoryTransport : IRepositoryWriter, IRepositoryReader
{
    private readonly string _root;

    public LocalRepositoryTransport(string root) => _root = root;

    public Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(SafePaths.ResolveUnderRoot(_root, remoteDirectory));
        return Task.CompletedTask;
    }

    public async Task DownloadAsync(string remotePath, string localPartPath, long? expectedSize, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var source = SafePaths.ResolveUnderRoot(_root, remotePath);
        Directory.CreateDirectory(Path.GetDirectoryName(localPartPath)!);
        // The part file's length is the resume offset: a 300-byte part makes the copy start at
        // source byte 300 and append from there.
        var resumeAt = File.Exists(localPartPath) ? new FileInfo(localPartPath).Length : 0L;
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
        // A part longer than the source cannot be a prefix of it, so it is discarded and the
        // download restarts from zero.
        if (resumeAt > input.Length)
        {
            File.Delete(localPartPath);
            resumeAt = 0;
        }

        // A non-null expected size must match the source, so a truncated or altered object is
        // refused before anything is appended.
        if (expectedSize is { } size && input.Length != size)
        {
            throw new InvalidDataException("Repositoryobjekt hat eine unerwartete Größe: " + remotePath);
        }

        input.Position = resumeAt;
        await using var output = new FileStream(localPartPath, FileMode.Append, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan);
        // Progress starts counting at resumeAt, so the reported bytes include the resumed prefix;
        // without an expected size, the source length is used as the total.
        await CopyAsync(input, output, remotePath, resumeAt, expectedSize ?? input.Length, progress, cancellationToken);
    }

    public async Task UploadAtomicAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var target = SafePaths.ResolveUnderRoot(_root, remotePath);
        // Versioned artifact and manifest paths are immutable. Refusing to overwrite a
        // remote file prevents two publishers from replacing different bytes behind one
        // path; an identical re-run may continue only after this explicit check.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Because the final Move below also refuses to overwrite, a target created by someone else
        // after this check still makes the upload fail instead of replacing it.
        if (File.Exists(target))
        {
            throw new IOException("Unveränderliches Ziel existiert bereits: " + remotePath);
        }

        // The random suffix keeps concurrent uploads to the same path from sharing a temporary
        // file, and CreateNew refuses any name that already exists.
        var temporary = target + ".upload-" + Guid.NewGuid().ToString("N");
        await using (var input = File.OpenRead(localPath))
        await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await CopyAsync(input, output, remotePath, 0, input.Length, progress, cancellationToken);
        }

        // The streams are disposed before this move, so the target name only ever appears with its
        // complete contents.
        File.Move(temporary, target, overwrite: false);
    }

    public Task<IReadOnlyList<string>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        var path = SafePaths.ResolveUnderRoot(_root, remoteDirectory);
        // Names of both files and subdirectories are returned without paths, sorted ordinally so
        // listings are deterministic; a missing directory yields an empty list rather than an
        // error.
        IReadOnlyList<string> names = Directory.Exists(path)
            ? Directory.EnumerateFileSystemEntries(path).Select(Path.GetFileName).Where(name => name is not null).Cast<string>().Order(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        return Task.FromResult(names);
    }

    public Task DeleteAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        File.Delete(SafePaths.ResolveUnderRoot(_root, remotePath));
        return Task.CompletedTask;
    }

    public Task RemoveDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default)
    {
        // Directory.Delete(path, false) rejects a non-empty tree.
        Directory.Delete(SafePaths.ResolveUnderRoot(_root, remoteDirectory), recursive: false);
        return Task.CompletedTask;
    }

    public Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken = default)
    {
        var source = SafePaths.ResolveUnderRoot(_root, fromRemotePath);
        var target = SafePaths.ResolveUnderRoot(_root, toRemotePath);
        if (Directory.Exists(source))
        {
            Directory.Move(source, target);
        }
        else
        {
            // Unlike uploads, a rename replaces an existing target file; directories are moved
            // with Directory.Move instead.
            File.Move(source, target, overwrite: true);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The transferred argument is the starting count, so each report is cumulative across a
    /// resumed transfer; total may be null when the size is unknown.
    /// </summary>
    internal static async Task CopyAsync(Stream input, Stream output, string artifact, long transferred, long? total, IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            transferred += read;
            progress?.Report(new TransferProgress(artifact, transferred, total));
        }
    }
}
