/*
 * Tests file-level helpers against temporary folders. They cover finding the Claude desktop
 * package, copying a data folder, recording an import, saving and recovering the profile list,
 * importing sessions and pins, rewriting a moved Codex home, and choosing a ChatGPT install. Each
 * test creates and disposes its own TempDir, so no test leaves files for another.
 */
using Microsoft.Data.Sqlite;

namespace SessionsPro.Core.Tests;

public class FilesTests
{
    [Fact]
    public void ClaudeInstall_Find_prefers_the_package_in_use_and_needs_the_alias()
    {
        using var t = new TempDir();
        // Only Claude_used holds a LocalCache/Roaming/Claude data folder. Without the
        // claude-desktop.exe alias under WindowsApps, Find returns null even though packages
        // exist.
        Directory.CreateDirectory(t["local/Packages/Claude_old"]);
        Directory.CreateDirectory(t["local/Packages/Claude_used/LocalCache/Roaming/Claude"]);
        Assert.Null(ClaudeInstall.Find(t["local"], t["roaming"]));

        t.Write("local/Microsoft/WindowsApps/claude-desktop.exe", "");
        var claude = ClaudeInstall.Find(t["local"], t["roaming"]);
        Assert.Equal(t["local/Packages/Claude_used"], claude.PackageFolder);
        // The same data is expected at two paths: under roaming, as Claude sees it, and inside the
        // package's LocalCache, where it is actually stored.
        Assert.Equal(Path.Combine(t["roaming"], "Claude"), claude.DefaultDataPathAsSeenByClaude);
        Assert.Equal(Path.Combine(claude.PackageFolder, "LocalCache", "Roaming", "Claude"), claude.DefaultDataDirectory);
    }

    /// <summary>
    /// Records every progress report so the test can check that the last one reaches 1.0.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public void DataMigration_copies_all_but_caches_and_locks_into_an_empty_folder()
    {
        using var t = new TempDir();
        t.Write("src/Local State", "state");
        t.Write("src/sub/a.txt", "aaaa");
        t.Write("src/Cache/big", "cache");
        t.Write("src/logs/main.log", "log");
        t.Write("src/lockfile", "");
        var progress = new Recorder();

        // Only "Local State" (5 bytes) and sub/a.txt (4 bytes) should be copied, giving Result(2,
        // 9). Size gives 9 as well rather than all 17 bytes under src, so it skips the same cache,
        // log and lock entries.
        var result = DataMigration.Copy(t["src"], t["dst"], progress);

        Assert.Equal(new DataMigration.Result(2, 9), result);
        Assert.Equal(9, DataMigration.Size(t["src"]));
        Assert.Equal("aaaa", File.ReadAllText(t["dst/sub/a.txt"]));
        Assert.False(Directory.Exists(t["dst/Cache"]) || Directory.Exists(t["dst/logs"]) || File.Exists(t["dst/lockfile"]));
        Assert.Equal(1.0, progress.Values[^1]);

        // Copying again into the now non-empty dst is expected to throw; a missing source throws,
        // yet its Size is 0.
        Assert.Throws<IOException>(() => DataMigration.Copy(t["src"], t["dst"]));
        Assert.Throws<DirectoryNotFoundException>(() => DataMigration.Copy(t["missing"], t["dst2"]));
        Assert.Equal(0, DataMigration.Size(t["missing"]));
    }

    [Fact]
    public void ImportRecord_claims_the_data_for_one_profile()
    {
        using var t = new TempDir();
        var first = new Profile { DataDirectory = t["one/Claude"] };
        var second = new Profile { DataDirectory = t["two/Claude"] };
        // Only the second profile's parent folder exists before the import is recorded.
        Directory.CreateDirectory(t["two"]);
        Assert.True(ImportRecord.ShouldOffer(true, [first, second]));

        // After Write, ImportedInto must hand back the very same instance, and ShouldOffer turns
        // false; it is also false whenever its first argument is false.
        ImportRecord.Write(second, "C:/source");

        Assert.Same(second, ImportRecord.ImportedInto([first, second]));
        Assert.False(ImportRecord.ShouldOffer(true, [first, second]));
        Assert.False(ImportRecord.ShouldOffer(false, [first]));
    }

    [Fact]
    public void ProfileStore_saves_and_loads_a_fresh_list()
    {
        using var t = new TempDir();
        var store = new ProfileStore(t["state/profiles.json"]);
        Assert.Empty(store.Load());
        var work = new Profile { Name = "Work", Color = ProfileColor.Teal, IsPrimary = true, DataDirectory = t["Work/Claude"] };

        store.Save([work]);
        var loaded = store.Load();

        var back = Assert.Single(loaded);
        Assert.Equal((work.Id, "Work", ProfileColor.Teal, true, work.DataDirectory, work.CreatedAt),
            (back.Id, back.Name, back.Color, back.IsPrimary, back.DataDirectory, back.CreatedAt));
        // Load parses the file on every call, so two loads never share a list that a caller might
        // change.
        Assert.NotSame(loaded, store.Load());
        Assert.Null(store.Notice);
    }

    [Fact]
    public void ProfileStore_restores_a_broken_list_from_its_backup()
    {
        using var t = new TempDir();
        var path = t["profiles.json"];
        var store = new ProfileStore(path);
        // The second Save copies the first, still-readable file to .bak. The backup therefore
        // holds one profile while the main file holds two.
        store.Save([new Profile { Name = "Work" }]);
        store.Save([new Profile { Name = "Work" }, new Profile { Name = "Home" }]);
        File.WriteAllText(path, "{ broken");

        // Load copies the backup over the broken file, so the next Load reads one profile straight
        // from it. Notice stays set until DismissNotice.
        Assert.Equal("Work", Assert.Single(store.Load()).Name);
        Assert.Contains("restored", store.Notice);
        Assert.Single(store.Load());
        store.DismissNotice();
        Assert.Null(store.Notice);
    }

    [Fact]
    public void ProfileStore_sets_a_broken_list_aside_when_there_is_no_backup()
    {
        using var t = new TempDir();
        var path = t.Write("profiles.json", "[ not json");
        var store = new ProfileStore(path);

        // With no backup, the broken file is moved to a timestamped .broken- name and an empty
        // list is returned.
        Assert.Empty(store.Load());

        Assert.DoesNotContain("restored", store.Notice);
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(t.Root, "profiles.json.broken-*"));
    }

    [Fact]
    public void SessionImporter_copies_settled_files_once_and_merges_their_pins()
    {
        using var t = new TempDir();
        var account = Guid.NewGuid().ToString();
        t.Write($"main/claude-code-sessions/{account}/local_1.json", "{}");
        t.Write($"main/claude-code-sessions/{account}/local_1/work.txt", "w");
        // local_9 is pinned but has no session folder, so it must not be carried over.
        t.Write("main/claude_desktop_config.json",
            """{"preferences":{"epitaxyPrefs":{"starred-local-code-sessions":["local_1","local_9"]}}}""");
        Directory.CreateDirectory(t[$"pro/claude-code-sessions/{account}"]);
        var ledger = t["ledger.json"];
        var later = DateTime.UtcNow.AddMinutes(1);

        // Files written just now only count once the cutoff lies after them. A cutoff 30 seconds
        // back finds nothing; one a minute ahead finds local_1 with its .json and its work.txt.
        Assert.True(SessionImporter.Preview(t["main"], t["pro"], ledger, DateTime.UtcNow.AddSeconds(-30)).IsEmpty);
        Assert.Equal(new SessionImporter.Summary(1, 2), SessionImporter.Preview(t["main"], t["pro"], ledger, later));
        Assert.Equal(new SessionImporter.Summary(1, 2), SessionImporter.ImportSessions(t["main"], t["pro"], ledger, later));
        Assert.Equal("w", File.ReadAllText(t[$"pro/claude-code-sessions/{account}/local_1/work.txt"]));

        // The ledger remembers local_1, so even a deleted copy is not imported twice.
        File.Delete(t[$"pro/claude-code-sessions/{account}/local_1/work.txt"]);
        Assert.Equal(new SessionImporter.Summary(0, 0), SessionImporter.ImportSessions(t["main"], t["pro"], ledger, later));

        // Only the imported local_1 pin is merged, and a second merge adds nothing.
        Assert.Equal(1, SessionImporter.MergePins(t["main"], t["pro"], ledger));
        Assert.Contains("\"local_1\"", File.ReadAllText(t["pro/claude_desktop_config.json"]));
        Assert.DoesNotContain("local_9", File.ReadAllText(t["pro/claude_desktop_config.json"]));
        Assert.Equal(0, SessionImporter.MergePins(t["main"], t["pro"], ledger));
    }

    [Fact]
    public void CodexHomeRelocator_moves_paths_in_text_json_and_sqlite_at_a_boundary_only()
    {
        using var t = new TempDir();
        var home = t["home"];
        const string old = "/old/Émile";
        t.Write("home/config.toml", "cwd = \"/old/Émile/project\"\nother = \"/old/Émilework\"\n");
        t.Write("home/.codex-global-state.json", """{"/old/Émile":{"last":"/old/Émile/x"},"n":1}""");
        var db = t["home/state_5.sqlite"];
        // Pooling=False releases the database file when the connection is disposed, so Relocate
        // and the later read can open it.
        using (var c = new SqliteConnection($"Data Source={db};Pooling=False"))
        {
            c.Open();
            var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE threads(cwd TEXT); INSERT INTO threads VALUES ('/old/Émile/a'), ('/old/Émiler');";
            cmd.ExecuteNonQuery();
        }

        Assert.Empty(CodexHomeRelocator.Relocate(home, old));

        var full = Path.GetFullPath(home);
        // The old path is replaced only where a separator, quote or end follows it. Entries that
        // run on into more letters stay as they are, in text, JSON keys and values, and SQLite
        // rows alike.
        Assert.Equal($"cwd = \"{full}/project\"\nother = \"/old/Émilework\"\n", File.ReadAllText(t["home/config.toml"]));
        Assert.Equal($$"""{"{{full}}":{"last":"{{full}}/x"},"n":1}""", File.ReadAllText(t["home/.codex-global-state.json"]));
        using var read = new SqliteConnection($"Data Source={db};Pooling=False");
        read.Open();
        var q = read.CreateCommand();
        q.CommandText = "SELECT cwd FROM threads ORDER BY rowid";
        using var rows = q.ExecuteReader();
        var values = new List<string>();
        while (rows.Read()) values.Add(rows.GetString(0));
        Assert.Equal([full + "/a", "/old/Émiler"], values);
    }

    [Fact]
    public void ChatGPTInstall_picks_the_newest_present_install_and_its_launch_environment()
    {
        using var t = new TempDir();
        t.Write("v2/app/ChatGPT.exe", "");
        t.Write("v1/app/ChatGPT.exe", "");
        // The 3.0 install's folder is absent and "Other" is not a matching id. The lowercase
        // "openai.codex" still matches, so 2.0 at v2 beats 1.0.
        var install = ChatGPTInstall.Choose([
            ("OpenAI.Codex", "1.0", t["v1"]), ("OpenAI.Codex", "3.0", t["gone"]),
            ("Other", "9.0", t["v2"]), ("openai.codex", "2.0", t["v2"]),
        ], t["appdata"], t["user"]);
        Assert.Equal(t["v2"], install!.InstallLocation);
        Assert.Null(ChatGPTInstall.Choose([("Other", "1.0", t["v1"])]));

        // CodexHome and DataDirectory are expected as environment variables in this order, with
        // CODEX_SPARKLE_ENABLED set to false.
        var env = ChatGPTInstall.LaunchEnvironment(new Profile { CodexHome = "H", DataDirectory = "D" });
        Assert.Equal(new[] { ("CODEX_HOME", "H"), ("CODEX_ELECTRON_USER_DATA_PATH", "D"), ("CODEX_SPARKLE_ENABLED", "false") }, env);
    }
}
