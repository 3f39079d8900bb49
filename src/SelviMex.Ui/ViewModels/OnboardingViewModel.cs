using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SelviMex.Ui.ViewModels;

/// <summary>
/// A small step between the welcome window and the real app: two watched folders, one click to confirm or skip.
/// </summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    public OnboardingViewModel(Action confirm, Action skip)
    {
        // Both callbacks are checked here, so a null fails when the view model is built rather
        // than on the first click.
        ArgumentNullException.ThrowIfNull(confirm);
        ArgumentNullException.ThrowIfNull(skip);
        ConfirmCommand = new(confirm);
        SkipCommand = new(skip);
    }

    public RelayCommand ConfirmCommand { get; }

    public RelayCommand SkipCommand { get; }

    /// <summary>
    /// Both folders start ticked, so confirming without changes watches both.
    /// </summary>
    [ObservableProperty]
    private bool _watchDownloads = true;

    [ObservableProperty]
    private bool _watchDesktop = true;

    [ObservableProperty]
    private string _downloadsPath = "";

    [ObservableProperty]
    private string _desktopPath = "";
}
