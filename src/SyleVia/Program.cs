/*
 * Entry point: routes UI-thread and other unhandled exceptions to CrashReporter, loads settings
 * synchronously, builds the controller and runs the main form, then waits for the controller's
 * async dispose, even when Run throws.
 */
using SyleVia.Services;
using SyleVia.UI;

namespace SyleVia;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, e) => CrashReporter.Log("未处理的界面异常：" + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashReporter.Log("未处理的异常：" + e.ExceptionObject);

        var settings = SettingsStore.LoadAsync().GetAwaiter().GetResult();
        var controller = new AppController(settings);
        try
        {
            Application.Run(new MainForm(controller));
        }
        finally
        {
            controller.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
}
