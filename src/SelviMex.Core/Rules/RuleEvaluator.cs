/*
 * Turns a rule and one file's metadata into the ordered list of actions to carry out, without
 * touching the file itself.
 */
namespace SelviMex.Core.Rules;

public static class RuleEvaluator
{
    // A rule matches when every one of its conditions matches; it then plans one action per RuleAction, in order.
    public static IReadOnlyList<PlannedAction> Evaluate(Rule rule, FileMeta file, DateTime nowUtc)
    {
        // All stops at the first failing condition; with an empty condition list All is true, so
        // the rule would match every file.
        if (!rule.Conditions.All(c => c.Matches(file, nowUtc))) return Array.Empty<PlannedAction>();
        // ToList runs the switch at once, so an unknown action type throws during evaluation
        // rather than later.
        return rule.Actions.Select(action => action switch
        {
            MoveAction m => new PlannedAction(ActionType.Move, file.FullPath, m.TargetFolder, Conflict: m.Conflict),
            CopyAction c => new PlannedAction(ActionType.Copy, file.FullPath, c.TargetFolder, Conflict: c.Conflict),
            RenameAction r => new PlannedAction(ActionType.Rename, file.FullPath, RenamePattern: r.Pattern),
            RecycleAction => new PlannedAction(ActionType.Recycle, file.FullPath),
            NotifyAction n => new PlannedAction(ActionType.Notify, file.FullPath, Message: n.Message),
            _ => throw new NotSupportedException($"Unsupported action type: {action.GetType().Name}"),
        }).ToList();
    }
}
