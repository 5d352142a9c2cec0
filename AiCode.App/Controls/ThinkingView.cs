/*
 * Shows a pulsing star and a status line made of a verb, the elapsed whole seconds and the hint.
 * Start records the start time, fills the label at once, then starts a 500 ms timer and a
 * forever-reversing opacity animation; Stop halts both. Tick derives the label from the stored
 * start time, so a later Start counts from zero again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AiCode.App.Controls;

/// <summary>Индикатор «агент думает» по мотивам вида app.jsx mock: звёздочка пульсирует,
/// подпись: слово из подбираемого набора, секундомер, Esc.
/// Работает от <see cref="Start"/> до вызова <see cref="Stop"/> (таймер + анимация).</summary>
public class ThinkingView : StackPanel
{
    /// <summary>Подпись справа от значка, например «Esc — остановить».</summary>
    public string Hint { get; set; } = "Esc — остановить";

    readonly TextBlock star;
    readonly TextBlock label;
    readonly DispatcherTimer timer;
    DateTime started;
    int word;

    static readonly string[] Words = ["Обдумываю", "Размышляю", "Соображаю", "Прикидываю", "Сочиняю", "Взвешиваю", "Колдую", "Разбираюсь", "Формулирую"];

    public ThinkingView()
    {
        Orientation = Orientation.Horizontal;
        Margin = new Thickness(0, 2, 0, 6);
        star = Ui.Text("✻", "Accent", 15);
        star.Margin = new Thickness(0, 0, 8, 0);
        label = Ui.Text("", "Muted", 13.5);
        Children.Add(star);
        Children.Add(label);
        // A random starting word, so separate indicators don't all open with the same verb.
        word = Random.Shared.Next(Words.Length);
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        started = DateTime.Now;
        Tick();
        timer.Start();
        star.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(700))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        });
    }

    public void Stop()
    {
        timer.Stop();
        // Passing null removes the animation, so the star's opacity returns to its base value.
        star.BeginAnimation(OpacityProperty, null);
    }

    void Tick()
    {
        var seconds = (int)(DateTime.Now - started).TotalSeconds;
        // Advances the word when the elapsed whole seconds are a positive multiple of 4 and the
        // current clock millisecond is under 500; at 8 s, for example, index 8 wraps back to 0.
        if (seconds > 0 && seconds % 4 == 0 && DateTime.Now.Millisecond < 500) { word = (word + 1) % Words.Length; }
        label.Text = $"{Words[word]}… ({seconds} с · {Hint})";
    }
}
