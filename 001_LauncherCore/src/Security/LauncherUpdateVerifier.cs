using System.Security.Cryptography;
using System.Text.Json;
using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.Core.Security;

/// <summary>
/// Checks a signed launcher update before anything is applied: ECDSA P-256 signatures with
/// SHA-256 over the exact bytes of the document and of the package, in the DER form that
/// `openssl dgst -sha256 -sign` writes.
/// </summary>
public static class LauncherUpdateVerifier
{
    public static async Task<LauncherUpdateDocument> VerifyAsync(
        byte[] documentBytes,
        byte[] documentSignature,
        string packagePath,
        byte[] packageSignature,
        string publicKeyPem,
        long minimumBuild,
        long updaterBuild,
        CancellationToken cancellationToken = default)
    {
        using var key = ImportKey(publicKeyPem);
        if (!key.VerifyData(documentBytes, documentSignature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("Die Signatur des Launcher-Updatedokuments ist ungültig.");

        LauncherUpdateDocument document;
        try
        {
            document = JsonSerializer.Deserialize<LauncherUpdateDocument>(documentBytes, JsonFiles.Options)
                ?? throw new InvalidDataException("Das Launcher-Updatedokument ist leer.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Das Launcher-Updatedokument ist kein gültiges JSON.", exception);
        }

        JsonFiles.ValidateKnownSchema(document);
        // An equal build is refused too, so a signed package cannot be replayed over itself.
        if (document.BuildNumber <= minimumBuild)
            throw new InvalidDataException($"Launcher-Build {document.BuildNumber} ist nicht neuer als der installierte Build {minimumBuild}.");
        if (document.MinimumUpdaterBuild > updaterBuild)
            throw new InvalidDataException($"Das Update benötigt mindestens Updater-Build {document.MinimumUpdaterBuild}.");
        await Hashing.VerifyFileAsync(packagePath, document.Size, document.Sha256, cancellationToken);
        await using var package = File.OpenRead(packagePath);
        if (!key.VerifyData(package, packageSignature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("Die Signatur des Launcher-Updatepakets ist ungültig.");
        return document;
    }

    private static ECDsa ImportKey(string publicKeyPem)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(publicKeyPem);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            key.Dispose();
            throw new InvalidDataException("Der Update-Schlüssel ist kein gültiger öffentlicher ECDSA-Schlüssel.", exception);
        }

        if (key.KeySize == 256) return key;
        key.Dispose();
        throw new InvalidDataException("Der Update-Schlüssel ist kein P-256-Schlüssel.");
    }
}
