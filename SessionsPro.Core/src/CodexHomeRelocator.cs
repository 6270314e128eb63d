using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using Microsoft.Data.Sqlite;

namespace SessionsPro.Core;

/// <summary>
/// Rewrites a ChatGPT Codex home after it is imported: ChatGPT's chat history binds each session
/// to an absolute working-directory path, so an imported home that still names its original path
/// can have its conversations refused.
/// </summary>
public static class CodexHomeRelocator
{
    internal const string StateDatabase = "state_5.sqlite"; // session index
    internal const string GlobalStateFile = ".codex-global-state.json"; // UI preferences
    internal const long MaxFileSize = 50 * 1024 * 1024;
    internal const int MaxCellLength = 256 * 1024; // longer cells are logs or code

    /// <summary>Plain-text files in the home that name saved absolute paths.</summary>
    internal static readonly string[] TextFiles = { "config.toml", "chrome-native-hosts-v2.json" };

    /// <summary>The path spelled as written on disk: as is, with every backslash doubled as JSON
    /// writes it, and with forward slashes as tools that don't translate separators write it.
    /// A spelling that repeats an earlier one is yielded once.</summary>
    internal static IEnumerable<(string Old, string New)> Forms(string oldPath, string newPath)
    {
        // Case-insensitive, so a path with no backslashes yields one form instead of three
        // identical ones.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var form in new[]
        {
            (Old: oldPath, New: newPath),
            (Old: oldPath.Replace("\\", "\\\\"), New: newPath.Replace("\\", "\\\\")),
            (Old: oldPath.Replace('\\', '/'), New: newPath.Replace('\\', '/')),
        })
        {
            if (seen.Add(form.Old))
                yield return form;
        }
    }

    /// <summary>Replaces every spelling of the path that ends at a boundary. Ordinal and
    /// case-insensitive, like every other path comparison on Windows.</summary>
    public static string Rewrite(string text, string oldPath, string newPath)
    {
        var result = text;
        foreach (var (old, replacement) in Forms(oldPath, newPath))
            result = Replace(result, old, replacement);
        return result;
    }

    /// <summary>Whether the text names the path at all, without building any replacement.</summary>
    internal static bool Mentions(string text, string oldPath)
        => Forms(oldPath, oldPath).Any(f => text.Contains(f.Old, StringComparison.OrdinalIgnoreCase));

    private static string Replace(string text, string old, string replacement)
    {
        // An empty spelling would match at every position and loop forever without advancing.
        if (old.Length == 0 || !text.Contains(old, StringComparison.OrdinalIgnoreCase)) return text;
        var sb = new StringBuilder(text.Length);
        var start = 0;
        while (true)
        {
            var i = text.IndexOf(old, start, StringComparison.OrdinalIgnoreCase);
            if (i < 0) break;
            sb.Append(text, start, i - start);
            var end = i + old.Length;
            // A match followed by a name character is kept as found, so C:\a does not rewrite
            // C:\ab; the end of text counts as a boundary.
            sb.Append(end == text.Length || IsBoundary(text[end]) ? replacement : text.Substring(i, old.Length));
            start = end;
        }
        sb.Append(text, start, text.Length - start);
        return sb.ToString();
    }

    // Quote, slash, JSON and prose punctuation, whitespace — but not `-` or `_`, or
    // `project_foo` stops matching `project`.
    private static bool IsBoundary(char next) => next is '"' or '\'' or ',' or '/' or ':' or ';' or '\\' or ']' or '}' || char.IsWhiteSpace(next);

    /// <summary>Moves saved paths to the imported home's path. File problems come back as lines
    /// the caller can show; a database that can't be updated throws. No-op when the home has not moved.</summary>
    public static List<string> Relocate(string codexHome, string oldPath)
    {
        // Trailing separators are removed from both sides so C:\x\ and C:\x compare equal and
        // rewrites do not double or drop a slash.
        var newPath = Path.GetFullPath(codexHome).TrimEnd('\\');
        oldPath = oldPath.TrimEnd('\\');
        var warnings = new List<string>();
        if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return warnings;

        // Runs first and throws on failure, so a home whose session index can't be moved fails the
        // whole import before files are touched.
        RelocateDatabase(Path.Combine(codexHome, StateDatabase), oldPath, newPath);

        var global = RelocateJsonFile(Path.Combine(codexHome, GlobalStateFile), oldPath, newPath);
        if (global != null) warnings.Add(global);
        // Text files and cached plugin descriptors hold saved absolute paths too.
        foreach (var file in TextFiles.Select(f => Path.Combine(codexHome, f)).Concat(PluginFiles(codexHome)))
        {
            var warning = RelocateTextFile(file, oldPath, newPath);
            if (warning != null) warnings.Add(warning);
        }
        return warnings;
    }

    /// <summary>Cached copies of bundled plugins: .mcp.json files anywhere, and JSON or TOML
    /// files at most three folders down.</summary>
    internal static List<string> PluginFiles(string codexHome)
    {
        var root = Path.Combine(codexHome, "plugins", "cache");
        var found = new List<string>();
        if (!Directory.Exists(root)) return found;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = true,
        };
        foreach (var file in Directory.EnumerateFiles(root, "*", options))
        {
            // Number of folders between the cache and the file.
            var depth = Path.GetRelativePath(root, file).Count(c => c is '/' or '\\');
            var name = Path.GetFileName(file);
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var descriptor = name == ".mcp.json"
                || (depth <= 3 && ext is ".json" or ".toml");
            if (descriptor) found.Add(file);
        }
        return found;
    }

    /// <summary>Whether the file can be rewritten as-is, else why not. A missing file is just nothing to do.</summary>
    private static (bool Editable, string? Problem) EditableFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return (false, null);
        // Links and oversized files report as existing so the caller surfaces a warning instead of
        // silently skipping.
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return (true, $"{info.Name}: a link, not a regular file");
        if (info.Length > MaxFileSize)
            return (true, $"{info.Name}: larger than 50 MB");
        return (true, null);
    }

    internal static string? RelocateTextFile(string path, string oldPath, string newPath)
    {
        var (exists, problem) = EditableFile(path);
        if (!exists) return null;
        if (problem != null) return problem;
        try
        {
            // Strict UTF-8 throws on invalid bytes rather than replacing them, so a non-text file
            // is reported, not corrupted on write-back.
            var raw = File.ReadAllText(path, new UTF8Encoding(false, true));
            if (!Mentions(raw, oldPath)) return null;
            // From what is on disk, never from a parse-and-save, which would also rewrite the
            // file's comments, spacing and key order.
            var updated = Rewrite(raw, oldPath, newPath);
            if (updated != raw) AtomicFile.WriteAllText(path, updated);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            return $"{Path.GetFileName(path)}: {e.Message}";
        }
    }

    internal static string? RelocateJsonFile(string path, string oldPath, string newPath)
    {
        var (exists, problem) = EditableFile(path);
        if (!exists) return null;
        if (problem != null) return problem;
        try
        {
            var raw = File.ReadAllText(path, new UTF8Encoding(false, true));
            if (!Mentions(raw, oldPath)) return null;
            // Unreadable, yet it names the path: rewrite the raw text. Better than nothing.
            JsonNode? root;
            try { root = JsonNode.Parse(raw); }
            catch (JsonException) { return RelocateTextFile(path, oldPath, newPath); }
            // Parsed and rewritten per string so a path split across escaping is still matched;
            // the file is written even if nothing changed.
            var rewritten = RewriteJson(root, s => Rewrite(s, oldPath, newPath));
            AtomicFile.WriteAllText(path, rewritten?.ToJsonString(
                new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
                ?? "null");
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DecoderFallbackException)
        {
            return $"{Path.GetFileName(path)}: {e.Message}";
        }
    }

    /// <summary>Every string through <paramref name="transform"/>, numbers and literals untouched.
    /// Keys too: paths are stored as keys, as workspace names.</summary>
    internal static JsonNode? RewriteJson(JsonNode? node, Func<string, string> transform)
    {
        switch (node)
        {
            case JsonObject obj:
                var fresh = new JsonObject();
                // Each child is detached from its old parent first; a JsonNode can belong to only
                // one parent, so adding it elsewhere would throw.
                foreach (var (key, value) in obj.ToList()) { obj.Remove(key); fresh[transform(key)] = RewriteJson(value, transform); }
                return fresh;
            case JsonArray arr:
                var items = arr.ToList();
                // Same reason as objects: items must be released from the original array before
                // joining the new one.
                arr.Clear();
                var freshArr = new JsonArray();
                foreach (var item in items) freshArr.Add(RewriteJson(item, transform));
                return freshArr;
            case JsonValue v when v.TryGetValue<string>(out var s):
                return JsonValue.Create(transform(s));
            default:
                return node;
        }
    }

    /// <summary>Rewrites every short text cell that names the old path, in one transaction. New
    /// values are passed as parameters, never spliced in as SQL text; WAL rows are checkpointed
    /// into the main file afterwards.</summary>
    internal static void RelocateDatabase(string path, string oldPath, string newPath)
    {
        var (exists, problem) = EditableFile(path);
        if (!exists) return;
        if (problem != null) throw new DatabaseException(problem);

        try
        {
            using var db = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false,
            }.ToString());
            db.Open();
            // SQLite's own lower() folds only ASCII letters; this one folds as ToLowerInvariant
            // does below, so a path with an accented capital, such as C:\Users\Émile, still matches.
            db.CreateFunction("lower", (string? s) => s?.ToLowerInvariant());
            // Waits up to five seconds for another process's lock instead of failing at once.
            Exec(db, "PRAGMA busy_timeout = 5000");
            using var tx = db.BeginTransaction();
            // Only ordinary rowid tables (`wr = 0`), since rows are updated by rowid. In
            // `name NOT LIKE 'sqlite_%'` the `_` would match any single character, so it is escaped.
            var tables = Column(db, tx, "SELECT name FROM pragma_table_list WHERE schema = 'main' AND type = 'table' AND wr = 0 AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'");
            // Lowercased to match lower(column) in SQL; this pre-filter is only a candidate check,
            // and Rewrite still decides boundaries.
            var forms = Forms(oldPath, oldPath).Select(f => f.Old.ToLowerInvariant()).ToList();
            foreach (var table in tables)
            {
                var columns = Column(db, tx, "SELECT name FROM pragma_table_info($t)", ("$t", table));
                var t = Quote(table);
                foreach (var column in columns)
                {
                    var c = Quote(column);
                    var match = string.Join(" OR ", forms.Select((_, i) => $"instr(lower({c}), $o{i}) > 0"));
                    using var cmd = db.CreateCommand();
                    cmd.Transaction = tx;
                    // Non-text and cells over MaxCellLength are skipped; the lengths are the SQL
                    // length in characters.
                    cmd.CommandText = $"SELECT rowid, {c} FROM {t} WHERE typeof({c}) = 'text' AND length({c}) <= {MaxCellLength} AND ({match})";
                    for (var i = 0; i < forms.Count; i++)
                        cmd.Parameters.AddWithValue($"$o{i}", forms[i]);
                    // Updates are collected first because writing to the table while its reader is
                    // open could disturb the scan.
                    var changed = new List<(long Row, string New)>();
                    using (var rows = cmd.ExecuteReader())
                        while (rows.Read())
                        {
                            var old = rows.GetString(1);
                            var @new = Rewrite(old, oldPath, newPath);
                            if (@new != old) changed.Add((rows.GetInt64(0), @new));
                        }
                    foreach (var (rowid, @new) in changed)
                    {
                        using var upd = db.CreateCommand();
                        upd.Transaction = tx;
                        // Identifiers are quoted above; only values are parameters.
                        upd.CommandText = $"UPDATE {t} SET {c} = $v WHERE rowid = $r";
                        upd.Parameters.AddWithValue("$v", @new);
                        upd.Parameters.AddWithValue("$r", rowid);
                        upd.ExecuteNonQuery();
                    }
                }
            }
            // All tables change together or not at all; a failure before here rolls back on
            // dispose.
            tx.Commit();
            // Folds WAL pages into the main file and empties the log, so copying just the .sqlite
            // file later carries the new paths.
            Exec(db, "PRAGMA wal_checkpoint(TRUNCATE)");
        }
        catch (SqliteException e) { throw new DatabaseException(e.Message, e); }
        finally { SqliteConnection.ClearAllPools(); }
    }

    /// <summary>
    /// Double quotes inside a name are doubled, so any table or column name becomes one identifier.
    /// </summary>
    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    private static void Exec(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static List<string> Column(SqliteConnection db, SqliteTransaction tx, string sql, params (string Key, string Value)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (key, value) in args)
            cmd.Parameters.AddWithValue(key, value);
        var result = new List<string>();
        using var rows = cmd.ExecuteReader();
        while (rows.Read())
            if (!rows.IsDBNull(0)) result.Add(rows.GetString(0));
        return result;
    }

    /// <summary>A SQLite failure translated into the type the caller reports: a file the
    /// database engine rejects is as unimportable as one that cannot be opened.</summary>
    public sealed class DatabaseException(string message, Exception? inner = null)
        : IOException($"Couldn’t update the copied Codex database ({StateDatabase}): {message}", inner);
}
