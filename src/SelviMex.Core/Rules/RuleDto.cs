/*
 * Converts rules to and from a shareable JSON form and lists what keeps a rule from being
 * complete. Export copies a rule's name, stop flag, conditions and actions into a RuleDto and
 * serializes it inside an envelope with the format name and version. Import deserializes that
 * envelope and rejects a wrong format, a missing rule or another version. It then runs Validate
 * and builds a new Rule only when Validate yields nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SelviMex.Core.Rules;

/// <summary>
/// The shareable part of a rule: what it matches and what it does. Exported inside a
/// self-describing envelope (format name and version beside the rule).
/// </summary>
public sealed class RuleDto
{
    public const string Format = "selvimex-rule";
    public const int Version = 1;

    /// <summary>
    /// Export and Import share these options, so enum values are written and read as names, such as
    /// "Skip" for a conflict policy.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Name { get; init; } = "";
    public bool StopOnMatch { get; init; } = true;
    public List<Condition> Conditions { get; init; } = new();
    public List<RuleAction> Actions { get; init; } = new();

    /// <summary>
    /// The nullable members let an incomplete file still deserialize, which leaves Import to reject
    /// it; a missing version reads as 0.
    /// </summary>
    private sealed record Envelope(string? Format, int Version, RuleDto? Rule);

    /// <summary>Every reason the rule can't be saved, one plain sentence each.</summary>
    public static IEnumerable<string> Validate(RuleDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) yield return "Enter a rule name.";
        // The pattern rejects a null list as well as an empty one.
        if (dto.Conditions is not { Count: > 0 }) yield return "A rule needs at least one condition.";
        if (dto.Actions is not { Count: > 0 }) yield return "A rule needs at least one action.";

        // The null guard keeps the loop off a null list, which is already reported above; the !
        // below relies on that.
        for (var i = 0; i < (dto.Conditions?.Count ?? 0); i++)
        {
            // The first matching arm wins, so a blank regex pattern gets only the name-pattern
            // message; conditions that no arm covers pass unchecked.
            string? error = dto.Conditions![i] switch
            {
                NameCondition { Pattern: var p } when string.IsNullOrWhiteSpace(p) => "enter a name pattern.",
                NameCondition { IsRegex: true } n when InvalidRegex(n.Pattern) is { } reason => "the regular expression is not valid: " + reason,
                ExtensionCondition { Extensions: not { Length: > 0 } } => "pick at least one extension.",
                _ => null,
            };
            // Positions count from 1: a bad first condition reads "Condition 1: pick at least one
            // extension."
            if (error is not null) yield return $"Condition {i + 1}: {error}";
        }

        for (var i = 0; i < (dto.Actions?.Count ?? 0); i++)
        {
            string? error = dto.Actions![i] switch
            {
                MoveAction { TargetFolder: var t } when string.IsNullOrWhiteSpace(t) => "choose a target folder.",
                CopyAction { TargetFolder: var t } when string.IsNullOrWhiteSpace(t) => "choose a target folder.",
                RenameAction { Pattern: var p } when string.IsNullOrWhiteSpace(p) => "enter a rename pattern.",
                NotifyAction { Message: var m } when string.IsNullOrWhiteSpace(m) => "enter a notification message.",
                _ => null,
            };
            if (error is not null) yield return $"Action {i + 1}: {error}";
        }
    }

    /// <summary>
    /// Compiles the pattern only to test it: returns null when it compiles, otherwise the parser's
    /// message.
    /// </summary>
    private static string? InvalidRegex(string pattern)
    {
        try
        {
            _ = new Regex(pattern);
            return null;
        }
        catch (ArgumentException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>The rule as the self-describing export envelope.</summary>
    public static string Export(Rule rule) => JsonSerializer.Serialize(new Envelope(Format, Version, new RuleDto
    {
        Name = rule.Name,
        StopOnMatch = rule.StopOnMatch,
        Conditions = rule.Conditions,
        Actions = rule.Actions,
    }), Json);

    /// <summary>Reads an export envelope back; on success the rule has a fresh Id.</summary>
    public static ImportResult Import(string text)
    {
        Envelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(text, Json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Malformed JSON and unsupported shapes end here with a single message; other
            // exceptions propagate.
            return Failed("The file is not a readable rule: " + ex.Message);
        }

        // This check also covers a null envelope, which Deserialize returns for a bare JSON null.
        if (envelope is not { Format: Format, Rule: not null })
            return Failed("The file is not a SelviMex rule export.");
        // Only version 1 is accepted: a file marked 2 fails here, and so does one with no version.
        if (envelope.Version != Version)
            return Failed($"The rule file's version {envelope.Version} is not supported; this SelviMex reads version {Version}.");

        var errors = Validate(envelope.Rule).ToList();
        if (errors.Count > 0) return new ImportResult(false, null, errors);

        // Only the name (trimmed), the stop flag, the conditions and the actions are taken from
        // the file.
        return new ImportResult(true, new Rule
        {
            Name = envelope.Rule.Name.Trim(),
            StopOnMatch = envelope.Rule.StopOnMatch,
            Conditions = envelope.Rule.Conditions,
            Actions = envelope.Rule.Actions,
        }, Array.Empty<string>());
    }

    private static ImportResult Failed(string error) => new(false, null, new[] { error });
}
