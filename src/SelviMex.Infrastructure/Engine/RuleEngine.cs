using System.Collections.Concurrent;
using SelviMex.Core;
using SelviMex.Core.Rules;
using SelviMex.Infrastructure.History;
using SelviMex.Infrastructure.Licensing;
using SelviMex.Infrastructure.Persistence;

namespace SelviMex.Infrastructure.Engine;

/// <summary>
/// Watches the enabled folders and carries out their rules on a thread of its own. New and changed
/// files wait until their events have settled; each run's rows go to the history under one RunId.
/// </summary>
public sealed class RuleEngine : IEngineControl, IDisposable
{
    /// <summary>A file is taken once no event came for it for this long.</summary>
    public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(1);

    // Events for a path SelviMex itself just wrote (the engine or an undo) are its own output, not a new file.
    private static readonly TimeSpan OwnOutputWindow = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How long the loop waits for a job before checking settled files. A quiet file is therefore
    /// taken within roughly SettleTime plus this.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(200);
    // A watched folder going away raises no watcher event on every system: how often to look.
    private static readonly TimeSpan FolderCheck = TimeSpan.FromSeconds(2);

    private readonly RuleStore _ruleStore;
    private readonly HistoryStore _history;
    private readonly ITrialGate _trialGate;
    private readonly RecycleBin _recycleBin;
    private readonly Action<string, string> _notify;
    /// <summary>
    /// Every queued job runs on the engine thread, so the engine-thread fields below need no lock.
    /// </summary>
    private readonly BlockingCollection<Action> _work = new();

    // Engine thread only.
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly HashSet<Guid> _paused = new();
    /// <summary>
    /// Existed records whether the folder was there at the last Watch; CheckFolders compares
    /// against it.
    /// </summary>
    private List<(MonitoredFolder Folder, bool Existed)> _watched = new();
    /// <summary>
    /// Starting at the default value makes the first loop pass check folders at once.
    /// </summary>
    private DateTime _folderCheckUtc;

    // Filled by the watchers' threads: both under lock (_pending).
    private readonly Dictionary<string, (MonitoredFolder Folder, DateTime LastEventUtc)> _pending = new();
    /// <summary>
    /// Maps a path to when it was announced; RunSettled drops entries older than OwnOutputWindow.
    /// </summary>
    private readonly Dictionary<string, DateTime> _ownOutput = new();

    public event Action<StatusEvent>? Status;

    /// <param name="notify">Shows a Notify action's message: (rule name, message).</param>
    public RuleEngine(RuleStore ruleStore, HistoryStore history, ITrialGate trialGate, RecycleBin recycleBin,
        Action<string, string> notify)
    {
        _ruleStore = ruleStore ?? throw new ArgumentNullException(nameof(ruleStore));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _trialGate = trialGate ?? throw new ArgumentNullException(nameof(trialGate));
        _recycleBin = recycleBin ?? throw new ArgumentNullException(nameof(recycleBin));
        _notify = notify ?? throw new ArgumentNullException(nameof(notify));
        // Nothing is watched until ReloadRules queues Watch. As a background thread, it doesn't
        // keep the process alive.
        new Thread(Loop) { IsBackground = true, Name = "SelviMex engine" }.Start();
    }

    /// <summary>
    /// Queued, not run here, so the watcher and pause lists are touched only on the engine thread.
    /// </summary>
    public void ReloadRules() => _work.Add(Watch);

    public IReadOnlyList<string> TidyNowAll()
    {
        // Read on the caller's thread so the paths can be returned at once. The job uses this
        // snapshot even if the rules change before it runs.
        List<MonitoredFolder> folders = EnabledFolders();
        _work.Add(() =>
        {
            if (_paused.Count > 0) Watch(); // a paused folder found again is resumed and watched again
            var files = new List<(MonitoredFolder, string)>();
            foreach (MonitoredFolder folder in folders)
            {
                // Present pauses a missing folder, which is skipped and reported once.
                if (Present(folder))
                    files.AddRange(Directory.EnumerateFiles(folder.Path, "*",
                        new EnumerationOptions { RecurseSubdirectories = folder.Recursive }).Select(path => (folder, path)));
            }
            // All files go into one Run, so they share one RunId and can be undone together.
            Run(files);
        });
        return folders.Select(f => f.Path).ToList();
    }

    /// <summary>A path SelviMex itself is about to write: its events for a while are not a new file.</summary>
    public void ExpectOwnOutput(string path)
    {
        lock (_pending) _ownOutput[path] = DateTime.UtcNow;
    }

    public void Dispose()
    {
        // A second Dispose returns without queuing anything.
        if (_work.IsAddingCompleted) return;
        // The watchers are disposed by the engine thread, which owns the list. Loop still runs
        // jobs already queued before IsCompleted turns true.
        _work.Add(() =>
        {
            foreach (FileSystemWatcher watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
        });
        _work.CompleteAdding();
    }

    /// <summary>The path of <paramref name="fileName"/> in the folder, numbered "name (n).ext" when taken.</summary>
    internal static string FirstFreePath(string folder, string fileName)
    {
        string name = Path.GetFileNameWithoutExtension(fileName), extension = Path.GetExtension(fileName);
        string path = Path.Combine(folder, fileName);
        // Example: with "a.txt" taken, tries "a (1).txt", then "a (2).txt". A directory of that
        // name counts as taken.
        for (int n = 1; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, $"{name} ({n}){extension}");
        return path;
    }

    private List<MonitoredFolder> EnabledFolders()
        => _ruleStore.LoadOrDefault(RuleStore.Default()).Where(f => f.Enabled).ToList();

    private void Loop()
    {
        while (!_work.IsCompleted)
        {
            try
            {
                // The timeout keeps settled files and folder checks moving when no jobs arrive.
                if (_work.TryTake(out Action? job, Poll)) job();
                RunSettled();
                if (DateTime.UtcNow - _folderCheckUtc >= FolderCheck) CheckFolders();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder changed under the engine (say, deleted mid-run): the next reload or event tries again.
            }
        }
    }

    private void Watch()
    {
        // The old watchers go first so a folder never has two live watchers.
        foreach (FileSystemWatcher old in _watchers) old.Dispose();
        _watchers.Clear();
        List<MonitoredFolder> folders = EnabledFolders();
        // Missing folders are recorded too, so CheckFolders notices when they return.
        _watched = folders.Select(f => (f, Directory.Exists(f.Path))).ToList();
        // A paused folder that was removed or disabled is no longer paused.
        foreach (Guid gone in _paused.Where(id => folders.All(f => f.Id != id)).ToList()) Resume(gone, "");
        foreach (MonitoredFolder folder in folders)
        {
            if (!Present(folder)) continue;
            try
            {
                // The constructor throws ArgumentException for a missing or invalid path; the
                // catch below turns that into a pause.
                var watcher = new FileSystemWatcher(folder.Path) { IncludeSubdirectories = folder.Recursive };
                // These handlers run on watcher threads and only record the path under the lock.
                watcher.Created += (_, e) => OnFileEvent(folder, e.FullPath);
                watcher.Changed += (_, e) => OnFileEvent(folder, e.FullPath);
                watcher.Renamed += (_, e) => OnFileEvent(folder, e.FullPath);
                // Raised on a watcher thread, for instance on buffer overflow. The handling is
                // queued because _watchers and _paused belong to the engine thread.
                watcher.Error += (_, _) => _work.Add(() =>
                {
                    watcher.Dispose();
                    _watchers.Remove(watcher);
                    Pause(folder);
                    int watched = _watched.FindIndex(w => w.Folder.Id == folder.Id);
                    if (watched >= 0) _watched[watched] = (folder, false); // so the folder check watches it anew
                });
                // Enabled only after every handler is attached.
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                // A folder that can't be watched is reported paused, like a missing one.
                Pause(folder);
            }
        }
    }

    // A folder that went away or came back since it was watched, or lost its watcher: watch anew, which pauses or resumes it.
    private void CheckFolders()
    {
        _folderCheckUtc = DateTime.UtcNow;
        // Example: a folder deleted after Watch has Existed true but no longer exists, so Watch
        // runs and pauses it.
        if (_watched.Any(w => Directory.Exists(w.Folder.Path) != w.Existed)) Watch();
    }

    // A missing folder is paused (once); a paused folder found again is resumed.
    private bool Present(MonitoredFolder folder)
    {
        if (!Directory.Exists(folder.Path))
        {
            Pause(folder);
            return false;
        }
        // Resume only for a paused folder, so Resumed is raised once.
        if (_paused.Contains(folder.Id)) Resume(folder.Id, folder.Path);
        return true;
    }

    private void Pause(MonitoredFolder folder)
    {
        // HashSet.Add returns false for an already-paused folder, so the status is raised only
        // once.
        if (_paused.Add(folder.Id)) Status?.Invoke(new StatusEvent(StatusKind.StoragePausedLine, folder.Id, folder.Path));
    }

    private void Resume(Guid folderId, string path)
    {
        _paused.Remove(folderId);
        Status?.Invoke(new StatusEvent(StatusKind.Resumed, folderId, path));
    }

    private void OnFileEvent(MonitoredFolder folder, string path)
    {
        lock (_pending)
        {
            // Events on announced paths are dropped entirely; they don't restart any timer.
            if (_ownOutput.TryGetValue(path, out DateTime written) && DateTime.UtcNow - written < OwnOutputWindow) return;
            // Each event restarts the path's timer, so a file still being written waits until it
            // has been quiet for SettleTime.
            _pending[path] = (folder, DateTime.UtcNow);
        }
    }

    private void RunSettled()
    {
        List<(MonitoredFolder, string)> settled;
        lock (_pending)
        {
            DateTime now = DateTime.UtcNow;
            // ToList before removing, since the dictionary can't change while it is being
            // enumerated.
            settled = _pending.Where(p => now - p.Value.LastEventUtc >= SettleTime).Select(p => (p.Value.Folder, p.Key)).ToList();
            foreach ((_, string path) in settled) _pending.Remove(path);
            // Expired announcements are pruned here so the map doesn't keep growing.
            foreach (string path in _ownOutput.Where(o => now - o.Value >= OwnOutputWindow).Select(o => o.Key).ToList())
                _ownOutput.Remove(path);
        }
        // Runs outside the lock, so watcher threads aren't blocked during file work.
        if (settled.Count > 0) Run(settled);
    }

    private void Run(List<(MonitoredFolder Folder, string Path)> files)
    {
        // Checked once per run, before any file is touched.
        if (_trialGate.IsExpired())
        {
            Status?.Invoke(new StatusEvent(StatusKind.TrialExpired));
            return;
        }

        // "N" gives 32 hex digits without hyphens.
        string runId = Guid.NewGuid().ToString("N");
        var rows = new List<HistoryRow>();
        foreach ((MonitoredFolder folder, string path) in files)
        {
            try
            {
                Process(folder, path, runId, rows);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file went away or can't be read before its rules ran: nothing was done to it.
            }
        }
        // A run where nothing applied logs nothing and raises no refresh.
        if (rows.Count == 0) return;
        // One Append per run means one save of the history file.
        _history.Append(rows);
        Status?.Invoke(new StatusEvent(StatusKind.HistoryRefreshNeeded));
    }

    private void Process(MonitoredFolder folder, string path, string runId, List<HistoryRow> rows)
    {
        // The settled path may be gone, or may be a directory, which File.Exists rejects.
        if (!File.Exists(path)) return;
        // One timestamp for the conditions and for every row of this file.
        DateTime nowUtc = DateTime.UtcNow;
        string current = path; // the chain follows the file
        // Conditions see the file as first found; actions from later rules act on `current`.
        foreach ((Rule rule, IReadOnlyList<PlannedAction> actions) in FolderRuleSet.EvaluateAll(folder.Rules, FileMeta.From(new FileInfo(path)), nowUtc))
        {
            foreach (PlannedAction action in actions)
            {
                // A null result adds no row and leaves `current` unchanged.
                if (Apply(rule, action, current) is not var (outcome, destination, detail)) continue;
                rows.Add(new HistoryRow
                {
                    RunId = runId, TimeUtc = nowUtc, FolderId = folder.Id, RuleId = rule.Id, RuleName = rule.Name,
                    ActionType = action.Type, SourcePath = current, DestinationPath = destination, Outcome = outcome, Detail = detail,
                });
                // Move, rename and recycle carry the chain to the new path; a copy leaves it on
                // the original. In preview, the chain follows the path the file would have.
                if (outcome != Outcomes.Skipped && destination is not null && action.Type != ActionType.Copy) current = destination;
            }
        }
    }

    // Carries one action out on the file at `current`, or for a preview rule only works out where it would go.
    // Null: the action leaves the file alone and logs nothing.
    private (string Outcome, string? Destination, string? Detail)? Apply(Rule rule, PlannedAction action, string current)
    {
        // Preview runs every check and collision test but changes no file.
        bool execute = rule.Mode == RuleMode.Execute;
        string done = execute ? Outcomes.Ok : Outcomes.DryRun;
        string name = Path.GetFileName(current);
        try
        {
            switch (action.Type)
            {
                case ActionType.Move or ActionType.Copy:
                    // Full path with no trailing separator, so "D:\Out\" compares equal to the
                    // directory of a file inside it.
                    string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(action.TargetFolder!));
                    // Case-insensitive. A file already in the target folder is left alone and
                    // nothing is logged.
                    if (string.Equals(Path.GetDirectoryName(current), folder, StringComparison.OrdinalIgnoreCase)) return null;
                    string target = Path.Combine(folder, name);
                    if (File.Exists(target) || Directory.Exists(target))
                    {
                        // The taken path is logged as destination. The Skipped outcome keeps the
                        // chain where it is.
                        if (action.Conflict == ConflictPolicy.Skip) return (Outcomes.Skipped, target, $"{name} is already in {folder}.");
                        // Example: with AppendNumber, "a.txt" lands as "a (1).txt".
                        target = FirstFreePath(folder, name);
                    }
                    if (execute)
                    {
                        // Creates the target folder on first use; this does nothing if it already
                        // exists.
                        Directory.CreateDirectory(folder);
                        // Announced before the move, so the watcher's events for the new file are
                        // ignored.
                        ExpectOwnOutput(target);
                        if (action.Type == ActionType.Move) File.Move(current, target);
                        else File.Copy(current, target);
                    }
                    return (done, target, null);

                case ActionType.Rename:
                    string directory = Path.GetDirectoryName(current)!;
                    // Probing uses the same file-or-directory test as the check below. In preview,
                    // the time comes from the original path, since `current` may not exist.
                    string renamed = Path.Combine(directory, RenameTokenRenderer.Render(action.RenamePattern!, name,
                        File.GetLastWriteTime(execute ? current : action.SourcePath), directory, p => File.Exists(p) || Directory.Exists(p)));
                    // Example: pattern "{name}{ext}" renders the file's own name, which exists, so
                    // the rename is logged as Skipped.
                    if (File.Exists(renamed) || Directory.Exists(renamed))
                        return (Outcomes.Skipped, renamed, $"{Path.GetFileName(renamed)} is taken.");
                    if (execute)
                    {
                        ExpectOwnOutput(renamed);
                        File.Move(current, renamed);
                    }
                    return (done, renamed, null);

                case ActionType.Recycle:
                    // A preview has no destination, so the chain stays on the file.
                    return execute ? (done, _recycleBin.Recycle(current), null) : (done, null, "Would go to the Recycle Bin.");

                default:
                    // In preview the message is logged but not shown.
                    if (execute) _notify(rule.Name, action.Message ?? "");
                    return (done, null, action.Message);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure has no destination, so later actions keep working on the same path.
            return (Outcomes.Failed, null, ex.Message);
        }
    }
}
