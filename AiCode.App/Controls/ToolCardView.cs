/*
 * Displays one tool call as a clickable header with a coloured status dot, the tool name and
 * argument in monospace, a summary and a chevron, above a collapsed body. The constructor starts
 * in Running; callers then move the status with SetStatus and supply body content with SetBody.
 * Clicking the header toggles the body, but only once a body has been set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace AiCode.App.Controls;

/// <summary>
/// Running pulses the accent-coloured dot; Ok and Error stop the pulse and colour the dot with the
/// Ok and Bad resources.
/// </summary>
public enum ToolStatus { Running, Ok, Error }

/// <summary>Карточка вызова инструмента (вид mock’а: точка-статус, имя, аргумент путь, сводка, шеврон; тело при нажатии).</summary>
public class ToolCardView : StackPanel
{
    readonly Ellipse dot;
    readonly TextBlock title;
    readonly TextBlock summary;
    readonly TextBlock chevron;
    readonly Border body;
    /// <summary>
    /// Tracks body visibility for Toggle; it starts false, matching the collapsed body.
    /// </summary>
    bool expanded;

    public ToolCardView(string tool, string arg, string? summaryText = null)
    {
        Margin = new Thickness(0, 2, 0, 8);
        // A transparent background, unlike no background, makes the gaps between header parts
        // hit-testable, so a click anywhere on the row toggles.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Cursor = Cursors.Hand, Background = Brushes.Transparent };
        dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(2, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        title = new TextBlock { FontFamily = Ui.Mono, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        title.Inlines.Add(new Run(tool) { FontWeight = FontWeights.SemiBold });
        title.Inlines.Add(new Run(" " + arg));
        title.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        summary = Ui.Text(summaryText ?? "", "Muted", 12.5);
        summary.Margin = new Thickness(8, 0, 0, 0);
        summary.VerticalAlignment = VerticalAlignment.Center;
        chevron = Ui.Text("›", "Faint", 14);
        chevron.Margin = new Thickness(8, -2, 0, 0);
        header.Children.Add(dot);
        header.Children.Add(title);
        header.Children.Add(summary);
        header.Children.Add(chevron);
        header.MouseLeftButtonUp += (_, _) => Toggle();
        Children.Add(header);

        body = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(18, 6, 0, 0),
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(0),
            ClipToBounds = true,
            MaxHeight = 360,
        };
        body.SetResourceReference(Border.BackgroundProperty, "CodeBg");
        body.SetResourceReference(Border.BorderBrushProperty, "Line");
        Children.Add(body);

        SetStatus(ToolStatus.Running);
    }

    public void SetStatus(ToolStatus s, string? summaryText = null)
    {
        // Any status other than Ok and Error, including Running, maps to the Accent resource.
        dot.SetResourceReference(Shape.FillProperty, s switch { ToolStatus.Ok => "Ok", ToolStatus.Error => "Bad", _ => "Accent" });
        if (s == ToolStatus.Running)
        {
            // Активный инструмент «дышит», а потом зелёный или красный — сразу видно, где он сейчас.
            dot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.3, TimeSpan.FromMilliseconds(600))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            });
        }
        else
        {
            // Null clears the pulse left by Running and restores full opacity.
            dot.BeginAnimation(OpacityProperty, null);
        }
        // A null summary keeps the current text, so the status can change without resetting the
        // summary.
        if (summaryText != null) { summary.Text = summaryText; }
    }

    /// <summary>Содержимое развёрнутого тела (ScrollViewer с блоком кода).</summary>
    public void SetBody(string text, string lang = "")
    {
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var code = MarkdownRenderer.CodeBlock(lang, text);
        // Strips the code block's own border and rounding so it sits flush inside the already
        // outlined body.
        if (code is Border cb) { cb.BorderThickness = new Thickness(0); cb.CornerRadius = new CornerRadius(0); }
        scroll.Content = code;
        // Replaces any earlier body content; the visibility and expanded state stay as they were.
        body.Child = scroll;
    }

    public void Toggle()
    {
        // Until SetBody has run, clicks do nothing and the chevron stays closed.
        if (body.Child == null) { return; }
        expanded = !expanded;
        body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        chevron.Text = expanded ? "⌄" : "›";
    }
}
