using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using syrifen.Helpers;
using syrifen.Models;
using syrifen.ViewModels;
using syrifen.Views;
using System;

namespace syrifen;

/// <summary>
/// Options are init-only, so turning dev mode on later means building a new instance rather than
/// changing this one.
/// </summary>
public sealed class AppOptions
{
    public bool DevMode { get; init; }
}

public class App : Application
{
    public AppOptions Options { get; private set; } = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Last-resort handler in case some path ever throws on the UI thread.
        // Most handlers are async-void, so their exceptions already route per-call.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Helpers.Logger.LogException("Dispatcher.UIThread", e.Exception);
            // Mark as handled so the Avalonia framework doesn't double-process
            // the exception. We DO want the app to keep running so the user
            // can read the message and try the next action.
            e.Handled = true;
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null; an empty array leaves DevMode false.
            var opts = ParseArgs(desktop.Args ?? Array.Empty<string>());
            // Allow persisted DevMode setting to enable the tab too,
            // so the developer doesn't have to pass the flag every run.
            if (!opts.DevMode)
            {
                // Settings are read only when the flag is absent, so the flag always wins and the
                // saved setting can only turn dev mode on, never off.
                var settings = AppSettings.LoadSettings();
                // Any value other than true leaves dev mode off.
                if (settings.DevMode == true)
                    opts = new AppOptions { DevMode = true };
            }
            // The main window is created only under the classic desktop lifetime; other lifetimes
            // get none.
            var window = new MainWindow
            {
                DataContext = new MainViewModel(opts)
            };
            desktop.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Surfaces a fatal error to the user via a dialog. We can't count on
    /// MainWindow being around (some failures happen before it's shown), so
    /// this builds its own tiny window with a wrapped text block and an OK
    /// button. Returns immediately; the dialog runs on the UI thread.
    /// </summary>
    public static async void ShowFatalMessage(string message)
    {
        var dialog = new Avalonia.Controls.Window
        {
            Title = "brirenix-launcher — Error",
            Width = 500,
            SizeToContent = Avalonia.Controls.SizeToContent.Height,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen,
        };

        var okButton = new Avalonia.Controls.Button
        {
            Content = "OK",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };

        var stack = new Avalonia.Controls.StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 12,
        };
        stack.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        stack.Children.Add(okButton);

        dialog.Content = stack;

        // Close on OK
        okButton.Click += (_, _) => dialog.Close();

        // A modal dialog needs an owner; with no main window yet, the dialog falls back to a
        // non-modal Show.
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is not null)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            dialog.Show();
        }
    }

    /// <summary>
    /// Only the exact token --devmode matches, in any letter case; forms like --devmode=true and
    /// all other arguments are ignored, and repeats change nothing.
    /// </summary>
    private static AppOptions ParseArgs(string[] args)
    {
        var dev = false;
        foreach (var a in args)
        {
            if (a.Equals("--devmode", StringComparison.OrdinalIgnoreCase))
                dev = true;
        }
        return new AppOptions { DevMode = dev };
    }
}
