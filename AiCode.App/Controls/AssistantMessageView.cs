/*
 * Shows one agent reply: an optional thinking indicator on top, the reply rendered from Markdown
 * into a read-only RichTextBox, then a footer row with a copy button. StartThinking inserts the
 * indicator and starts the render timer. Append accumulates streamed pieces and marks them dirty,
 * and each 70 ms tick re-renders once if anything changed. Finish stops the timer and indicator,
 * flushes pending text and reveals the footer.
 */
using System.Threading.Tasks;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AiCode.App.Controls;

/// <summary>Сообщение агента: сначала индикатор «думает» (<see cref="StartThinking"/>), затем ответ.
/// Ответ рендерится в FlowDocument + RichTextBox и стримится по кускам (рендер с троттлингом 70 мс).
/// Под сообщением — footer и кнопка копирования; завершение — <see cref="Finish"/>.</summary>
public class AssistantMessageView : StackPanel
{
    public ThinkingView? Thinking { get; private set; }
    /// <summary>
    /// The full reply so far; every render passes the whole string, not just the newest piece, to
    /// the renderer.
    /// </summary>
    public string Markdown { get; private set; } = "";

    readonly RichTextBox box;
    readonly FlowDocument doc;
    readonly TextBlock footer;
    readonly Button copy;
    readonly DispatcherTimer renderTimer;
    /// <summary>
    /// Set by Append and cleared on each render, so timer ticks with no new text do nothing.
    /// </summary>
    bool dirty;

    public AssistantMessageView()
    {
        // Минимальные отступы: ответ должен сидеть вплотную к заголовку работы (вид mock app.jsx).
        Margin = new Thickness(0, 2, 0, 16);

        doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14.5,
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left,
        };
        // A resource reference keeps the text colour following theme changes at runtime instead of
        // fixing it at construction.
        doc.SetResourceReference(FlowDocument.ForegroundProperty, "Text");
        box = new RichTextBox
        {
            Document = doc,
            IsReadOnly = true,
            IsDocumentEnabled = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CaretBrush = Brushes.Transparent,
            Visibility = Visibility.Collapsed,
        };
        box.SetResourceReference(RichTextBox.SelectionBrushProperty, "Accent");
        box.SetResourceReference(RichTextBox.ForegroundProperty, "Text");
        Wheel.Bubble(box);
        Children.Add(box);

        var footerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        footer = Ui.Text("", "Faint", 12);
        footer.VerticalAlignment = VerticalAlignment.Center;
        copy = Ui.Button("Копировать", "Icon", (_, _) => CopyAll(), 12);
        copy.Margin = new Thickness(6, 0, 0, 0);
        footerPanel.Children.Add(footer);
        footerPanel.Children.Add(copy);
        // The footer panel must stay the last child, because Finish reaches it as Children[^1];
        // StartThinking inserts only at index 0.
        Children.Add(footerPanel);

        renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(70) };
        // Coalesces bursts: ten pieces arriving within one 70 ms interval cause a single Rerender.
        renderTimer.Tick += (_, _) => { if (dirty) { dirty = false; Rerender(); } };
    }

    /// <summary>
    /// Copies the raw Markdown, not the rendered text, and shows the confirmation for 1.5 s before
    /// restoring the label.
    /// </summary>
    async void CopyAll()
    {
        Clipboard.SetText(Markdown);
        copy.Content = "✓ Скопировано";
        await Task.Delay(1500);
        copy.Content = "Копировать";
    }

    public void StartThinking()
    {
        // One indicator is reused, and it is inserted only if absent, so repeated calls never
        // stack indicators.
        Thinking ??= new ThinkingView();
        if (!Children.Contains(Thinking)) { Children.Insert(0, Thinking); }
        Thinking.Start();
        renderTimer.Start();
    }

    public void StopThinking()
    {
        if (Thinking == null) { return; }
        Thinking.Stop();
        Children.Remove(Thinking);
    }

    public void Append(string piece)
    {
        Markdown += piece;
        dirty = true;
        // Later pieces wait for a tick, and the timer runs only after StartThinking; Finish
        // renders anything still pending.
        if (box.Visibility != Visibility.Visible) { box.Visibility = Visibility.Visible; Rerender(); dirty = false; } // Первый кусок показываем сразу.
    }

    public void SetText(string markdown) { Markdown = markdown; Rerender(); }

    /// <summary>Сразу показать текущий <see cref="Markdown"/> (без дебаунса в 70 мс).
    /// Для истории чата — без стрима, чтобы открывался без задержки.</summary>
    public void Rerender()
    {
        // Empty text collapses the box so no empty area shows above the footer.
        box.Visibility = string.IsNullOrEmpty(Markdown) ? Visibility.Collapsed : Visibility.Visible;
        MarkdownRenderer.Render(doc, Markdown);
    }

    public void Finish(string? footerText)
    {
        renderTimer.Stop();
        StopThinking();
        if (dirty) { dirty = false; Rerender(); } // Дорендерить остаток, накопленный после последнего тика таймера.
        // A null or empty footer text leaves the whole footer row collapsed, including the copy
        // button.
        if (!string.IsNullOrEmpty(footerText)) { footer.Text = footerText; Children[^1].Visibility = Visibility.Visible; }
        // Пустой ответ: кнопка копирования не нужна.
        if (string.IsNullOrEmpty(Markdown)) { copy.Visibility = Visibility.Collapsed; }
    }
}
