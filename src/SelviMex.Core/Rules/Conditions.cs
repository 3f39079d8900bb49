/*
 * Provides file-matching conditions on name, extension, size and last-write age, each answering
 * Matches for a file and a UTC "now". Name patterns are either a case-insensitive regex or a
 * wildcard anchored to the whole file name. A bad pattern or a timed-out match counts as no match.
 * Size and age tests are strict, so equal values never match.
 */
using System.Text.RegularExpressions;

namespace SelviMex.Core.Rules;

public sealed record NameCondition : Condition
{
    // Each regex match times out after 250ms so pathological patterns cannot hang matching.
    private static readonly System.TimeSpan MatchTimeout = System.TimeSpan.FromMilliseconds(250);

    public string Pattern { get; init; } = "";
    public bool IsRegex { get; init; }

    public override bool Matches(FileMeta file, System.DateTime nowUtc)
    {
        try
        {
            // For a wildcard such as "*.txt", escaping gives "\*\.txt" and the replacements give
            // "^.*\.txt$". The regex is built anew on each call.
            Regex r = IsRegex
                ? new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchTimeout)
                : new Regex("^" + WildcardToRegex(Pattern) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchTimeout);
            return r.IsMatch(file.Name);
        }
        catch (System.ArgumentException)
        {
            return false; // invalid pattern -> no match
        }
        catch (RegexMatchTimeoutException)
        {
            return false; // pathological pattern gave up -> treat as no match
        }
    }

    private static string WildcardToRegex(string pattern)
        => Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".");
}

public sealed record ExtensionCondition : Condition
{
    public string[] Extensions { get; init; } = System.Array.Empty<string>();

    public override bool Matches(FileMeta file, System.DateTime nowUtc)
        => System.Linq.Enumerable.Any(Extensions, e => System.StringComparer.OrdinalIgnoreCase.Equals(e, file.Extension));
}

public sealed record SizeCondition : Condition
{
    public long Bytes { get; init; }
    public bool Above { get; init; } // true = larger than; false = smaller than

    public override bool Matches(FileMeta file, System.DateTime nowUtc)
        => Above ? file.LengthBytes > Bytes : file.LengthBytes < Bytes;
}

public sealed record AgeCondition : Condition
{
    public int Days { get; init; }
    public bool OlderThan { get; init; } // true = last-write older than; false = newer than

    public override bool Matches(FileMeta file, System.DateTime nowUtc)
    {
        // Fractional days: a file written 2.5 days ago with Days = 2 matches OlderThan. A future
        // write time gives a negative age.
        double ageDays = (nowUtc - file.LastWriteTimeUtc).TotalDays;
        return OlderThan ? ageDays > Days : ageDays < Days;
    }
}
