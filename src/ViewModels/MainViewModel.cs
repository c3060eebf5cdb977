/*
 * Builds the four game tabs, each with its own bucket and a subfolder of one download directory,
 * and gives each the saved start volume and speed. It starts background work without awaiting it:
 * backgrounds, RC's visibility, launcher and game update checks, and a timer that repeats the
 * checks every five minutes. A staged launcher self-update is applied through
 * ApplyLauncherUpdateCommand, which stays enabled only while no tab updates. Each tab's IsUpdating
 * change refreshes that command and the derived properties.
 */
using Avalonia.Media.Imaging;
using syrifen.Helpers;
using syrifen.Models;
using syrifen.Services;
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Threading.Tasks;

namespace syrifen.ViewModels;

public class MainViewModel : ViewModelBase
{
    private GameTabViewModel _selectedTab;
    public bool InDevMode { get; }

    public GameTabViewModel MG { get; }
    public GameTabViewModel DG { get; }
    public GameTabViewModel DV { get; }
    public GameTabViewModel RC { get; }

    /// <summary>
    /// Has no storage; its change is raised from each tab's PropertyChanged handler in the
    /// constructor.
    /// </summary>
    public bool IsAnyGameUpdating => MG.IsUpdating || DG.IsUpdating || DV.IsUpdating || RC.IsUpdating;

    public string? LauncherUpdateTooltip =>
        IsAnyGameUpdating ? "A game download is in progress — finish it before updating the launcher." : null;

    public GameTabViewModel SelectedTab
    {
        get => _selectedTab;
        set => SetProperty(ref _selectedTab, value);
    }

    /// <summary>
    /// Auto-property without notification, set and cleared by both the launcher check and the feed
    /// load.
    /// </summary>
    public bool IsUpdating { get; set; }

    private bool _isApplyingUpdate;
    public bool IsApplyingUpdate
    {
        get => _isApplyingUpdate;
        private set => SetProperty(ref _isApplyingUpdate, value);
    }

    private bool _isLauncherUpdateAvailable;
    public bool IsLauncherUpdateAvailable
    {
        get => _isLauncherUpdateAvailable;
        private set => SetProperty(ref _isLauncherUpdateAvailable, value);
    }

    public ICommand ApplyLauncherUpdateCommand { get; }

    /// <summary>
    /// Set by CheckForLauncherUpdate and read by ApplyLauncherUpdateCommand; null means nothing is
    /// staged.
    /// </summary>
    private string? _pendingUpdatePath;
    private readonly SelfUpdateService _selfUpdateService = new();

    public AppSettings Settings { get; set; } = AppSettings.LoadSettings();

    /// <summary>
    /// A public field, not a property. LoadFeedAsync refills this same instance rather than
    /// replacing it.
    /// </summary>
    public ObservableCollection<RssItem> FeedItems = new();
    private readonly RssService _rssService = new();

    public MainViewModel(AppOptions options)
    {
        InDevMode = options.DevMode;
        ApplyLauncherUpdateCommand = new RelayCommand(
            async _ =>
            {
                // Does nothing until an update is staged. Otherwise IsApplyingUpdate is set and
                // 1.5 seconds pass before StartUpdaterAndExit.
                if (_pendingUpdatePath is null) return;
                IsApplyingUpdate = true;
                await Task.Delay(1500);
                _selfUpdateService.StartUpdaterAndExit(_pendingUpdatePath);
            },
            _ => !MG.IsUpdating && !DG.IsUpdating && !DV.IsUpdating && !RC.IsUpdating);

        // Both "<default>" and null mean the current working directory. Each tab gets a subfolder,
        // so for a directory D the MG tab uses D/MG.
        var gameDir = Settings.DownloadDirectory == "<default>"
            ? Environment.CurrentDirectory
            : Settings.DownloadDirectory ?? Environment.CurrentDirectory;

        MG = new GameTabViewModel("tro-mg-bucket", Path.Combine(gameDir, "MG"),
            "http://tro-lr-bucket.s3-website-us-east-1.amazonaws.com/mg/background.png");
        DG = new GameTabViewModel("tro-dg-bucket", Path.Combine(gameDir, "DG"),
            "http://tro-lr-bucket.s3-website-us-east-1.amazonaws.com/dg/background.png");
        // Only DG gets a ResourceConfigPath; the value passes straight through to its updater.
        DG.ResourceConfigPath = "resource.win";
        DV = new GameTabViewModel("tro-dv-bucket", Path.Combine(gameDir, "DV"),
            "http://tro-lr-bucket.s3-website-us-east-1.amazonaws.com/dv/background.png");
        RC = new GameTabViewModel("tro-rc-bucket", Path.Combine(gameDir, "RC"),
            "http://tro-lr-bucket.s3-website-us-east-1.amazonaws.com/rc/background.png");
        // RC starts hidden until LoadTabVisibility posts the updater's answer.
        RC.IsTabVisible = false;

        // The saved volumes and speeds reach each updater at start, with the settings window's
        // defaults where unset.
        foreach (var (tab, vol, speed) in new[] { (MG, Settings.MgStartVol, Settings.MgStartSpeed), (DG, Settings.DgStartVol, Settings.DgStartSpeed),
                     (DV, Settings.DvStartVol, Settings.DvStartSpeed), (RC, Settings.RcStartVol, Settings.RcStartSpeed) })
        {
            tab.StartVol = vol ?? 127;
            tab.StartSpeed = speed ?? 0;
        }

        foreach (var tab in new[] { MG, DG, DV, RC })
        {
            // Only IsUpdating changes matter here. They refresh the launcher command's CanExecute
            // and both derived properties.
            tab.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(GameTabViewModel.IsUpdating))
                {
                    (ApplyLauncherUpdateCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    OnPropertyChanged(nameof(IsAnyGameUpdating));   // recompute the property
                    OnPropertyChanged(nameof(LauncherUpdateTooltip));
                }
            };
        }

        SelectedTab = MG;

        // The bundled images are loaded synchronously, so each tab has a background before
        // SetBackground's download replaces it; load errors are only logged.
        LoadFallback(MG, "avares://brirenix-launcher/Assets/Graphics/Backgrounds/Mabons_Splash_Screen_5.png");
        LoadFallback(DG, "avares://brirenix-launcher/Assets/Graphics/Backgrounds/Despothes_Splash_Screen_1.png");
        LoadFallback(DV, "avares://brirenix-launcher/Assets/Graphics/Backgrounds/Mabons_Splash_Screen-dev.png");
        LoadFallback(RC, "avares://brirenix-launcher/Assets/Graphics/Backgrounds/Stone_BG.png");

        // Each task starts here and the constructor returns without waiting; FireAndForget logs
        // any failure under the given label.
        FireAndForget(MG.SetBackground(),     "MG.SetBackground");
        FireAndForget(DG.SetBackground(),     "DG.SetBackground");
        FireAndForget(DV.SetBackground(),     "DV.SetBackground");
        FireAndForget(RC.SetBackground(),     "RC.SetBackground");
        FireAndForget(RC.LoadTabVisibility(), "RC.LoadTabVisibility");

        // Only MG and RC scan crash logs, synchronously, on the constructing thread.
        MG.LoadCrashLogs();
        RC.LoadCrashLogs();
        FireAndForget(CheckForLauncherUpdate(), "CheckForLauncherUpdate");
        FireAndForget(Task.WhenAll(MG.CheckForUpdateAsync(), DG.CheckForUpdateAsync(), DV.CheckForUpdateAsync(), RC.CheckForUpdateAsync()), "InitialUpdateChecks");
        FireAndForget(StartPeriodicUpdateChecks(), "PeriodicUpdateChecks");
    }

    public MainViewModel() : this(new AppOptions()) { }

    private async Task CheckForLauncherUpdate()
    {
        try
        {
            IsUpdating = true;
            var (ready, stagedPath, manifest) = await _selfUpdateService.CheckAndDownloadAsync();
            // Only the first ready result is kept. Once IsLauncherUpdateAvailable is true, later
            // checks, periodic ones included, leave the first staged path in place.
            if (ready && stagedPath is not null && !IsLauncherUpdateAvailable)
            {
                Logger.Log($"[Launcher] Update available: v{manifest?.Version}. Waiting for user to apply.");
                _pendingUpdatePath = stagedPath;
                IsLauncherUpdateAvailable = true;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the periodic WhenAll is not faulted by a
            // launcher check.
            Logger.LogException("CheckForLauncherUpdate", ex);
        }
        finally
        {
            IsUpdating = false;
        }
    }

    public async Task LoadFeedAsync()
    {
        IsUpdating = true;
        var items = await _rssService.GetFeedAsync("https://www.gamenews.example/blog-feed.xml");
        // The collection is cleared only after the whole feed has been fetched and parsed.
        FeedItems.Clear();
        foreach (var item in items)
            FeedItems.Add(item);
        IsUpdating = false;
    }

    /// <summary>
    /// Loads one tab after another, unlike the constructor, which starts all four at once.
    /// </summary>
    public async Task SetBackgrounds()
    {
        await MG.SetBackground();
        await DG.SetBackground();
        await DV.SetBackground();
        await RC.SetBackground();
    }

    private async Task StartPeriodicUpdateChecks()
    {
        // No cancellation token is passed, so the loop runs as long as the timer lives. Each tick
        // waits for all five checks before waiting for the next tick.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (await timer.WaitForNextTickAsync())
            await Task.WhenAll(MG.CheckForUpdateAsync(), DG.CheckForUpdateAsync(), DV.CheckForUpdateAsync(), RC.CheckForUpdateAsync(), CheckForLauncherUpdate());
    }

    /// <summary>
    /// async void, so callers cannot await it. The try/catch keeps an exception from the task from
    /// escaping and logs it under the context label instead.
    /// </summary>
    private static async void FireAndForget(Task task, string context)
    {
        try { await task; }
        catch (Exception ex) { Logger.LogException(context, ex); }
    }

    private static void LoadFallback(GameTabViewModel tab, string assetPath)
    {
        try { tab.Background = FileHelper.LoadImageFromAsset(assetPath); }
        catch (Exception ex) { Logger.LogException("LoadFallback", ex); }
    }
}
