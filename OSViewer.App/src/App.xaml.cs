using System.Threading.Tasks;
using OSViewer.App.Services;

namespace OSViewer.App;

/// <summary>
/// Builds the services, applies the saved language and opens the window on what the command line
/// names. On exit the pages are closed first, so the work they hand off is tracked before the wait.
/// </summary>
public partial class App : Application
{
    public static AppServices Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Services = new AppServices();
        // A fault on the UI thread is logged and the window carries on.
        DispatcherUnhandledException += (_, a) =>
        {
            Services.Log("unhandled: " + a.Exception);
            a.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Services.Log("unhandled: " + a.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            Services.Log("unobserved: " + a.Exception);
            a.SetObserved();
        };
        Loc.Apply(Services.Settings.Settings.Language);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        window.OpenArguments(e.Args);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        (MainWindow as MainWindow)?.CloseAll();
        Services.WaitForBackground(TimeSpan.FromSeconds(5));
        Services.Dispose();
        base.OnExit(e);
    }
}
