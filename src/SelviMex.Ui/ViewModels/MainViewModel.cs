using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelviMex.Core;
using SelviMex.Core.Rules;
using SelviMex.Infrastructure.Autostart;
using SelviMex.Infrastructure.Engine;
using SelviMex.Infrastructure.History;
using SelviMex.Infrastructure.Licensing;
using SelviMex.Infrastructure.Persistence;
using SelviMex.Ui.Services;

namespace SelviMex.Ui.ViewModels;

/// <summary>
/// Backing model for the tray popup + dashboard window. Owns the four child ViewModels
/// (Folders, Rules, History, Settings), the tray-facing status line, and the one-time
/// onboarding panel (paths are provider-injected so tests never hit the real filesystem).
/// Engine status events drive the tray pause line and the history refresh.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly SettingsStore _settingsStore;
    private readonly IEngineControl _engine;
    private readonly Func<string> _downloadsPathProvider;
    private readonly Func<string> _desktopPathProvider;
    /// <summary>
    /// The folder the tray line names. Guid.Empty until the first pause.
    /// </summary>
    private Guid _lastPausedId;
    private readonly Action<Action> _runOnUi;
    [ObservableProperty]
    private OnboardingViewModel? _onboarding;
    [ObservableProperty]
    private bool _isPaused;
    /// <summary>
    /// Guarded by _pauseGate. Without a runOnUi, status handling runs on whichever thread raised
    /// the event.
    /// </summary>
    private readonly Dictionary<Guid, string> _pausedTextById = new();
    private readonly object _pauseGate = new();
    [ObservableProperty]
    private string _trayStatusText = string.Empty;
    /// <summary>
    /// Kept for this session only and never saved.
    /// </summary>
    private bool _trialNoticeRaised;

    /// <summary>Folders column. Loads in the constructor.</summary>
    public FoldersViewModel Folders { get; }

    /// <summary>Rules column for the selected folder.</summary>
    public RulesViewModel Rules { get; }

    /// <summary>History surface: run-grouped rows + per-row / per-run Undo.</summary>
    public HistoryViewModel History { get; }

    /// <summary>The window's Settings control.</summary>
    public SettingsViewModel Settings { get; }

    /// <summary>Raised at most once, on the first trial-expired status from the engine.</summary>
    public event Action? TrialExpiredNotice;

    /// <summary>Headline tidy: runs Tidy Now for every enabled folder and refreshes the history list.</summary>
    [RelayCommand]
    private void TidyAll()
    {
        // Goes through History, so the notice and the list refresh live in one place.
        History.TidyNowCommand.Execute(null);
    }

    /// <param name="applyExclusionsLive">Applies excluded file type changes to the running engine (optional).</param>
    public MainViewModel(
        SettingsStore settingsStore,
        RuleStore ruleStore,
        HistoryStore historyStore,
        UndoService undoService,
        IEngineControl engine,
        IUiNotifier notifier,
        IAutostartRegistrar autostartRegistrar,
        ITrialGate trialGate,
        ILicenseService licenseService,
        Func<string>? downloadsPathProvider = null,
        Func<string>? desktopPathProvider = null,
        Func<Guid, int>? recentDryRunCount = null,
        Action<bool>? applyExclusionsLive = null,
        Action<Action>? runOnUi = null)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        // Without a runOnUi, work runs inline on the calling thread.
        _runOnUi = runOnUi ?? (action => action());
        _downloadsPathProvider = downloadsPathProvider ?? (() => ShellFolders.Downloads());
        _desktopPathProvider = desktopPathProvider ?? (() => ShellFolders.Desktop());

        Folders = new FoldersViewModel(ruleStore ?? throw new ArgumentNullException(nameof(ruleStore)), engine);
        // Filled before RulesViewModel is built over this same collection, so the stored folders
        // are there from the start.
        Folders.Load();
        Settings = new SettingsViewModel(settingsStore, engine, autostartRegistrar ?? throw new ArgumentNullException(nameof(autostartRegistrar)), trialGate ?? throw new ArgumentNullException(nameof(trialGate)), licenseService ?? throw new ArgumentNullException(nameof(licenseService)), notifier, appliedLanguage: null, extensionRegistrar: null, applyExclusionsLive);
        Rules = new RulesViewModel(ruleStore, engine, Folders.Folders, recentDryRunCount);
        History = new HistoryViewModel(
            historyStore ?? throw new ArgumentNullException(nameof(historyStore)),
            undoService ?? throw new ArgumentNullException(nameof(undoService)),
            ruleStore,
            engine,
            notifier);

        // First launch (settings not yet initialized): one plain-language panel offering to
        // sort Downloads and Desktop — never silently.
        if (!_settingsStore.LoadOrDefault(new SelviMex.Infrastructure.Persistence.Settings()).Initialized)
        {
            // The onboarding paths are read once, when the panel is created.
            Onboarding = new OnboardingViewModel(
                confirm: ConfirmOnboarding,
                skip: SkipOnboarding)
            {
                DownloadsPath = _downloadsPathProvider(),
                DesktopPath = _desktopPathProvider(),
            };
        }

        // Subscribed last, so no status event can reach a child view model that is not yet built.
        _engine.Status += status => RunOnUi(() => OnEngineStatus(status));
    }

    private void ConfirmOnboarding()
    {
        OnboardingViewModel? panel = Onboarding;
        if (panel is null)
        {
            return;
        }

        // A ticked choice with an empty path adds nothing.
        if (panel.WatchDownloads && !string.IsNullOrWhiteSpace(panel.DownloadsPath))
        {
            Folders.AddFolder(panel.DownloadsPath);
        }

        if (panel.WatchDesktop && !string.IsNullOrWhiteSpace(panel.DesktopPath))
        {
            Folders.AddFolder(panel.DesktopPath);
        }

        // Onboarding is marked complete even when no folder was added.
        CompleteOnboarding();
    }

    private void SkipOnboarding()
    {
        CompleteOnboarding();
    }
    private void CompleteOnboarding()
    {
        // Reloaded from the file rather than kept from startup, so the TrialStartedUtc written by
        // the trial gate is saved back unchanged.
        SelviMex.Infrastructure.Persistence.Settings current = _settingsStore.LoadOrDefault(new SelviMex.Infrastructure.Persistence.Settings());
        current.Initialized = true;
        _settingsStore.Save(current);
        Onboarding = null;
    }

    // Status events arrive on the engine thread; the history refresh is UI work.
    private void RunOnUi(Action action)
    {
        _runOnUi(action);
    }

    // Several folders can be paused at once; the tray line tracks every active pause and
    // clears only when none remain.
    private void OnEngineStatus(StatusEvent status)
    {
        switch (status.Kind)
        {
            case StatusKind.HistoryRefreshNeeded:
                // Goes through RunOnUi again. With the dispatcher, this queues the refresh behind
                // the current handler.
                RunOnUi(History.Refresh);
                break;
            case StatusKind.StoragePausedLine:
                // Uses the folder's path when the folder is known, and otherwise the event's
                // payload.
                string pausedText = FolderPathOrPayload(status);
                lock (_pauseGate)
                {
                    // A repeated pause of the same folder replaces its text instead of adding a
                    // second entry.
                    _pausedTextById[status.FolderId] = pausedText;
                    _lastPausedId = status.FolderId;
                }

                RecomputePausedState();
                break;
            case StatusKind.Resumed:
                lock (_pauseGate)
                {
                    // Resuming a folder that is not paused changes nothing.
                    _pausedTextById.Remove(status.FolderId);
                }

                RecomputePausedState();
                break;
            case StatusKind.TrialExpired:
                // Raised once per session.
                if (!_trialNoticeRaised)
                {
                    _trialNoticeRaised = true;
                    TrialExpiredNotice?.Invoke();
                }

                break;
            default:
                break;
        }
    }

    // The tray line names the most recently paused folder, falling back to any other
    // folder that is still paused.
    private void RecomputePausedState()
    {
        string combined;
        lock (_pauseGate)
        {
            if (_pausedTextById.Count == 0)
            {
                combined = string.Empty;
            }
            else
            {
                // Dictionary order is not pause order. If A and B are paused and B resumes, the
                // line names A, but with three folders paused the fallback need not be the next
                // most recent.
                if (!_pausedTextById.ContainsKey(_lastPausedId))
                {
                    _lastPausedId = _pausedTextById.Keys.First();
                }

                combined = "Paused: " + _pausedTextById[_lastPausedId];
            }
        }

        // Set outside the lock, so property-change handlers never run while it is held.
        IsPaused = combined.Length > 0;
        TrayStatusText = combined;
    }

    private string FolderPathOrPayload(StatusEvent status)
    {
        return Folders.Folders.FirstOrDefault(f => f.Id == status.FolderId)?.Path ?? status.Payload;
    }
}
