using System.Windows;
using Fast.Config;
using Fast.Wpf;

namespace LibraryEditor2;

/// <summary>
/// The program's start: the shared Fast services, the chrome bound to them, the license state, the
/// settings and the main window; a library path on the command line is opened.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppServices.Services = FastServices.Create(o => o.ApplicationName = "LibraryEditor2");
        Chrome.Bind(AppServices.Services);
        LicenseManager.Load();
        var window = new MainWindow(new Settings(AppServices.Services.Settings));
        MainWindow = window;
        window.Show();
        if (e.Args.Length > 0)
            _ = window.Open(e.Args[0]);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The settings file is written on a timer; the last changes are written out now.
        (AppServices.Services?.Settings as JsonAppSettings)?.Save();
        base.OnExit(e);
    }
}
