/*
 * Startup registers two unhandled-exception handlers before the base startup runs. Domain-wide
 * exceptions are only appended to a crash log. Dispatcher exceptions are logged, shown in a
 * message box and marked handled so the application keeps running. Log creates the folder if
 * needed and swallows its own failures.
 */
using System;
using static System.AppDomain;
using static System.Environment;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace QuavaZo;

public partial class App : Application
{
    /// <summary>
    /// Crash log lives under the per-user roaming ApplicationData folder, in a QuavaZo subfolder.
    /// </summary>
    public static string CrashLogPath { get; } = Path.Combine(
        GetFolderPath(SpecialFolder.ApplicationData), "QuavaZo", "crash.log");

    protected override void OnStartup(StartupEventArgs e)
    {
        CurrentDomain.UnhandledException += (_, a) => Log(a.ExceptionObject);
        DispatcherUnhandledException += (_, a) =>
        {
            Log(a.Exception);
            MessageBox.Show(a.Exception.Message, "QuavaZo — ошибка",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            a.Handled = true;
        };
        base.OnStartup(e);
    }

    private static void Log(object ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CrashLogPath)!);
            // Each entry is a timestamp line, then the exception's text, then a blank line.
            File.AppendAllText(CrashLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]\n{ex}\n\n");
        }
        catch { /* лог не должен ронять приложение */ }
    }
}
