/*
 * Checks launcher and publisher settings before use and throws InvalidDataException on the first
 * bad value. Both Validate overloads first require the one fixed FTPS host on port 21, then check
 * credentials and concurrency limits. RequireProductionPublisherPassword is separate and is not
 * called by Validate, so callers that need it must call it themselves.
 */
namespace Launcher.Core.Contracts;

public static class SettingsValidation
{
    public static void Validate(LauncherSettings settings)
    {
        RequireProductionFtpsEndpoint(settings.FtpsHost, settings.FtpsPort);
        // Only the exact string "/" passes, so an empty root or a subfolder is rejected.
        if (!string.Equals(settings.FtpsRoot, "/", StringComparison.Ordinal))
            throw new InvalidDataException("Der Freundes-Launcher muss den Root seines FTPS-Chroots verwenden.");
        if (string.IsNullOrWhiteSpace(settings.ReaderUser) || settings.ReaderUser.Any(char.IsControl))
            throw new InvalidDataException("FTPS-Reader-Benutzer ist ungültig.");
        if (string.IsNullOrEmpty(settings.ReaderPassword) || settings.ReaderPassword.Any(char.IsControl))
            throw new InvalidDataException("FTPS-Reader-Passwort ist ungültig.");
        // Downloads may run 1 to 30 at once, and uploads below 1 to 4.
        if (settings.ParallelDownloads is < 1 or > 30)
            throw new InvalidDataException("Es sind höchstens 30 parallele FTPS-Downloads erlaubt.");
        // Archives must be allowed to expand to at least 1048576 bytes (1 MiB), with at least one
        // entry.
        if (settings.MaximumArchiveExpandedBytes < 1048576 || settings.MaximumArchiveEntries < 1)
            throw new InvalidDataException("Archiv-Sicherheitsgrenzen sind ungültig.");
    }

    public static void Validate(PublisherSettings settings)
    {
        RequireProductionFtpsEndpoint(settings.FtpsHost, settings.FtpsPort);
        if (string.IsNullOrWhiteSpace(settings.PublisherUser) || settings.PublisherUser.Any(char.IsControl))
            throw new InvalidDataException("FTPS-Publisher-Benutzer ist ungültig.");
        if (string.IsNullOrEmpty(settings.PublisherPassword) || settings.PublisherPassword.Any(char.IsControl))
            throw new InvalidDataException("FTPS-Publisher-Passwort ist ungültig.");
        if (settings.ParallelUploads is < 1 or > 4)
            throw new InvalidDataException("Es sind höchstens vier parallele FTPS-Uploads erlaubt.");
        if (settings.MinimumLauncherBuild < 1)
            throw new InvalidDataException("Erforderliche Launcher-Buildnummer ist ungültig.");
    }

    public static void RequireProductionPublisherPassword(PublisherSettings settings)
    {
        // Rejects a password that contains either marker text in any casing.
        if (settings.PublisherPassword.Contains("SET-BEFORE", StringComparison.OrdinalIgnoreCase) ||
            settings.PublisherPassword.Contains("CHANGE-ME", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Das produktive FTPS-Publisher-Passwort fehlt in der lokalen Katana-Konfiguration.");
    }

    private static void RequireProductionFtpsEndpoint(string host, int port)
    {
        // One trailing dot is trimmed before comparing, so the fully qualified form with a final
        // dot matches; a null host fails the comparison and throws.
        if (!string.Equals(host?.TrimEnd('.'), "repository.example", StringComparison.OrdinalIgnoreCase) ||
            port != 21)
            throw new InvalidDataException("Das Modpack-Repository ist fest auf Explicit FTPS unter repository.example:21 gepinnt.");
    }
}
