/*
 * Starts the program: loads the settings, hooks the Traditional Chinese converter, merges the
 * app's resources, applies the theme and the interface language, and shows the main window.
 * Closing the window only hides it to the tray, so the app ends only when MainWindow calls
 * Shutdown.
 */
using System.Windows;
using ListenTranslate.Core;

namespace ListenTranslate.Windows;

public sealed class App : Application
{
    [STAThread]
    public static void Main()
    {
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var settings = AppSettings.Load();
        ChineseScript.Converter = new Win32ChineseConverter();
        app.Resources.MergedDictionaries.Add(AppResources.Create());
        Theme.Apply(settings.Appearance);
        Theme.ApplyLanguage(settings.InterfaceLanguage);
        new MainWindow(settings).Show();
        app.Run();
    }
}
