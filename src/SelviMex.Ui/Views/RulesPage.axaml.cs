/*
 * Code-behind for a rules page. Its button handlers find the rule through the clicked control's
 * Tag, ask the user through dialogs or file pickers where needed, and hand each change to the
 * RulesViewModel taken from DataContext. Each handler that shows a dialog first resolves the
 * owning Window through TopLevel and returns without doing anything if the page is not hosted in
 * one. New and edited rules go through a modal editor window. Import reads a file through the view
 * model, then asks which monitored folder the rule should be attached to.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SelviMex.Core.Rules;
using SelviMex.Ui.ViewModels;

namespace SelviMex.Ui.Views;

public partial class RulesPage : UserControl
{
    /// <summary>
    /// Stored without a leading dot: it gets "." for the suggested file name and "*." for the
    /// picker patterns.
    /// </summary>
    private const string RuleFileExtension = "selvimex-rule";

    public RulesPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Handlers assume the DataContext is a RulesViewModel; any other value makes the cast or the
    /// member access throw.
    /// </summary>
    private RulesViewModel ViewModel => (RulesViewModel)DataContext!;

    /// <summary>
    /// Yields null when the sender is not a Control or its Tag is not a Rule, and the handlers then
    /// do nothing.
    /// </summary>
    private static Rule? TagRule(object? sender) =>
        (sender as Control)?.Tag as Rule;

    private void OnNewRuleClick(object? sender, RoutedEventArgs e)
    {
        // The returned task is discarded, so the click handler returns at once and exceptions from
        // the editor flow are not rethrown here.
        _ = OpenEditorAsync(null);
    }

    private void OnEditClick(object? sender, RoutedEventArgs e)
    {
        _ = OpenEditorAsync(TagRule(sender));
    }

    /// <summary>
    /// A null existing rule means a new rule is being created. In both cases a folder must already
    /// be selected in the view model.
    /// </summary>
    private async Task OpenEditorAsync(Rule? existing)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        if (ViewModel.SelectedFolder is null)
        {
            await MsgBox.ShowAsync(owner, "No folder selected", "Add a monitored folder first (on the Folders page), then create rules for it.");
            return;
        }

        var editor = new RuleEditorViewModel(existing);
        var result = await new RuleEditorWindow(editor).ShowDialog<bool?>(owner);
        // Only an explicit true dialog result with a non-null editor result counts; closing the
        // window some other way is treated as cancel.
        if (result != true || editor.Result is null)
        {
            return;
        }

        // Add or update is chosen by how the editor was opened, not by anything in editor.Result.
        if (existing is null)
        {
            ViewModel.AddRule(editor.Result);
        }
        else
        {
            ViewModel.UpdateRule(editor.Result);
        }
    }

    private void OnMoveUpClick(object? sender, RoutedEventArgs e)
    {
        if (TagRule(sender) is { } rule)
        {
            ViewModel.MoveUp(rule);
        }
    }

    private void OnMoveDownClick(object? sender, RoutedEventArgs e)
    {
        if (TagRule(sender) is { } rule)
        {
            ViewModel.MoveDown(rule);
        }
    }

    private void OnDuplicateClick(object? sender, RoutedEventArgs e)
    {
        if (TagRule(sender) is { } rule)
        {
            ViewModel.Duplicate(rule);
        }
    }

    private async void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (TagRule(sender) is not { } rule || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // Deletion happens only when the user answers yes.
        if (await MsgBox.ShowYesNoAsync(owner, "Delete rule",
                $"Delete the rule '{rule.Name}'?{Environment.NewLine}Files already moved by it are not touched."))
        {
            ViewModel.Delete(rule);
        }
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (TagRule(sender) is not { } rule || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var provider = owner.StorageProvider;
        var options = new FilePickerSaveOptions
        {
            Title = "Export rule",
            SuggestedFileName = SafeFileName(rule.Name) + "." + RuleFileExtension,
            FileTypeChoices = new[]
            {
                new FilePickerFileType("SelviMex rule") { Patterns = new[] { "*." + RuleFileExtension } },
                new FilePickerFileType("All files") { Patterns = new[] { "*.*" } },
            },
        };

        var target = await provider.SaveFilePickerAsync(options);
        // Path is null when the picker is cancelled or the chosen item has no local file system
        // path, and export is then skipped.
        var path = target?.TryGetLocalPath();
        if (path is null)
        {
            return;
        }

        ViewModel.ExportRuleToFile(rule, path);
    }

    private async void OnActivateClick(object? sender, RoutedEventArgs e)
    {
        if (TagRule(sender) is not { } rule || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // The message is the view model's summary, a blank line, then the warning. Only a yes
        // answer switches the rule to Execute, while going back to Preview needs no confirmation.
        if (await MsgBox.ShowYesNoAsync(owner, "Activate rule",
                ViewModel.BuildActivateSummary(rule) + $"{Environment.NewLine}{Environment.NewLine}" +
                $"Rule '{rule.Name}' will start really moving, copying, renaming and recycling files."))
        {
            ViewModel.SetMode(rule, RuleMode.Execute);
        }
    }

    private void OnBackToPreviewClick(object? sender, RoutedEventArgs e)
    {
        if (TagRule(sender) is { } rule)
        {
            ViewModel.SetMode(rule, RuleMode.Preview);
        }
    }

    private void OnRuleEnabledChecked(object? sender, RoutedEventArgs e)
    {
        ApplyEnabledToggle(sender, true);
    }

    private void OnRuleEnabledUnchecked(object? sender, RoutedEventArgs e)
    {
        ApplyEnabledToggle(sender, false);
    }

    private void ApplyEnabledToggle(object? sender, bool value)
    {
        if ((sender as Control)?.DataContext is Rule rule) // not Tag: a row being cleared unchecks before its Tag clears
        {
            ViewModel.SetEnabled(rule, value);
        }
    }

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var provider = owner.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = "Import a rule",
            FileTypeFilter = new[]
            {
                new FilePickerFileType("SelviMex rule") { Patterns = new[] { "*." + RuleFileExtension } },
                new FilePickerFileType("All files") { Patterns = new[] { "*.*" } },
            },
            AllowMultiple = false,
        };

        var picked = await provider.OpenFilePickerAsync(options);
        // Requiring exactly one item also covers a cancelled picker, which returns an empty list.
        var path = picked is { Count: 1 } ? picked[0].TryGetLocalPath() : null;
        if (path is null)
        {
            return;
        }

        var result = ViewModel.ImportRuleFile(path);
        if (!result.Ok)
        {
            return; // errors are shown by the banner on this page
        }

        // With no folders the parsed rule is dropped, and the user has to import it again after
        // adding a folder.
        if (ViewModel.Folders.Count == 0)
        {
            await MsgBox.ShowAsync(owner, "Import rule",
                "Rule imported — nothing saved yet: there is no monitored folder to attach it to. " +
                "Add one on the Folders page and import again.");
            return;
        }

        // Relies on an Ok result always carrying a non-null Rule.
        await AttachImportedRuleAsync(result.Rule!);
    }

    private async Task AttachImportedRuleAsync(Rule imported)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // Preselects the first folder; the caller has already checked that Folders is not empty.
        // Items are shown by their Path.
        var combo = new ComboBox
        {
            ItemsSource = ViewModel.Folders,
            SelectedIndex = 0,
            Margin = new Avalonia.Thickness(0, 12, 0, 0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<SelviMex.Core.MonitoredFolder?>((folder, _) =>
                new TextBlock { Text = folder?.Path }),
        };
        Avalonia.Automation.AutomationProperties.SetName(combo, "Attach to folder");

        var content = new StackPanel { MaxWidth = 440 };
        content.Children.Add(new TextBlock
        {
            Text = "Attach the rule '" + imported.Name + "' to which folder? It will be attached in preview mode.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Opacity = 0.8,
        });
        content.Children.Add(combo);

        var result = await ModalWindow.ShowAsync(owner, "Import rule", content, "Attach", "Cancel");
        // The rule is attached only when Attach was pressed and the selected item is a
        // MonitoredFolder.
        if (result == ModalResult.Primary && combo.SelectedItem is SelviMex.Core.MonitoredFolder target)
        {
            ViewModel.AttachRule(imported, target);
        }
    }

    private static string SafeFileName(string name)
    {
        // Each run of characters that are invalid in file names becomes "_", and the ends are
        // trimmed of whitespace. For example, "a/b " becomes "a_b". An empty name gives "", so the
        // suggested file name is just ".selvimex-rule".
        return string.Join("_", name.Split(System.IO.Path.GetInvalidFileNameChars())).Trim();
    }
}
