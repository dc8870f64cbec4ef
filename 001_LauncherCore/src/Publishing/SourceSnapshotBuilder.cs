/*
 * Builds a SourceSnapshot from the server ini, the save mod list, an optional provider-sources
 * JSON file, the server JAR and the files under the Mods directory. The configuration is parsed
 * and cross-checked, then the Mods tree is scanned and the scan decides which provider directories
 * and files are included and hashed. After hashing, the scan, all three configuration texts and
 * the JAR's size and timestamp are checked again, and every file is hashed a second time. Any
 * difference in these checks throws, so the returned snapshot only holds values taken from one
 * unchanged state.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Parsing;

namespace Launcher.Core.Publishing;

/// <summary>Captures one revision-consistent source state without accepting a mixed old/new scan.</summary>
public static partial class SourceSnapshotBuilder
{
    /// <summary>
    /// Derives a workshop id from a provider directory name starting with WS_ or DIRECT_ (any case)
    /// followed by digits and then an underscore or the end; for "ws_12345_maps" the id group is
    /// "12345", while "WS_12345x" does not match.
    /// </summary>
    [GeneratedRegex(@"^(?:WS|DIRECT)_(?<id>\d+)(?:_|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WorkshopProvider();

    /// <summary>Reads server state and all Mods-root files, then verifies that neither changed while hashing.</summary>
    public static Task<SourceSnapshot> CaptureAsync(PublisherSettings settings, CancellationToken cancellationToken = default)
        => CaptureAsync(settings, null, null, cancellationToken);

    /// <summary>
    /// Overload that exposes only the hook that runs right after the first directory scan; the
    /// final-verification hook stays null.
    /// </summary>
    internal static Task<SourceSnapshot> CaptureAsync(PublisherSettings settings, Func<Task>? afterFirstScan, CancellationToken cancellationToken = default)
        => CaptureAsync(settings, afterFirstScan, null, cancellationToken);

    /// <summary>
    /// Both optional callbacks are awaited at fixed points, after the first scan and before the
    /// final checks, so a caller can change files there and observe that the capture rejects the
    /// change.
    /// </summary>
    internal static async Task<SourceSnapshot> CaptureAsync(
        PublisherSettings settings,
        Func<Task>? afterFirstScan,
        Func<Task>? beforeFinalVerification,
        CancellationToken cancellationToken = default)
    {
        // All three files and the Mods directory must exist up front; the provider-sources file is
        // the only optional input.
        RequireFile(settings.ServerIniPath);
        RequireFile(settings.SaveModsPath);
        RequireFile(settings.ServerJarPath);
        if (!Directory.Exists(settings.ModsDirectory)) throw new DirectoryNotFoundException(settings.ModsDirectory);
        // The raw texts are kept so the same files can be compared character by character at the
        // end, not just re-parsed.
        string iniBefore = await File.ReadAllTextAsync(settings.ServerIniPath, cancellationToken);
        string modsBefore = await File.ReadAllTextAsync(settings.SaveModsPath, cancellationToken);
        string? providerSourcesBefore = await ReadOptionalTextAsync(settings.ProviderSourcesPath, cancellationToken);

        var server = PzServerIniParser.Parse(iniBefore);
        IReadOnlyList<string> save = PzSaveModsParser.Parse(modsBefore);
        ProviderSourceDocument? providerSourceDocument = null;
        if (providerSourcesBefore is not null)
        {
            // A JSON document that deserializes to null is rejected rather than treated as "no
            // overrides"; only a missing file means no overrides.
            providerSourceDocument = JsonSerializer.Deserialize<ProviderSourceDocument>(providerSourcesBefore, JsonFiles.Options)
                ?? throw new InvalidDataException("Providerquellen-Dokument ist leer.");
            JsonFiles.ValidateKnownSchema(providerSourceDocument);
        }
        // Ordinal, order-sensitive comparison: the same ids in another order, or differing only in
        // case, fail here.
        if (!server.Mods.SequenceEqual(save, StringComparer.Ordinal))
            throw new InvalidDataException("Mods= und Save-mods.txt haben nicht dieselbe Modreihenfolge.");
        if (server.Mods.Distinct(StringComparer.Ordinal).Count() != server.Mods.Count)
            throw new InvalidDataException("Die konfigurierte Modreihenfolge enthält eine Mod-ID mehrfach.");
        if (server.WorkshopItems.Distinct(StringComparer.Ordinal).Count() != server.WorkshopItems.Count)
            throw new InvalidDataException("WorkshopItems= enthält eine Workshop-ID mehrfach.");
        // All three ports must be pairwise distinct; with DefaultPort 16261, UDPPort 16262 and
        // RCONPort 16261 the distinct count is 2 and this throws.
        if (new[] { server.DefaultPort, server.UdpPort, server.RconPort }.Distinct().Count() != 3)
            throw new InvalidDataException("DefaultPort, UDPPort und RCONPort müssen kollisionsfrei konfiguriert sein.");
        var connection = new ConnectionDocument
        {
            SchemaVersion = SchemaVersions.Connection,
            PublicHost = settings.PublicHost, LanFallbackHost = settings.LanFallbackHost,
            GamePort = server.DefaultPort, SecondaryGamePort = server.UdpPort, QueryPort = server.DefaultPort,
            JoinPassword = server.JoinPassword
        };
        JsonFiles.ValidateKnownSchema(connection);

        // This scan is the reference state: file selection, provider resolution and the later
        // change checks all compare against it.
        List<FileStamp> firstScan = Scan(settings.ModsDirectory);
        if (afterFirstScan is not null) await afterFirstScan();
        IReadOnlyList<ProviderDescriptor> providers = await ResolveProvidersAsync(settings.ModsDirectory, providerSourceDocument, firstScan, server.Mods, cancellationToken);
        // The comparison is set-based, so order and repeats are ignored, and it only runs when
        // WorkshopItems is non-empty; an empty list accepts any derived workshop ids.
        if (server.WorkshopItems.Count > 0)
        {
            var configuredWorkshopIds = server.WorkshopItems.ToHashSet(StringComparer.Ordinal);
            var derivedWorkshopIds = providers.Where(provider => provider.WorkshopId is not null).Select(provider => provider.WorkshopId!)
                .ToHashSet(StringComparer.Ordinal);
            if (!configuredWorkshopIds.SetEquals(derivedWorkshopIds))
                throw new InvalidDataException("WorkshopItems= stimmt nicht mit den abgeleiteten Provider-Workshop-IDs überein.");
        }
        // Provider directory names are matched case-insensitively against the first '/'-separated
        // segment of each relative path.
        var includedProviders = providers.Select(provider => provider.DirectoryName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sourceFiles = new List<SourceFile>(firstScan.Count);
        // Files whose top-level directory is not a used provider, including files lying directly
        // in the Mods root, are left out of the snapshot.
        foreach (FileStamp stamp in firstScan.Where(file => includedProviders.Contains(file.RelativePath.Split('/', StringSplitOptions.None)[0])))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // FileInfo loads its data lazily, so after Refresh the comparison is against the scan
            // stamp, not against a reading taken before hashing.
            FileInfo before = new(stamp.FullPath);
            string hash = await Hashing.Sha256FileAsync(stamp.FullPath, cancellationToken);
            before.Refresh();
            if (!before.Exists || before.Length != stamp.Length || before.LastWriteTimeUtc != stamp.LastWriteUtc)
                throw new IOException($"Quelldatei wurde während der Aufnahme verändert: {stamp.RelativePath}");
            // The first two hex characters fan out object storage; a hash starting "ab" is stored
            // as objects/sha256/ab/ab…
            string entryPath = SafePaths.CanonicalRelative("mods/" + stamp.RelativePath);
            sourceFiles.Add(new SourceFile(stamp.FullPath, new FileEntry
            {
                RelativePath = entryPath, Size = stamp.Length, Sha256 = hash,
                ObjectPath = $"objects/sha256/{hash[..2]}/{hash}"
            }));
        }
        var jarInfo = new FileInfo(settings.ServerJarPath);
        // Size and timestamp are captured before hashing so the JAR can be checked both right
        // after this hash and again at the end.
        long jarLength = jarInfo.Length; DateTime jarTimestamp = jarInfo.LastWriteTimeUtc;
        string jarHash = await Hashing.Sha256FileAsync(settings.ServerJarPath, cancellationToken);
        jarInfo.Refresh();
        if (!jarInfo.Exists || jarInfo.Length != jarLength || jarInfo.LastWriteTimeUtc != jarTimestamp)
            throw new IOException("Der Project-Zomboid-JAR wurde während der Aufnahme verändert.");

        if (beforeFinalVerification is not null) await beforeFinalVerification();

        // FileStamp is a record, so SequenceEqual compares path, length and timestamp per entry;
        // both lists are sorted ordinally, so any added, removed or modified file changes the
        // sequence.
        List<FileStamp> afterHash = Scan(settings.ModsDirectory);
        if (!firstScan.SequenceEqual(afterHash)) throw new IOException("Der Modbestand wurde während der Aufnahme verändert.");
        // A provider-sources file that is missing in both reads compares equal (null to null); one
        // that appears or disappears counts as a change.
        bool configurationChanged = !string.Equals(iniBefore, await File.ReadAllTextAsync(settings.ServerIniPath, cancellationToken), StringComparison.Ordinal)
            || !string.Equals(modsBefore, await File.ReadAllTextAsync(settings.SaveModsPath, cancellationToken), StringComparison.Ordinal)
            || !string.Equals(providerSourcesBefore, await ReadOptionalTextAsync(settings.ProviderSourcesPath, cancellationToken), StringComparison.Ordinal);
        if (configurationChanged)
            throw new IOException("Serverkonfiguration, Save-Modliste oder Providerquellen wurden während der Aufnahme verändert.");

        // The second hash pass catches content changes that kept the same size and timestamp,
        // which the stamp comparisons cannot detect.
        foreach (SourceFile source in sourceFiles)
        {
            string hash = await Hashing.Sha256FileAsync(source.SourcePath, cancellationToken);
            if (!Hashing.FixedTimeEqualsHex(source.Entry.Sha256, hash))
                throw new IOException($"Quelldatei wurde nach dem ersten Hashdurchlauf verändert: {source.Entry.RelativePath}");
        }
        // The JAR is rechecked by stamp before the more expensive rehash, so a visible change
        // fails without reading the file again.
        jarInfo.Refresh();
        if (!jarInfo.Exists || jarInfo.Length != jarLength || jarInfo.LastWriteTimeUtc != jarTimestamp)
            throw new IOException("Der Project-Zomboid-JAR wurde während der Aufnahme verändert.");
        string jarHashAfter = await Hashing.Sha256FileAsync(settings.ServerJarPath, cancellationToken);
        if (!Hashing.FixedTimeEqualsHex(jarHash, jarHashAfter))
            throw new IOException("Der Project-Zomboid-JAR wurde nach dem ersten Hashdurchlauf verändert.");

        // Mod order and maps come from the ini parse, which matched the save list and was verified
        // unchanged above.
        return new SourceSnapshot(jarHash, server.Mods, server.Maps, providers, sourceFiles, connection);
    }

    /// <summary>
    /// Value equality of this record is what makes the before/after scan comparison work.
    /// </summary>
    private sealed record FileStamp(string FullPath, string RelativePath, long Length, DateTime LastWriteUtc);

    /// <summary>
    /// Walks the tree iteratively with a stack and stops with an exception at the root or at any
    /// entry that is a reparse point, so links are never followed into other locations.
    /// </summary>
    private static List<FileStamp> Scan(string root)
    {
        var rootInfo = new DirectoryInfo(root);
        if ((rootInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Das Mod-Stammverzeichnis darf kein Reparse Point sein.");
        var result = new List<FileStamp>();
        var pending = new Stack<DirectoryInfo>();
        pending.Push(rootInfo);
        while (pending.TryPop(out DirectoryInfo? directory))
        {
            foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException($"Reparse Point im Modbestand: {entry.FullName}");
                if (entry is DirectoryInfo dir) pending.Push(dir);
                else if (entry is FileInfo file)
                {
                    string rel = SafePaths.CanonicalRelative(Path.GetRelativePath(root, file.FullName));
                    result.Add(new FileStamp(file.FullName, rel, file.Length, file.LastWriteTimeUtc));
                }
            }
        }
        SafePaths.RejectCaseInsensitiveCollisions(result.Select(file => file.RelativePath));
        // Enumeration order depends on the file system and the stack, so sorting ordinally is
        // needed to compare two scans position by position.
        return result.OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToList();
    }

    private static async Task<IReadOnlyList<ProviderDescriptor>> ResolveProvidersAsync(
        string modsDirectory,
        ProviderSourceDocument? sourceDocument,
        IReadOnlyList<FileStamp> files,
        IReadOnlyList<string> orderedMods,
        CancellationToken cancellationToken)
    {
        // ToDictionary throws if two override entries name the same directory, ignoring case.
        Dictionary<string, ProviderSourceEntry> sourceOverrides = sourceDocument?.Providers.ToDictionary(item => item.DirectoryName, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, ProviderSourceEntry>(StringComparer.OrdinalIgnoreCase);
        var providerIds = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Every mod.info at any depth inside a provider directory contributes ids, and all of them
        // merge into one set for that provider.
        foreach (FileStamp file in files.Where(file => string.Equals(Path.GetFileName(file.RelativePath), "mod.info", StringComparison.OrdinalIgnoreCase)))
        {
            string provider = file.RelativePath.Split('/', StringSplitOptions.None)[0];
            if (!providerIds.TryGetValue(provider, out HashSet<string>? ids))
            {
                ids = new HashSet<string>(StringComparer.Ordinal);
                providerIds[provider] = ids;
            }
            string text = await File.ReadAllTextAsync(file.FullPath, cancellationToken);
            foreach (string id in ModInfoParser.ParseIds(text)) ids.Add(id);
        }

        // Override entries add ids and may create providers that have no mod.info at all; such a
        // provider still has to exist on disk if it is used (checked below).
        foreach (ProviderSourceEntry source in sourceOverrides.Values)
        {
            if (!providerIds.TryGetValue(source.DirectoryName, out HashSet<string>? ids))
            {
                ids = new HashSet<string>(StringComparer.Ordinal);
                providerIds[source.DirectoryName] = ids;
            }
            ids.UnionWith(source.ModIds);
        }

        // A Steam Workshop ID identifies an item, not a mod id. The same ID may therefore
        // deliberately appear under several provider directories, each defining another mod id.
        var idOwners = new Dictionary<string, string>(StringComparer.Ordinal);
        // An id listed by two different providers throws; within one provider the HashSet already
        // removed repeats.
        foreach (KeyValuePair<string, HashSet<string>> pair in providerIds)
        {
            foreach (string id in pair.Value)
            {
                if (idOwners.TryGetValue(id, out string? owner)
                    && !string.Equals(owner, pair.Key, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Mod-ID '{id}' ist mehreren Providern zugeordnet: {owner}, {pair.Key}.");
                }
                idOwners[id] = pair.Key;
            }
        }
        // Every configured mod id must have an owner, which also makes the indexer below safe.
        foreach (string id in orderedMods)
            if (!idOwners.ContainsKey(id)) throw new InvalidDataException($"Für die Mod-ID '{id}' wurde kein eindeutiger Provider gefunden.");

        HashSet<string> usedProviders = orderedMods.Select(id => idOwners[id]).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only top-level directories of the Mods root count as existing providers.
        HashSet<string> providerDirectories = Directory.EnumerateDirectories(modsDirectory)
            .Select(Path.GetFileName).Where(name => name is not null).Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        string? missingProvider = usedProviders.FirstOrDefault(provider => !providerDirectories.Contains(provider));
        if (missingProvider is not null) throw new DirectoryNotFoundException($"Providerordner für eine verwendete Mod-ID fehlt: {missingProvider}");
        // Providers that own none of the configured mods are dropped, and the result is sorted
        // ordinally by directory name for a stable order.
        return providerIds.Where(pair => usedProviders.Contains(pair.Key)).OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair =>
            {
                _ = sourceOverrides.TryGetValue(pair.Key, out ProviderSourceEntry? overrideEntry);
                Match match = WorkshopProvider().Match(pair.Key);
                return new ProviderDescriptor
                {
                    DirectoryName = pair.Key,
                    ModIds = pair.Value.Order(StringComparer.Ordinal).ToArray(),
                    WorkshopId = overrideEntry?.WorkshopId ?? (match.Success ? match.Groups["id"].Value : null),
                    Source = overrideEntry?.Source
                };
            }).ToArray();
    }

    private static void RequireFile(string path)
    { if (!File.Exists(path)) throw new FileNotFoundException("Erforderliche Quelldatei fehlt.", path); }

    /// <summary>
    /// Returns null instead of throwing when the file is missing, which is how an absent
    /// provider-sources file is represented throughout the capture.
    /// </summary>
    private static Task<string?> ReadOptionalTextAsync(string path, CancellationToken cancellationToken)
        => File.Exists(path) ? ReadExistingTextAsync(path, cancellationToken) : Task.FromResult<string?>(null);

    /// <summary>
    /// Wrapping the await converts Task&lt;string&gt; into the Task&lt;string?&gt; that the
    /// conditional in ReadOptionalTextAsync requires.
    /// </summary>
    private static async Task<string?> ReadExistingTextAsync(string path, CancellationToken cancellationToken)
        => await File.ReadAllTextAsync(path, cancellationToken);
}
