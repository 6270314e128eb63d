using System.IO;

namespace SessionsPro.Core;

/// <summary>Imports an existing ChatGPT / Codex setup into a Sessions Pro profile.</summary>
public static class ChatGPTImporter
{
    /// <summary>Contents that never come across: another Electron instance's live IPC
    /// handles.</summary>
    private static readonly HashSet<string> CodexHomeSkippedFolders =
        new(StringComparer.OrdinalIgnoreCase) { "ipc" };

    /// <summary>The completed import, and the rough edges it found along the way.</summary>
    public sealed record Result(int Files, long Bytes, IReadOnlyList<string> Warnings);

    /// <summary>Whether a codex home directory (~/.codex) holds importable content.</summary>
    public static bool HasImportableCodexHome(string dir) =>
        File.Exists(Path.Combine(dir, "auth.json")) || File.Exists(Path.Combine(dir, "config.toml"));

    /// <summary>Whether a browser data directory (Electron "Codex" folder) holds content.</summary>
    public static bool HasImportableBrowserData(string dir) => File.Exists(Path.Combine(dir, "Local State"));

    /// <summary>
    /// True when either source has content; Import refuses only when both are empty.
    /// </summary>
    public static bool HasImportableData(string codexHome, string browserData) =>
        HasImportableCodexHome(codexHome) || HasImportableBrowserData(browserData);

    /// <summary>Copies the existing setup into the given destinations, while ChatGPT is closed.
    /// Throws <see cref="InvalidOperationException"/> if there is nothing to import.</summary>
    public static Result Import(string codexHome, string browserData, string toCodexHome,
        string toBrowserData, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var hasCodex = HasImportableCodexHome(codexHome);
        var hasBrowser = HasImportableBrowserData(browserData);
        if (!hasCodex && !hasBrowser)
            throw new InvalidOperationException("No ChatGPT or Codex data was found to import.");

        // Sizes are measured first so the two copies can share one progress scale: the home fills
        // 0 to homeSize/total, the browser data the rest.
        var homeSize = hasCodex
            ? DataMigration.Size(codexHome, CodexHomeSkippedFolders) : 0L;
        var browserSize = hasBrowser ? DataMigration.Size(browserData, null, true) : 0L;
        // Clamped to 1 so an empty source never divides by zero; with 0 bytes in all, progress
        // jumps straight to 1 at the end.
        var total = Math.Max(1d, homeSize + browserSize);
        var files = 0;
        long bytes = 0;
        var warnings = new List<string>();

        try
        {
            if (hasCodex)
            {
                // Each copy reports 0 to 1; with homeSize 30 and browserSize 70, the home's 0.5
                // becomes 0.15 overall.
                var r = DataMigration.Copy(codexHome, toCodexHome,
                    progress == null ? null : new Relay(v => progress.Report(v * homeSize / total)),
                    cancel, CodexHomeSkippedFolders);
                files += r.Files;
                bytes += r.Bytes;
                // The copy still points at the source home; rewire it so neither shares the other.
                warnings.AddRange(CodexHomeRelocator.Relocate(toCodexHome, Path.GetFullPath(codexHome)));
            }

            if (hasBrowser)
            {
                // Reparse points are copied here but excluded from the size count only as
                // DataMigration decides; the offset homeSize keeps this half after the first.
                var r = DataMigration.Copy(browserData, toBrowserData,
                    progress == null ? null : new Relay(v => progress.Report((homeSize + v * browserSize) / total)),
                    cancel, includeReparsePoints: true);
                files += r.Files;
                bytes += r.Bytes;
            }
        }
        catch
        {
            // Any failure, cancellation included, removes both destinations so a half-made profile
            // is never left behind; the exception still propagates.
            TryDelete(toCodexHome);
            TryDelete(toBrowserData);
            throw;
        }

        progress?.Report(1);
        return new Result(files, bytes, warnings);
    }

    /// <summary>Passes each report on at once, on the copying thread. A <see cref="Progress{T}"/>
    /// would post it instead, so reports could land out of order and after the final 1.</summary>
    private sealed class Relay(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    private static void TryDelete(string dir)
    {
        // Best effort: a locked or denied folder is left in place rather than masking the original
        // exception.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
