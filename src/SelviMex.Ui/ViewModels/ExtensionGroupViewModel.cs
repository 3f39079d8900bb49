using CommunityToolkit.Mvvm.ComponentModel;

namespace SelviMex.Ui.ViewModels;

/// <summary>One checkbox in the extension-group checklist.</summary>
public sealed partial class ExtensionGroupViewModel : ObservableObject
{
    public ExtensionGroupViewModel(string label, string[] extensions)
    {
        Label = label;
        // Keeps the passed array itself; rows built from ExtensionGroupTable share its arrays, so
        // changing one changes every row's group.
        Extensions = extensions;
    }

    /// <summary>Display name, e.g. "Documents".</summary>
    public string Label { get; }

    /// <summary>The group's extensions, lowercase with dots: ".pdf", ".doc". Same shape the executor's ExtensionToken produces.</summary>
    public string[] Extensions { get; }

    [ObservableProperty] private bool _isSelected;
}
