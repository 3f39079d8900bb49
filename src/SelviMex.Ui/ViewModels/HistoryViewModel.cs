/*
 * Loads one filtered page of history rows from the store, groups them by run for display, and
 * offers paging, Tidy Now, and undo of a single row or a whole run. Every action that changes data
 * or position ends in Refresh. Refresh re-queries with the current offset and filters, rebuilds
 * the groups, updates the footer and command availability, then rebuilds the filter lists.
 * Rebuilding the filter lists sets the selections from code, so a flag stops those changes from
 * resetting the page and re-entering Refresh. A filter change made by the user always returns to
 * the first page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelviMex.Core;
using SelviMex.Core.Rules;
using SelviMex.Infrastructure.Engine;
using SelviMex.Infrastructure.History;
using SelviMex.Infrastructure.Persistence;
using SelviMex.Ui.Services;

namespace SelviMex.Ui.ViewModels;

/// <summary>
/// Read-only log of past moves: one row per history entry, grouped by run and paged, with
/// per-row and per-run Undo ("Undo This Run"). Undo outcomes are surfaced through the
/// notifier in plain language.
/// </summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    /// <summary>Rows per page.</summary>
    public const int PageSize = 50;

    private readonly HistoryStore _history;
    private readonly UndoService _undo;
    private readonly RuleStore _ruleStore;
    private readonly IEngineControl _engine;
    private readonly IUiNotifier _notifier;
    /// <summary>
    /// Offset of the current page; it only moves by PageSize, floored at 0, or is reset to 0, so it
    /// stays a multiple of PageSize.
    /// </summary>
    private int _skip;
    /// <summary>
    /// Row count of the last query, used to guess whether a further page exists.
    /// </summary>
    private int _lastPageCount;
    /// <summary>
    /// Set while LoadFilterOptions rewrites options and selections, so the selection-changed hooks
    /// do nothing.
    /// </summary>
    private bool _updatingFilters;

    /// <summary>Run groups in page order; rows within each run are listed in reverse page order.</summary>
    public ObservableCollection<HistoryRunGroup> RunGroups { get; } = new();

    public ObservableCollection<HistoryFilterOption> FolderFilters { get; } = new();

    public ObservableCollection<HistoryFilterOption> RuleFilters { get; } = new();

    [ObservableProperty]
    private HistoryFilterOption? _selectedFolderFilter;

    [ObservableProperty]
    private HistoryFilterOption? _selectedRuleFilter;

    public HistoryViewModel(
        HistoryStore history,
        UndoService undo,
        RuleStore ruleStore,
        IEngineControl engine,
        IUiNotifier notifier)
    {
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _undo = undo ?? throw new ArgumentNullException(nameof(undo));
        _ruleStore = ruleStore ?? throw new ArgumentNullException(nameof(ruleStore));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));

        // The first page loads straight away, so every store field must already be assigned.
        Refresh();
    }

    /// <summary>"Rows 1–50" label on the footer.</summary>
    [ObservableProperty]
    private string _pageStatus = string.Empty;

    public bool CanMovePrev => _skip > 0;

    /// <summary>
    /// A full page only suggests more rows; with exactly 100 rows, paging from offset 50 to 100
    /// returns none and shows "No more rows."
    /// </summary>
    public bool CanMoveNext => _lastPageCount == PageSize;

    /// <summary>Reload the current page from the store (also called after an undo completes).</summary>
    public void Refresh()
    {
        // The "All" options carry a null Id, and that null is what gets passed here.
        var rows = _history.QueryPageFiltered(_skip, PageSize, SelectedFolderFilter?.Id, SelectedRuleFilter?.Id);
        BuildRunGroups(rows);
        _lastPageCount = rows.Count;
        // Example: offset 50 with 12 rows returned gives "Rows 51–62".
        PageStatus = _lastPageCount == 0
            ? (_skip == 0 ? "No history yet." : "No more rows.")
            : $"Rows {_skip + 1}–{_skip + _lastPageCount}";
        // The toolkit does not re-check CanExecute by itself, so both commands are told after the
        // offset and count change.
        PrevPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        // This runs after the query; if a selected folder or rule is gone, the selection falls
        // back to "All" here without re-querying, because the flag is set.
        LoadFilterOptions();
    }

    [RelayCommand(CanExecute = nameof(CanMovePrev))]
    private void PrevPage()
    {
        // Math.Max keeps the offset from going below zero.
        _skip = Math.Max(0, _skip - PageSize);
        Refresh();
    }

    [RelayCommand(CanExecute = nameof(CanMoveNext))]
    private void NextPage()
    {
        _skip += PageSize;
        Refresh();
    }

    [RelayCommand]
    private void TidyNow()
    {
        // The folders are only queued, so the refresh below may not show the new run yet.
        IReadOnlyList<string> queued = _engine.TidyNowAll();
        _notifier.Show("SelviMex", queued.Count == 0
            ? "Tidy Now: no enabled folders to organize."
            : "Tidy Now: queued " + Plural.Count(queued.Count, "folder") + ". Check History for the run.");
        Refresh();
    }

    [RelayCommand]
    private void UndoRow(HistoryRowItem? item)
    {
        if (item is null)
        {
            return;
        }

        // Any result other than the three named ones falls to the failure message.
        UndoResult result = _undo.UndoSingle(item.Id);
        _notifier.Show("SelviMex", result switch
        {
            UndoResult.Restored => "Undo: restored " + item.FileName + ".",
            UndoResult.AlreadyUndone => "Undo: already undone.",
            UndoResult.NotFound => "Undo: nothing to undo for this row.",
            _ => "Undo failed for " + item.FileName + " — see the row's tooltip for the reason.",
        });
        Refresh();
    }

    [RelayCommand]
    private void UndoRun(HistoryRunGroup? group)
    {
        if (group is null)
        {
            return;
        }

        (int restored, int failed) = _undo.UndoRun(group.RunId);
        // Arms are checked in order. Example: (3, 0) reads "restored 3 files", (0, 2) is a
        // failure, and (3, 1) reads "3 restored, 1 failed."
        _notifier.Show("SelviMex", (restored, failed) switch
        {
            (0, 0) => "Run undo: nothing to undo in this run.",
            (_, 0) => "Run undone: restored " + Plural.Count(restored, "file") + ".",
            (0, _) => "Run undo failed: " + Plural.Count(failed, "file") + " could not be restored.",
            _ => $"Run undone: {restored} restored, {failed} failed.",
        });
        Refresh();
    }

    partial void OnSelectedFolderFilterChanged(HistoryFilterOption? value)
    {
        OnFilterSelectionChanged();
    }

    partial void OnSelectedRuleFilterChanged(HistoryFilterOption? value)
    {
        OnFilterSelectionChanged();
    }

    private void OnFilterSelectionChanged()
    {
        if (_updatingFilters)
        {
            return;
        }

        // The old offset may lie past the end of the newly filtered rows, so paging starts over.
        _skip = 0;
        Refresh();
    }

    private void LoadFilterOptions()
    {
        _updatingFilters = true;
        // Ids are kept instead of option objects because the rebuilt lists hold new instances,
        // matched again by Id.
        string? folderId = SelectedFolderFilter?.Id, ruleId = SelectedRuleFilter?.Id; // clearing the options clears the combos' selection
        try
        {
            List<MonitoredFolder> folders = _ruleStore.LoadOrDefault(RuleStore.Default());
            ReplaceOptions(FolderFilters, new List<HistoryFilterOption>
            {
                new("All folders", null),
            }.Concat(folders.Select(f => new HistoryFilterOption(f.Path, f.Id.ToString()))).ToList());
            SelectedFolderFilter = MatchOrAll(FolderFilters, folderId);

            ReplaceOptions(RuleFilters, new List<HistoryFilterOption>
            {
                new("All rules", null),
            }.Concat(folders.SelectMany(f => f.Rules).Select(r => new HistoryFilterOption(r.Name, r.Id.ToString()))).ToList());
            SelectedRuleFilter = MatchOrAll(RuleFilters, ruleId);
        }
        finally
        {
            // The flag is cleared even if loading the rule store throws, or later filter changes
            // would be ignored.
            _updatingFilters = false;
        }
    }

    private static void ReplaceOptions(ObservableCollection<HistoryFilterOption> target, List<HistoryFilterOption> options)
    {
        if (target.SequenceEqual(options)) return; // unchanged: a combo picking one of them keeps what it shows
        target.Clear();
        foreach (HistoryFilterOption option in options)
        {
            target.Add(option);
        }
    }

    private static HistoryFilterOption MatchOrAll(ObservableCollection<HistoryFilterOption> options, string? currentId)
    {
        HistoryFilterOption? matched = currentId is null ? null : options.FirstOrDefault(o => o.Id == currentId);
        // Index 0 is always the "All" entry, because both lists are built starting with it; a null
        // or vanished Id lands there.
        return matched ?? options[0];
    }

    private void BuildRunGroups(IReadOnlyList<HistoryRow> rows)
    {
        RunGroups.Clear();
        List<string> order = new();
        // Runs are kept in first-seen page order via the separate list, not by enumerating the
        // dictionary.
        Dictionary<string, List<HistoryRowItem>> byRun = new();
        foreach (HistoryRow row in rows)
        {
            if (!byRun.TryGetValue(row.RunId, out List<HistoryRowItem>? items))
            {
                items = new List<HistoryRowItem>();
                byRun[row.RunId] = items;
                order.Add(row.RunId);
            }

            items.Add(new HistoryRowItem(row));
        }

        foreach (string runId in order)
        {
            List<HistoryRowItem> items = byRun[runId];
            // Rows from the same run are merged even if not adjacent. Example: page order A1, A2,
            // B1, A3 gives groups A [A3, A2, A1] then B [B1].
            items.Reverse();
            RunGroups.Add(new HistoryRunGroup(runId, items));
        }
    }
}
