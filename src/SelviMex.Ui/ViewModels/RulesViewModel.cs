using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SelviMex.Core;
using SelviMex.Core.Rules;
using SelviMex.Infrastructure.Engine;
using SelviMex.Infrastructure.Persistence;

namespace SelviMex.Ui.ViewModels;

/// <summary>
/// The Rules / Folders screen's data engine. Owns the monitored-folder list and the
/// rules for the folder selected in the list.
/// </summary>
public sealed partial class RulesViewModel : ObservableObject
{
    private readonly RuleStore _ruleStore;
    private readonly IEngineControl _engine;
    private readonly Func<Guid, int> _recentDryRunCount;
    private readonly Func<string, long> _fileLength;
    private readonly Func<string, string> _fileText;

    public ObservableCollection<Rule> Rules { get; } = new();

    public ObservableCollection<string> ImportErrors { get; } = new();

    public RulesViewModel(RuleStore ruleStore, IEngineControl engine,
        ObservableCollection<MonitoredFolder> folders,
        Func<Guid, int>? recentDryRunCount = null,
        Func<string, long>? fileLength = null,
        Func<string, string>? fileText = null)
    {
        _ruleStore = ruleStore ?? throw new ArgumentNullException(nameof(ruleStore));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        Folders = folders ?? throw new ArgumentNullException(nameof(folders));
        // These fall back to neutral defaults so headless unit tests don't have to look up
        // the activity log or touch the disk.
        _recentDryRunCount = recentDryRunCount ?? (static _ => 0);
        _fileLength = fileLength ?? GetFileLength;
        _fileText = fileText ?? ReadAllText;

        Folders.CollectionChanged += OnFoldersChanged;
        // Selecting only after subscribing means later list changes keep the selection valid; an
        // empty list leaves it null.
        if (SelectedFolder is null && Folders.Count > 0) SelectedFolder = Folders[0];
    }

    /// <summary>
    /// Keeps SelectedFolder valid: a removed selection moves to the first remaining folder, or null
    /// when none remain. A null selection picks up the first folder that arrives.
    /// </summary>
    private void OnFoldersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (SelectedFolder is null)
        {
            if (Folders.Count > 0) SelectedFolder = Folders[0];
            return;
        }
        if (!Folders.Contains(SelectedFolder)) SelectedFolder = Folders.FirstOrDefault();
    }

    private static long GetFileLength(string path) => new FileInfo(path).Length;

    private static string ReadAllText(string path) => File.ReadAllText(path);

    /// <summary>The stored monitored folders; the Folders management page adds and removes them.</summary>
    public ObservableCollection<MonitoredFolder> Folders { get; }

    /// <summary>Load the stored folders and select the first one (if any). Idempotent.</summary>
    internal void Load()
    {
        Folders.Clear();
        // LoadOrDefault falls back to RuleStore.Default() when nothing usable is stored.
        foreach (var f in _ruleStore.LoadOrDefault(RuleStore.Default()))
            Folders.Add(f);

        // Clear and Add have already set the selection through OnFoldersChanged. Setting the same
        // folder again raises no change, so Rules is not rebuilt twice.
        SelectedFolder = Folders.Count > 0 ? Folders[0] : null;
    }

    /// <summary>Rebuild <see cref="Rules"/> for the selected folder from its rules.</summary>
    public void ReloadRules()
    {
        Rules.Clear();
        var folder = SelectedFolder;
        // A selection that is no longer in Folders shows an empty list rather than rules of a
        // folder that is gone.
        if (folder is null || !Folders.Contains(folder)) return;
        // Name is an ordinal tie-break, so rules with equal Order always list the same way.
        foreach (var r in folder.Rules.OrderBy(r => r.Order).ThenBy(r => r.Name, StringComparer.Ordinal))
            Rules.Add(r);
    }

    /// <summary>Add a new rule to the selected folder, assign it the next order, and persist.</summary>
    public void AddRule(Rule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var folder = SelectedFolder ?? throw new InvalidOperationException("No folder is selected.");
        rule.FolderId = folder.Id;
        // Max + 1 rather than Count, so gaps never cause a clash: orders 0, 1 and 5 give 6.
        rule.Order = NextOrder(folder);
        folder.Rules.Add(rule);
        // The new order is the highest, so appending keeps Rules sorted without a reload.
        Rules.Add(rule);
        Persist();
    }

    /// <summary>Replace the rule with the same id in the selected folder (keeping its id and
    /// folder) with <paramref name="edited"/>, and persist.</summary>
    public void UpdateRule(Rule edited)
    {
        ArgumentNullException.ThrowIfNull(edited);
        var folder = SelectedFolder;
        if (folder is null) throw new InvalidOperationException("No folder is selected.");

        // Matched by Id, because the editor hands back a different instance than the stored one.
        var index = folder.Rules.FindIndex(r => r.Id == edited.Id);
        if (index < 0) throw new InvalidOperationException($"Rule '{edited.Name}' is not in the selected folder.");

        var original = folder.Rules[index];
        edited.FolderId = original.FolderId;
        // Mode is owned by the row's Activate / Dry-run toggle, which writes through
        // SetMode directly; editing keeps the stored mode.
        edited.Mode = original.Mode;
        // Active/paused is owned by the row's pause toggle; preserve it here so a
        // rename or condition edit never silently re-arms a paused rule.
        edited.Enabled = original.Enabled;
        // Keeping Order means an edit never moves the rule in the list.
        edited.Order = original.Order;
        folder.Rules[index] = edited;
        Persist();
        // Rules still holds the replaced instance until it is rebuilt.
        ReloadRules();
    }

    /// <summary>Move the rule up one position within its folder.</summary>
    public void MoveUp(Rule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var idx = Rules.IndexOf(rule);
        // -1 means the rule is not listed; 0 is already at the top.
        if (idx <= 0) return;
        SwapAndRenumber(rule, Rules[idx - 1]);
    }

    /// <summary>Move the rule down one position within its folder.</summary>
    public void MoveDown(Rule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var idx = Rules.IndexOf(rule);
        // Ignores a rule that is not listed or is already last.
        if (idx < 0 || idx >= Rules.Count - 1) return;
        SwapAndRenumber(rule, Rules[idx + 1]);
    }

    /// <summary>
    /// Both rules come from Rules, so they belong to the selected folder. After the swap,
    /// renumbering compacts orders to 0..n-1, and the reload re-sorts the rows.
    /// </summary>
    private void SwapAndRenumber(Rule a, Rule b)
    {
        (a.Order, b.Order) = (b.Order, a.Order);
        RenumberAndPersist();
    }

    /// <summary>Delete a rule from the selected folder, then renumber its order and persist.</summary>
    public void Delete(Rule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var folder = SelectedFolder;
        if (folder is null) return;
        // A rule that is not in the folder removes nothing, but orders are still renumbered and
        // saved.
        folder.Rules.Remove(rule);
        RenumberAndPersist();
    }

    /// <summary>Duplicate a rule into the selected folder (fresh id, copied fields), then persist.</summary>
    public Rule Duplicate(Rule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var folder = SelectedFolder ?? throw new InvalidOperationException("No folder is selected.");

        // The copy gets new condition and action lists, so adding or removing entries on it leaves
        // the source's lists alone. It always starts enabled and in DryRun, whatever the source's
        // state.
        var copy = new Rule
        {
            FolderId = rule.FolderId,
            Name = rule.Name + " (copy)",
            Mode = RuleMode.DryRun,
            StopOnMatch = rule.StopOnMatch,
            Enabled = true,
            Order = NextOrder(folder),
            Conditions = rule.Conditions.ToList(),
            Actions = rule.Actions.ToList(),
        };
        folder.Rules.Add(copy);
        Rules.Add(copy);
        Persist();
        return copy;
    }

    /// <summary>Pause or resume a rule: a no-op without a Persist when the state is
    /// already at <paramref name="value"/>, else flip Enabled and write through to the store.</summary>
    public void SetEnabled(Rule rule, bool value)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Skipping an unchanged value avoids a store write and an engine reload.
        if (rule.Enabled == value) return;
        rule.Enabled = value;
        Persist();
    }

    /// <summary>Switch a rule between DryRun and Real without rewriting the spec — the
    /// row's Activate / Dry-run quick switch. Persists immediately.
    /// No-op when the mode is already at <paramref name="mode"/>.</summary>
    public void SetMode(Rule rule, RuleMode mode)
    {
        ArgumentNullException.ThrowIfNull(rule);
        if (rule.Mode == mode) return;
        rule.Mode = mode;
        Persist();
        // Unlike SetEnabled, Rules is rebuilt here, so bound rows are recreated with the new mode.
        ReloadRules();
    }

    /// <summary>Confirmation text for activating a rule, based on how many dry-run actions it previewed recently.</summary>
    public string BuildActivateSummary(Rule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The default counter always returns 0, which gives the no-history wording.
        var count = _recentDryRunCount(rule.Id);
        return count > 0
            ? $"This rule previewed {count} actions recently — activate for real?"
            : "This rule has no recent preview history — activate for real execution now?";
    }

    /// <summary>Write one rule as the self-describing export envelope.</summary>
    public void ExportRuleToFile(Rule rule, string filePath)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // WriteAllText replaces any existing file at the path.
        File.WriteAllText(filePath, RuleDto.Export(rule));
    }

    /// <summary>Read an export envelope from disk and forward to <see cref="RuleDto.Import"/>.
    /// Surfaces every validation error via <see cref="ImportErrors"/> so the view can show
    /// them; on success the result's <see cref="ImportResult.Rule"/> is the parsed,
    /// validated rule, ready for <see cref="AttachRule"/>.</summary>
    public ImportResult ImportRuleFile(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Cleared first, so a successful import leaves no stale errors from an earlier attempt.
        ImportErrors.Clear();

        long length;
        try
        {
            // Size is checked before reading, so an oversized file is never loaded into memory. A
            // missing file surfaces as FileNotFoundException, which is an IOException.
            length = _fileLength(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return ImportFailed($"Could not access the rule file: {ex.Message}");
        }

        // The limit is 1 MiB: 1,048,576 bytes pass, 1,048,577 fail. N0 formats the numbers with
        // the current culture's separators.
        if (length > 1048576L)
            return ImportFailed($"Rule file is too large ({length:N0} bytes); the limit is {1048576:N0} bytes.");

        string text;
        try
        {
            text = _fileText(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return ImportFailed($"Could not read the rule file: {ex.Message}");
        }

        // Validation errors are copied into ImportErrors. On success the list stays empty.
        var result = RuleDto.Import(text);
        if (!result.Ok)
            foreach (var err in result.Errors) ImportErrors.Add(err);
        return result;
    }

    /// <summary>Attach an imported rule (parsed and validated upstream) to a chosen
    /// folder, rewriting the folder id, the mode and the enabled state. New rules
    /// always land in DryRun — the user flips to Real via the toggle on the row.</summary>
    public void AttachRule(Rule imported, MonitoredFolder folder)
    {
        ArgumentNullException.ThrowIfNull(imported);
        ArgumentNullException.ThrowIfNull(folder);

        imported.FolderId = folder.Id;
        imported.Mode = RuleMode.DryRun;
        imported.Enabled = true;
        imported.Order = NextOrder(folder);
        folder.Rules.Add(imported);
        // Only the displayed folder's list is updated here; any other folder shows the rule when
        // it is next selected.
        if (ReferenceEquals(folder, SelectedFolder)) Rules.Add(imported);
        Persist();
    }

    private ImportResult ImportFailed(string error)
    {
        ImportErrors.Add(error);
        // A failure carries no rule and exactly the one message that was added to ImportErrors.
        return new ImportResult(false, null, new[] { error });
    }

    /// <summary>
    /// An empty folder starts at 0.
    /// </summary>
    private static int NextOrder(MonitoredFolder folder) =>
        folder.Rules.Count == 0 ? 0 : folder.Rules.Max(r => r.Order) + 1;

    /// <summary>Renumber the selected folder's rules to 0..n-1 and persist + reload.</summary>
    private void RenumberAndPersist()
    {
        // Without a selection nothing is renumbered, but the save and reload still happen.
        var folder = SelectedFolder;
        if (folder is not null)
        {
            // OrderBy is stable, so equal orders keep their list position. Orders 0, 2 and 5
            // become 0, 1 and 2.
            var ordered = folder.Rules.OrderBy(r => r.Order).ToList();
            for (var i = 0; i < ordered.Count; i++) ordered[i].Order = i;
        }

        Persist();
        ReloadRules();
    }

    private void Persist()
    {
        // Every change rewrites the whole folder list, then has the engine reload its rules.
        _ruleStore.Save(Folders.ToList());
        _engine.ReloadRules();
    }

    /// <summary>The folder currently selected in the folder list; drives <see cref="Rules"/>.</summary>
    [ObservableProperty] private MonitoredFolder? _selectedFolder;

    /// <summary>
    /// The generated setter fires only on an actual change, so reassigning the same folder does not
    /// rebuild Rules.
    /// </summary>
    partial void OnSelectedFolderChanged(MonitoredFolder? oldValue, MonitoredFolder? newValue) => ReloadRules();
}
