/*
 * Collects every enabled rule that fires for one file, together with its planned actions, in
 * ascending Order.
 */
namespace SelviMex.Core.Rules;

public static class FolderRuleSet
{
    // Only enabled rules, in Order; a firing rule with StopOnMatch ends the evaluation.
    public static IReadOnlyList<(Rule Rule, IReadOnlyList<PlannedAction> Actions)> EvaluateAll(
        IEnumerable<Rule> rules, FileMeta file, System.DateTime nowUtc)
    {
        var fired = new List<(Rule, IReadOnlyList<PlannedAction>)>();
        // OrderBy is stable, so rules with equal Order keep their input sequence.
        foreach (var rule in rules.Where(r => r.Enabled).OrderBy(r => r.Order))
        {
            var actions = RuleEvaluator.Evaluate(rule, file, nowUtc);
            // A rule yielding no actions counts as not firing, so its StopOnMatch is ignored.
            if (actions.Count > 0)
            {
                fired.Add((rule, actions));
                if (rule.StopOnMatch) break;
            }
        }
        return fired;
    }
}
