using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace SelviMex.Ui.Views;

/// <summary>
/// Centered in-app dialog that hosts arbitrary content with result buttons.
/// </summary>
public partial class ModalWindow : Window
{
    /// <summary>
    /// Stays None when the window is closed any way other than a result button.
    /// </summary>
    private ModalResult _result = ModalResult.None;

    public ModalWindow() => InitializeComponent();

    /// <summary>Shows the dialog modally and returns which button closed it (or <see cref="ModalResult.None"/>).</summary>
    public static async Task<ModalResult> ShowAsync(Window? owner, string title, object content, string primaryText,
        string? secondaryText = null)
    {
        var window = new ModalWindow { Title = title };
        window.SetContent(content);
        window.AddButton(primaryText, ModalResult.Primary, isDefault: true, accent: true);
        if (secondaryText is not null)
        {
            window.AddButton(secondaryText, ModalResult.Secondary);
        }

        if (owner is not null)
        {
            // With an owner the dialog is modal.
            await window.ShowDialog(owner);
        }
        else
        {
            // Without an owner it is shown non-modally, and the Closed event completes the wait.
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }

        // Read after the window has closed, so it holds the last recorded result.
        return window._result;
    }

    /// <summary>The result recorded when the dialog closed.</summary>
    public ModalResult Result => _result;

    /// <summary>Replaces the dialog body with arbitrary content.</summary>
    public void SetContent(object content) => DialogContentHost.Content = content;

    /// <summary>
    /// Adds a button that records its result and closes the dialog. A default button also closes on Enter.
    /// </summary>
    /// <param name="text">The label shown on the button.</param>
    /// <param name="result">The result recorded when the button closes the dialog.</param>
    /// <param name="isDefault">Whether the button is the dialog's default button.</param>
    /// <param name="accent">Whether the button carries the emphasized style used for the primary action.</param>
    public void AddButton(string text, ModalResult result, bool isDefault = false, bool accent = false)
    {
        var button = new Button { Content = text, IsDefault = isDefault };
        if (accent)
        {
            button.Classes.Add("accent");
        }

        button.Click += (_, _) =>
        {
            // The result is recorded before Close, so ShowAsync sees it once the window has
            // closed.
            _result = result;
            Close();
        };
        ButtonsHost.Children.Add(button);
    }

    /// <summary>Records the result explicitly and closes the dialog.</summary>
    public void Close(ModalResult result)
    {
        _result = result;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape overrides any earlier result with None before closing.
            _result = ModalResult.None;
            Close();
        }

        base.OnKeyDown(e);
    }
}
