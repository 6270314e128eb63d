using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
 
namespace SessionsPro.Core;
 
/// <summary>
/// Brings sessions made in the normal profile into the Pro profile.
///
/// A new Pro account is empty, so everything done outside Pro is invisible from it.
/// This copies that work across. It never removes anything and it never writes a
/// file twice.
///
/// Claude stores a session as three things, and all three must arrive together:
///   - a small <c>.json</c> file carrying what the session is called and its id,
///   - the transcript under <c>.claude/projects/</c> holding the conversation,
///   - the working copy under <c>local_&lt;id&gt;/</c>.
///
/// A ledger records every path and pin already sent, so each is brought across once.
/// </summary>
public static class SessionImporter
{
    public static readonly string[] SessionFolders = ["claude-code-sessions", "local-agent-mode-sessions"];
 
    internal const string ConfigFile = "claude_desktop_config.json";
    internal const string PinsKey = "starred-local-code-sessions";
 
    /// <summary>How recently a file must have changed for it to still count as being written.</summary>
    public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(5);
 
    /// <summary>
    /// The Claude accounts this computer has signed in under. They are the folder
    /// names under the session folders. Every session folder may hold several, so
    /// importing under only one would drop the others on the floor.
    /// </summary>
    public static HashSet<string> Accounts(string dataDir)
    {
        // Ignoring case merges names that differ only in letter case, which matches how Windows
        // treats folder names.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in SessionFolders)
        {
            var root = Path.Combine(dataDir, folder);
            if (!Directory.Exists(root))
                continue;
            foreach (var dir in Directory.GetDirectories(root))
            {
                var name = Path.GetFileName(dir);
                // Only GUID-named folders count as accounts. Any other folder under a session
                // folder is ignored.
                if (Guid.TryParse(name, out _)) names.Add(name);
            }
        }
        return names;
    }
 
    public readonly record struct Summary(int MissingSessions, int MissingFiles)
    {
        /// <summary>
        /// Every counted session is also a counted file, so zero files means zero sessions.
        /// </summary>
        public bool IsEmpty => MissingFiles == 0;
    }
 
    /// <summary>What <see cref="ImportSessions"/> would copy, without copying anything.</summary>
    public static Summary Preview(string mainData, string profileData, string ledgerPath, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var ledger = LoadLedger(ledgerPath);
        int sessions = 0, files = 0;
        foreach (var c in Candidates(mainData, profileData))
        {
            // Unlike ImportSessions, an existing destination counts as nothing to copy here, and
            // the ledger is never saved.
            if (ledger.Files.Contains(c.Key) || File.Exists(c.Destination))
                continue;
            if (!IsSettled(c.Source, now))
                continue;
            files++;
            if (IsSession(c.Key)) sessions++;
        }
        return new Summary(sessions, files);
    }
 
    public static Summary ImportSessions(string mainData, string profileData, string ledgerPath, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var ledger = LoadLedger(ledgerPath);
        int sessions = 0, files = 0;
        bool changed = false;
 
        foreach (var c in Candidates(mainData, profileData))
        {
            // Already sent in this direction. The destination need not still exist:
            // a working directory can be gone while the copy we sent is still good.
            if (ledger.Files.Contains(c.Key))
                continue;
 
            // A destination with no ledger entry is never overwritten. It is only recorded, so
            // later runs skip it even if it is removed afterwards.
            if (!File.Exists(c.Destination))
            {
                if (!IsSettled(c.Source, now))
                    continue;                // still being written; writing now would race
                if (!CopyWhole(c.Source, c.Destination))
                    continue;                // it changed under us or could not be copied
                files++;
                if (IsSession(c.Key)) sessions++;
            }
            // This is reached both after a copy and when the destination already existed. A file
            // that is unsettled or failed to copy is left out, so the next run tries it again.
            ledger.Files.Add(c.Key);
            changed = true;
        }
 
        if (changed)
            SaveLedger(ledger, ledgerPath);
        return new Summary(sessions, files);
    }
 
    /// <summary>
    /// Whether <paramref name="path"/> has gone unchanged long enough to be copied.
    /// A transcript is rewritten as a turn streams, so a copy taken mid-turn is cut
    /// short - and one that lost its tail still parses.
    /// </summary>
    internal static bool IsSettled(string path, DateTime nowUtc)
    {
        // For example, a file last written at 12:00:00 and checked at 12:00:03 has a gap of 3 s,
        // below 5 s, so it is skipped this run.
        try { return nowUtc - File.GetLastWriteTimeUtc(path) >= SettleTime; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;     // cannot be inspected; let the copy find out for real
        }
    }
 
    /// <summary>
    /// Copies <paramref name="source"/> to <paramref name="destination"/> only if its
    /// length and last-write time did not change while it was being read.
    ///
    /// The destination is written under a name nothing reads while it is still
    /// incomplete, given the same timestamp as the source, and only then moved into
    /// place - so the moment it exists it is whole.
    /// </summary>
    private static bool CopyWhole(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A fresh suffix per attempt means two runs never share a partial name. FilesUnder skips
        // any name with this marker, so leftovers are never treated as sessions.
        var partial = destination + ".sp-partial-" + Guid.NewGuid().ToString("N");
        try
        {
            var before = Stamp(source);
            // Sharing read, write and delete keeps the app free to write or remove the file while
            // it is read. The stamp check below catches any such change.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete))
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write))
            {
                input.CopyTo(output);
            }
            // FileStamp is a record struct, so this compares length and time by value. A change in
            // either one discards the copy.
            if (Stamp(source) != before)
            {
                File.Delete(partial);
                return false;
            }
            // The copy carries the source's time. It therefore looks just as settled as the source
            // and not freshly written.
            File.SetLastWriteTimeUtc(partial, before.Modified);
            // With overwrite off, a file that appeared at the destination during the copy throws
            // IOException. The partial is then deleted, and the next run records the existing file
            // instead of replacing it.
            File.Move(partial, destination, overwrite: false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { if (File.Exists(partial)) File.Delete(partial); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return false;   // vanished, or an antivirus is holding it; the next run retries
        }
    }
 
    private readonly record struct FileStamp(long Length, DateTime Modified);
 
    private static FileStamp Stamp(string path)
    {
        var info = new FileInfo(path);
        return new FileStamp(info.Length, info.LastWriteTimeUtc);
    }
 
    /// <summary>
    /// The pins in <paramref name="mainData"/> for sessions this profile holds, that
    /// it does not pin yet and that were never merged before.
    /// </summary>
    public static List<string> PinsToMerge(string mainData, string profileData, string ledgerPath)
    {
        var ledger = LoadLedger(ledgerPath);
        var own = SessionIds(profileData);
        var current = Pins(ReadConfig(profileData)).ToHashSet();
        return Pins(ReadConfig(mainData))
            .Where(p => own.Contains(p) && !current.Contains(p) && !ledger.Pins.Contains(p))
            .ToList();
    }
 
    /// <summary>
    /// Adds the pins of <paramref name="mainData"/> for sessions this profile holds
    /// to its own config, each once. Returns how many were added.
    /// </summary>
    public static int MergePins(string mainData, string profileData, string ledgerPath)
    {
        var ledger = LoadLedger(ledgerPath);
        var own = SessionIds(profileData);
        var wanted = Pins(ReadConfig(mainData))
            .Where(p => own.Contains(p) && !ledger.Pins.Contains(p))
            .ToList();
        // Nothing to add means the config is left unread and unwritten, and the ledger is not
        // saved.
        if (wanted.Count == 0)
            return 0;
 
        // Each missing level of the config is created, so a profile with no config ends up with
        // one holding only the pins.
        var config = ReadConfig(profileData) ?? new JsonObject();
        var preferences = config["preferences"] as JsonObject ?? new JsonObject();
        var epitaxy = preferences["epitaxyPrefs"] as JsonObject ?? new JsonObject();
        var current = (epitaxy[PinsKey] as JsonArray)?
            .Select(n => n?.GetValue<string>())
            .OfType<string>()
            .ToList() ?? [];
 
        // Pins already in the profile are not appended again, so the array holds each id once.
        var added = wanted.Where(p => !current.Contains(p)).ToList();
        if (added.Count > 0)
        {
            current.AddRange(added);
            epitaxy[PinsKey] = new JsonArray(current.Select(p => (JsonNode?)JsonValue.Create(p)).ToArray());
            preferences["epitaxyPrefs"] = epitaxy;
            config["preferences"] = preferences;
            AtomicFile.WriteAllText(Path.Combine(profileData, ConfigFile),
                                    config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
 
        // All wanted pins are recorded, including ones the profile already had. A pin later
        // removed in the profile is then never added back.
        foreach (var p in wanted)
            ledger.Pins.Add(p);
        SaveLedger(ledger, ledgerPath);
        return added.Count;
    }
 
    /// <summary>What has already been brought across: file keys and pinned session ids.</summary>
    private sealed class Ledger
    {
        public HashSet<string> Files { get; set; } = [];
        public HashSet<string> Pins { get; set; } = [];
    }
 
    private static readonly JsonSerializerOptions LedgerJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
 
    /// <summary>
    /// One item to bring across: its ledger key, where it is now, and where it goes.
    /// </summary>
    /// <remarks>
    /// <paramref name="Key"/> is the relative path, so the working copy and the
    /// transcript for the same session are different keys - and account, folder and
    /// filename are all distinguished.
    /// </remarks>
    private readonly record struct Candidate(string Key, string Source, string Destination);
 
    /// <summary>
    /// Everything present in <paramref name="mainData"/> under an account that
    /// <paramref name="profileData"/> is also signed in under, keyed by relative slash paths.
    /// </summary>
    private static IEnumerable<Candidate> Candidates(string mainData, string profileData)
    {
        foreach (var folder in SessionFolders)
        foreach (var account in Accounts(profileData))
        {
            // Keys always use '/', so a ledger entry does not depend on the platform's separator.
            var relativeRoot = $"{folder}/{account}";
            var source = Path.Combine(mainData, folder, account);
 
            foreach (var f in FilesUnder(source))
                yield return new Candidate(
                    Key: relativeRoot + "/" + f,
                    Source: Path.Combine(source, f.Replace('/', Path.DirectorySeparatorChar)),
                    Destination: Path.Combine(profileData, folder, account,
                                              f.Replace('/', Path.DirectorySeparatorChar)));
        }
    }
 
    /// <summary>The ids of the sessions this profile holds, from the <c>local_&lt;id&gt;.json</c> file names.</summary>
    private static HashSet<string> SessionIds(string dataDir)
    {
        // This uses the default ordinal comparer, so ids here are case-sensitive, unlike account
        // names.
        var ids = new HashSet<string>();
        foreach (var folder in SessionFolders)
        foreach (var account in Accounts(dataDir))
        foreach (var f in FilesUnder(Path.Combine(dataDir, folder, account)))
            if (IsSession(f))
                ids.Add(Path.GetFileNameWithoutExtension(f.Split('/').Last()));
        return ids;
    }
 
    /// <summary>The starred session ids Claude keeps under <c>preferences.epitaxyPrefs</c>.</summary>
    private static IEnumerable<string> Pins(JsonObject? config)
    {
        // Any missing level, or a non-array value, yields no pins instead of throwing.
        var pins = config?["preferences"]?["epitaxyPrefs"]?[PinsKey] as JsonArray;
        return pins is null
            ? []
            : pins.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                  .OfType<string>()
                  .ToList();
    }
 
    private static JsonObject? ReadConfig(string dataDir)
    {
        var path = Path.Combine(dataDir, ConfigFile);
        // A profile never signed in has no config at all.
        return File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            : null;
    }
 
    private static Ledger LoadLedger(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Ledger>(File.ReadAllText(path), LedgerJson) ?? new Ledger()
                : new Ledger();
        }
        catch (JsonException) { return new Ledger(); }   // unreadable: treat as fresh
    }
 
    private static void SaveLedger(Ledger ledger, string path)
        => AtomicFile.WriteAllText(path, JsonSerializer.Serialize(ledger, LedgerJson));
 
    /// <summary>Every file under <paramref name="root"/> as a path relative to it, '/'-separated, ordinal-sorted.</summary>
    /// <remarks>
    /// Reparse points are skipped on purpose. A session folder can hold symlinks,
    /// and following one leads to an unbounded tree - or can point back into the
    /// folder being walked.
    /// </remarks>
    private static List<string> FilesUnder(string root)
    {
        var list = new List<string>();
        if (!Directory.Exists(root)) return list;
 
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = true,
        };
        foreach (var f in Directory.EnumerateFiles(root, "*", opts))
            if (!f.Contains(".sp-partial-", StringComparison.Ordinal))     // a copy still in progress, or one left when it failed
                list.Add(Path.GetRelativePath(root, f).Replace('\\', '/'));
        // Ordinal sorting makes the copy order the same on every run.
        list.Sort(StringComparer.Ordinal);
        return list;
    }
 
    private static bool IsSession(string relative)
    {
        var file = relative.Split('/').Last();
        return file.StartsWith("local_", StringComparison.Ordinal) && file.EndsWith(".json", StringComparison.Ordinal);
    }
}
