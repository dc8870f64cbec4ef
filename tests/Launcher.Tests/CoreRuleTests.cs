using System.IO.Compression;
using System.Text;
using Launcher.Core.IO;
using Launcher.Core.Steam;
using Launcher.Core.Transport;
using Xunit;

namespace Launcher.Tests;

public sealed class CoreRuleTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("launcher-rules-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Theory]
    [InlineData("../x")]
    [InlineData("a/../../b")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows")]
    [InlineData("a//b")]
    [InlineData("a/./b")]
    [InlineData("mods/CON.txt")]
    [InlineData("mods/name.")]
    [InlineData("mods/a|b")]
    public void SafePathsRefuseTraversalAndNamesWindowsCannotHold(string path)
    {
        Assert.Throws<InvalidDataException>(() => SafePaths.CanonicalRelative(path));
        Assert.Throws<InvalidDataException>(() => SafePaths.ResolveUnderRoot(_root, path));
    }

    [Fact]
    public void SafePathsCanonicalizeAndRejectCaseCollisions()
    {
        Assert.Equal("mods/A/b.lua", SafePaths.CanonicalRelative(@"mods\A\b.lua"));
        Assert.Equal(Path.Combine(_root, "mods", "a"), SafePaths.ResolveUnderRoot(_root, "mods/a"));
        Assert.Throws<InvalidDataException>(() => SafePaths.RejectCaseInsensitiveCollisions(["mods/A", "mods/a"]));
    }

    [Fact]
    public async Task SafeArchiveRefusesTraversalLinksCollisionsAndCaps()
    {
        var destination = Path.Combine(_root, "out");
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(destination, ("../evil.txt", 10)));
        Assert.False(File.Exists(Path.Combine(_root, "evil.txt")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(destination, ("a/X.txt", 1), ("a/x.txt", 1)));
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(destination, ("1.txt", 1), ("2.txt", 1), ("3.txt", 1)));
        await Assert.ThrowsAsync<InvalidDataException>(() => Extract(destination, ("big.txt", 2000)));
        var link = Zip(("link", 1));
        using (var archive = ZipFile.Open(link, ZipArchiveMode.Update))
            archive.Entries[0].ExternalAttributes = unchecked((int)0xA1FF0000);
        await Assert.ThrowsAsync<InvalidDataException>(() => SafeArchive.ExtractAsync(link, Path.Combine(_root, "links"), 1000, 2));

        var executable = Zip(("bin/tool", 5));
        using (var archive = ZipFile.Open(executable, ZipArchiveMode.Update))
            archive.Entries[0].ExternalAttributes = 0x1ED << 16;
        await SafeArchive.ExtractAsync(executable, Path.Combine(_root, "ok"), 1000, 2);
        if (!OperatingSystem.IsWindows())
            Assert.True(File.GetUnixFileMode(Path.Combine(_root, "ok", "bin", "tool")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task VerifiedDownloadDeletesAFileWhoseHashDiffers()
    {
        var repository = Path.Combine(_root, "repo");
        Directory.CreateDirectory(repository);
        File.WriteAllText(Path.Combine(repository, "object"), "tampered");
        var downloads = Path.Combine(_root, "downloads");
        var wrong = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes("original"));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            VerifiedDownload.GetAsync(new LocalRepositoryTransport(repository), "object", downloads, 8, wrong));
        Assert.Empty(Directory.EnumerateFileSystemEntries(downloads));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new LocalRepositoryTransport(repository).DownloadAsync("object", Path.Combine(downloads, "object.part"), 9));
        Assert.False(Hashing.FixedTimeEqualsHex(wrong, "zz"));
        Assert.True(Hashing.FixedTimeEqualsHex(wrong.ToUpperInvariant(), wrong));
    }

    [Fact]
    public async Task SegmentedDownloadResumesFromSegmentsAlreadyOnDisk()
    {
        var repository = Path.Combine(_root, "repo");
        Directory.CreateDirectory(repository);
        var content = Enumerable.Range(0, 10_000).Select(index => (byte)(index * 7)).ToArray();
        File.WriteAllBytes(Path.Combine(repository, "big.bin"), content);
        var downloads = Path.Combine(_root, "downloads");
        // Four segments of 2,500 bytes; the first is complete and the second half done from an
        // earlier, interrupted run.
        var segments = Path.Combine(downloads, Hashing.Sha256Bytes(Encoding.UTF8.GetBytes("big.bin")) + ".part.segments");
        Directory.CreateDirectory(segments);
        File.WriteAllBytes(Path.Combine(segments, "00-0-2500.part"), content[..2500]);
        File.WriteAllBytes(Path.Combine(segments, "01-2500-2500.part"), content[2500..3500]);
        var reader = new LocalRangeReader(repository);

        var path = await VerifiedDownload.GetAsync(reader, "big.bin", downloads, content.Length, Hashing.Sha256Bytes(content));

        Assert.Equal(content, File.ReadAllBytes(path));
        Assert.Equal(6_500, reader.BytesRead);
        Assert.False(Directory.Exists(segments));
    }

    [Fact]
    public async Task SteamLocatorFindsTheGameInAStandInSteamFolder()
    {
        var steam = Path.Combine(_root, "Steam");
        var library = Path.Combine(_root, "Library");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "ProjectZomboid"));
        Assert.Null(SteamLocator.FindProjectZomboid(steam));
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n");
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_108600.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"108600\"\n\t\"installdir\"\t\t\"ProjectZomboid\"\n\t\"buildid\"\t\t\"20615042\"\n}\n");

        var game = SteamLocator.FindProjectZomboid(steam)!;

        Assert.Equal(Path.Combine(library, "steamapps", "common", "ProjectZomboid"), game.InstallDirectory);
        Assert.Equal("20615042", game.BuildId);
        Assert.Equal(Path.Combine(steam, "steam.exe"), game.SteamExecutablePath);
        File.WriteAllText(game.JarPath, "jar");
        Assert.True(await SteamLocator.HasExpectedJarAsync(game, Hashing.Sha256Bytes(Encoding.UTF8.GetBytes("jar"))));
        Assert.False(await SteamLocator.HasExpectedJarAsync(game, Hashing.Sha256Bytes(Encoding.UTF8.GetBytes("other"))));
    }

    private Task Extract(string destination, params (string Name, int Size)[] entries)
        => SafeArchive.ExtractAsync(Zip(entries), destination, 1000, 2);

    private string Zip(params (string Name, int Size)[] entries)
    {
        var path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, size) in entries)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(new byte[size]);
        }

        return path;
    }

    /// <summary>A range reader over local files, standing in for the FTPS transport's segment reads.</summary>
    private sealed class LocalRangeReader(string root) : IRepositoryRangeReader
    {
        private long _bytesRead;
        public long BytesRead => Interlocked.Read(ref _bytesRead);
        public int MaximumParallelDownloads => 4;
        public long TargetSegmentBytes => 1024;

        public Task DownloadAsync(string remotePath, string localPartPath, long? expectedSize = null, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
            => new LocalRepositoryTransport(root).DownloadAsync(remotePath, localPartPath, expectedSize, progress, cancellationToken);

        public async Task DownloadRangeAsync(string remotePath, string localPartPath, long remoteOffset, long expectedLength, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            var existing = File.Exists(localPartPath) ? new FileInfo(localPartPath).Length : 0;
            await using var input = File.OpenRead(SafePaths.ResolveUnderRoot(root, remotePath));
            input.Position = remoteOffset + existing;
            var buffer = new byte[expectedLength - existing];
            await input.ReadExactlyAsync(buffer, cancellationToken);
            await using var output = new FileStream(localPartPath, FileMode.Append);
            await output.WriteAsync(buffer, cancellationToken);
            Interlocked.Add(ref _bytesRead, buffer.Length);
            progress?.Report(new TransferProgress(remotePath, expectedLength, expectedLength));
        }
    }
}
