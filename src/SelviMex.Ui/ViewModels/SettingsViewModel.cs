using CommunityToolkit.Mvvm.ComponentModel;
using SelviMex.Infrastructure.Autostart;
using SelviMex.Infrastructure.Engine;
using SelviMex.Infrastructure.Licensing;
using SelviMex.Infrastructure.Persistence;
using SelviMex.Ui.Services;

namespace SelviMex.Ui.ViewModels;

/// <summary>
/// The window's Settings control. Its screen is not part of this program yet: the view model
/// only takes what MainViewModel hands it.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// appliedLanguage, extensionRegistrar and applyExclusionsLive are nullable, so a caller may
    /// pass null for any of them.
    /// </summary>
    public SettingsViewModel(SettingsStore settingsStore, IEngineControl engine, IAutostartRegistrar autostartRegistrar,
        ITrialGate trialGate, ILicenseService licenseService, IUiNotifier notifier, string? appliedLanguage,
        object? extensionRegistrar, Action<bool>? applyExclusionsLive)
    {
    }
}
