/*
 * Code-behind that turns clicks, toggles and edits on the folders screen into calls on the
 * FoldersViewModel held in DataContext. Each row control carries its MonitoredFolder in Tag, which
 * tells a handler which folder to act on. Adding goes through a folder picker, removal through a
 * yes/no prompt, and path edits commit on focus loss.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SelviMex.Core;
using SelviMex.Ui.ViewModels;
using SelviMex.Ui.Services;

namespace SelviMex.Ui.Views;

/// <summary>Folders screen: add / remove watched folders and toggle each folder's per-folder flags.</summary>
public partial class FoldersPage : UserControl
{
    /// <summary>The XAML compiler's parameterless constructor; <see cref="InitializeComponent" /> loads the packed XAML.</summary>
    public FoldersPage() => InitializeComponent();

    /// <summary>
    /// Every handler needs DataContext to be a FoldersViewModel; any other value makes this cast
    /// throw.
    /// </summary>
    private FoldersViewModel ViewModel => (FoldersViewModel)DataContext!;

    private async void OnAddFolderClick(object? sender, RoutedEventArgs e)
    {
        // The picker needs an owning Window, so a control not hosted in one ignores the click.
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        string? path = await FolderPicker.Default.PickFolderAsync(window, "Choose a folder to watch");
        if (path is not null)
        {
            ViewModel.AddFolder(path);
        }
    }

    private async void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: MonitoredFolder folder } && TopLevel.GetTopLevel(this) is Window window)
        {
            // Removing drops the folder's rules too, so confirm before doing it.
            string warning = folder.Rules.Count == 0 ? string.Empty : $"{Environment.NewLine}{Environment.NewLine}Its {Plural.Count(folder.Rules.Count, "rule")} will be deleted too.";
            // With zero rules the warning is empty, so the prompt shows only the question and
            // path; with rules, a paragraph stating their count is appended.
            if (await MsgBox.ShowYesNoAsync(window, "Remove folder", $"Stop watching this folder?{Environment.NewLine}{folder.Path}{warning}"))
            {
                ViewModel.RemoveFolderCommand.Execute(folder);
            }
        }
    }

    private void OnRecursiveChecked(object? sender, RoutedEventArgs e) => ApplyToggle(sender, (vm, folder) => vm.SetRecursive(folder, true));

    private void OnRecursiveUnchecked(object? sender, RoutedEventArgs e) => ApplyToggle(sender, (vm, folder) => vm.SetRecursive(folder, false));

    private void OnEnabledChecked(object? sender, RoutedEventArgs e) => ApplyToggle(sender, (vm, folder) => vm.SetEnabled(folder, true));

    private void OnEnabledUnchecked(object? sender, RoutedEventArgs e) => ApplyToggle(sender, (vm, folder) => vm.SetEnabled(folder, false));

    /// <summary>
    /// Shared by the four checkbox handlers: a sender whose Tag isn't a MonitoredFolder is ignored.
    /// </summary>
    private void ApplyToggle(object? sender, Action<FoldersViewModel, MonitoredFolder> apply)
    {
        if (sender is Control { Tag: MonitoredFolder folder })
        {
            apply(ViewModel, folder);
        }
    }

    // The path TextBox commits on focus-loss; an empty entry reverts to the folder's current path.
    private void OnPathLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox { Tag: MonitoredFolder folder } box)
        {
            return;
        }

        string? trimmed = box.Text?.Trim();
        // Whitespace-only text counts as empty, so "   " restores the stored path instead of
        // saving.
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            box.Text = folder.Path;
        }
        else
        {
            // The trimmed text is stored, so " docs " becomes "docs".
            ViewModel.SetPath(folder, trimmed);
        }
    }
}
