namespace SessionsPro.Core;

/// <summary>
/// Replaces a file whole, so a reader sees the old text or the new one and never half of either.
/// </summary>
public static class AtomicFile
{
    /// <summary>Writes a temporary file beside <paramref name="path"/> and moves it over the target,
    /// creating the folder when it is missing.</summary>
    public static void WriteAllText(string path, string text)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        // Beside the target, so the move stays on one volume and is a rename.
        var temp = Path.Combine(folder, Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
