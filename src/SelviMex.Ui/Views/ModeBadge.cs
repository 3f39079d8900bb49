/*
 * A text block that shows a rule's mode as a coloured label and redraws itself whenever its Mode
 * property changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SelviMex.Core.Rules;

namespace SelviMex.Ui.Views;

/// <summary>Small pill showing a rule's mode, like <see cref="OutcomeBadge"/>: PREVIEW (amber) or EXECUTE (green).</summary>
public sealed class ModeBadge : TextBlock
{
    public static readonly StyledProperty<RuleMode> ModeProperty =
        AvaloniaProperty.Register<ModeBadge, RuleMode>(nameof(Mode));

    public RuleMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    /// <summary>
    /// The class handler calls Apply on every change of Mode, including changes made through
    /// bindings, so the text and colours follow the value.
    /// </summary>
    static ModeBadge() =>
        ModeProperty.Changed.AddClassHandler<ModeBadge>((b, _) => b.Apply());

    public ModeBadge()
    {
        FontSize = 11;
        FontWeight = FontWeight.SemiBold;
        Padding = new Thickness(8, 2);
        Margin = new Thickness(0, 0, 10, 0);
        VerticalAlignment = VerticalAlignment.Center;
        // Apply is called once here because the default value raises no change; that default is
        // Preview, so the badge shows PREVIEW.
        Apply();
    }

    private void Apply()
    {
        // Every mode other than Execute shows PREVIEW, including DryRun, which equals Preview.
        var (label, fg, bg) = Mode == RuleMode.Execute
            ? ("EXECUTE", "#166534", "#DCFCE7")
            : ("PREVIEW", "#92400E", "#FEF3C7");
        Text = label;
        Foreground = new SolidColorBrush(Color.Parse(fg));
        Background = new SolidColorBrush(Color.Parse(bg));
    }
}
