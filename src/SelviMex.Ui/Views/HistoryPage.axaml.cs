/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace SelviMex.Ui.Views;

public partial class HistoryPage : UserControl
{
    public HistoryPage()
    {
        // Builds the controls declared in the matching markup file.
        InitializeComponent();
    }
}
