/*
 * Shapes history rows for the History page. HistoryRowItem flattens one HistoryRow into display
 * strings, an undo flag and a tooltip. HistoryRunGroup gathers a run's items under a header and
 * decides whether the whole run can be undone.
 */
using SelviMex.Core;
using SelviMex.Core.Rules;
using SelviMex.Infrastructure.History;

namespace SelviMex.Ui.ViewModels;

/// <summary>One choice of a history filter; a null Id means "all".</summary>
public sealed record HistoryFilterOption(string Label, string? Id);

/// <summary>One history row as the History page shows it.</summary>
public sealed class HistoryRowItem
{
    public HistoryRowItem(HistoryRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Id = row.Id;
        FileName = Path.GetFileName(row.SourcePath);
        // A row without a destination shows only its source; a move shows both, as in "a.txt →
        // Done\a.txt".
        FullPath = row.DestinationPath is null ? row.SourcePath : row.SourcePath + " → " + row.DestinationPath;
        // The time is converted to the machine's local zone and shown with a fixed year-month-day
        // pattern, whatever the culture.
        LocalTimeText = row.TimeUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        RuleName = row.RuleName;
        ActionType = row.ActionType.ToString();
        Outcome = row.Outcome;
        Detail = row.Detail ?? string.Empty;
        // Only successful rows that moved, copied, renamed or recycled a file are undoable;
        // previews, skips, failures and already undone rows are not.
        CanUndo = row.Outcome == Outcomes.Ok && row.ActionType != Core.Rules.ActionType.Notify;
        UndoToolTip = !CanUndo ? "Nothing to undo."
            : row.ActionType == Core.Rules.ActionType.Copy ? "Delete the copy " + row.DestinationPath
            : "Put the file back at " + row.SourcePath;
    }

    public long Id { get; }
    public string FileName { get; }
    public string FullPath { get; }
    public string LocalTimeText { get; }
    public string RuleName { get; }
    public string ActionType { get; }
    public string Outcome { get; }
    public string Detail { get; }
    public bool CanUndo { get; }
    public string UndoToolTip { get; }
}

/// <summary>One run's rows under a header, with "Undo run".</summary>
public sealed class HistoryRunGroup
{
    public HistoryRunGroup(string runId, List<HistoryRowItem> rows)
    {
        RunId = runId ?? throw new ArgumentNullException(nameof(runId));
        Rows = rows ?? throw new ArgumentNullException(nameof(rows));
        // The header takes its time from the first item; an empty list leaves the time blank,
        // giving "Run of  · 0 actions".
        HeaderText = $"Run of {rows.FirstOrDefault()?.LocalTimeText} · {Plural.Count(rows.Count, "action")}";
        // A single undoable row is enough to offer undoing the run.
        CanUndoRun = rows.Any(r => r.CanUndo);
        UndoRunToolTip = CanUndoRun ? "Undo every action of this run that can be undone." : "Nothing to undo in this run.";
    }

    public string RunId { get; }
    public List<HistoryRowItem> Rows { get; }
    public string HeaderText { get; }
    public bool CanUndoRun { get; }
    public string UndoRunToolTip { get; }
}
