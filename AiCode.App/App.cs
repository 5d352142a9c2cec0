/*
 * Reads command-line switches into static properties that the rest of the app consults, then picks
 * the data directory: a temp folder in demo mode, otherwise the AICODE_DATA variable when it is
 * set. It registers code-page encodings and three global exception hooks, trims logs and shows the
 * main window. Switch parsing finishes before the path override, and both happen before the first
 * log call and before the window is built.
 */
using System.Windows;
using System.Windows.Threading;
using AiCode.App.Controls;
using AiCode.Core;

namespace AiCode.App;

public partial class App : Application
{
    public static bool Demo { get; private set; }
    public static string? SnapshotPath { get; private set; }
    public static bool SnapshotLogin { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        for (int i = 0; i < e.Args.Length; i++)
        {
            switch (e.Args[i])
            {
                case "--demo": Demo = true; break;             // imaginary chats, for screenshots
                // A value-taking switch at the end of the list is ignored; ++i consumes its value
                // so it is not read as a switch, e.g. "--snapshot out.png --demo" sets
                // SnapshotPath and Demo.
                case "--snapshot" when i + 1 < e.Args.Length: SnapshotPath = e.Args[++i]; break;
                case "--login": SnapshotLogin = true; break;   // snapshot the login screen
                // Each repeated --ask appends, keeping command-line order.
                case "--ask" when i + 1 < e.Args.Length: Asks.Add(e.Args[++i]); break;
                case "--light": ForcedTheme = "light"; break; // demo screenshot of the other theme
                case "--size" when i + 1 < e.Args.Length:
                    // "--size 1600x900" splits into "1600" and "900" and gives (1600, 900); "1600"
                    // or "axb" fails the checks and keeps the default (1280, 820).
                    var p = e.Args[++i].Split('x');
                    if (p.Length == 2 && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h))
                        SnapshotSize = (w, h);
                    break;
            }
        }
        if (Demo)
            Paths.Override(Path.Combine(Path.GetTempPath(), "aicode-demo"));
        else
        {
            // Tests and desktop-validation cycles point this at a throwaway dir.
            // Otherwise they'd tear the live session down with every run.
            var data = Environment.GetEnvironmentVariable("AICODE_DATA");
            if (!string.IsNullOrEmpty(data)) Paths.Override(data);
        }
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); // windows-1251
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => Log.Error("необработанная ошибка", ev.ExceptionObject as Exception);
        // Marks the exception observed after logging it, so the runtime does not escalate it.
        TaskScheduler.UnobservedTaskException += (_, ev) => { Log.Error("задача", ev.Exception); ev.SetObserved(); };
        Log.Cleanup(7);
        Log.Info($"старт {Paths.Version} (код {Paths.VersionCode}){(Demo ? " демо" : "")}");
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    public static string? ForcedTheme { get; private set; }
    public static List<string> Asks { get; } = new();
    public static (int W, int H) SnapshotSize { get; private set; } = (1280, 820);

    /// <summary>
    /// For exceptions on the UI thread, snapshot runs end the process with exit code 3, while
    /// interactive runs show a warning and keep going.
    /// </summary>
    void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("ошибка интерфейса", e.Exception);
        if (SnapshotPath != null)
        {
            // Под --snapshot модальный диалог повис бы навечно,
            // поэтому ошибка уходит в консоль, а приложение завершается.
            Console.Error.WriteLine(e.Exception);
            // Handled, so the queued Shutdown runs and the process ends with 3 instead of crashing.
            e.Handled = true;
            Shutdown(3);
            return;
        }
        MessageBox.Show("Что-то пошло не так: " + e.Exception.Message + "\n\nПодробности — в журнале %APPDATA%\\aicode\\logs.",
            "ИИ-код", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Without this the exception would continue past the handler and crash the app after the
        // dialog closes.
        e.Handled = true;
    }

    /// <summary>
    /// Replaces index 0, so the theme dictionary must stay first among the merged dictionaries. Any
    /// value other than "light" selects the dark theme.
    /// </summary>
    public static void SetTheme(string theme) =>
        Current.Resources.MergedDictionaries[0] = new ResourceDictionary { Source = new Uri(theme == "light" ? "Themes/Light.xaml" : "Themes/Dark.xaml", UriKind.Relative) };

    /// <summary>
    /// FindResource throws if the key is missing, and the cast throws if the resource is not a
    /// Brush.
    /// </summary>
    public static System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)Current.FindResource(key);
}
