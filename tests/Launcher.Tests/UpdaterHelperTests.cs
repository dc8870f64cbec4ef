/*
 * Tests the launcher self-update path: LauncherUpdateVerifier checking signed update documents and
 * packages, AtomicApplicationUpdater swapping an install folder, and the update helper's
 * command-line entry point. Each test instance gets its own temp folder and a new P-256 key.
 * SignedUpdate and Sign produce a document and a zip package signed with that key. Dispose frees
 * the key and deletes the folder with everything the tests wrote into it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Security;
using Launcher.Core.Updating;
using Xunit;

namespace Launcher.Tests;

public sealed class UpdaterHelperTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("launcher-updater-").FullName;
    /// <summary>
    /// Signatures use SHA-256 with DER-encoded output; the verifier gets the public half as
    /// SubjectPublicKeyInfo PEM.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task VerifierAcceptsADocumentAndPackageSignedWithTheKey()
    {
        // Build 7 is above the minimum of 6, and updater build 1 meets the document's minimum
        // updater build of 1.
        var (document, package) = SignedUpdate(buildNumber: 7, minimumUpdaterBuild: 1);
        var update = await LauncherUpdateVerifier.VerifyAsync(document, Sign(document), package, Sign(File.ReadAllBytes(package)),
            _key.ExportSubjectPublicKeyInfoPem(), minimumBuild: 6, updaterBuild: 1);
        Assert.Equal(7, update.BuildNumber);
    }

    [Fact]
    public async Task VerifierRefusesChangedPackageBadSignatureOldBuildAndOldHelper()
    {
        var pem = _key.ExportSubjectPublicKeyInfoPem();
        var (document, package) = SignedUpdate(buildNumber: 7, minimumUpdaterBuild: 2);
        var packageSignature = Sign(File.ReadAllBytes(package));
        // Reuses one document and package; each call varies only the document signature, the build
        // limits or the package signature.
        Task Verify(byte[] documentSignature, long minimumBuild, long updaterBuild, byte[]? packageSig = null)
            => LauncherUpdateVerifier.VerifyAsync(document, documentSignature, package, packageSig ?? packageSignature, pem, minimumBuild, updaterBuild);

        var badSignature = Sign(document);
        // Flipping bits in the last byte breaks the DER signature.
        badSignature[^1] ^= 0x55;
        await Assert.ThrowsAsync<InvalidDataException>(() => Verify(badSignature, 6, 2));
        // A minimum build equal to the document's build 7 is refused, so the build must be
        // strictly newer.
        await Assert.ThrowsAsync<InvalidDataException>(() => Verify(Sign(document), 7, 2));
        // Updater build 1 is below the document's minimum updater build of 2.
        await Assert.ThrowsAsync<InvalidDataException>(() => Verify(Sign(document), 6, 1));
        // A valid signature over other bytes does not match the package.
        await Assert.ThrowsAsync<InvalidDataException>(() => Verify(Sign(document), 6, 2, Sign([1, 2, 3])));
        // Appending a byte makes the package's size and hash differ from the document's, so even a
        // fresh signature over the new bytes is refused.
        File.AppendAllText(package, "x");
        await Assert.ThrowsAsync<InvalidDataException>(() => Verify(Sign(document), 6, 2, Sign(File.ReadAllBytes(package))));
    }

    [Fact]
    public async Task UpdaterSwapsInAHealthyPackageAndRestoresTheOldFolderWhenTheHealthCheckFails()
    {
        var install = Path.Combine(_root, "install");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "Launcher.exe"), "old");
        var package = Package("new");

        // With a passing health check the new Launcher.exe is in place, and no folder other than
        // the install folder remains under the temp root.
        await AtomicApplicationUpdater.ApplyAsync(package, install, "Launcher.exe", (_, _, _) => Task.FromResult(true));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "Launcher.exe")));
        Assert.Single(Directory.EnumerateDirectories(_root));

        string? restarted = null;
        // A failing health check makes ApplyAsync throw and puts the previous folder back; the
        // restart callback receives the restored executable's path.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AtomicApplicationUpdater.ApplyAsync(
            Package("broken"), install, "Launcher.exe", (_, _, _) => Task.FromResult(false), previous => restarted = previous));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "Launcher.exe")));
        Assert.Equal(Path.Combine(install, "Launcher.exe"), restarted);
    }

    [Fact]
    public async Task HelperRefusesEveryUpdateWhileTheEmbeddedKeyIsThePlaceholder()
    {
        var install = Path.Combine(_root, "install");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "Launcher.exe"), "old");
        var (document, package) = SignedUpdate(buildNumber: 7, minimumUpdaterBuild: 1);
        File.WriteAllBytes(Path.Combine(_root, "latest.json"), document);
        File.WriteAllBytes(Path.Combine(_root, "latest.json.sig"), Sign(document));
        File.WriteAllBytes(package + ".sig", Sign(File.ReadAllBytes(package)));
        // Starts a process that exits at once, so its id can go to --wait-pid without any wait.
        using var exited = Process.Start(new ProcessStartInfo("true"))!;
        await exited.WaitForExitAsync();

        // The helper gets a correctly signed update but has no copy of the test's freshly made
        // key, so it must exit with 1 and leave the old Launcher.exe in place.
        var exitCode = await Updater.Helper.Program.Main([
            "--wait-pid", exited.Id.ToString(), "--document", Path.Combine(_root, "latest.json"),
            "--document-signature", Path.Combine(_root, "latest.json.sig"), "--package", package,
            "--package-signature", package + ".sig", "--install-directory", install,
            "--launcher-executable", "Launcher.exe", "--highest-build", "1"]);

        Assert.Equal(1, exitCode);
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "Launcher.exe")));
        // The log in the temp folder may hold older entries, so only the text after the last
        // failure marker is checked for the expected wording.
        var log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "LanvaRio-error.log"));
        Assert.Contains("Update-Vertrauensschlüssel", log[log.LastIndexOf("Updater fehlgeschlagen", StringComparison.Ordinal)..]);
    }

    private (byte[] Document, string Package) SignedUpdate(long buildNumber, long minimumUpdaterBuild)
    {
        var package = Package("launcher " + buildNumber);
        // Size and Sha256 are taken from the actual zip, so the document only goes stale when the
        // file changes later.
        var document = JsonSerializer.SerializeToUtf8Bytes(new LauncherUpdateDocument
        {
            SchemaVersion = 1,
            BuildNumber = buildNumber,
            Version = "1.2.3",
            PackagePath = "launcher/MelnoTor-1.2.3.zip",
            Size = new FileInfo(package).Length,
            Sha256 = Hashing.Sha256Bytes(File.ReadAllBytes(package)),
            MinimumUpdaterBuild = minimumUpdaterBuild,
            PublishedAtUtc = DateTimeOffset.UtcNow
        }, JsonFiles.Options);
        return (document, package);
    }

    private byte[] Sign(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    private string Package(string launcherContent)
    {
        // Each package is a new zip holding a single Launcher.exe entry written as UTF-8 without
        // BOM, so reading it back after extraction gives exactly the given text.
        var path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(archive.CreateEntry("Launcher.exe").Open(), new UTF8Encoding(false)))
            writer.Write(launcherContent);
        return path;
    }
}
