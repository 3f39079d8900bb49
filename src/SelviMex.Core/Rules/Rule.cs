/*
 * Mutable rule definition holding conditions, actions and mode. New rules get a fresh Id, start
 * enabled, and by default halt evaluation of later rules once they fire.
 */
namespace SelviMex.Core.Rules;

public sealed class Rule
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid FolderId { get; set; }
    public string Name { get; set; } = "";
    public List<Condition> Conditions { get; set; } = new();
    public List<RuleAction> Actions { get; set; } = new();
    public RuleMode Mode { get; set; }
    public int Order { get; set; }
    public bool StopOnMatch { get; set; } = true;
    public bool Enabled { get; set; } = true;
}

public sealed record ImportResult(bool Ok, Rule? Rule, IReadOnlyList<string> Errors);
