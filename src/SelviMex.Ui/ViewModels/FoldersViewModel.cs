using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelviMex.Core;
using SelviMex.Infrastructure.Engine;
using SelviMex.Infrastructure.Persistence;

namespace SelviMex.Ui.ViewModels;

/// <summary>
/// The Folders page: the watched folders and their flags. Every change saves the whole list and
/// reloads the engine's rules, as RulesViewModel does over the same collection.
/// </summary>
public sealed partial class FoldersViewModel : ObservableObject
{
    private readonly RuleStore _ruleStore;
    private readonly IEngineControl _engine;

    public FoldersViewModel(RuleStore ruleStore, IEngineControl engine)
    {
        _ruleStore = ruleStore ?? throw new ArgumentNullException(nameof(ruleStore));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public ObservableCollection<MonitoredFolder> Folders { get; } = new();

    /// <summary>Fill <see cref="Folders"/> from the store.</summary>
    public void Load()
    {
        // Cleared first, so calling Load again replaces the list rather than doubling it.
        Folders.Clear();
        foreach (MonitoredFolder folder in _ruleStore.LoadOrDefault(RuleStore.Default()))
            Folders.Add(folder);
    }

    /// <summary>Watch a new folder: enabled, with no rules yet.</summary>
    public void AddFolder(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Folders.Add(new MonitoredFolder { Path = path });
        Persist();
    }

    /// <summary>Stop watching a folder; its rules go with it.</summary>
    [RelayCommand]
    private void RemoveFolder(MonitoredFolder? folder)
    {
        // A folder that is not in the list is not removed, and nothing is saved.
        if (folder is not null && Folders.Remove(folder)) Persist();
    }

    // The toggles fire when their rows first bind too, so an unchanged value saves nothing.
    public void SetRecursive(MonitoredFolder folder, bool value)
    {
        ArgumentNullException.ThrowIfNull(folder);
        if (folder.Recursive == value) return;
        folder.Recursive = value;
        Persist();
    }

    public void SetEnabled(MonitoredFolder folder, bool value)
    {
        ArgumentNullException.ThrowIfNull(folder);
        if (folder.Enabled == value) return;
        folder.Enabled = value;
        Persist();
    }

    public void SetPath(MonitoredFolder folder, string path)
    {
        ArgumentNullException.ThrowIfNull(folder);
        // The comparison is ordinal, so a path that differs only in case is still saved.
        if (folder.Path == path) return;
        folder.Path = path;
        Persist();
    }

    /// <summary>
    /// Every change rewrites the whole folder list and reloads the engine's rules, even for a
    /// single toggle.
    /// </summary>
    private void Persist()
    {
        _ruleStore.Save(Folders.ToList());
        _engine.ReloadRules();
    }
}
