/*
 * Plain settings for one watched folder: its path, whether it recurses, whether it is enabled, and
 * its rules.
 */
using SelviMex.Core.Rules;

namespace SelviMex.Core;

/// <summary>A folder SelviMex watches, with its rules.</summary>
public sealed class MonitoredFolder
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Path { get; set; } = "";
    public bool Recursive { get; set; }
    public bool Enabled { get; set; } = true;
    public List<Rule> Rules { get; set; } = new();
}
