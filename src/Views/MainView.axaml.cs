/*
 * Code-behind for the launcher's main view. It binds to the MainViewModel found in DataContext,
 * builds the news list and a shared log in code, and opens helper windows and external links. On
 * load, StatusMessage changes from each game tab and the Logger's UI messages are routed through
 * AppendLog into one timestamped log panel. The feed is then loaded and drawn into NewsPanel, and
 * the backgrounds are set. The settings window and the two crash-log windows are each kept to one
 * open instance through a field that the window's Closed event resets to null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using syrifen.Helpers;
using syrifen.ViewModels;
using System;
using System.Diagnostics;
using System.Net.Http;

namespace syrifen.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Reset on every DataContext change and set to null when the new context is not a
        /// MainViewModel, so most handlers check it for null first; UpdateNewsItems reads it
        /// directly and expects a MainViewModel to be attached.
        /// </summary>
        private MainViewModel _viewModel;
        /// <summary>
        /// Each window field holds the one open instance of its window, or null; the window's
        /// Closed handler clears it so that the next click builds a fresh window.
        /// </summary>
        private SettingsWindow? _settingsWin;
        private CrashLogsWindow? _mgCrashLogsWin;
        private CrashLogsWindow? _rcCrashLogsWin;


        public MainView()
        {
            InitializeComponent();

            // Hooking and feed loading wait for Loaded, when the control tree and the DataContext
            // are in place.
            Loaded += MainView_Loaded;
            this.DataContextChanged += (_, __) =>
            {
                _viewModel = DataContext as MainViewModel;
            };

            AppVersion.GetCurrentVersion(); // Update version info on view load
        }

        /// <summary>
        /// An async void event handler, so the try block below is the only place where failures
        /// from the feed or background loading are handled.
        /// </summary>
        private async void MainView_Loaded(object? sender, RoutedEventArgs e)
        {
            // DataContext is read again here in case no change event has set the field yet;
            // without a MainViewModel nothing is hooked or loaded.
            if (_viewModel == null) _viewModel = DataContext as MainViewModel;
            if (_viewModel == null) return;

            // Register each tab's StatusMessage into the shared log
            HookGameTabLogs(_viewModel.MG, "Mabons");
            HookGameTabLogs(_viewModel.DG, "Despothes");
            HookGameTabLogs(_viewModel.DV, "Dev");
            HookGameTabLogs(_viewModel.RC, "RC");

            // Also mirror Logger.Log UI messages
            Logger.OnUILog = (msg) => AppendLog("Launcher", msg);

            try
            {
                // The feed must finish loading before UpdateNewsItems reads FeedItems; backgrounds
                // are set only after the news has been drawn.
                await _viewModel.LoadFeedAsync();
                UpdateNewsItems();
                await _viewModel.SetBackgrounds();
            }
            catch (Exception ex)
            {
                // On any failure, including one from SetBackgrounds after the news was drawn, the
                // news list is replaced by the exception message.
                var newsPanel = this.FindControl<StackPanel>("NewsPanel");
                if (newsPanel == null) return;
                newsPanel.Children.Clear();
                newsPanel.Children.Add(new TextBlock
                {
                    Text = ex.Message,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontSize = 12,
                    Foreground = Brushes.White
                });
            }
        }

        /// <summary>
        /// The tag becomes the bracketed source in each log line; every later StatusMessage change
        /// on that tab adds one line.
        /// </summary>
        private void HookGameTabLogs(GameTabViewModel vm, string tag)
        {
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(GameTabViewModel.StatusMessage))
                {
                    AppendLog(tag, vm.StatusMessage);
                }
            };
        }

        private void AppendLog(string source, string message)
        {
            // Avalonia controls can only be found, created or changed on the UI thread, so a
            // message from background work is handed there first.
            if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => AppendLog(source, message)); return; }
            // Controls are looked up by name on each call; if LogPanel is not found, the message
            // is dropped.
            var panel = this.FindControl<StackPanel>("LogPanel");
            var scroll = this.FindControl<ScrollViewer>("LogScroll");
            if (panel == null) return;

            // For example, at 13:05:09 a message "Ready" from the RC tab reads "01:05:09 PM [RC]
            // Ready", since hh is the 12-hour clock and tt the AM/PM designator.
            var line = new TextBlock
            {
                Text = $"{DateTime.Now:hh:mm:ss tt} [{source}] {message}",
                Foreground = Brushes.White,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };

            // The TextBlock is only added to the panel inside the UI-thread post; ScrollToEnd runs
            // after the add so the new line is in view.
            Dispatcher.UIThread.Post(() =>
            {
                panel.Children.Add(line);
                scroll?.ScrollToEnd();
            });
        }

        /// <summary>
        /// Rebuilds NewsPanel from scratch. Each feed item gets a title (defaulting to "Untitled"),
        /// an optional summary, an optional Read more button, and a separator.
        /// </summary>
        public void UpdateNewsItems()
        {
            var newsPanel = this.FindControl<StackPanel>("NewsPanel");
            if (newsPanel == null) return;

            newsPanel.Children.Clear(); // Clear existing items before adding new ones

            // With a null FeedItems the lifted comparison is false, so both a null and an empty
            // list show the fallback text.
            if (_viewModel.FeedItems?.Count > 0)
            {
                foreach (var item in _viewModel.FeedItems)
                {
                    newsPanel.Children.Add(new TextBlock
                    {
                        Text = item.Title ?? "Untitled",
                        FontSize = 16,
                        Foreground = Brushes.White,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    });

                    if (!string.IsNullOrWhiteSpace(item.Summary))
                    {
                        newsPanel.Children.Add(new TextBlock
                        {
                            Text = item.Summary,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            FontSize = 12,
                            Foreground = Brushes.White
                        });
                    }

                    if (!string.IsNullOrWhiteSpace(item.Link))
                    {
                        var readMoreBtn = new Button
                        {
                            Content = new TextBlock
                            {
                                Text = "Read more",
                                FontSize = 10,
                                Foreground = Brushes.LightBlue,
                                TextDecorations = TextDecorations.Underline
                            },
                            Background = Brushes.Transparent,
                            BorderBrush = Brushes.Transparent,
                            Padding = new Thickness(0),
                            Cursor = new Cursor(StandardCursorType.Hand)
                        };
                        // The handler captures its own item, so each button opens the link of the
                        // entry it was created for.
                        readMoreBtn.Click += (_, __) =>
                        {
                            try
                            {
                                if (!Uri.TryCreate(item.Link, UriKind.Absolute, out var linkUri) ||
                                    (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps))
                                    return;
                                // UseShellExecute hands the URL to the system's default handler,
                                // normally the browser; any error from starting it is ignored.
                                Process.Start(new ProcessStartInfo(linkUri.AbsoluteUri) { UseShellExecute = true });
                            }
                            catch (Exception) { /* ignore */ }
                        };
                        newsPanel.Children.Add(readMoreBtn);
                    }

                    // A transparent separator acts only as vertical spacing between entries.
                    newsPanel.Children.Add(new Separator { Margin = new Thickness(0, 5, 0, 5), Background = Brushes.Transparent });
                }
            }
            else
            {
                newsPanel.Children.Add(new TextBlock { Text = "No news available at this time." });
            }
        }

        /// <summary>
        /// When the top level is not a Window, closing and minimizing do nothing.
        /// </summary>
        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            if (TopLevel.GetTopLevel(this) is Window w) w.Close();
        }

        private void MinimizeClicked(object sender, RoutedEventArgs e)
        {
            if (TopLevel.GetTopLevel(this) is Window w) w.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// The website, social page and chat buttons open fixed addresses through the shell, and
        /// any failure to start one is ignored.
        /// </summary>
        private void WebsiteClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://gamecommunity.example") { UseShellExecute = true });
            }
            catch (Exception) { /* ignore */ }
        }

        private void FacebookClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://facebook.com/gamecommunity") { UseShellExecute = true });
            }
            catch (Exception) { /* ignore */ }
        }

        private void DiscordClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://discord.gg/gamecommunity") { UseShellExecute = true });
            }
            catch (Exception) { /* ignore */ }
        }


        private void SettingsClicked(object sender, RoutedEventArgs e)
        {
            // A window that is still referenced and visible is brought to the front; a hidden one
            // that has not closed is replaced by a new instance.
            if (_settingsWin != null && _settingsWin.IsVisible)
            {
                _settingsWin.Activate();
                return;
            }

            var parentWindow = TopLevel.GetTopLevel(this) as Window;
            if (DataContext is not ViewModels.MainViewModel vm) return;

            // The settings window shares the main view model itself, not a per-game tab.
            _settingsWin = new SettingsWindow { DataContext = vm, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            _settingsWin.Closed += (_, __) => _settingsWin = null;

            // Setting an owner keeps the window above the launcher and lets CenterOwner place it;
            // without a parent Window it opens unowned.
            if (parentWindow != null)
                _settingsWin.Show(parentWindow);
            else
                _settingsWin.Show();
        }

        /// <summary>
        /// Opens the crash-log window bound to the MG tab's view model. Its separate field lets it
        /// be open at the same time as the RC one.
        /// </summary>
        private void MgCrashLogs_Clicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            // If already open, just bring it to the front
            if (_mgCrashLogsWin != null && _mgCrashLogsWin.IsVisible)
            { _mgCrashLogsWin.Activate(); return; }

            var parentWindow = TopLevel.GetTopLevel(this) as Window;

            _mgCrashLogsWin = new CrashLogsWindow
            {
                DataContext = vm.MG,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            _mgCrashLogsWin.Closed += (_, __) => _mgCrashLogsWin = null;

            if (parentWindow != null)
                _mgCrashLogsWin.Show(parentWindow);
            else
                _mgCrashLogsWin.Show();
        }

        /// <summary>
        /// Same flow as the MG version, but bound to the RC tab's view model and tracked in its own
        /// field.
        /// </summary>
        private void RcCrashLogs_Clicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            // If already open, just bring it to the front
            if (_rcCrashLogsWin != null && _rcCrashLogsWin.IsVisible)
            { _rcCrashLogsWin.Activate(); return; }

            var parentWindow = TopLevel.GetTopLevel(this) as Window;

            _rcCrashLogsWin = new CrashLogsWindow
            {
                DataContext = vm.RC,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            _rcCrashLogsWin.Closed += (_, __) => _rcCrashLogsWin = null;

            if (parentWindow != null)
                _rcCrashLogsWin.Show(parentWindow);
            else
                _rcCrashLogsWin.Show();
        }

        /// <summary>
        /// Each tab header reacts to a pointer press by selecting its game tab on the view model;
        /// nothing happens while no MainViewModel is attached.
        /// </summary>
        private void TabMG_Clicked(object? sender, PointerPressedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedTab = _viewModel.MG;
        }

        private void TabDG_Clicked(object? sender, PointerPressedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedTab = _viewModel.DG;
        }

        private void TabDev_Clicked(object? sender, PointerPressedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedTab = _viewModel.DV;
        }

        private void TabRc_Clicked(object? sender, PointerPressedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedTab = _viewModel.RC;
        }
    }
}
