using System.Threading.Tasks;
using Avalonia.Controls;
using SelviMex.Ui.ViewModels;

namespace SelviMex.Ui.Views;

/// <summary>
/// Themed first-run confirmation prompt, so the app never falls back to a native dialog.
/// </summary>
internal static class OnboardingDialog
{
    /// <summary>Shows the first-run confirmation and confirms or dismisses the wizard accordingly.</summary>
    /// <param name="owner">The owner window, or null for an unowned dialog.</param>
    /// <param name="onboarding">The first-run wizard view model.</param>
    public static async Task ShowAsync(Window? owner, OnboardingViewModel onboarding)
    {
        // The view binds to the wizard view model through its DataContext.
        var result = await ModalWindow.ShowAsync(
            owner,
            "Welcome to SelviMex",
            new OnboardingView { DataContext = onboarding },
            "Start watching",
            "Skip");

        // Every result other than Primary, including closing without a button, takes the Skip
        // path, so the wizard always ends confirmed or skipped.
        if (result == ModalResult.Primary)
        {
            onboarding.ConfirmCommand.Execute(null);
        }
        else
        {
            onboarding.SkipCommand.Execute(null);
        }
    }
}
