/*
 * Checks loaded launcher documents against structural rules and throws on the first rule that
 * fails. The public Validate picks a private overload by the document's runtime type. Each
 * overload combines shared helpers for pack versions, SHA-256 strings, hosts and token lists with
 * rules that link fields, such as paths built from versions and hashes. An unknown document type
 * raises ArgumentException, and every broken rule raises InvalidDataException through Invalid. No
 * state is kept apart from the generated regexes.
 */
using System.Text.RegularExpressions;
using Launcher.Core.IO;

namespace Launcher.Core.Contracts;

public static partial class DocumentValidation
{
    /// <summary>
    /// Four digits, two digits and two digits separated by dots, then a hyphen and a positive
    /// counter with no leading zero, so a suffix of -0 or -01 fails.
    /// </summary>
    [GeneratedRegex(@"^\d{4}\.\d{2}\.\d{2}-[1-9]\d*$", RegexOptions.CultureInvariant)]
    private static partial Regex PackVersionPattern();

    /// <summary>
    /// Exactly 64 hex digits in either case; the object path check below lowercases the hash before
    /// comparing.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    [GeneratedRegex(@"^\d+$", RegexOptions.CultureInvariant)]
    private static partial Regex WorkshopIdPattern();

    /// <summary>
    /// Three numeric parts with at most one suffix after '-' or '+', so 1.4.2-beta.1 matches and
    /// 1.4 does not.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\d+\.\d+(?:[-+][0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex LauncherVersionPattern();

    public static void Validate(object document)
    {
        switch (document)
        {
            case ChannelDocument value: Validate(value); break;
            case ConnectionDocument value: Validate(value); break;
            case PackManifest value: Validate(value); break;
            case LauncherUpdateDocument value: Validate(value); break;
            case LauncherState value: Validate(value); break;
            case ProviderSourceDocument value: Validate(value); break;
            // A failed rule inside an overload throws InvalidDataException, so callers can tell a
            // wrong type from a bad document.
            default: throw new ArgumentException("Unbekannter Dokumenttyp.", nameof(document));
        }
    }

    public static bool IsValidPackVersion(string value) => PackVersionPattern().IsMatch(value);

    private static void Validate(ChannelDocument value)
    {
        RequirePackVersion(value.PackVersion);
        if (value.Sequence < 1 || value.MinimumLauncherBuild < 1 || value.PublishedAtUtc == default)
            Invalid("Kanalmetadaten enthalten ungültige Zähler oder Zeitangaben.");
        RequireSha256(value.ManifestSha256, "Manifest");
        // The path is rebuilt from PackVersion and compared ordinally, so a version V only accepts
        // releases/V/manifest.json with the same casing.
        if (!string.Equals(value.ManifestPath, $"releases/{value.PackVersion}/manifest.json", StringComparison.Ordinal))
            Invalid("Der Manifestpfad des Kanals ist nicht kanonisch.");
    }

    private static void Validate(ConnectionDocument value)
    {
        RequireHost(value.PublicHost);
        if (value.LanFallbackHost is not null) RequireHost(value.LanFallbackHost);
        // Every port must lie in 1..65535 and the two game ports must differ, but QueryPort may
        // equal either of them.
        if (value.GamePort is < 1 or > 65535 || value.SecondaryGamePort is < 1 or > 65535 ||
            value.QueryPort is < 1 or > 65535 ||
            value.SecondaryGamePort == value.GamePort)
            Invalid("Verbindungsports liegen außerhalb des gültigen Bereichs oder kollidieren.");
        // An empty password fails, but a password of spaces passes because only control characters
        // are rejected.
        if (string.IsNullOrEmpty(value.JoinPassword) || value.JoinPassword.Any(char.IsControl))
            Invalid("Das Beitrittspasswort in den Verbindungsdaten ist ungültig.");
    }

    private static void Validate(PackManifest value)
    {
        RequirePackVersion(value.PackVersion);
        if (string.IsNullOrWhiteSpace(value.ProjectZomboidVersion) || value.CreatedAtUtc == default)
            Invalid("Packmanifest enthält keine gültige PZ-Version oder Erstellungszeit.");
        RequireSha256(value.ProjectZomboidJarSha256, "Project-Zomboid-JAR");
        RequireDistinctTokens(value.Mods, "Mod-ID");
        RequireDistinctTokens(value.Maps, "Map");

        // Folder names are compared case-insensitively, so Foo and foo collide, while mod IDs are
        // compared ordinally.
        var providerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var modOwners = new HashSet<string>(StringComparer.Ordinal);
        foreach (var provider in value.Providers)
        {
            var name = SafePaths.CanonicalRelative(provider.DirectoryName);
            // The canonical name must be one segment with no '/'.
            if (name.Contains('/') || !providerNames.Add(name)) Invalid("Providerordner sind nicht eindeutig oder nicht kanonisch.");
            RequireDistinctTokens(provider.ModIds, "Provider-Mod-ID");
            foreach (var modId in provider.ModIds)
                if (!modOwners.Add(modId)) Invalid($"Mod-ID '{modId}' gehört mehreren Providern.");
            if (provider.WorkshopId is not null && !WorkshopIdPattern().IsMatch(provider.WorkshopId)) Invalid("Workshop-ID ist ungültig.");
            if (provider.Source is not null && (string.IsNullOrWhiteSpace(provider.Source) || provider.Source.Any(char.IsControl)))
                Invalid("Provider-Ursprung ist ungültig.");
        }
        // Every entry in Mods needs an owning provider, though a provider may own IDs that Mods
        // does not list.
        if (value.Mods.Any(modId => !modOwners.Contains(modId)))
            Invalid("Nicht jede konfigurierte Mod-ID besitzt einen Provider.");

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (value.Files.Count == 0) Invalid("Packmanifest enthält keine verwalteten Dateien.");
        foreach (var file in value.Files)
        {
            var path = SafePaths.CanonicalRelative(file.RelativePath);
            // The stored path must already equal its canonical form, start with lowercase mods/,
            // and be unique ignoring case.
            if (file.RelativePath != path || !path.StartsWith("mods/", StringComparison.Ordinal) || !paths.Add(path) || file.Size < 0)
                Invalid("Packdateipfad oder -größe ist ungültig.");
            RequireSha256(file.Sha256, "Packdatei");
            // The SHA-256 check above guarantees 64 characters, so taking the first two is safe; a
            // hash starting AB12 must map to objects/sha256/ab/ab12... in full lowercase.
            if (file.ObjectPath != $"objects/sha256/{file.Sha256[..2].ToLowerInvariant()}/{file.Sha256.ToLowerInvariant()}")
                Invalid("Objektpfad stimmt nicht mit dem Datei-Hash überein.");
        }
        foreach (var provider in value.Providers)
            if (!paths.Any(path => path.StartsWith($"mods/{provider.DirectoryName}/", StringComparison.OrdinalIgnoreCase)))
                Invalid($"Provider '{provider.DirectoryName}' besitzt keine verwalteten Dateien.");

        RequirePackVersion(value.Bootstrap.PackVersion);
        RequireSha256(value.Bootstrap.Sha256, "Bootstrap");
        if (value.Bootstrap.Size <= 0 || value.Bootstrap.Path != $"bootstraps/{value.Bootstrap.PackVersion}.zip")
            Invalid("Bootstrapbeschreibung ist ungültig.");
        // The previous version and the patch must both be present or both absent.
        if ((value.PreviousPackVersion is null) != (value.Patch is null))
            Invalid("Vorgänger und Patch müssen gemeinsam angegeben werden.");
        // A first release must carry its own bootstrap; later releases may point to an older one.
        if (value.PreviousPackVersion is null && value.Bootstrap.PackVersion != value.PackVersion)
            Invalid("Ein erstes Release muss seinen eigenen Bootstrap tragen.");
        if (value.PreviousPackVersion is not null && value.Patch is not null)
        {
            RequirePackVersion(value.PreviousPackVersion);
            if (string.Equals(value.PreviousPackVersion, value.PackVersion, StringComparison.Ordinal))
                Invalid("Ein Release darf nicht sein eigener Vorgänger sein.");
            RequireSha256(value.Patch.Sha256, "Patch");
            // For version V following P the patch must sit at releases/V/patch-from-P.zip;
            // ChangedBytes may be zero but Size may not.
            if (value.Patch.FromPackVersion != value.PreviousPackVersion ||
                value.Patch.Path != $"releases/{value.PackVersion}/patch-from-{value.PreviousPackVersion}.zip" ||
                value.Patch.Size <= 0 || value.Patch.ChangedBytes < 0)
                Invalid("Patchbeschreibung ist ungültig.");
            // Tombstones must be canonical, unique ignoring case, under mods/, and not also among
            // the current files; an empty list passes.
            var tombstones = value.Patch.Tombstones.Select(path => (Original: path, Canonical: SafePaths.CanonicalRelative(path))).ToArray();
            if (tombstones.Any(path => !string.Equals(path.Original, path.Canonical, StringComparison.Ordinal)) ||
                tombstones.Select(path => path.Canonical).Distinct(StringComparer.OrdinalIgnoreCase).Count() != tombstones.Length ||
                tombstones.Any(path => !path.Canonical.StartsWith("mods/", StringComparison.Ordinal) || paths.Contains(path.Canonical)))
                Invalid("Patch-Tombstones sind nicht eindeutig oder zielen auf aktuelle Dateien.");
        }
    }

    private static void Validate(LauncherUpdateDocument value)
    {
        // Build numbers and size must be at least 1 and the publish time must be set.
        if (value.BuildNumber < 1 || value.MinimumUpdaterBuild < 1 || value.Size <= 0 ||
            value.PublishedAtUtc == default)
            Invalid("Launcher-Update enthält ungültige Zähler, Größe oder Zeit.");
        if (!LauncherVersionPattern().IsMatch(value.Version)) Invalid("Launcher-Version ist ungültig.");
        RequireSha256(value.Sha256, "Launcher-Paket");
        // The package path is fixed from the version, e.g. 1.4.2 gives
        // launcher/MelnoTor-1.4.2.zip.
        if (value.PackagePath != $"launcher/MelnoTor-{value.Version}.zip")
            Invalid("Launcher-Paketpfad ist nicht kanonisch.");
    }

    private static void Validate(LauncherState value)
    {
        // A null installed version passes, so a state with nothing installed is accepted.
        if (value.InstalledPackVersion is not null) RequirePackVersion(value.InstalledPackVersion);
        // Zero is allowed here, unlike the channel counters, which start at 1.
        if (value.LastChannelSequence < 0 || value.HighestLauncherBuild < 0)
            Invalid("Lokaler Zustand enthält negative Zähler.");
        var paths = value.ManagedPaths.Select(path => (Original: path, Canonical: SafePaths.CanonicalRelative(path))).ToArray();
        if (paths.Any(path => path.Original != path.Canonical || !path.Canonical.StartsWith("mods/", StringComparison.Ordinal)))
            Invalid("Lokaler Zustand enthält nichtkanonische Pfade außerhalb des verwalteten Modverzeichnisses.");
        // Duplicate checking for managed paths is handed to SafePaths rather than done with a set
        // as in the manifest.
        SafePaths.RejectCaseInsensitiveCollisions(paths.Select(path => path.Canonical));
    }

    private static void Validate(ProviderSourceDocument value)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in value.Providers)
        {
            var name = SafePaths.CanonicalRelative(provider.DirectoryName);
            if (name.Contains('/') || !names.Add(name)) Invalid("Providerquellen enthalten doppelte oder ungültige Ordner.");
            // Unlike the manifest, where Source is optional, every provider here must name a
            // source.
            if (string.IsNullOrWhiteSpace(provider.Source) || provider.Source.Any(char.IsControl))
                Invalid("Provider-Ursprung fehlt oder ist ungültig.");
            if (provider.WorkshopId is not null && !WorkshopIdPattern().IsMatch(provider.WorkshopId))
                Invalid("Workshop-ID ist ungültig.");
            RequireDistinctTokens(provider.ModIds, "Provider-Mod-ID");
        }
    }

    private static void RequireHost(string value)
    {
        // Uri.CheckHostName accepts DNS names and IPv4 or IPv6 addresses and returns Unknown for
        // anything else.
        if (string.IsNullOrWhiteSpace(value) || Uri.CheckHostName(value) == UriHostNameType.Unknown)
            Invalid("Hostname in den Verbindungsdaten ist ungültig.");
    }

    private static void RequirePackVersion(string value)
    {
        if (!IsValidPackVersion(value))
            Invalid($"Packversion ist ungültig: {value}");
    }

    private static void RequireSha256(string value, string label)
    {
        if (!Sha256Pattern().IsMatch(value))
            Invalid($"{label}-SHA-256 ist ungültig.");
    }

    private static void RequireDistinctTokens(IReadOnlyList<string> values, string label)
    {
        // The list must be non-empty, with no blank entries, semicolons or control characters, and
        // no ordinal duplicates, so A and a may both appear.
        if (values.Count == 0 || values.Any(value => string.IsNullOrWhiteSpace(value) ||
                value.Contains(';', StringComparison.Ordinal) || value.Any(char.IsControl)) ||
            values.Distinct(StringComparer.Ordinal).Count() != values.Count)
            Invalid($"{label}-Liste ist leer, doppelt oder enthält ungültige Werte.");
    }

    /// <summary>
    /// Invalid never returns, so the checks after each call can rely on the earlier rules holding.
    /// </summary>
    private static void Invalid(string message) => throw new InvalidDataException(message);
}
