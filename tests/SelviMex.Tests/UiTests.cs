/*
 * Joins the app's view models with App.Compose over a temp data folder, a recording notifier and a
 * dispatcher that runs each action inline, then drives them as the UI would. The covered flows are
 * onboarding, tidy with undo from History, rule management, editor validation, the pause line and
 * the trial notice. Every engine that is composed is kept and disposed with the temp folder.
 * WindowTests render real windows on Avalonia's headless platform and check what they show and how
 * their controls act on the view models.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelviMex.Core;
using SelviMex.Core.Rules;
using SelviMex.Infrastructure.Engine;
using SelviMex.Infrastructure.History;
using SelviMex.Infrastructure.Persistence;
using SelviMex.Ui;
using SelviMex.Ui.ViewModels;
using SelviMex.Ui.Views;

[assembly: AvaloniaTestApplication(typeof(SelviMex.Tests.HeadlessApp))]

namespace SelviMex.Tests;

public static class HeadlessApp
{
    /// <summary>
    /// The assembly attribute above points the headless Avalonia fact runner at this builder.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The view models joined by App.Compose, on a temp data folder and the real engine.</summary>
public sealed class UiTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly RecordingNotifier _notifier = new();
    /// <summary>
    /// Each Start composes a new engine, so all of them are kept for disposal.
    /// </summary>
    private readonly List<RuleEngine> _engines = new();

    /// <summary>
    /// The data folder name lets a test compose twice on the same data or start fresh elsewhere;
    /// the last argument runs UI actions at once on the calling thread.
    /// </summary>
    private MainViewModel Start(string data = "data")
    {
        (MainViewModel main, RuleEngine engine) = App.Compose(_dir.Path(data), _notifier, action => action());
        _engines.Add(engine);
        return main;
    }

    public void Dispose()
    {
        _engines.ForEach(e => e.Dispose());
        _dir.Dispose();
    }

    /// <summary>
    /// The extension is typed without its dot, as a user might type it. A failed save fails the
    /// test and lists the editor's errors.
    /// </summary>
    private static Rule SaveFromEditor(string name, string target)
    {
        var editor = new RuleEditorViewModel { RuleName = name };
        editor.AddCondition(ConditionKind.Extension).ExtraExtensions = "PDF";
        editor.AddAction(ActionKind.Move).TargetFolder = target;
        Assert.True(editor.TrySave(), string.Join(" ", editor.ValidationErrors));
        return editor.Result!;
    }

    [Fact]
    public void First_start_offers_onboarding_once_confirm_watches_both_folders_and_skip_none()
    {
        MainViewModel first = Start();
        OnboardingViewModel onboarding = Assert.IsType<OnboardingViewModel>(first.Onboarding);
        onboarding.DownloadsPath = _dir.Path("Downloads");
        onboarding.DesktopPath = _dir.Path("Desktop");
        onboarding.ConfirmCommand.Execute(null);

        Assert.Null(first.Onboarding);
        Assert.Equal([_dir.Path("Downloads"), _dir.Path("Desktop")], first.Folders.Folders.Select(f => f.Path));
        // A second start on the same data finds onboarding done and both folders stored.
        MainViewModel next = Start();
        Assert.Null(next.Onboarding);
        Assert.Equal(2, next.Folders.Folders.Count);

        // Skipping also marks onboarding done: it adds no folders and is not offered again.
        MainViewModel skipped = Start("other");
        skipped.Onboarding!.SkipCommand.Execute(null);
        Assert.Null(skipped.Onboarding);
        Assert.Empty(skipped.Folders.Folders);
        Assert.Null(Start("other").Onboarding);
    }

    [Fact]
    public void Tidy_from_the_headline_shows_the_run_in_history_and_undo_restores_the_file()
    {
        MainViewModel main = Start();
        string pdf = _dir.File("in/a.pdf");
        main.Folders.AddFolder(_dir.Path("in"));
        Rule rule = SaveFromEditor("PDFs", _dir.Path("pdfs"));
        main.Rules.AddRule(rule);
        // Set to Execute so the tidy really moves the file.
        main.Rules.SetMode(rule, RuleMode.Execute);

        main.TidyAllCommand.Execute(null);
        // Waits until the engine's run reaches History as one run group.
        Poll.Until(() => main.History.RunGroups.Count == 1, "the run in History");

        HistoryRowItem row = Assert.Single(main.History.RunGroups[0].Rows);
        Assert.Equal(("a.pdf", "ok", true), (row.FileName, row.Outcome, row.CanUndo));
        Assert.False(File.Exists(pdf));
        main.History.UndoRowCommand.Execute(row);
        Assert.True(File.Exists(pdf));
        Assert.Equal("undone", main.History.RunGroups[0].Rows[0].Outcome);
        // Once its only row is undone, the run group offers no undo.
        Assert.False(main.History.RunGroups[0].CanUndoRun);

        _dir.File("in/b.pdf"); // the watcher takes a new file, but not the one undo put back
        // The newest run group comes first, so index 0 is the watcher's run for b.pdf.
        Poll.Until(() => main.History.RunGroups.Count == 2, "the watcher's run");
        Assert.True(File.Exists(pdf));
        Assert.Equal("b.pdf", Assert.Single(main.History.RunGroups[0].Rows).FileName);
        main.History.UndoRunCommand.Execute(main.History.RunGroups[0]);
        Assert.True(File.Exists(_dir.Path("in", "b.pdf")));
        // The notifier's messages, repeats dropped, in the order they were shown.
        Assert.Equal(["Tidy Now: queued 1 folder. Check History for the run.", "Undo: restored a.pdf.", "Run undone: restored 1 file."],
            _notifier.Messages.Distinct());
    }

    [Fact]
    public void Rules_are_saved_ordered_duplicated_activated_deleted_exported_and_imported()
    {
        MainViewModel main = Start();
        main.Folders.AddFolder(_dir.Path("in"));
        RulesViewModel rules = main.Rules;
        Rule first = SaveFromEditor("First", "/out"), second = SaveFromEditor("Second", "/out");
        rules.AddRule(first);
        rules.AddRule(second);

        // Moving "First" down puts "Second" ahead of it.
        rules.MoveDown(first);
        Rule copy = rules.Duplicate(first);
        rules.SetMode(second, RuleMode.Execute);
        Assert.Equal(("First (copy)", RuleMode.Preview), (copy.Name, copy.Mode));
        rules.Delete(copy);

        // A fresh RuleStore reads the file, proving each change was saved; the deleted copy is
        // gone.
        var stored = new RuleStore(_dir.Path("data", "rules.json")).LoadOrDefault(RuleStore.Default())[0].Rules.OrderBy(r => r.Order);
        Assert.Equal([("Second", RuleMode.Execute), ("First", RuleMode.Preview)], stored.Select(r => (r.Name, r.Mode)));
        Assert.Equal(["Second", "First"], rules.Rules.Select(r => r.Name));

        string file = _dir.Path("first.selvimex-rule");
        rules.ExportRuleToFile(second, file);
        ImportResult imported = rules.ImportRuleFile(file);
        Assert.True(imported.Ok);
        // The imported rule arrives in Preview mode even though "Second" was exported in Execute,
        // takes the folder's id, and gets a new rule id.
        rules.AttachRule(imported.Rule!, rules.Folders[0]);
        Rule attached = rules.Rules[^1];
        Assert.Equal(("Second", RuleMode.Preview, rules.Folders[0].Id), (attached.Name, attached.Mode, attached.FolderId));
        Assert.NotEqual(second.Id, attached.Id);

        // "{}" is valid JSON but lacks the export format, and the error is kept in ImportErrors.
        File.WriteAllText(_dir.Path("bad.selvimex-rule"), "{}");
        Assert.False(rules.ImportRuleFile(_dir.Path("bad.selvimex-rule")).Ok);
        Assert.Equal(["The file is not a SelviMex rule export."], rules.ImportErrors);
    }

    [Fact]
    public void The_editor_names_what_keeps_a_rule_from_saving()
    {
        // An empty editor reports all three missing parts at once.
        var editor = new RuleEditorViewModel();
        Assert.False(editor.TrySave());
        Assert.Equal(["Enter a rule name.", "A rule needs at least one condition.", "A rule needs at least one action."], editor.ValidationErrors);

        editor.RuleName = "Sort";
        editor.AddCondition(ConditionKind.Name).Pattern = "*.pdf";
        // An action added without a target folder is reported by its number, and no Result is set.
        editor.AddAction(ActionKind.Move);
        Assert.False(editor.TrySave());
        Assert.Equal(["Action 1: choose a target folder."], editor.ValidationErrors);
        Assert.Null(editor.Result);
    }

    [Fact]
    public void A_missing_folder_shows_in_the_status_line_until_it_is_back()
    {
        MainViewModel main = Start();
        string later = _dir.Path("later");
        // The folder is added before it exists, so the engine pauses it.
        main.Folders.AddFolder(later);
        Poll.Until(() => main.TrayStatusText == "Paused: " + later, "the pause line");
        Assert.True(main.IsPaused);

        Directory.CreateDirectory(later);
        // Changing the folder makes the engine look again and find the folder now present.
        main.Folders.SetRecursive(main.Folders.Folders[0], true);
        Poll.Until(() => main.TrayStatusText == "" && !main.IsPaused, "the pause line to clear");
    }

    [Fact]
    public void An_expired_trial_raises_its_notice_once()
    {
        // The trial started 30 days ago.
        new SettingsStore(_dir.Path("data", "settings.json")).Save(new Settings { TrialStartedUtc = DateTime.UtcNow.AddDays(-30) });
        MainViewModel main = Start();
        var expired = new ConcurrentQueue<StatusEvent>();
        _engines[0].Status += e => { if (e.Kind == StatusKind.TrialExpired) expired.Enqueue(e); };
        int notices = 0;
        main.TrialExpiredNotice += () => notices++;

        main.TidyAllCommand.Execute(null);
        main.TidyAllCommand.Execute(null);
        // Both refused runs raise TrialExpired, but the view model raises its notice only once.
        Poll.Until(() => expired.Count == 2, "two refused runs");

        Assert.Equal(1, notices);
    }
}

public class WindowTests
{
    [AvaloniaFact]
    public void The_main_window_shows_its_three_pages_and_the_rule_editor_opens()
    {
        using var dir = new TempDir();
        // One stored move gives the History page a row with an outcome badge and an Undo button.
        new HistoryStore(dir.Path("data", "history.json")).Append(
            [new HistoryRow { RunId = "r", ActionType = ActionType.Move, SourcePath = dir.Path("in", "a.pdf"), DestinationPath = dir.Path("a.pdf") }]);
        (MainViewModel main, RuleEngine engine) = App.Compose(dir.Path("data"), new RecordingNotifier(), action => action());
        using RuleEngine _ = engine;
        // Onboarding must be skipped before folders are added by hand.
        main.Onboarding!.SkipCommand.Execute(null);
        main.Folders.AddFolder(dir.Path("in"));
        // The editor's preview is expected to show this pattern applied as "report-1.pdf".
        var rule = new Rule { Name = "PDFs", Conditions = { new NameCondition { Pattern = "*.pdf" } }, Actions = { new RenameAction { Pattern = "{name}-{n}{ext}" } } };
        main.Rules.AddRule(rule);

        var window = new MainWindow { DataContext = main };
        window.Show();
        TabControl tabs = window.GetVisualDescendants().OfType<TabControl>().Single();
        Assert.Equal(["Folders", "Rules", "History"], tabs.Items.Cast<TabItem>().Select(t => (string)t.Header!));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), t => t.Text == dir.Path("in"));

        tabs.SelectedIndex = 1;
        // RunJobs lets the dispatcher build the newly selected tab before it is searched.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("PREVIEW", window.GetVisualDescendants().OfType<ModeBadge>().Single().Text);
        main.Rules.SetMode(rule, RuleMode.Execute);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("EXECUTE", window.GetVisualDescendants().OfType<ModeBadge>().Single().Text);
        Assert.True(rule.Enabled); // rebuilding the rows toggles nothing
        tabs.SelectedIndex = 2;
        Dispatcher.UIThread.RunJobs();
        Assert.Same(main.History, window.GetVisualDescendants().OfType<HistoryPage>().Single().DataContext);
        Assert.Equal("OK", window.GetVisualDescendants().OfType<OutcomeBadge>().Single().Text);
        Assert.Same(main.History.UndoRowCommand, window.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Undo").Command);

        var editor = new RuleEditorWindow(new RuleEditorViewModel(rule));
        editor.Show();
        Assert.Contains(editor.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "report-1.pdf");
        editor.Close();
        window.Close();
    }

    [AvaloniaFact]
    public void A_history_filter_stays_chosen_across_an_undo()
    {
        using var dir = new TempDir();
        // Both watched folders are saved before the app is composed, so the History filter lists
        // them.
        List<MonitoredFolder> watched = [new() { Path = dir.Path("a") }, new() { Path = dir.Path("b") }];
        new RuleStore(dir.Path("data", "rules.json")).Save(watched);
        var history = new HistoryStore(dir.Path("data", "history.json"));
        foreach (MonitoredFolder folder in watched)
        {
            string name = Path.GetFileName(folder.Path) + ".txt";
            // Each row is its own run, and its destination file exists so the undo can succeed.
            history.Append([new HistoryRow { RunId = name, FolderId = folder.Id,
                ActionType = ActionType.Move, SourcePath = Path.Combine(folder.Path, name), DestinationPath = dir.File(Path.Combine("out", name)) }]);
        }
        (MainViewModel main, RuleEngine engine) = App.Compose(dir.Path("data"), new RecordingNotifier(), action => action());
        using RuleEngine _ = engine;
        main.Onboarding!.SkipCommand.Execute(null);

        var window = new MainWindow { DataContext = main };
        window.Show();
        window.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 2;
        Dispatcher.UIThread.RunJobs();
        // The control is found by its automation name.
        ComboBox folders = window.GetVisualDescendants().OfType<ComboBox>().Single(c => AutomationProperties.GetName(c) == "History folder filter");
        folders.IsDropDownOpen = true; // picked from the open list, as a click picks it
        Dispatcher.UIThread.RunJobs();
        folders.SelectedIndex = 1;
        folders.IsDropDownOpen = false;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(dir.Path("a"), ((HistoryFilterOption)folders.SelectionBoxItem!).Label);
        // Adding a folder refreshes the filter options, which must not reset the choice.
        main.Folders.AddFolder(Directory.CreateDirectory(dir.Path("c")).FullName); // the next refresh brings new options
        Button undo = window.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Undo");
        // With only folder a's row shown, there is exactly one Undo button.
        undo.Command!.Execute(undo.CommandParameter);
        Dispatcher.UIThread.RunJobs();

        // The chosen filter survives the refresh, and only a.txt's row shows, now Undone.
        Assert.Equal(dir.Path("a"), ((HistoryFilterOption)folders.SelectionBoxItem!).Label);
        Assert.Equal([("a.txt", Outcomes.Undone)], main.History.RunGroups.SelectMany(g => g.Rows).Select(r => (r.FileName, r.Outcome)));
        window.Close();
    }

    [AvaloniaFact]
    public void The_editor_shows_each_radio_choice_and_saves_it()
    {
        var rule = new Rule { Name = "Big", Conditions = { new SizeCondition { Bytes = 1024, Above = true } },
            Actions = { new MoveAction { TargetFolder = "/out", Conflict = ConflictPolicy.AppendNumber } } };
        var unchanged = new RuleEditorViewModel(rule);
        // Saving a loaded rule unchanged gives an identical export.
        Save(Open(unchanged));
        Assert.Equal(RuleDto.Export(rule), RuleDto.Export(unchanged.Result!));

        var fresh = new RuleEditorViewModel { RuleName = "New" };
        fresh.AddCondition(ConditionKind.Size).SizeValue = "1";
        fresh.AddAction(ActionKind.Move).TargetFolder = "/out";
        RuleEditorWindow window = Open(fresh);
        // A new size condition and move action start with "Above" and "Skip" checked.
        Assert.All(new[] { "Skip", "Above" }, text => Assert.True(Shown(window, text).IsChecked));
        Shown(window, "Add a number").IsChecked = true;
        Save(window);
        Assert.Equal((true, ConflictPolicy.AppendNumber), (((SizeCondition)fresh.Result!.Conditions[0]).Above, ((MoveAction)fresh.Result.Actions[0]).Conflict));
    }

    [AvaloniaFact]
    public void A_dialog_without_an_owner_shows_and_answers()
    {
        var body = new TextBlock { Text = "Go on?" };
        // With no owner the dialog still opens; its window is found from the body it holds.
        Task<ModalResult> answer = ModalWindow.ShowAsync(null, "Question", body, "Yes", "No");
        Window dialog = Assert.IsType<ModalWindow>(TopLevel.GetTopLevel(body));
        // Clicking the second button finishes the task with Secondary.
        dialog.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "No").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(answer.IsCompletedSuccessfully);
        Assert.Equal(ModalResult.Secondary, answer.Result);
    }

    private static RuleEditorWindow Open(RuleEditorViewModel editor)
    {
        var window = new RuleEditorWindow(editor);
        window.Show();
        return window;
    }

    /// <summary>
    /// Only visible radio buttons count, since other buttons with the same text may be hidden.
    /// </summary>
    private static RadioButton Shown(Window window, string text)
        => window.GetVisualDescendants().OfType<RadioButton>().Single(r => (string?)r.Content == text && r.IsEffectivelyVisible);

    private static void Save(Window window)
        => window.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Save rule").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
