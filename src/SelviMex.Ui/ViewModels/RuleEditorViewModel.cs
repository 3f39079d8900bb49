using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelviMex.Core.Rules;

namespace SelviMex.Ui.ViewModels;

/// <summary>The dropdown choices, in display order.</summary>
public static class EditorLists
{
    /// <summary>Condition kinds offered by the editor.</summary>
    public static readonly ConditionKind[] ConditionKinds =
        [ConditionKind.Name, ConditionKind.Extension, ConditionKind.Size, ConditionKind.Age];

    /// <summary>Action kinds offered by the editor.</summary>
    public static readonly ActionKind[] ActionKinds =
        [ActionKind.Move, ActionKind.Copy, ActionKind.Rename, ActionKind.Recycle, ActionKind.Notify];

    /// <summary>Size units offered by the editor.</summary>
    public static readonly SizeUnit[] SizeUnits = [SizeUnit.Bytes, SizeUnit.KB, SizeUnit.MB, SizeUnit.GB];
}

/// <summary>
/// Backs the sentence-style rule editor: add a condition, pick its kind from a dropdown, fill in the named
/// fields around a sentence; same for actions. Worked examples use <see cref="SampleFileName"/>.
/// </summary>
public sealed partial class RuleEditorViewModel : ObservableObject
{
    /// <summary>The file name used for every worked example.</summary>
    public const string SampleFileName = "report.pdf";

    private readonly Guid? _existingId;
    private readonly Guid _existingFolderId;
    private readonly RuleMode _existingMode;
    private readonly bool _existingEnabled;
    private readonly int _existingOrder;

    public RuleEditorViewModel(Rule? existing = null)
    {
        IsEditing = existing is not null;
        // A new rule starts enabled, while an edited rule keeps its current flag.
        _existingEnabled = existing is null || existing.Enabled;

        // Id, folder, mode and order cannot be edited here. They are captured so that TrySave
        // writes them back unchanged.
        if (existing is not null)
        {
            _existingId = existing.Id;
            _existingFolderId = existing.FolderId;
            _existingMode = existing.Mode;
            _existingOrder = existing.Order;
            RuleName = existing.Name;
            StopOnMatch = existing.StopOnMatch;
            foreach (Condition condition in existing.Conditions)
            {
                Conditions.Add(ConditionRowViewModel.FromCondition(condition));
            }
            foreach (RuleAction action in existing.Actions)
            {
                Actions.Add(ActionRowViewModel.FromAction(action));
            }
        }

        RemoveConditionCommand = new RelayCommand<ConditionRowViewModel>(RemoveCondition);
        RemoveActionCommand = new RelayCommand<ActionRowViewModel>(RemoveAction);
    }

    /// <summary>True when editing an existing rule rather than adding one.</summary>
    public bool IsEditing { get; }

    /// <summary>Prompt-ish title for the dialog.</summary>
    public string Title => IsEditing ? "Edit rule" : "New rule";

    /// <summary>The finished rule after a successful <see cref="TrySave"/>.</summary>
    public Rule? Result { get; private set; }

    /// <summary>The conditions shown as sentence rows.</summary>
    public ObservableCollection<ConditionRowViewModel> Conditions { get; } = [];

    /// <summary>The actions shown as sentence rows.</summary>
    public ObservableCollection<ActionRowViewModel> Actions { get; } = [];

    /// <summary>Removes one condition row from <see cref="Conditions"/>.</summary>
    public RelayCommand<ConditionRowViewModel> RemoveConditionCommand { get; }

    /// <summary>Removes one action row from <see cref="Actions"/>.</summary>
    public RelayCommand<ActionRowViewModel> RemoveActionCommand { get; }

    /// <summary>The time used for every worked example: 2026-01-15, 10:30.</summary>
    public static readonly DateTime SampleFileTime = new(2026, 1, 15, 10, 30, 0);

    [ObservableProperty]
    private string _ruleName = "";

    [ObservableProperty]
    private bool _stopOnMatch = true;

    [ObservableProperty]
    private IReadOnlyList<string> _validationErrors = [];

    /// <summary>
    /// Editing the name, or adding or removing a row, clears stale errors. They come back only on
    /// the next TrySave.
    /// </summary>
    partial void OnRuleNameChanged(string value) => ClearValidationErrors();

    private void ClearValidationErrors() => ValidationErrors = [];

    /// <summary>
    /// Validates every row, then on success copies the result into <see cref="Result"/>. Returns false with
    /// <see cref="ValidationErrors"/> populated otherwise.
    /// </summary>
    public bool TrySave()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(RuleName))
        {
            errors.Add("Enter a rule name.");
        }
        if (Conditions.Count == 0)
        {
            errors.Add("A rule needs at least one condition.");
        }
        if (Actions.Count == 0)
        {
            errors.Add("A rule needs at least one action.");
        }

        var conditions = new List<Condition>();
        // Every row is built even after a failure, so all row errors show together. Positions are
        // 1-based: the third row reports as "Condition 3: ...".
        for (var index = 0; index < Conditions.Count; index++)
        {
            (Condition? condition, string? error) = Conditions[index].Build();
            if (error is null)
            {
                // A null error is taken to mean the condition was built, hence the null-forgiving
                // operator.
                conditions.Add(condition!);
            }
            else
            {
                errors.Add($"Condition {index + 1}: {error}");
            }
        }

        var actions = new List<RuleAction>();
        for (var index = 0; index < Actions.Count; index++)
        {
            (RuleAction? action, string? error) = Actions[index].Build();
            if (error is null)
            {
                actions.Add(action!);
            }
            else
            {
                errors.Add($"Action {index + 1}: {error}");
            }
        }

        // The rule-level check runs only after the name, the counts and every row have passed, so
        // it never sees lists that are missing a failed row.
        if (errors.Count == 0)
        {
            // Only the trimmed name is validated and stored, so surrounding spaces never reach the
            // rule.
            errors.AddRange(RuleDto.Validate(new RuleDto
            {
                Name = RuleName.Trim(),
                StopOnMatch = StopOnMatch,
                Conditions = conditions,
                Actions = actions,
            }));
        }

        // This is assigned even when the list is empty, so a successful save clears messages left
        // from an earlier attempt.
        ValidationErrors = errors;
        if (errors.Count > 0)
        {
            return false;
        }

        // An edited rule keeps its Id and a new rule gets a fresh Guid. FolderId, Mode and Order
        // stay at their defaults for a new rule.
        Result = new Rule
        {
            Id = _existingId ?? Guid.NewGuid(),
            FolderId = _existingFolderId,
            Name = RuleName.Trim(),
            Mode = _existingMode,
            Enabled = _existingEnabled,
            Order = _existingOrder,
            StopOnMatch = StopOnMatch,
            Conditions = conditions,
            Actions = actions,
        };
        return true;
    }

    /// <summary>Adds a blank condition row.</summary>
    public ConditionRowViewModel AddCondition(ConditionKind kind = ConditionKind.Name)
    {
        var row = new ConditionRowViewModel(kind);
        Conditions.Add(row);
        ClearValidationErrors();
        return row;
    }

    /// <summary>Adds a blank action row.</summary>
    public ActionRowViewModel AddAction(ActionKind kind = ActionKind.Move)
    {
        var row = new ActionRowViewModel { Kind = kind };
        Actions.Add(row);
        ClearValidationErrors();
        return row;
    }

    private void RemoveCondition(ConditionRowViewModel? row)
    {
        // The command parameter is nullable, so a missing row throws here instead of being
        // silently ignored.
        ArgumentNullException.ThrowIfNull(row);
        Conditions.Remove(row);
        ClearValidationErrors();
    }

    private void RemoveAction(ActionRowViewModel? row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Actions.Remove(row);
        ClearValidationErrors();
    }
}
