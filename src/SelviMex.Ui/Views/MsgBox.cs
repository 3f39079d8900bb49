using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;

namespace SelviMex.Ui.Views;

/// <summary>
/// Small themed prompt helpers so the app never falls back to native OS message boxes.
/// </summary>
public static class MsgBox
{
    /// <summary>Shows an informational message with a dismiss button.</summary>
    public static Task ShowAsync(Window? owner, string title, string message) =>
        ModalWindow.ShowAsync(owner, title, Body(message), "OK");

    /// <summary>Shows a Yes/No question and returns true when Yes is chosen.</summary>
    public static async Task<bool> ShowYesNoAsync(Window? owner, string title, string message) =>
        YesFrom(await ModalWindow.ShowAsync(owner, title, Body(message), "Yes", "No"));

    /// <summary>Maps a dialog result onto a yes/no answer; only the primary (Yes) result answers yes.</summary>
    /// <param name="result">The button result recorded when the dialog closed.</param>
    /// <returns>True only for the primary (Yes) result; dismissal counts as no.</returns>
    internal static bool YesFrom(ModalResult result) => result == ModalResult.Primary;

    /// <summary>
    /// Long messages wrap rather than widening the dialog: the 420 cap bounds the text width, so a
    /// long message grows the prompt downward instead of stretching it across the screen. Shared by
    /// every prompt here.
    /// </summary>
    private static TextBlock Body(string message) => new()
    {
        Text = message,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 420,
    };
}
