using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SelviMex.Core.Rules;

namespace SelviMex.Ui.ViewModels;

/// <summary>
/// One rule condition, editable on a form. Exactly one of the four kinds is active, picked by
/// <see cref="Kind"/>; the other kinds' inputs keep their values so switching loses nothing.
/// </summary>
public sealed partial class ConditionRowViewModel : ObservableObject
{
    /// <summary>
    /// Curated extension groups for the checklist. Kept as a static table (rather than catalog
    /// CategoryDefinitions) because a rule condition isn't the classifier: adding `.txt` to a rule
    /// must move a file, even where the catalog deliberately drops names to arbitrate overlaps.
    /// </summary>
    public static readonly (string Label, string[] Extensions)[] ExtensionGroupTable =
    [
        ("Documents", [".pdf", ".doc", ".docx", ".txt", ".xls", ".xlsx", ".ppt", ".pptx"]),
        ("Images", [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"]),
        ("Videos", [".mp4", ".avi", ".mkv", ".mov", ".wmv"]),
        ("Audio", [".mp3", ".wav", ".flac", ".m4a"]),
        ("Archives", [".zip", ".rar", ".7z", ".tar", ".gz"]),
        ("Installers", [".exe", ".msi", ".msix"])
    ];

    public ConditionRowViewModel(ConditionKind kind = ConditionKind.Name)
    {
        Kind = kind;
        RadioGroup = "cond-" + Guid.NewGuid().ToString("N");
        foreach (var (label, extensions) in ExtensionGroupTable)
            GroupOptions.Add(new ExtensionGroupViewModel(label, extensions));
    }

    /// <summary>
    /// Initialised before the constructor body runs, which fills it from ExtensionGroupTable; every
    /// group starts unchecked.
    /// </summary>
    public ObservableCollection<ExtensionGroupViewModel> GroupOptions { get; } = [];

    [ObservableProperty] private ConditionKind _kind;
    [ObservableProperty] private string _pattern = "";
    [ObservableProperty] private bool _isRegex;
    [ObservableProperty] private string _extraExtensions = "";
    [ObservableProperty] private string _sizeValue = "";
    [ObservableProperty] private SizeUnit _unit = SizeUnit.MB;
    [ObservableProperty] private bool _above = true;  // above XOR below: OnAboveChanged/OnBelowChanged mutual-exclusion
    [ObservableProperty] private bool _below;         // above XOR below: OnAboveChanged/OnBelowChanged mutual-exclusion
    [ObservableProperty] private string _days = "";
    [ObservableProperty] private bool _older = true;  // older XOR newer mutual-exclusion (OnOlderChanged/OnNewerChanged)
    [ObservableProperty] private bool _newer;         // older XOR newer mutual-exclusion (OnOlderChanged/OnNewerChanged)

    /// <summary>Unique per instance, so each row's RadioButtons form a group of their own.</summary>
    public string RadioGroup { get; }

    /// <summary>
    /// Loads a persisted condition back onto a form. Extension sets that exactly match a table
    /// group check that group; anything else lands unassigned in <see cref="ExtraExtensions"/>.
    /// </summary>
    public static ConditionRowViewModel FromCondition(Condition condition) => condition switch
    {
        NameCondition name => new ConditionRowViewModel(ConditionKind.Name)
        {
            Pattern = name.Pattern,
            IsRegex = name.IsRegex
        },
        ExtensionCondition extension => FromExtension(extension),
        SizeCondition size => FromSize(size),
        AgeCondition age => new ConditionRowViewModel(ConditionKind.Age)
        {
            Older = age.OlderThan,
            Newer = !age.OlderThan,
            Days = age.Days.ToString(CultureInfo.InvariantCulture)
        },
        _ => throw new NotSupportedException("Unsupported condition type: " + condition.GetType().Name)
    };

    private static ConditionRowViewModel FromSize(SizeCondition size)
    {
        var (value, unit) = SplitBytes(size.Bytes);
        return new ConditionRowViewModel(ConditionKind.Size)
        {
            Above = size.Above,
            Below = !size.Above,
            SizeValue = value,
            Unit = unit
        };
    }

    private static ConditionRowViewModel FromExtension(ExtensionCondition extension)
    {
        var vm = new ConditionRowViewModel(ConditionKind.Extension);
        // Case-insensitive, so ".PDF" and ".pdf" count once and still match the lowercase table.
        var extensions = extension.Extensions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in vm.GroupOptions)
        {
            // A group is checked only when all its extensions are present; further extensions
            // don't prevent it, they land in ExtraExtensions. An empty set checks nothing.
            group.IsSelected = group.Extensions.All(extensions.Contains);
            if (group.IsSelected) covered.UnionWith(group.Extensions);
        }
        // Joined with ", " so ParseExtensions reads the same set back on the next Build.
        vm.ExtraExtensions = string.Join(", ", extensions.Where(e => !covered.Contains(e)));
        return vm;
    }

    /// <summary>
    /// Inverse of <c>Multiplier</c>: the largest unit that divides the byte count evenly, so a
    /// loaded 10 MB reads back as "10 MB" rather than "10485760 B".
    /// </summary>
    internal static (string Value, SizeUnit Unit) SplitBytes(long bytes)
    {
        // Zero divides evenly by every unit, so without this guard 0 would read back as "0 GB";
        // zero and negatives stay in bytes.
        if (bytes > 0)
        {
            // Largest unit first: 1 GiB also divides by 1 MiB and 1 KiB, so 1073741824 reads "1
            // GB", not "1024 MB"; 1536 divides by none and stays "1536 B".
            if (bytes % (1L << 30) == 0) return ((bytes >> 30).ToString(CultureInfo.InvariantCulture), SizeUnit.GB);
            if (bytes % (1L << 20) == 0) return ((bytes >> 20).ToString(CultureInfo.InvariantCulture), SizeUnit.MB);
            if (bytes % (1L << 10) == 0) return ((bytes >> 10).ToString(CultureInfo.InvariantCulture), SizeUnit.KB);
        }
        return (bytes.ToString(CultureInfo.InvariantCulture), SizeUnit.Bytes);
    }

    /// <summary>Builds the typed condition, or a sentence naming what's wrong.</summary>
    public (Condition? Condition, string? Error) Build() => Kind switch
    {
        ConditionKind.Name => (new NameCondition { Pattern = Pattern.Trim(), IsRegex = IsRegex }, null),
        ConditionKind.Extension => (new ExtensionCondition { Extensions = BuildExtensions() }, null),
        ConditionKind.Size => BuildSize(),
        ConditionKind.Age => BuildAge(),
        _ => (null, "unknown condition type")
    };

    private string[] BuildExtensions()
    {
        var picked = new List<string>();
        foreach (var group in GroupOptions)
            if (group.IsSelected) picked.AddRange(group.Extensions);
        picked.AddRange(ParseExtensions(ExtraExtensions));
        // Ordinal is enough, since table entries and parsed extras are already lowercase. Distinct
        // keeps first occurrences, so group extensions precede extras and a typed ".pdf" beside
        // checked Documents appears once.
        return picked.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Parses a comma-separated list into lowercase extensions WITH dots, the shape the executor's
    /// <c>ExtensionToken</c> produces, so a hand-typed "PDF, .jpg" matches real files.
    /// </summary>
    internal static IEnumerable<string> ParseExtensions(string text)
    {
        foreach (var raw in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var item = raw.ToLowerInvariant();
            if (item.Length == 0) continue;
            yield return item[0] == '.' ? item : "." + item;   // "." alone stays "." (=no extension)
        }
    }

    private (Condition? Condition, string? Error) BuildSize()
    {
        // Float accepts a sign, decimals and exponents but no thousands separators, so "1,024"
        // fails; it also accepts "NaN" and "Infinity", hence the finiteness check below.
        if (!double.TryParse(SizeValue.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return (null, "enter a size (a non-negative number).");
        // Round, not truncate: "1.5 KB" is exactly 1536 bytes; truncation would store 1535 and
        // read back as "1535 B".
        var bytes = Math.Round(number * Multiplier(Unit));
        // Negatives parse and are rejected here; NaN compares false to everything, so only
        // IsFinite catches it.
        if (!double.IsFinite(number) || bytes < 0 || bytes > long.MaxValue)
            return (null, "enter a size (a non-negative number).");
        // Only Above is stored and Below is rebuilt as its inverse, so a form with both cleared
        // saves as below.
        return (new SizeCondition { Bytes = (long)bytes, Above = Above }, null);
    }

    private (Condition? Condition, string? Error) BuildAge()
    {
        // Integer allows surrounding spaces and a sign but no decimals; values beyond int range
        // fail to parse. Zero is accepted.
        if (!int.TryParse(Days.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) || days < 0)
            return (null, "enter the number of days (a non-negative whole number).");
        return (new AgeCondition { Days = days, OlderThan = Older }, null);
    }

    /// <summary>
    /// Binary units, e.g. MB is 1048576 bytes; Bytes and any unlisted value count as 1.
    /// </summary>
    internal static long Multiplier(SizeUnit unit) => unit switch
    {
        SizeUnit.KB => 1L << 10,
        SizeUnit.MB => 1L << 20,
        SizeUnit.GB => 1L << 30,
        _ => 1L
    };

    // above/below and older/newer are each two spellings of one fact; showing and saving both as
    // true would either leave the choice invisible (RadioButtons) or decode to whichever one wins.
    // They're genuine toggles, unlike IsRegex/IsSelected, where unchecking is itself the "other" answer.
    partial void OnAboveChanged(bool value) { if (value) Below = false; }
    /// <summary>
    /// Clearing the other flag re-enters its handler with false, which does nothing, so the pair
    /// settles after one step.
    /// </summary>
    partial void OnBelowChanged(bool value) { if (value) Above = false; }
    partial void OnOlderChanged(bool value) { if (value) Newer = false; }
    partial void OnNewerChanged(bool value) { if (value) Older = false; }
}
