using Avalonia.Controls;
using Avalonia.Interactivity;
using SelviMex.Ui.Services;
using SelviMex.Ui.ViewModels;

namespace SelviMex.Ui.Views;

/// <summary>
/// Host window for the rule editor. Owns nothing about the rule itself — the
/// <see cref="RuleEditorViewModel"/> holds the draft and runs validation. The window's
/// only job is routing button clicks to the view model and closing on success/cancel.
/// </summary>
public partial class RuleEditorWindow : Window
{
    private readonly RuleEditorViewModel? _viewModel;

    /// <summary>
    /// The handlers below assume the constructor that takes a view model was used.
    /// </summary>
    public RuleEditorWindow()
    {
        InitializeComponent();
    }

    public RuleEditorWindow(RuleEditorViewModel viewModel) : this()
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // The window stays open when TrySave fails.
        if (_viewModel!.TrySave())
        {
            // The bool is the dialog result read through ShowDialog<bool?>.
            Close(true);
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnAddConditionClick(object? sender, RoutedEventArgs e)
    {
        // A new condition row always starts as a Name condition.
        _viewModel!.AddCondition(ConditionKind.Name);
    }

    private void OnAddActionClick(object? sender, RoutedEventArgs e)
    {
        // A new action row always starts as a Move action.
        _viewModel!.AddAction(ActionKind.Move);
    }

    private void OnRemoveConditionClick(object? sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row it removes.
        if (sender is Control { Tag: ConditionRowViewModel row })
        {
            _viewModel!.RemoveConditionCommand.Execute(row);
        }
    }

    private void OnRemoveActionClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: ActionRowViewModel row })
        {
            _viewModel!.RemoveActionCommand.Execute(row);
        }
    }

    private async void OnBrowseFolderClick(object? sender, RoutedEventArgs e)
    {
        // The Browse button's Tag is bound to the action row it belongs to.
        if (sender is not Control { Tag: ActionRowViewModel actionRow }) return;

        var chosen = await FolderPicker.Default.PickFolderAsync(this, "Choose the target folder");
        // null means the picker was cancelled; the current target is kept.
        if (chosen != null)
        {
            actionRow.TargetFolder = chosen;
        }
    }
}
