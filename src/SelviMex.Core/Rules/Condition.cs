using System.Text.Json.Serialization;

namespace SelviMex.Core.Rules;

/// <summary>One test a rule puts to a file. Stored and exported with a type discriminator.</summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(NameCondition), "name")]
[JsonDerivedType(typeof(ExtensionCondition), "extension")]
[JsonDerivedType(typeof(SizeCondition), "size")]
[JsonDerivedType(typeof(AgeCondition), "age")]
public abstract record Condition
{
    /// <summary>
    /// The caller passes the time in, so all conditions in one pass judge a file against the same
    /// instant.
    /// </summary>
    public abstract bool Matches(FileMeta file, DateTime nowUtc);
}
