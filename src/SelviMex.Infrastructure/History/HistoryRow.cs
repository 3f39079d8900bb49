using SelviMex.Core.Rules;

namespace SelviMex.Infrastructure.History;

/// <summary>One action the engine took (or, for a preview rule, would have taken).</summary>
public sealed record HistoryRow
{
    /// <summary>
    /// Stays 0 until HistoryStore.Append assigns the next id.
    /// </summary>
    public long Id { get; init; }
    /// <summary>
    /// Shared by every row of one run.
    /// </summary>
    public string RunId { get; init; } = "";
    public DateTime TimeUtc { get; init; }
    public Guid FolderId { get; init; }
    public Guid RuleId { get; init; }
    public string RuleName { get; init; } = "";
    public ActionType ActionType { get; init; }
    public string SourcePath { get; init; } = "";
    /// <summary>
    /// Null for Notify, for a failure and for a recycle preview. Undo needs it set.
    /// </summary>
    public string? DestinationPath { get; init; }

    /// <summary>One of <see cref="Outcomes"/>.</summary>
    public string Outcome { get; init; } = Outcomes.Ok;
    public string? Detail { get; init; }
}

/// <summary>The outcome strings OutcomeBadge shows.</summary>
public static class Outcomes
{
    /// <summary>
    /// UndoService undoes only rows marked Ok.
    /// </summary>
    public const string Ok = "ok";
    /// <summary>
    /// RecentDryRunCount counts only rows with this outcome.
    /// </summary>
    public const string DryRun = "dryrun";
    public const string Skipped = "skipped";
    public const string Failed = "failed";
    public const string Undone = "undone";
    public const string UndoFailed = "undo-failed";
}
