/*
 * Immutable plan for one action on SourcePath; conflicts default to AppendNumber.
 */
namespace SelviMex.Core.Rules;

public sealed record PlannedAction(
    ActionType Type,
    string SourcePath,
    string? TargetFolder = null,
    string? RenamePattern = null,
    ConflictPolicy Conflict = ConflictPolicy.AppendNumber,
    string? Message = null);
