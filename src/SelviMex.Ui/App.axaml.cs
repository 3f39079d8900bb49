/*
 * Starts the desktop application. It wires the stores, trial gate, rule engine and main view model
 * over one folder in the user's application data. It then shows the main window, ties engine
 * disposal to exit and triggers the first reload of the rules.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SelviMex.Infrastructure.Autostart;
using SelviMex.Infrastructure.Engine;
using SelviMex.Infrastructure.History;
using SelviMex.Infrastructure.Licensing;
using SelviMex.Infrastructure.Persistence;
using SelviMex.Ui.Services;
using SelviMex.Ui.ViewModels;
using SelviMex.Ui.Views;

namespace SelviMex.Ui;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The notifier is created before the window so the engine can receive its Show method;
            // messages sent before Attach below are dropped.
            var notifier = new UiNotifier();
            // The Create option makes the application data folder if it is missing; the SelviMex
            // subfolder is created by the stores on their first save.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            string dataFolder = Path.Combine(appData, "SelviMex");
            (MainViewModel main, RuleEngine engine) = Compose(dataFolder, notifier, action => Dispatcher.UIThread.Post(action));
            var window = new MainWindow { DataContext = main };
            notifier.Attach(window);
            desktop.MainWindow = window;
            desktop.Exit += (_, _) => engine.Dispose();
            engine.ReloadRules(); // watch the enabled folders from the start
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Joins the stores, the trial gate, the engine and the view models over one data folder.</summary>
    public static (MainViewModel Main, RuleEngine Engine) Compose(string dataFolder, IUiNotifier notifier, Action<Action> runOnUi)
    {
        var settings = new SettingsStore(Path.Combine(dataFolder, "settings.json"));
        var rules = new RuleStore(Path.Combine(dataFolder, "rules.json"));
        var history = new HistoryStore(Path.Combine(dataFolder, "history.json"));
        var license = new LicenseServerStandIn();
        // The constructor reads settings.json and, when that file does not exist yet, writes the
        // trial start date into it.
        var trialGate = new TrialGate(settings, license);
        var engine = new RuleEngine(rules, history, trialGate, new RecycleBin(Path.Combine(dataFolder, "Recycle Bin")),
            notifier.Show);
        // The undo service calls engine.ExpectOwnOutput before each restore, so the engine has to
        // be built first.
        var main = new MainViewModel(settings, rules, history, new UndoService(history, engine.ExpectOwnOutput), engine, notifier,
            new AutostartStandIn(), trialGate, license, recentDryRunCount: history.RecentDryRunCount, runOnUi: runOnUi);
        return (main, engine);
    }
}
