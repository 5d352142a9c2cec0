using System.Windows;
using System.Windows.Controls;

namespace AiCode.App.Controls;

/// <summary>Сообщение пользователя в ленте: текст на панели, справа.</summary>
public class UserMessageView : Border
{
    public UserMessageView(string text)
    {
        SetResourceReference(BackgroundProperty, "Panel");
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(14, 9, 14, 10);
        Margin = new Thickness(80, 8, 0, 14);
        HorizontalAlignment = HorizontalAlignment.Right;
        Child = Ui.Text(text, "Text", 14.5);
    }
}
