using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace SelviMex.Ui.Views;

/// <summary>
/// Themed first-run confirmation that asks which well-known folders SelviMex should watch by default.
/// </summary>
public partial class OnboardingView : UserControl
{
    /// <summary>
    /// Loads the paired XAML; without it the control renders empty.
    /// </summary>
    public OnboardingView() => InitializeComponent();
}
