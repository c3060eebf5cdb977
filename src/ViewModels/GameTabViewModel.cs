/*
 * Holds the state of one game tab and wraps an S3DownloaderService built from the bucket name and
 * game directory. UpdateCommand runs an update and then launches the game. The updater's status,
 * button text and progress callbacks are posted to the UI thread into bindable properties. The
 * background comes first from a local cache and then from a download, crash logs are read from
 * Res/Logs, and update and visibility checks ask the updater and post their results.
 */
using Avalonia.Media.Imaging;
using syrifen.Helpers;
using syrifen.Services;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace syrifen.ViewModels;

public class GameTabViewModel : ViewModelBase
{
    private double _downloadProgress;
    private string _gameDir;
    private string _statusMessage = "Idle";
    private string _buttonMessage = "Play";
    private bool _isTabVisible = true;

    public double DownloadProgress { get => _downloadProgress; set => SetProperty(ref _downloadProgress, value); }
    /// <summary>
    /// The updater's GameDir changes only when the value really differs, because SetProperty
    /// returns false for an equal value.
    /// </summary>
    public string DownloadDirectory { get => _gameDir; set { if (SetProperty(ref _gameDir, value)) _updater.GameDir = value; } }
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
    public string ButtonMessage { get => _buttonMessage; set => SetProperty(ref _buttonMessage, value); }
    public bool IsTabVisible { get => _isTabVisible; set => SetProperty(ref _isTabVisible, value); }
    private bool _hasUpdate;
    public bool HasUpdate { get => _hasUpdate; set => SetProperty(ref _hasUpdate, value); }

    private bool _isUpdating;
    public bool IsUpdating
    {
        get => _isUpdating;
        set
        {
            // Re-evaluates UpdateCommand's CanExecute so the command is disabled while an update
            // runs. MainViewModel also listens for this property's change.
            if (SetProperty(ref _isUpdating, value))
                (UpdateCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private Bitmap _background;
    public Bitmap Background { get => _background; set => SetProperty(ref _background, value); }

    public ICommand UpdateCommand { get; }

    /// <summary>
    /// Plain auto-property; setting it raises no change notification.
    /// </summary>
    public bool IsInstalled { get; set; }

    private bool _crashLogsExpanded;
    public bool CrashLogsExpanded { get => _crashLogsExpanded; set => SetProperty(ref _crashLogsExpanded, value); }

    public ObservableCollection<CrashLogViewModel> CrashLogs { get; } = new();
    /// <summary>
    /// Computed from CrashLogs, so LoadCrashLogs raises its change by hand on both of its paths.
    /// </summary>
    public bool HasCrashLogs => CrashLogs.Count > 0;

    public void LoadCrashLogs()
    {
        string logDir = Path.Combine(_gameDir, "Res", "Logs");
        CrashLogs.Clear();
        if (!Directory.Exists(logDir)) { OnPropertyChanged(nameof(HasCrashLogs)); return; }

        // Only crash and fatal names pass the filter, newest first. A file whose digits failed to
        // parse is ordered by its last write time.
        foreach (var vm in Directory.GetFiles(logDir, "*.log")
                     .Select(f => new CrashLogViewModel(f))
                     .Where(l => l.Prefix == "crash" || l.Prefix == "fatal")
                     .OrderByDescending(l => l.Timestamp))
            CrashLogs.Add(vm);

        OnPropertyChanged(nameof(HasCrashLogs));
    }

    /// <summary>
    /// These values are not stored here: they read and write straight through to the updater and
    /// raise no notification.
    /// </summary>
    public int StartVol { get => _updater.StartVol; set => _updater.StartVol = value; }
    public int StartSpeed { get => _updater.StartSpeed; set => _updater.StartSpeed = value; }

    public string ResourceConfigPath { get => _updater.ResourceConfigPath; set => _updater.ResourceConfigPath = value; }

    private readonly S3DownloaderService _updater;
    private readonly string _bucketName;
    private readonly string _backgroundUrl;

    public GameTabViewModel(string bucketName, string gameDir, string background)
    {
        _bucketName = bucketName;
        _gameDir    = gameDir;
        // The updater is built once with the starting directory; later changes reach it only
        // through DownloadDirectory.
        _updater    = new S3DownloaderService(_bucketName, _gameDir);
        _backgroundUrl = background;
        UpdateCommand  = new RelayCommand(async _ => await RunUpdateAsync(), _ => !IsUpdating);
    }

    private void StartGame(bool isDebug)
    {
        try
        {
            // UseShellExecute with the "runas" verb asks Windows to start the process elevated.
            // Any exception from starting it becomes a status message instead of propagating.
            string sciwPath = Path.Combine(_gameDir, "Sciw.exe");
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = sciwPath,
                WorkingDirectory = _gameDir,
                UseShellExecute = true,
                Verb = "runas"
            };

            if (isDebug)
            {
                startInfo.Arguments = "-DevServer";
            }

            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            StatusMessage = "Error starting game: " + ex.Message + ". Please try again.";
            return;
        }
    }

    public async Task SetBackground()
    {
        // One cache file per bucket under the app's base directory. For example, "tro-mg-bucket"
        // gives cache/tro-mg-bucket-background.png.
        var cacheDir  = Path.Combine(AppContext.BaseDirectory, "cache");
        Directory.CreateDirectory(cacheDir);
        var cacheFile = Path.Combine(cacheDir, _bucketName + "-background.png");

        // The cached copy is shown first so the tab has its picture before the download ends. An
        // unreadable cache file is silently skipped.
        if (File.Exists(cacheFile))
        {
            try
            {
                var cached = new Bitmap(cacheFile);
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Background = cached);
            }
            catch { }
        }

        // A successful download replaces the shown image and overwrites the cache, and write
        // errors are ignored. With no bitmap or bytes, the cached or fallback image stays.
        var (bitmap, bytes) = await FileHelper.LoadImageFromUrlWithBytes(_backgroundUrl);
        if (bitmap != null && bytes != null)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Background = bitmap);
            try { await File.WriteAllBytesAsync(cacheFile, bytes); } catch { }
        }
    }

    private async Task RunUpdateAsync()
    {
        IsUpdating       = true;
        IsInstalled      = false;
        DownloadProgress = 0;

        // The callbacks are reassigned on every run, replacing those of an earlier run. Each one
        // posts to the UI thread because the target properties are bound there.
        _updater.OnStatusChanged = msg =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusMessage = msg);
        _updater.OnButtonMessageChanged = msg =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ButtonMessage = msg);
        _updater.OnProgressChanged = p =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => DownloadProgress = p);

        await _updater.UpdateAsync();
        // Lets the updater's posted reports run first, so the game start's status follows them.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { });

        IsUpdating  = false;
        IsInstalled = true;
        HasUpdate = false;

        // Only the "tro-dv-bucket" tab launches with the -DevServer argument.
        if (_bucketName == "tro-dv-bucket")
        {
            StartGame(isDebug: true);
        }
        else
        {
            StartGame(isDebug: false);
        }
    }

    public async Task LoadTabVisibility()
    {
        var visible = await _updater.FetchTabEnabledAsync();
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { IsTabVisible = visible; });
    }

    public async Task CheckForUpdateAsync()
    {
        // Returns without asking the updater while an update runs, leaving HasUpdate as it is.
        if (IsUpdating) return;
        var hasUpdate = await _updater.HasPendingUpdateAsync();
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            HasUpdate = hasUpdate;
        });
    }
}
