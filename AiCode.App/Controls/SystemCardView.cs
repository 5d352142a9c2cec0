/*
 * Wraps an already finished Markdown message in a bordered card, with a title above it and
 * optional extra content below.
 */
using System.Windows;
using System.Windows.Controls;

namespace AiCode.App.Controls;

/// <summary>Карточка результата слэш-команды (вид mock app.jsx): панель с заголовком и markdown-текстом.</summary>
public class SystemCardView : Border
{
    public SystemCardView(string title, string markdown, FrameworkElement? extra = null)
    {
        SetResourceReference(BackgroundProperty, "Panel");
        SetResourceReference(BorderBrushProperty, "Line");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(14, 10, 14, 12);
        Margin = new Thickness(0, 4, 0, 14);
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text(title, "Muted", 12.5, FontWeights.SemiBold));
        var msg = new AssistantMessageView { Margin = new Thickness(0, 6, 0, 0) };
        // SetText renders at once and Finish(null) ends the message without a footer, never
        // starting the streaming timer; empty Markdown also hides the copy button.
        msg.SetText(markdown);
        msg.Finish(null);
        panel.Children.Add(msg);
        if (extra != null) { panel.Children.Add(extra); }
        Child = panel;
    }
}
