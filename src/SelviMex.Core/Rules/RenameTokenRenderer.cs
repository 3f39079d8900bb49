using System.Text;

namespace SelviMex.Core.Rules;

// Renders a RenamePattern (e.g. "{name}_{n}{ext}") for the Rename action.
// Tokens: {name} = source name without extension, {ext} = original extension, {n} = the
// first free 1-based index in the target folder (later {n} tokens count up from it),
// {date} (or {date:FORMAT}) = the given local file time. Unknown tokens pass through literally.
public static class RenameTokenRenderer
{
    /// <summary>
    /// Upper bound on probes. Each probe re-renders the whole pattern and makes one existence check
    /// before Render gives up and throws.
    /// </summary>
    public const int MaxProbes = 1000000;
    private const string DatePrefix = "date:";
    private const string DefaultDateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Any of these in the rendered name becomes '_'. A '/' from a {date:FORMAT} can therefore
    /// never add a path segment.
    /// </summary>
    private static readonly HashSet<char> InvalidFileNameChars = new(System.IO.Path.GetInvalidFileNameChars());

    public static string Render(string pattern, string fileName, System.DateTime fileTimeLocal,
        string targetDir, Func<string, bool> pathExists, int? firstIndex = null)
    {
        string nameNoExt = System.IO.Path.GetFileNameWithoutExtension(fileName);
        string ext = System.IO.Path.GetExtension(fileName);

        var sb = new StringBuilder(pattern.Length + nameNoExt.Length + ext.Length);
        // The null-lifted subtraction keeps index null when no firstIndex is given. Example:
        // firstIndex 3 makes index 2, so the first {n} gives 3 and a second {n} gives 4.
        int? index = firstIndex - 1; // given: the first {n} renders it (FirstFreeIndex's probes)

        for (int i = 0; i < pattern.Length; i++)
        {
            if (pattern[i] != '{')
            {
                sb.Append(pattern[i]);
                continue;
            }
            int close = pattern.IndexOf('}', i + 1);
            if (close < 0)
            {
                sb.Append(pattern.AsSpan(i)); // no closing brace: treat the rest literally
                break;
            }
            // The token is compared ordinally and case-sensitively, so "{Name}" passes through as
            // literal text.
            switch (pattern[(i + 1)..close])
            {
                case "name": sb.Append(nameNoExt); break;
                case "ext": sb.Append(ext); break;
                case "n":
                    // Each probe passes n as firstIndex, so inside the probe index has a value and
                    // no further probing nests. The name being probed is the fully rendered and
                    // sanitized one.
                    index = index.HasValue ? index.Value + 1 : FirstFreeIndex(
                        n => Render(pattern, fileName, fileTimeLocal, targetDir, pathExists, n), targetDir, pathExists);
                    sb.Append(index.Value);
                    break;
                case "date": sb.Append(FormatDate(fileTimeLocal, DefaultDateFormat)); break;
                default:
                    // "{date:}" with nothing after the colon falls back to DefaultDateFormat.
                    if (pattern[(i + 1)..close].StartsWith(DatePrefix, System.StringComparison.Ordinal))
                        sb.Append(FormatDate(fileTimeLocal, DateFormat(pattern[(i + 1)..close])));
                    else
                        sb.Append('{').Append(pattern.AsSpan(i + 1, close - i - 1)).Append('}');
                    break;
            }
            // The loop's i++ then resumes just after the '}'.
            i = close;
        }

        // Sanitizing covers the whole result, including literal pattern text and the source name.
        return Sanitize(sb.ToString());
    }

    private static string DateFormat(string token)
        => token.Length > DatePrefix.Length ? token[DatePrefix.Length..] : DefaultDateFormat;

    /// <summary>
    /// InvariantCulture keeps month names and digits the same on every machine. A malformed FORMAT
    /// throws FormatException out of Render.
    /// </summary>
    private static string FormatDate(System.DateTime fileTimeLocal, string format)
        => fileTimeLocal.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

    // Probes "<targetDir>\<whole name rendered with n>" for n = 1, 2, ... and returns the first n
    // for which pathExists reports no entry.
    private static int FirstFreeIndex(Func<int, string> renderWith, string targetDir, Func<string, bool> pathExists)
    {
        // The first probe is 1, matching the 1-based {n}.
        for (int n = 1; n <= MaxProbes; n++)
            if (!pathExists(System.IO.Path.Combine(targetDir, renderWith(n)))) return n;
        throw new System.InvalidOperationException(
            $"No free rename index below {MaxProbes} in '{targetDir}' for '{renderWith(1)}'.");
    }

    private static string Sanitize(string name)
    {
        char[] chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (InvalidFileNameChars.Contains(chars[i])) chars[i] = '_';
        return new string(chars);
    }
}
