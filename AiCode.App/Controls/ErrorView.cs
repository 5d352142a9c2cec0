/*
 * Builds a tinted error banner with a warning-prefixed message and, when a retry callback is
 * given, a right-docked button that invokes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace AiCode.App.Controls;

/// <summary>Вывод ошибки с необязательной кнопкой повтора.</summary>
public class ErrorView : Border
{
    public ErrorView(string text, System.Action? retry, string retryText = "Повторить")
    {
        SetResourceReference(BackgroundProperty, "BadSoft");
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(12, 8, 8, 8);
        Margin = new Thickness(0, 0, 0, 14);
        var panel = new DockPanel();
        if (retry != null)
        {
            var btn = Ui.Button(retryText, "Outline", (_, _) => retry(), 12.5);
            btn.Margin = new Thickness(10, 0, 0, 0);
            // The button is added before the label so that the label, as the last child, fills the
            // remaining width.
            DockPanel.SetDock(btn, Dock.Right);
            panel.Children.Add(btn);
        }

        var label = Ui.Text("⚠ " + text, "Bad", 13.5);
        label.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(label);
        Child = panel;
    }
}
