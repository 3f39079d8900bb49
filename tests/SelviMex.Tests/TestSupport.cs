using System.Collections.Concurrent;
using SelviMex.Ui.Services;

namespace SelviMex.Tests;

/// <summary>A fresh folder under the system temp folder, deleted afterwards.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance gets its own new folder, so tests can't see each other's files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("selvimex-").FullName;

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    /// <summary>Creates a file (and its folder) with some text; returns its path.</summary>
    public string File(string relative, string text = "data")
    {
        string path = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // A folder that can't be removed yet is left behind instead of failing the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

public static class Poll
{
    /// <summary>Waits for the engine's thread to bring <paramref name="condition"/> about.</summary>
    public static void Until(Func<bool> condition, string what)
    {
        // The condition is checked before any sleep, so one that already holds returns at once.
        // After that it is checked every 50 ms for up to 20 s.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for: " + what);
            Thread.Sleep(50);
        }
    }
}

public sealed class RecordingNotifier : IUiNotifier
{
    public ConcurrentQueue<string> Messages { get; } = new();

    /// <summary>
    /// The title is dropped; tests compare message text only.
    /// </summary>
    public void Show(string title, string message) => Messages.Enqueue(message);
}
