/*
 * Checks UndoService and HistoryStore against a history JSON file in a temp folder, plus a save
 * and reload through RuleStore. Rows are written directly with Append, so undo is exercised apart
 * from the engine. The store assigns ids in append order starting at 1, which is why tests refer
 * to rows 1, 2, 3 and 5. Covered: undo moving files back and marking rows Undone or UndoFailed on
 * disk, refusing rows that changed nothing, undoing a whole run newest first, and paging with
 * folder and rule filters.
 */
using SelviMex.Core;
using SelviMex.Core.Rules;
using SelviMex.Infrastructure.History;
using SelviMex.Infrastructure.Persistence;

namespace SelviMex.Tests;

public class HistoryAndStoreTests
{
    /// <summary>
    /// Builds a history row stamped with the current time; the outcome defaults to Ok.
    /// </summary>
    private static HistoryRow Done(string runId, ActionType type, string source, string? destination, string outcome = Outcomes.Ok) => new()
    {
        RunId = runId, TimeUtc = DateTime.UtcNow, ActionType = type, SourcePath = source, DestinationPath = destination, Outcome = outcome,
    };

    [Fact]
    public void Undo_of_a_move_brings_the_file_back_once()
    {
        using var dir = new TempDir();
        var history = new HistoryStore(dir.Path("history.json"));
        string moved = dir.File("out/a.pdf", "A");
        history.Append([Done("r1", ActionType.Move, dir.Path("in", "a.pdf"), moved)]);
        var undo = new UndoService(history);
        // The store assigns the id on Append, so it is read back here.
        long id = history.QueryPageFiltered(0, 10, null, null)[0].Id;

        Assert.Equal(UndoResult.Restored, undo.UndoSingle(id));
        Assert.Equal("A", File.ReadAllText(dir.Path("in", "a.pdf")));
        Assert.False(File.Exists(moved));
        // A fresh store reading the same file proves the Undone outcome was written to disk.
        Assert.Equal(Outcomes.Undone, new HistoryStore(dir.Path("history.json")).Find(id)!.Outcome); // recorded on disk
        // A second undo of the same row changes nothing; an unknown id yields NotFound.
        Assert.Equal(UndoResult.AlreadyUndone, undo.UndoSingle(id));
        Assert.Equal(UndoResult.NotFound, undo.UndoSingle(999));
    }

    [Fact]
    public void Undo_overwrites_nothing_and_only_acts_on_rows_that_did_something()
    {
        using var dir = new TempDir();
        var history = new HistoryStore(dir.Path("history.json"));
        string original = dir.File("in/a.pdf", "new file");
        string moved = dir.File("out/a.pdf", "moved file");
        string copy = dir.File("copies/b.pdf", "copy");
        string copySource = dir.File("in/b.pdf", "source");
        history.Append(
        [
            Done("r1", ActionType.Move, original, moved),
            Done("r1", ActionType.Copy, copySource, copy),
            Done("r1", ActionType.Move, dir.Path("in", "c.pdf"), dir.Path("out", "c.pdf"), Outcomes.DryRun),
        ]);
        var undo = new UndoService(history);

        // Moving a.pdf back would land on in/a.pdf, which already exists, so the undo fails and
        // both files keep their text.
        Assert.Equal(UndoResult.Failed, undo.UndoSingle(1));
        Assert.Equal("new file", File.ReadAllText(original));
        Assert.Equal("moved file", File.ReadAllText(moved));
        HistoryRow failed = history.Find(1)!;
        Assert.Equal(Outcomes.UndoFailed, failed.Outcome);
        // The failure is recorded on the row, with the reason in Detail.
        Assert.Contains("taken", failed.Detail);

        // Undoing a copy deletes the copy and leaves the source file.
        Assert.Equal(UndoResult.Restored, undo.UndoSingle(2));
        Assert.False(File.Exists(copy));
        Assert.True(File.Exists(copySource));

        // A DryRun row moved nothing, so there is nothing to undo and it reads as NotFound.
        Assert.Equal(UndoResult.NotFound, undo.UndoSingle(3));
    }

    [Fact]
    public void UndoRun_undoes_a_chain_newest_first_and_counts()
    {
        using var dir = new TempDir();
        var history = new HistoryStore(dir.Path("history.json"));
        string renamed = dir.Path("in", "b.txt");
        string final = dir.File("out/b.txt", "B");
        string gone = dir.Path("out", "gone.txt");
        history.Append(
        [
            Done("run", ActionType.Rename, dir.Path("in", "a.txt"), renamed),
            Done("run", ActionType.Move, renamed, final),
            Done("run", ActionType.Move, dir.Path("in", "gone.txt"), gone),
            Done("run", ActionType.Notify, renamed, null),
            Done("other", ActionType.Move, dir.Path("x"), dir.Path("y")),
        ]);

        // Undone newest first: out/b.txt moves back to in/b.txt, then that is renamed back to
        // in/a.txt. The gone.txt move cannot be undone because its file is missing. The pair
        // counts the two undone rows and that one failure. The notify row is not counted, and row
        // 5, in another run, keeps Ok.
        Assert.Equal((2, 1), new UndoService(history).UndoRun("run"));
        Assert.Equal("B", File.ReadAllText(dir.Path("in", "a.txt")));
        Assert.Equal(Outcomes.Ok, history.Find(5)!.Outcome);
    }

    [Fact]
    public void QueryPageFiltered_pages_newest_first_within_the_filters()
    {
        using var dir = new TempDir();
        var history = new HistoryStore(dir.Path("history.json"));
        Guid folderA = Guid.NewGuid(), folderB = Guid.NewGuid(), ruleA = Guid.NewGuid();
        // Five rows f1 to f5: odd numbers in folderA, even in folderB; only f1 and f2 carry ruleA.
        history.Append(Enumerable.Range(1, 5).Select(i => new HistoryRow
        {
            RunId = "r", SourcePath = "f" + i, FolderId = i % 2 == 0 ? folderB : folderA, RuleId = i <= 2 ? ruleA : Guid.NewGuid(),
        }));

        // Newest first gives f5, f4, f3, f2, f1. The first argument skips one row and the second
        // takes two, which gives f4, f3.
        Assert.Equal(["f4", "f3"], history.QueryPageFiltered(1, 2, null, null).Select(r => r.SourcePath));
        // Filters are passed as Guid strings; folderA holds the odd rows, newest first.
        Assert.Equal(["f5", "f3", "f1"], history.QueryPageFiltered(0, 10, folderA.ToString(), null).Select(r => r.SourcePath));
        // Both filters together: f2 has ruleA but sits in folderB, so only f1 is left.
        Assert.Equal(["f1"], history.QueryPageFiltered(0, 10, folderA.ToString(), ruleA.ToString()).Select(r => r.SourcePath));
    }

    [Fact]
    public void RuleStore_reads_back_folders_with_every_condition_and_action_kind()
    {
        using var dir = new TempDir();
        var store = new RuleStore(dir.Path("data", "rules.json"));
        // Before any save, loading gives an empty list.
        Assert.Empty(store.LoadOrDefault(RuleStore.Default()));

        // Every flag is set away from what a new object holds, so the reload must really read each
        // one.
        var folder = new MonitoredFolder { Path = "/home/me/Downloads", Recursive = true, Enabled = false };
        folder.Rules.Add(new Rule
        {
            Name = "All kinds", FolderId = folder.Id, Mode = RuleMode.Execute, Order = 2, StopOnMatch = false, Enabled = false,
            Conditions = { new NameCondition { Pattern = "a*" }, new ExtensionCondition { Extensions = [".pdf"] }, new SizeCondition { Bytes = 5 }, new AgeCondition { Days = 1, OlderThan = true } },
            Actions = { new MoveAction { TargetFolder = "/m" }, new CopyAction { TargetFolder = "/c", Conflict = ConflictPolicy.Skip }, new RenameAction { Pattern = "{n}" }, new RecycleAction(), new NotifyAction { Message = "hi" } },
        });
        store.Save([folder]);

        MonitoredFolder loaded = Assert.Single(store.LoadOrDefault(RuleStore.Default()));
        Assert.Equal((folder.Id, folder.Path, true, false), (loaded.Id, loaded.Path, loaded.Recursive, loaded.Enabled));
        Rule rule = Assert.Single(loaded.Rules);
        Rule original = folder.Rules[0];
        Assert.Equal((original.Id, original.FolderId, original.Name, RuleMode.Execute, 2, false, false),
            (rule.Id, rule.FolderId, rule.Name, rule.Mode, rule.Order, rule.StopOnMatch, rule.Enabled));
        // Actions compare equal element by element after the round trip.
        Assert.Equal(original.Actions, rule.Actions);
        // The ExtensionCondition is left out here and checked by its list's contents below, still
        // at index 1.
        Assert.Equal(original.Conditions.Where(c => c is not ExtensionCondition), rule.Conditions.Where(c => c is not ExtensionCondition));
        Assert.Equal([".pdf"], Assert.IsType<ExtensionCondition>(rule.Conditions[1]).Extensions);
    }
}
