using System.Text.Json.Serialization;

namespace SelviMex.Core.Rules;

/// <summary>
/// The engine reaches Notify through its default branch. Any new value here needs its own case
/// there.
/// </summary>
public enum ActionType { Move, Copy, Rename, Recycle, Notify }

/// <summary>What to do when a name is already taken. "Add a number" is AppendNumber, also called Rename.</summary>
public enum ConflictPolicy { AppendNumber, Rename = AppendNumber, Skip }

/// <summary>Preview (also called DryRun) only logs what a rule would do; Execute does it.</summary>
public enum RuleMode { Preview, DryRun = Preview, Execute }

/// <summary>One step of a rule's action chain. Stored and exported with a type discriminator.</summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(MoveAction), "move")]
[JsonDerivedType(typeof(CopyAction), "copy")]
[JsonDerivedType(typeof(RenameAction), "rename")]
[JsonDerivedType(typeof(RecycleAction), "recycle")]
[JsonDerivedType(typeof(NotifyAction), "notify")]
public abstract record RuleAction;

/// <summary>
/// TargetFolder goes through Path.GetFullPath when applied, so a relative path resolves against the
/// process's current directory.
/// </summary>
public sealed record MoveAction : RuleAction
{
    public string TargetFolder { get; init; } = "";
    /// <summary>
    /// Absent from JSON, this defaults to AppendNumber, the enum's zero value.
    /// </summary>
    public ConflictPolicy Conflict { get; init; }
}

public sealed record CopyAction : RuleAction
{
    public string TargetFolder { get; init; } = "";
    public ConflictPolicy Conflict { get; init; }
}

/// <summary>
/// The tokens in Pattern are those RenameTokenRenderer understands.
/// </summary>
public sealed record RenameAction : RuleAction
{
    public string Pattern { get; init; } = "";
}

/// <summary>
/// Carries no settings; the engine hands the file to RecycleBin.
/// </summary>
public sealed record RecycleAction : RuleAction;

public sealed record NotifyAction : RuleAction
{
    public string Message { get; init; } = "";
}
