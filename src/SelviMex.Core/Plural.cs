/*
 * Pairs a count with a noun, adding "s" for any count but one, so 0 gives "0 rules".
 */
namespace SelviMex.Core;

public static class Plural
{
    /// <summary>"1 rule", "3 rules".</summary>
    public static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}
