/*
 * Code-behind for the main window. When a MainViewModel becomes the data context, it subscribes to
 * the trial-expired notice; when the window opens, it shows onboarding if the view model offers
 * it.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using SelviMex.Ui.ViewModels;

namespace SelviMex.Ui.Views;

/// <summary>The dashboard window: the Folders, Rules and History pages under the status line and the headline Tidy Now.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is MainViewModel main)
        {
            // Posting keeps the dialog on the UI thread, whichever thread raises the notice.
            main.TrialExpiredNotice += () => Dispatcher.UIThread.Post(() => _ = MsgBox.ShowAsync(this, "Trial ended",
                "Your SelviMex trial is over, so rules no longer run. Your folders, rules and history are kept."));
        }
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is MainViewModel { Onboarding: { } onboarding })
        {
            await OnboardingDialog.ShowAsync(this, onboarding);
        }
    }
}
