using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using syrifen.Helpers;
using syrifen.ViewModels;
using syrifen.Views;
using System.Reflection;

namespace syrifen.Tests;

public class MainViewTests
{
    /// <summary>
    /// Shows the main window and returns the single MainView found in its visual tree with the view
    /// model behind it.
    /// </summary>
    private static (MainWindow Window, MainView View, MainViewModel Vm) Open(AppOptions? options = null)
    {
        var vm = new MainViewModel(options ?? new AppOptions());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        return (window, window.GetVisualDescendants().OfType<MainView>().Single(), vm);
    }

    /// <summary>
    /// Only effectively visible text blocks count, so text in hidden panels or tabs never matches.
    /// </summary>
    private static IEnumerable<string?> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text);

    /// <summary>
    /// Raises the routed Click event directly, without pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Start_shows_the_window_with_tabs_play_button_news_and_buttons()
    {
        TestSupport.WriteSettings();
        var (window, view, vm) = Open();

        Assert.Equal(1280, window.Width);
        Assert.Equal(720, window.Height);
        Assert.True(view.FindControl<TabItem>("tabMG")!.IsVisible);
        Assert.True(view.FindControl<TabItem>("tabDG")!.IsVisible);
        // The dev tab stays hidden unless dev mode is on.
        Assert.False(view.FindControl<TabItem>("tabDev")!.IsVisible);
        Assert.Contains("Play", Texts(view.FindControl<StackPanel>("pnlMGInstallPlay")!));
        foreach (var name in new[] { "btnClose", "btnMinimize", "btnSettings", "btnShowWebsite", "btnShowFacebook", "btnShowDiscord" })
            Assert.True(view.FindControl<Button>(name)!.IsVisible, name);
        // Each tab has its bundled background at once; RC stays hidden until its flag is read.
        Assert.All(new[] { vm.MG, vm.DG, vm.DV, vm.RC }, tab => Assert.NotNull(tab.Background));
        await TestSupport.Until(() => view.FindControl<TabItem>("tabRc")!.IsVisible);
    }

    [AvaloniaFact]
    public void The_plain_content_template_shows_the_control_s_content()
    {
        // The template field is private and static, so reflection is the only way in.
        var template = (IControlTemplate)typeof(MainView).GetField("PlainContentTemplate", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var window = new Window { Content = new ContentControl { Template = template, Content = "plain content" } };
        window.Show();
        Assert.Contains("plain content", Texts(window));
    }

    [AvaloniaFact]
    public void Dev_mode_comes_from_the_devmode_argument_in_any_case_or_from_settings()
    {
        MainWindow Start(string[] args, object? settings = null)
        {
            TestSupport.WriteSettings(settings);
            var desktop = new ClassicDesktopStyleApplicationLifetime { Args = args };
            // Runs the normal startup path, which builds the main window from the given arguments
            // and settings.
            new App { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
            return (MainWindow)desktop.MainWindow!;
        }
        bool DevMode(string[] args, object? settings = null) => ((MainViewModel)Start(args, settings).DataContext!).InDevMode;

        Assert.True(DevMode(["--DevMode"]));
        // Only the exact flag counts; an "=true" suffix, a single dash or the bare word does not
        // turn dev mode on.
        Assert.False(DevMode(["--devmode=true", "-devmode", "devmode"]));
        Assert.True(DevMode([], new { DevMode = true }));
        Assert.False(DevMode([], new { DevMode = false }));

        var window = Start(["--devmode"]);
        window.Show();
        Assert.True(window.GetVisualDescendants().OfType<MainView>().Single().FindControl<TabItem>("tabDev")!.IsVisible);
        var settings = new SettingsWindow { DataContext = window.DataContext };
        settings.Show();
        Assert.True(settings.FindControl<Slider>("sliderDvVol")!.IsEffectivelyVisible);
        Assert.True(settings.FindControl<Slider>("sliderDvSpeed")!.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public void Clicking_a_tab_header_selects_it_and_shows_its_background()
    {
        TestSupport.WriteSettings();
        var (window, view, vm) = Open();
        var header = view.FindControl<TabItem>("tabDG")!;
        // Real pointer input at the header's center, in window coordinates, so selection goes
        // through the same path as a user click.
        var point = header.TranslatePoint(new Point(header.Bounds.Width / 2, header.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);

        Assert.True(header.IsSelected);
        Assert.Same(vm.DG, vm.SelectedTab);
        Assert.Same(vm.DG.Background, view.FindControl<Image>("imgBackground")!.Source);
    }

    [AvaloniaFact]
    public async Task Log_tab_shows_status_messages_and_logger_lines()
    {
        TestSupport.WriteSettings();
        var (_, view, vm) = Open();
        var log = view.FindControl<StackPanel>("LogPanel")!;
        // Waiting for the view to load keeps messages from arriving before the log panel is wired
        // up.
        await TestSupport.Until(() => view.IsLoaded);
        vm.DG.StatusMessage = "a status line";
        Logger.Log("a logger line");
        // Background work logs too, e.g. a failed download.
        await Task.Run(() => Logger.Log("a background line"));

        // DG's status lines carry the [Despothes] tag; Logger lines carry [Launcher].
        await TestSupport.Until(() => log.Children.OfType<TextBlock>().Any(t => t.Text!.EndsWith("[Despothes] a status line")));
        await TestSupport.Until(() => log.Children.OfType<TextBlock>().Any(t => t.Text!.EndsWith("[Launcher] a logger line")));
        await TestSupport.Until(() => log.Children.OfType<TextBlock>().Any(t => t.Text!.EndsWith("[Launcher] a background line")));
    }

    [AvaloniaFact]
    public void Crash_logs_button_opens_a_window_listing_crash_and_fatal_logs_newest_first()
    {
        var games = TestSupport.WriteSettings();
        var logs = Directory.CreateDirectory(Path.Combine(games, "MG", "Res", "Logs")).FullName;
        // Only names of the form crash_ or FATAL_ followed by a full date and time are listed;
        // game.log and crash_2026.log must not appear.
        foreach (var name in new[] { "crash_20260101_120000.log", "FATAL_20260301_080000.log", "game.log", "crash_2026.log" })
            File.WriteAllText(Path.Combine(logs, name), name);
        var (window, view, _) = Open();
        var button = view.FindControl<StackPanel>("pnlMGInstallPlay")!.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Crash Logs");
        Assert.True(button.IsVisible);
        Click(button);

        var texts = Texts(window.OwnedWindows.OfType<CrashLogsWindow>().Single()).ToList();
        Assert.DoesNotContain("No crash logs found.", texts);
        var names = texts.Where(t => t!.StartsWith("Crash —") || t.StartsWith("Fatal —")).ToList();
        Assert.Equal(2, names.Count);
        // The FATAL file has the later stamp, so it is listed first.
        Assert.StartsWith("Fatal — Mar 01, 2026", names[0]);
        Assert.StartsWith("Crash — Jan 01, 2026", names[1]);
        // One Show in Folder button per listed log.
        Assert.Equal(2, texts.Count(t => t == "Show in Folder"));
    }

    [AvaloniaFact]
    public void Caption_buttons_close_and_minimize_the_dragged_window_and_links_go_to_the_opener()
    {
        TestSupport.WriteSettings();
        var (window, view, _) = Open();
        foreach (var (name, address) in new[] { ("btnShowWebsite", "https://gamecommunity.example"),
                     ("btnShowFacebook", "https://facebook.com/gamecommunity"), ("btnShowDiscord", "https://discord.gg/gamecommunity") })
        {
            Click(view.FindControl<Button>(name)!);
            // Links open away from the test thread, so the check polls for up to five seconds.
            Assert.True(SpinWait.SpinUntil(() => TestSupport.Opened().Contains(address), 5000), address);
        }

        var start = window.Position;
        // Pressing and moving over the window drags it; a move of (10, 5) must shift its position
        // by exactly that.
        window.MouseDown(new Point(600, 150), MouseButton.Left);
        window.MouseMove(new Point(610, 155));
        window.MouseUp(new Point(610, 155), MouseButton.Left);
        Assert.Equal(start + new PixelPoint(10, 5), window.Position);

        Click(view.FindControl<Button>("btnMinimize")!);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        var closed = false;
        // Subscribed before the click, since closing happens during the click.
        window.Closed += (_, _) => closed = true;
        Click(view.FindControl<Button>("btnClose")!);
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task News_lists_each_feed_item_and_read_more_opens_its_link()
    {
        TestSupport.WriteSettings();
        var (_, view, _) = Open();
        var news = view.FindControl<StackPanel>("NewsPanel")!;
        // Waits for more than one child; a lone child cannot be the three listed items.
        await TestSupport.Until(() => news.Children.Count > 1);

        // Item titles are told apart from other text by their font size of 16.
        var titles = news.Children.OfType<TextBlock>().Where(t => t.FontSize == 16).Select(t => t.Text);
        Assert.Equal(["Winter patch is live", "Server maintenance on Friday", "Community contest winners"], titles);
        Assert.Contains(news.Children.OfType<TextBlock>(), t => t.Text == "The servers are down for two hours from 06:00 UTC.");
        var readMore = news.Children.OfType<Button>().ToList();
        // Only two of the three items get a Read More button, so the second button belongs to the
        // third item.
        Assert.Equal(2, readMore.Count);
        Click(readMore[1]);
        Assert.True(SpinWait.SpinUntil(() => TestSupport.Opened().Contains("https://www.gamenews.example/contest"), 5000));
    }

    [AvaloniaFact]
    public async Task News_panel_says_so_for_an_empty_feed_and_shows_the_error_without_a_server()
    {
        var feed = Path.Combine(TestSupport.DataDir, "blog-feed.xml");
        var original = File.ReadAllText(feed);
        // A channel with no items must produce the empty-feed message, not an error.
        File.WriteAllText(feed, "<rss version=\"2.0\"><channel><title>Game News</title></channel></rss>");
        try
        {
            TestSupport.WriteSettings();
            var news = Open().View.FindControl<StackPanel>("NewsPanel")!;
            await TestSupport.Until(() => news.Children.OfType<TextBlock>().Any(t => t.Text == "No news available at this time."));
        }
        finally
        {
            File.WriteAllText(feed, original);
        }

        TestSupport.WriteSettings(serverUrl: "http://127.0.0.1:1");
        var failed = Open().View.FindControl<StackPanel>("NewsPanel")!;
        // The error text shown names the address that failed.
        await TestSupport.Until(() => failed.Children.OfType<TextBlock>().Any(t => t.Text!.Contains("127.0.0.1:1")));
    }

    [AvaloniaFact]
    public async Task A_tab_background_comes_from_the_server_is_cached_and_is_shown_first_next_time()
    {
        TestSupport.WriteSettings();
        var cache = Path.Combine(AppContext.BaseDirectory, "cache", "tro-dg-bucket-background.png");
        // With no cached copy, the first background has to come from the server.
        if (File.Exists(cache)) File.Delete(cache);
        const string url = "http://tro-lr-bucket.s3-website-us-east-1.amazonaws.com/dg/background.png";
        var tab = new GameTabViewModel("tro-dg-bucket", "unused", url);
        await tab.SetBackground();
        await TestSupport.Until(() => tab.Background != null);
        // The cache holds exactly the bytes the server returned.
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestSupport.DataDir, "dg", "background.png")), File.ReadAllBytes(cache));

        // Without a server, only the cached copy can give the next start its background.
        TestSupport.WriteSettings(serverUrl: "http://127.0.0.1:1");
        var next = new GameTabViewModel("tro-dg-bucket", "unused", url);
        await next.SetBackground();
        await TestSupport.Until(() => next.Background != null);
    }
}
