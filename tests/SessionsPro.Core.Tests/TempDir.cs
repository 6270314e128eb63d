namespace SessionsPro.Core.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("sessionspro-").FullName;

    public string this[string relative] => Path.Combine(Root, relative);

    /// <summary>Writes a file under the folder, creating its parents, and returns its full path.</summary>
    public string Write(string relative, string text)
    {
        var path = this[relative];
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
