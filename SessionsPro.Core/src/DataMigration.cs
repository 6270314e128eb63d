using System.Linq;

namespace SessionsPro.Core;

/// <summary>
/// Copies the running Claude’s data folder into a profile folder. Caches, logs and lock
/// files are skipped and reparse points aren’t followed. Migration is additive: it copies,
/// never deletes or writes into the source.
/// </summary>
public static class DataMigration
{
    public readonly record struct Result(int Files, long Bytes);

    public static Result Copy(string source, string destination, System.IProgress<double> progress = null, System.Threading.CancellationToken cancel = default) {
        if (!System.IO.Directory.Exists(source))
            throw new System.IO.DirectoryNotFoundException($"Claude’s data folder wasn’t found ({source}).");
        if (System.IO.Directory.Exists(destination)
            && System.IO.Directory.EnumerateFileSystemEntries(destination).Any())
            throw new System.IO.IOException($"The profile folder already has files in it ({destination}).");

        // List everything first; if any folder can't be read, nothing is copied.
        var unreadable = new System.Collections.Generic.List<string>();
        var files = Enumerate(source, unreadable).ToList();
        if (unreadable.Count > 0)
            throw new System.IO.IOException("Some of Claude’s data couldn’t be read, so nothing was copied: "
              + string.Join(", ", unreadable.Take(3).Select(d => System.IO.Path.GetRelativePath(source, d)))
              + (unreadable.Count > 3 ? "…" : "") + ". Quit Claude and try again; your current Claude is unchanged.");

        var total = System.Math.Max(1L, files.Sum(f => f.Length));
        long copied = 0;
        foreach (var f in files) {
            cancel.ThrowIfCancellationRequested();
            var rel = System.IO.Path.GetRelativePath(source, f.FullName);
            var target = System.IO.Path.Combine(destination, rel);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            CopyShared(f.FullName, target);
            copied += f.Length;
            progress?.Report((double)copied / total);
        }
        return new Result(files.Count, copied);
    }

    /// <summary>The total size of the files <see cref="Copy"/> would copy (0 when the source is missing;
    /// folders that can’t be read are left out).</summary>
    public static long Size(string source) {
        return System.IO.Directory.Exists(source)
          ? Enumerate(source, new()).Sum(f => f.Length) : 0;
    }

    /// <summary>
    /// The files under <paramref name="root"/>, without the skipped folders and files and without
    /// following reparse points. Folders that can’t be listed are added to <paramref name="unreadable"/>.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.IO.FileInfo> Enumerate(string root, System.Collections.Generic.List<string> unreadable) {
        var stack = new System.Collections.Generic.Stack<System.IO.DirectoryInfo>();
        stack.Push(new System.IO.DirectoryInfo(root));
        while (stack.Count > 0) {
            var dir = stack.Pop();
            System.IO.FileSystemInfo[] entries;
            try {
                entries = dir.GetFileSystemInfos();
            } catch (System.Exception ex) when (ex is System.UnauthorizedAccessException or System.IO.IOException) {
                unreadable.Add(dir.FullName);
                continue;
            }
            foreach (var e in entries) {
                if (e.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)) continue;
                if (e is System.IO.DirectoryInfo d) {
                    if (!SkippedFolders.Contains(d.Name)) stack.Push(d);
                } else if (e is System.IO.FileInfo f && !SkippedFiles.Contains(f.Name)) yield return f;
            }
        }
    }

    /// <summary>Copies one file while other processes may keep reading, writing or deleting it,
    /// and keeps its last-write time.</summary>
    private static void CopyShared(string from, string to) {
        using var src = new System.IO.FileStream(from, System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
        using var dst = new System.IO.FileStream(to, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write);
        src.CopyTo(dst);
        dst.Flush();
        System.IO.File.SetLastWriteTimeUtc(to, System.IO.File.GetLastWriteTimeUtc(from));
    }

    public static readonly System.Collections.Generic.HashSet<string> SkippedFolders =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) {"Cache", "Code Cache", "GPUCache", "DawnGraphiteCache", "DawnWebGPUCache",
            "Crashpad", "logs", "ShaderCache", "GrShaderCache"};

    public static readonly System.Collections.Generic.HashSet<string> SkippedFiles =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) {"lockfile", "SingletonLock", "SingletonCookie", "SingletonSocket"};
}
