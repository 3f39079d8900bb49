/*
 * Renders a string outcome key as a coloured text pill. A switch maps the key to a label, text and
 * background colours, and whether to strike through. Both the constructor and a class-wide change
 * handler call Apply, so the pill is styled at creation and again whenever Outcome changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelviMex.Ui.Views;

/// <summary>
/// Small pill showing an item's stage — OK (green), DRY RUN (amber), SKIPPED
/// (grey), FAILED (red), UNDONE (grey/struck), UNDO FAILED (orange) — built in code.
/// </summary>
public sealed class OutcomeBadge : TextBlock
{
    /// <summary>
    /// Outcome starts null, so a new badge shows SKIPPED.
    /// </summary>
    public static readonly StyledProperty<string> OutcomeProperty =
        AvaloniaProperty.Register<OutcomeBadge, string>(nameof(Outcome));

    public string Outcome
    {
        get => GetValue(OutcomeProperty);
        set => SetValue(OutcomeProperty, value);
    }

    static OutcomeBadge() =>
        OutcomeProperty.Changed.AddClassHandler<OutcomeBadge>((b, _) => b.Apply());

    public OutcomeBadge() => Apply();

    private void Apply()
    {
        // Matching is exact and case-sensitive, so any other key, such as "OK" or null, falls
        // through to SKIPPED.
        var (label, fg, bg, strike) = Outcome switch
        {
            "ok" => ("OK", "#166534", "#DCFCE7", false),
            "dryrun" => ("DRY RUN", "#92400E", "#FEF3C7", false),
            "failed" => ("FAILED", "#C42B1C", "#FEE2E2", false),
            "undone" => ("UNDONE", "#6B7280", "#F3F4F6", true),
            "undo-failed" => ("UNDO FAILED", "#C2410C", "#FFEDD5", false),
            _ => ("SKIPPED", "#4B5563", "#E5E7EB", false),
        };
        Text = label;
        Foreground = new SolidColorBrush(Color.Parse(fg));
        Background = new SolidColorBrush(Color.Parse(bg));
        // Null clears a strikethrough left over from an earlier "undone".
        TextDecorations = strike ? Avalonia.Media.TextDecorations.Strikethrough : null;
        FontSize = 11;
        FontWeight = FontWeight.SemiBold;
        Padding = new Thickness(8, 2);
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Left;
    }
}
