/*
 * Tests the rule model and its helpers on their own, with no engine or watcher. Covered: rule
 * ordering and stop-on-match, condition edge cases, {n} numbering in rename patterns, and rule
 * export and import. A fixed Now keeps age checks repeatable. Meta builds file metadata under
 * "/in/", with a time ageDays before Now.
 */
using SelviMex.Core.Rules;

namespace SelviMex.Tests;

public class RulesCoreTests
{
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The extension token comes from FileMeta.ExtensionToken, as the engine's callers would
    /// produce it.
    /// </summary>
    private static FileMeta Meta(string name, long length = 100, double ageDays = 0)
        => new("/in/" + name, name, FileMeta.ExtensionToken(name), length, Now.AddDays(-ageDays));

    /// <summary>
    /// Each rule moves to "/out/&lt;name&gt;" with the Skip policy and then notifies; stop defaults
    /// to true.
    /// </summary>
    private static Rule MoveRule(string name, int order, string pattern, bool stop = true, bool enabled = true) => new()
    {
        Name = name, Order = order, StopOnMatch = stop, Enabled = enabled,
        Conditions = { new NameCondition { Pattern = pattern } },
        Actions = { new MoveAction { TargetFolder = "/out/" + name, Conflict = ConflictPolicy.Skip }, new NotifyAction { Message = "moved" } },
    };

    [Fact]
    public void EvaluateAll_takes_enabled_rules_in_order_until_one_that_stops()
    {
        Rule[] rules =
        [
            MoveRule("last", 3, "*"),
            MoveRule("first", 1, "*.pdf", stop: false),
            MoveRule("disabled", 0, "*", enabled: false),
            MoveRule("second", 2, "report*"),
        ];

        // The disabled rule is ignored and the rest run by Order. "first" (1, *.pdf) matches but
        // does not stop. "second" (2, report*) matches and stops, so "last" (3) is never reached.
        var fired = FolderRuleSet.EvaluateAll(rules, Meta("report.pdf"), Now);

        Assert.Equal(["first", "second"], fired.Select(f => f.Rule.Name));
        // A planned move carries the source file, the target folder and the conflict policy; the
        // notify carries only the message.
        Assert.Equal(
            [
                new PlannedAction(ActionType.Move, "/in/report.pdf", "/out/first", Conflict: ConflictPolicy.Skip),
                new PlannedAction(ActionType.Notify, "/in/report.pdf", Message: "moved"),
            ],
            fired[0].Actions);
    }

    [Fact]
    public void A_rule_fires_only_when_all_its_conditions_match()
    {
        var rule = new Rule
        {
            Conditions = { new ExtensionCondition { Extensions = [".pdf"] }, new SizeCondition { Bytes = 1000, Above = true } },
            Actions = { new RenameAction { Pattern = "{name}-big{ext}" }, new RecycleAction() },
        };

        // The first case fails on size (10 is not above 1000), the second on extension; both
        // conditions must hold.
        Assert.Empty(RuleEvaluator.Evaluate(rule, Meta("a.pdf", length: 10), Now));
        Assert.Empty(RuleEvaluator.Evaluate(rule, Meta("a.txt", length: 5000), Now));
        Assert.Equal(
            [new PlannedAction(ActionType.Rename, "/in/a.pdf", RenamePattern: "{name}-big{ext}"), new PlannedAction(ActionType.Recycle, "/in/a.pdf")],
            RuleEvaluator.Evaluate(rule, Meta("a.pdf", length: 5000), Now));
    }

    [Fact]
    public void Name_condition_wildcards_cover_the_whole_name_and_regexes_search_it()
    {
        // Wildcards ignore case and "?" stands for one character.
        Assert.True(new NameCondition { Pattern = "report?.pdf" }.Matches(Meta("REPORT1.PDF"), Now));
        // The pattern must cover the whole name, so a trailing ".txt" defeats "*.pdf".
        Assert.False(new NameCondition { Pattern = "*.pdf" }.Matches(Meta("a.pdf.txt"), Now));
        Assert.False(new NameCondition { Pattern = "a+b" }.Matches(Meta("aab"), Now)); // wildcard: '+' is literal
        Assert.True(new NameCondition { Pattern = "a+b", IsRegex = true }.Matches(Meta("xaab.txt"), Now));
        // An invalid regular expression gives no match instead of throwing.
        Assert.False(new NameCondition { Pattern = "(unclosed", IsRegex = true }.Matches(Meta("(unclosed"), Now));
    }

    [Fact]
    public void Extension_size_and_age_conditions_decide_on_their_edges()
    {
        // The "." token stands for a name with no extension, as ExtensionToken returns for
        // Makefile.
        var noExtension = new ExtensionCondition { Extensions = ["."] };
        Assert.Equal(".", FileMeta.ExtensionToken("Makefile"));
        Assert.True(noExtension.Matches(Meta("Makefile"), Now));
        Assert.False(noExtension.Matches(Meta("a.txt"), Now));
        // Extensions compare without regard to case.
        Assert.True(new ExtensionCondition { Extensions = [".PDF"] }.Matches(Meta("a.Pdf"), Now));

        // Both size checks are strict: a length equal to Bytes matches neither Above nor below.
        Assert.False(new SizeCondition { Bytes = 100, Above = true }.Matches(Meta("a", length: 100), Now));
        Assert.True(new SizeCondition { Bytes = 100, Above = true }.Matches(Meta("a", length: 101), Now));
        Assert.True(new SizeCondition { Bytes = 100, Above = false }.Matches(Meta("a", length: 99), Now));
        Assert.False(new SizeCondition { Bytes = 100, Above = false }.Matches(Meta("a", length: 100), Now));

        // With Days = 7, an age of 7.5 days counts as older and 6.5 as newer.
        Assert.True(new AgeCondition { Days = 7, OlderThan = true }.Matches(Meta("a", ageDays: 7.5), Now));
        Assert.False(new AgeCondition { Days = 7, OlderThan = true }.Matches(Meta("a", ageDays: 6.5), Now));
        Assert.True(new AgeCondition { Days = 7, OlderThan = false }.Matches(Meta("a", ageDays: 6.5), Now));
    }

    [Fact]
    public void Rename_n_skips_the_indexes_taken_in_the_folder()
    {
        using var dir = new TempDir();
        dir.File("scan_1"); // only the whole name counts as taken
        dir.File("scan_1-2.pdf");
        dir.File("scan_2-3.pdf");

        // Candidates number the two {n} tokens k and k+1. k = 1 gives scan_1-2.pdf and k = 2 gives
        // scan_2-3.pdf, both taken. k = 3 gives the free name scan_3-4.pdf. The file "scan_1" does
        // not block k = 1 on its own.
        string name = RenameTokenRenderer.Render("scan_{n}-{n}{ext}", "x.pdf", DateTime.Now, dir.Root, File.Exists);

        Assert.Equal("scan_3-4.pdf", name);
    }

    /// <summary>
    /// Uses every condition and action kind, so a round trip touches each one.
    /// </summary>
    private static Rule EveryKindRule() => new()
    {
        Name = "Everything",
        StopOnMatch = false,
        Mode = RuleMode.Execute,
        Conditions =
        {
            new NameCondition { Pattern = "^inv", IsRegex = true },
            new ExtensionCondition { Extensions = [".pdf", "."] },
            new SizeCondition { Bytes = 2048, Above = false },
            new AgeCondition { Days = 3, OlderThan = true },
        },
        Actions =
        {
            new MoveAction { TargetFolder = "/out", Conflict = ConflictPolicy.Skip },
            new CopyAction { TargetFolder = "/copies", Conflict = ConflictPolicy.AppendNumber },
            new RenameAction { Pattern = "{date}-{name}{ext}" },
            new RecycleAction(),
            new NotifyAction { Message = "done" },
        },
    };

    [Fact]
    public void Export_then_import_gives_the_same_rule_with_a_new_id()
    {
        Rule rule = EveryKindRule();

        ImportResult result = RuleDto.Import(RuleDto.Export(rule));

        Assert.True(result.Ok, string.Join(" ", result.Errors));
        // Import gives the rule a new id while everything else matches.
        Assert.NotEqual(rule.Id, result.Rule!.Id);
        // Exporting the imported rule produces the same text as the original export.
        Assert.Equal(RuleDto.Export(rule), RuleDto.Export(result.Rule));
        Assert.IsType<AgeCondition>(result.Rule.Conditions[3]);
        // The copy action comes back with Rename, yet the export texts above are equal, so Rename
        // and AppendNumber export alike.
        Assert.Equal(new CopyAction { TargetFolder = "/copies", Conflict = ConflictPolicy.Rename }, result.Rule.Actions[1]);
    }

    [Fact]
    public void Import_refuses_what_is_not_a_valid_rule_export()
    {
        string export = RuleDto.Export(EveryKindRule());

        // Text that is not JSON, a wrong Format and an unknown Version each give a single error.
        Assert.Contains("not a readable rule", Assert.Single(RuleDto.Import("this is not json").Errors));
        Assert.Contains("not a SelviMex rule export", Assert.Single(RuleDto.Import("""{"Format":"other","Version":1,"Rule":{}}""").Errors));
        Assert.Contains("version 9", Assert.Single(RuleDto.Import(export.Replace("\"Version\": 1", "\"Version\": 9")).Errors));

        // Blanks the name, breaks the regex and empties the move target. The three errors come
        // back in that order, with conditions and actions numbered from 1.
        string broken = export.Replace("\"Everything\"", "\" \"").Replace("^inv", "(").Replace("\"/out\"", "\"\"");
        ImportResult result = RuleDto.Import(broken);
        Assert.False(result.Ok);
        Assert.Null(result.Rule);
        Assert.Equal(3, result.Errors.Count);
        Assert.Equal("Enter a rule name.", result.Errors[0]);
        Assert.StartsWith("Condition 1: the regular expression is not valid", result.Errors[1]);
        Assert.Equal("Action 1: choose a target folder.", result.Errors[2]);
    }
}
