using CommunityToolkit.Mvvm.ComponentModel;
using SelviMex.Core.Rules;

namespace SelviMex.Ui.ViewModels;

/// <summary>
/// Editable VM for an action chain entry. Builds back to a <see cref="RuleAction"/>.
/// The Rename placeholder TokenPreview is rendered against a fixed sample.
/// </summary>
public sealed partial class ActionRowViewModel : ObservableObject
{
    public string RadioGroup { get; }

    public ActionRowViewModel()
    {
        // Each row gets its own radio group name, so the duplicate choices of one row never
        // uncheck those of another.
        RadioGroup = "act-" + Guid.NewGuid().ToString("N");
    }

    /// <summary>The placeholder render output of <see cref="Pattern"/> against a fixed
    /// sample filename and folder. Empty unless the action is a Rename.</summary>
    public string TokenPreview
    {
        get
        {
            if (Kind != ActionKind.Rename) return string.Empty;
            return RenameTokenRenderer.Render(Pattern, RuleEditorViewModel.SampleFileName,
                RuleEditorViewModel.SampleFileTime, "C:\\SelviMex", _ => false);
        }
    }

    [ObservableProperty] private ActionKind _kind;
    [ObservableProperty] private string _targetFolder = "";
    [ObservableProperty] private bool _skipDuplicates = true;

    [ObservableProperty] private bool _numberDuplicates;

    /// <summary>
    /// The two duplicate flags exclude each other. Setting one clears the other, while clearing one
    /// leaves both off.
    /// </summary>
    partial void OnSkipDuplicatesChanged(bool value) { if (value) NumberDuplicates = false; }

    partial void OnNumberDuplicatesChanged(bool value) { if (value) SkipDuplicates = false; }

    [ObservableProperty] private string _pattern = "";
    [ObservableProperty] private string _message = "";

    /// <summary>
    /// TokenPreview is computed from Kind and Pattern, so a change to either must announce it.
    /// </summary>
    partial void OnKindChanged(ActionKind value) => OnPropertyChanged(nameof(TokenPreview));
    partial void OnPatternChanged(string value) => OnPropertyChanged(nameof(TokenPreview));

    /// <summary>Build the editable row for an existing <see cref="RuleAction"/> — the VM
    /// holds the editable shape, not the engine shape.</summary>
    public static ActionRowViewModel FromAction(RuleAction action) => action switch
    {
        MoveAction m => new ActionRowViewModel { Kind = ActionKind.Move, TargetFolder = m.TargetFolder,
            NumberDuplicates = m.Conflict == ConflictPolicy.Rename, SkipDuplicates = m.Conflict == ConflictPolicy.Skip },
        CopyAction c => new ActionRowViewModel { Kind = ActionKind.Copy, TargetFolder = c.TargetFolder,
            NumberDuplicates = c.Conflict == ConflictPolicy.Rename, SkipDuplicates = c.Conflict == ConflictPolicy.Skip },
        RenameAction r => new ActionRowViewModel { Kind = ActionKind.Rename, Pattern = r.Pattern },
        RecycleAction => new ActionRowViewModel { Kind = ActionKind.Recycle },
        NotifyAction n => new ActionRowViewModel { Kind = ActionKind.Notify, Message = n.Message },
        _ => throw new NotSupportedException($"Unsupported action type: {action.GetType().Name}"),
    };

    /// <summary>Returns the <see cref="RuleAction"/> or an error string (null = OK).</summary>
    public (RuleAction? Action, string? Error) Build() => Kind switch
    {
        ActionKind.Move => (new MoveAction { TargetFolder = TargetFolder.Trim(), Conflict = GetConflictPolicy() }, null),
        ActionKind.Copy => (new CopyAction { TargetFolder = TargetFolder.Trim(), Conflict = GetConflictPolicy() }, null),
        ActionKind.Rename => (new RenameAction { Pattern = Pattern.Trim() }, null),
        ActionKind.Recycle => (new RecycleAction(), null),
        ActionKind.Notify => (new NotifyAction { Message = Message.Trim() }, null),
        _ => (null, "unknown action type"),
    };

    private ConflictPolicy GetConflictPolicy()
    {
        // Numbering wins when set. Both flags off falls back to Skip.
        if (NumberDuplicates) return ConflictPolicy.Rename;
        return ConflictPolicy.Skip;
    }
}
