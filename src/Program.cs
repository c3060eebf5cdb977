using Avalonia;
using System;

namespace syrifen;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Log startup so the user's log file always contains at least this
        // breadcrumb - "no log file" then unambiguously means the process
        // never got this far, which is itself useful triage info.
        Helpers.Logger.Log($"--- brirenix-launcher starting (v{syrifen.Views.AppVersion.GetCurrentVersion()}) ---");

        // Registered before Avalonia starts, so exceptions thrown during framework startup are
        // logged too.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Logged before the dialog is attempted, because the dialog may never appear.
            Helpers.Logger.Log($"FATAL UnhandledException (terminating={e.IsTerminating}): {e.ExceptionObject}");

            // Surface the failure to the user instead of letting the process
            // exit silently. The dialog is posted to the UI thread rather than
            // shown by blocking, since the dispatcher may not be up yet.
            TryShowFatalDialog("An unexpected error occurred and the launcher needs to close.\n\nCheck the Log tab or send the log file to support:\n" + Helpers.Logger.LogFilePath);
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Helpers.Logger.LogException("UnobservedTaskException", e.Exception);
            // Marked observed after logging so it is not escalated; this log line is its only
            // record.
            e.SetObserved();
        };

        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            Helpers.Logger.Log("--- brirenix-launcher exiting normally ---");

        // Blocks until the desktop lifetime ends.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Best-effort dialog from any thread. If the dispatcher isn't up
    /// yet (very early startup) the dialog can't show and the log file is the
    /// only recovery path - which is already written by the caller.
    /// </summary>
    private static void TryShowFatalDialog(string message)
    {
        // Any exception here is swallowed so the handler never throws from inside an
        // unhandled-exception callback.
        try
        {
            var dispatcher = Avalonia.Threading.Dispatcher.UIThread;
            dispatcher.Post(() => App.ShowFatalMessage(message));
        }
        catch
        {
            // The dispatcher itself is dead. The log file already has the
            // detail; nothing else useful we can do here.
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
