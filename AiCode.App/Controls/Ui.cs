using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AiCode.App.Controls;

/// <summary>Общие элементы представлений: текст и кнопки в цветах темы.</summary>
public static class Ui
{
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Courier New");

    /// <summary>Переносимый текст; цвет — ссылка на кисть темы, так что смена темы его перекрашивает.</summary>
    public static TextBlock Text(string text, string brushKey, double size, FontWeight? weight = null)
    {
        var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, FontWeight = weight ?? FontWeights.Normal };
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }

    /// <summary>Кнопка в стиле из App.xaml ("Icon", "Outline").</summary>
    public static Button Button(string text, string styleKey, RoutedEventHandler click, double size)
    {
        var b = new Button { Content = text, FontSize = size };
        b.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
        b.Click += click;
        return b;
    }
}

/// <summary>Колёсико мыши для вложенных прокручиваемых элементов.</summary>
public static class Wheel
{
    /// <summary>
    /// A read-only RichTextBox swallows the wheel; the event is handed on to the parent so that the
    /// feed around it scrolls.
    /// </summary>
    public static void Bubble(UIElement element) => element.PreviewMouseWheel += (sender, e) =>
    {
        if (e.Handled || VisualTreeHelper.GetParent((DependencyObject)sender) is not UIElement parent) return;
        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent, Source = sender });
    };
}
