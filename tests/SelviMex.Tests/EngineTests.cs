/*
 * Drives a real RuleEngine over a temp folder and checks its effects on disk and in the history
 * store: moves and previews, conflict policies, chained actions, the watcher, pausing on a missing
 * folder, the end of the trial, and recycling followed by undo. The rule, history and settings
 * stores are made in the constructor, all pointing into a "data" subfolder. The engine is built
 * only on first use of Engine, so a test can save rules or settings before the engine reads them.
 * Status events and notify messages arrive from the engine's thread into concurrent queues. Tests
 * wait on them with Poll.Until before asserting.
 */
using System.Collections.Concurrent;
using SelviMex.Core;
using SelviMex.Core.Rules;
using SelviMex.Infrastructure.Engine;
using SelviMex.Infrastructure.History;
using SelviMex.Infrastructure.Licensing;
using SelviMex.Infrastructure.Persistence;

namespace SelviMex.Tests;

public sealed class EngineTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly RuleStore _rules;
    private readonly HistoryStore _history;
    private readonly SettingsStore _settings;
    /// <summary>
    /// Concurrent because Status is raised on the engine's thread while the test thread counts the
    /// queue through Count.
    /// </summary>
    private readonly ConcurrentQueue<StatusEvent> _events = new();
    private readonly ConcurrentQueue<string> _notes = new();
    /// <summary>
    /// Stays null until the Engine property is first read; Dispose copes with that.
    /// </summary>
    private RuleEngine? _engine;

    public EngineTests()
    {
        _rules = new RuleStore(_dir.Path("data", "rules.json"));
        _history = new HistoryStore(_dir.Path("data", "history.json"));
        _settings = new SettingsStore(_dir.Path("data", "settings.json"));
    }

    // Joined as App.Compose joins it.
    private RuleEngine Engine => _engine ??= Start();

    /// <summary>
    /// The notify callback records "rule: message"; since the Rule helper names each rule after its
    /// pattern, a NotifyAction on the "*.pdf" rule shows up as "*.pdf: filed".
    /// </summary>
    private RuleEngine Start()
    {
        var engine = new RuleEngine(_rules, _history, new TrialGate(_settings, new LicenseServerStandIn()),
            new RecycleBin(_dir.Path("data", "Recycle Bin")), (rule, message) => _notes.Enqueue(rule + ": " + message));
        // Subscribed before anything calls TidyNowAll or ReloadRules, so no status event is lost.
        engine.Status += _events.Enqueue;
        return engine;
    }

    public void Dispose()
    {
        // The engine is disposed before the temp folder it works in is deleted.
        _engine?.Dispose();
        _dir.Dispose();
    }

    /// <summary>
    /// Gives each rule its argument index as Order, so rules are evaluated in the order passed. The
    /// folder is appended to whatever the store already holds, so calling Watch twice keeps both
    /// folders. Returns the folder so a test can compare its Id and Path.
    /// </summary>
    private MonitoredFolder Watch(string folder, params Rule[] rules)
    {
        var watched = new MonitoredFolder { Path = _dir.Path(folder) };
        for (int i = 0; i < rules.Length; i++)
        {
            rules[i].Order = i;
            watched.Rules.Add(rules[i]);
        }
        _rules.Save([.. _rules.LoadOrDefault(RuleStore.Default()), watched]);
        return watched;
    }

    /// <summary>
    /// Builds a rule with a single NameCondition; the rule's name is its pattern.
    /// </summary>
    private static Rule Rule(string pattern, RuleMode mode, params RuleAction[] actions) => new()
    {
        Name = pattern, Mode = mode, Conditions = { new NameCondition { Pattern = pattern } }, Actions = [.. actions],
    };

    private int Count(StatusKind kind) => _events.Count(e => e.Kind == kind);

    /// <summary>
    /// Counts refresh events first and waits for that count to grow, so this also works after
    /// earlier runs raised their own. QueryPageFiltered returns rows newest first; reversing gives
    /// oldest first.
    /// </summary>
    private IReadOnlyList<HistoryRow> TidyAndWait()
    {
        int before = Count(StatusKind.HistoryRefreshNeeded);
        Engine.TidyNowAll();
        Poll.Until(() => Count(StatusKind.HistoryRefreshNeeded) > before, "the run's history");
        return _history.QueryPageFiltered(0, 100, null, null).Reverse().ToList();
    }

    [Fact]
    public void TidyNow_carries_out_execute_rules_and_only_logs_preview_rules()
    {
        _dir.File("in/a.pdf");
        _dir.File("in/b.txt");
        _dir.File("in/c.jpg");
        Watch("in",
            Rule("*.pdf", RuleMode.Execute, new MoveAction { TargetFolder = _dir.Path("pdfs") }, new NotifyAction { Message = "filed" }),
            Rule("*.txt", RuleMode.Preview, new MoveAction { TargetFolder = _dir.Path("texts") }));

        // TidyNowAll returns the paths of the folders it queued, here only the one watched.
        Assert.Equal([_dir.Path("in")], Engine.TidyNowAll());
        // The run's actions all finish before one refresh event is raised; the asserts below rely
        // on that.
        Poll.Until(() => Count(StatusKind.HistoryRefreshNeeded) == 1, "the run's history");

        Assert.True(File.Exists(_dir.Path("pdfs", "a.pdf")));
        Assert.False(File.Exists(_dir.Path("in", "a.pdf")));
        Assert.True(File.Exists(_dir.Path("in", "b.txt")));
        // The preview rule logged its move but created no target folder.
        Assert.False(Directory.Exists(_dir.Path("texts")));
        Assert.Equal(["*.pdf: filed"], _notes);
        var rows = _history.QueryPageFiltered(0, 10, null, null).OrderBy(r => r.Id).ToList();
        Assert.Single(rows.Select(r => r.RunId).Distinct());
        // By Id: the executed move with its real destination, the notify with no destination, then
        // the preview move logged as DryRun with the destination it would have used. c.jpg matches
        // neither rule and leaves no row.
        Assert.Equal(
            [(ActionType.Move, Outcomes.Ok, _dir.Path("pdfs", "a.pdf")), (ActionType.Notify, Outcomes.Ok, null), (ActionType.Move, Outcomes.DryRun, _dir.Path("texts", "b.txt"))],
            rows.Select(r => (r.ActionType, r.Outcome, r.DestinationPath)));
    }

    [Fact]
    public void Conflicts_skip_or_number_and_a_chain_follows_the_file()
    {
        _dir.File("in/a.pdf", "new a");
        _dir.File("in/b.pdf", "new b");
        _dir.File("in/c.txt", "c");
        _dir.File("out/a.pdf", "old a");
        _dir.File("out/b.pdf", "old b");
        _dir.File("out/d.doc", "already filed");
        Watch("in",
            Rule("a*", RuleMode.Execute, new MoveAction { TargetFolder = _dir.Path("out"), Conflict = ConflictPolicy.Skip }),
            Rule("b*", RuleMode.Execute, new MoveAction { TargetFolder = _dir.Path("out"), Conflict = ConflictPolicy.AppendNumber }),
            Rule("c*", RuleMode.Execute, new RenameAction { Pattern = "{name}-renamed{ext}" }, new MoveAction { TargetFolder = _dir.Path("out") }));
        // A second watched folder whose rule targets the folder the file already sits in.
        Watch("out", Rule("*.doc", RuleMode.Execute, new MoveAction { TargetFolder = _dir.Path("out") }));

        var rows = TidyAndWait();

        Assert.Equal("new a", File.ReadAllText(_dir.Path("in", "a.pdf")));
        Assert.Equal("old a", File.ReadAllText(_dir.Path("out", "a.pdf")));
        Assert.Equal("new b", File.ReadAllText(_dir.Path("out", "b (1).pdf")));
        Assert.Equal("c", File.ReadAllText(_dir.Path("out", "c-renamed.txt")));
        // Four rows in all: only a.pdf's move is Skipped (its target exists and the policy is
        // Skip); b.pdf's numbered move and c.txt's rename and move are Ok.
        Assert.Equal(
            [Outcomes.Skipped, Outcomes.Ok, Outcomes.Ok, Outcomes.Ok],
            rows.OrderBy(r => r.SourcePath).ThenBy(r => r.Id).Select(r => r.Outcome));
        // The chain's move starts from the renamed path, so each action works on where the
        // previous one left the file.
        Assert.Equal(_dir.Path("in", "c-renamed.txt"), rows.Single(r => r.DestinationPath == _dir.Path("out", "c-renamed.txt")).SourcePath);
        Assert.DoesNotContain(rows, r => r.SourcePath.EndsWith("d.doc")); // already in its target folder: left alone
    }

    [Fact]
    public void The_watcher_takes_new_files_but_not_the_engines_own_output()
    {
        _dir.File("in/seed.txt");
        Watch("in", Rule("*.txt", RuleMode.Execute, new RenameAction { Pattern = "{name}-x{ext}" }));
        // ReloadRules sets up the watchers before the tidy, so seed-x.txt is created while the
        // folder is watched.
        Engine.ReloadRules();
        TidyAndWait(); // runs after the watchers are set up: seed-x.txt is written while they watch

        _dir.File("in/dropped.txt");
        // Two refresh events: one for the tidy, one for the run the watcher starts for
        // dropped.txt.
        Poll.Until(() => File.Exists(_dir.Path("in", "dropped-x.txt")) && Count(StatusKind.HistoryRefreshNeeded) == 2, "the dropped file's run");

        // Neither renamed file was picked up again, so no "-x-x" name and only the two history
        // rows.
        Assert.Equal(["dropped-x.txt", "seed-x.txt"], Directory.GetFiles(_dir.Path("in")).Select(Path.GetFileName).Order());
        Assert.Equal(2, _history.QueryPageFiltered(0, 10, null, null).Count);
    }

    [Fact]
    public void A_missing_folder_pauses_once_and_resumes_when_found()
    {
        MonitoredFolder folder = Watch("later", Rule("*.txt", RuleMode.Execute, new RenameAction { Pattern = "{name}-x{ext}" }));
        // Reloading twice on a folder that is still missing must report the pause only once.
        Engine.ReloadRules();
        Engine.ReloadRules();
        Poll.Until(() => Count(StatusKind.StoragePausedLine) == 1, "the pause");
        // Tidying a paused folder raises no further pause; the final sequence check confirms it.
        Engine.TidyNowAll();

        Directory.CreateDirectory(folder.Path);
        // A reload after the folder exists raises Resumed.
        Engine.ReloadRules();
        Poll.Until(() => Count(StatusKind.Resumed) == 1, "the resume");

        // Gone and back while the engine runs: noticed with no call, and watched again.
        Directory.Delete(folder.Path);
        // The deletion is noticed without any call from the test.
        Poll.Until(() => Count(StatusKind.StoragePausedLine) == 2, "the deleted folder's pause");
        Directory.CreateDirectory(folder.Path);
        Poll.Until(() => Count(StatusKind.Resumed) == 2, "the resume of the folder made again");
        _dir.File("later/dropped.txt");
        Poll.Until(() => File.Exists(_dir.Path("later", "dropped-x.txt")), "the dropped file's run");

        var paused = new StatusEvent(StatusKind.StoragePausedLine, folder.Id, folder.Path);
        var resumed = new StatusEvent(StatusKind.Resumed, folder.Id, folder.Path);
        // StatusEvent values are compared by value; the full sequence, refresh events aside, is
        // exactly pause, resume, pause, resume.
        Assert.Equal([paused, resumed, paused, resumed], _events.Where(e => e.Kind != StatusKind.HistoryRefreshNeeded));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // settings with the trial start cleared: no first start, so no new trial
    public void After_the_trial_no_rule_runs(bool startRecorded)
    {
        // Either a start TrialDays + 1 days ago, or Initialized with no start recorded; both must
        // count as expired rather than starting a new trial.
        _settings.Save(new Settings { Initialized = true, TrialStartedUtc = startRecorded ? DateTime.UtcNow.AddDays(-(TrialGate.TrialDays + 1)) : null });
        _dir.File("in/a.pdf");
        Watch("in", Rule("*", RuleMode.Execute, new MoveAction { TargetFolder = _dir.Path("out") }));

        Engine.TidyNowAll();
        Poll.Until(() => Count(StatusKind.TrialExpired) == 1, "the trial notice");

        // The file stays put and no history row is written.
        Assert.True(File.Exists(_dir.Path("in", "a.pdf")));
        Assert.Empty(_history.QueryPageFiltered(0, 10, null, null));
    }

    [Fact]
    public void A_recycled_file_comes_back_with_undo()
    {
        _dir.File("in/old.log", "log");
        // The bin already holds a file named old.log, so the recycled one must take a free name.
        _dir.File("data/Recycle Bin/old.log", "recycled earlier");
        Watch("in", Rule("*.log", RuleMode.Execute, new RecycleAction()));

        HistoryRow row = Assert.Single(TidyAndWait());
        // FirstFreePath numbers the clash: old.log is taken, so the file lands as "old (1).log".
        Assert.Equal(_dir.Path("data", "Recycle Bin", "old (1).log"), row.DestinationPath);
        Assert.False(File.Exists(_dir.Path("in", "old.log")));

        // The recycle row stores where the file went, so undo moves it back to its source.
        Assert.Equal(UndoResult.Restored, new UndoService(_history).UndoSingle(row.Id));
        Assert.Equal("log", File.ReadAllText(_dir.Path("in", "old.log")));
    }
}
