using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using syrifen.Helpers;
using syrifen.Models;
using syrifen.Services;
using syrifen.ViewModels;
using syrifen.Views;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace syrifen.Tests;

public class GameTests
{
    /// <summary>
    /// Each bucket's files sit in a folder of that name under the test data directory; tests
    /// compare downloads against it and edit it to make a change appear.
    /// </summary>
    private static string Bucket(string name) => Path.Combine(TestSupport.DataDir, name);

    /// <summary>
    /// The command must set IsUpdating before Execute returns, or the first assertion fails; the
    /// helper then waits for the update to finish.
    /// </summary>
    private static async Task Play(GameTabViewModel tab)
    {
        tab.UpdateCommand.Execute(null);
        Assert.True(tab.IsUpdating);
        await TestSupport.Until(() => !tab.IsUpdating);
    }

    [AvaloniaFact]
    public async Task Play_installs_a_new_game_writes_its_saved_volume_and_speed_then_starts_it()
    {
        var games = TestSupport.WriteSettings(new { MgStartVol = 42, MgStartSpeed = 7 });
        var vm = new MainViewModel();
        var progress = new List<double>();
        vm.MG.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.MG.DownloadProgress)) progress.Add(vm.MG.DownloadProgress); };
        await Play(vm.MG);

        // Every bucket file must arrive byte for byte at the same relative path under the MG
        // folder.
        foreach (var file in Directory.GetFiles(Bucket("tro-mg-bucket"), "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(games, "MG", Path.GetRelativePath(Bucket("tro-mg-bucket"), file))));
        Assert.Equal(["StartVol=42", "StartSpeed=7"], File.ReadAllLines(Path.Combine(games, "MG", "resource.cfg")));
        // The last progress value reported must be exactly 100.
        Assert.Equal(100, progress.Last());
        Assert.Equal("Play", vm.MG.ButtonMessage);
        // This OS refuses the elevation that starting Sciw.exe asks for.
        Assert.StartsWith("Error starting game:", vm.MG.StatusMessage);
    }

    [AvaloniaFact]
    public async Task The_badge_shows_when_a_bucket_file_changes_and_Play_fetches_only_that_file()
    {
        var games = TestSupport.WriteSettings();
        var vm = new MainViewModel();
        await TestSupport.Until(() => vm.DG.HasUpdate);
        await Play(vm.DG);
        // RunJobs lets any HasUpdate change posted to the UI thread land before it is read.
        await vm.DG.CheckForUpdateAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.False(vm.DG.HasUpdate);

        var changed = Path.Combine(Bucket("tro-dg-bucket"), "readme.txt");
        var original = File.ReadAllBytes(changed);
        var untouched = Path.Combine(games, "DG", "Sciw.exe");
        // An old write time on a file that did not change proves Play left it alone; a re-download
        // would reset the time.
        File.SetLastWriteTimeUtc(untouched, new DateTime(2020, 1, 1));
        try
        {
            File.WriteAllText(changed, "A changed readme.");
            await vm.DG.CheckForUpdateAsync();
            await TestSupport.Until(() => vm.DG.HasUpdate);
            await Play(vm.DG);
            Assert.False(vm.DG.HasUpdate);
            Assert.Equal("A changed readme.", File.ReadAllText(Path.Combine(games, "DG", "readme.txt")));
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(untouched));
        }
        finally
        {
            // Restores the bucket file so later tests see the shipped content.
            File.WriteAllBytes(changed, original);
        }
    }

    [AvaloniaFact]
    public async Task A_local_file_is_current_only_with_the_listed_size_and_md5()
    {
        TestSupport.WriteSettings();
        var dir = Directory.CreateTempSubdirectory().FullName;
        var updater = new S3DownloaderService("tro-mg-bucket", dir);
        await updater.UpdateAsync();
        Assert.False(await updater.HasPendingUpdateAsync());

        var file = Path.Combine(dir, "Res", "Data", "world.dat");
        var text = File.ReadAllText(file);
        // Same length but different bytes: the size still matches, so only the md5 can catch it.
        File.WriteAllText(file, new string('x', text.Length));
        Assert.True(await updater.HasPendingUpdateAsync());
        // Here the size differs too.
        File.WriteAllText(file, text + "more");
        Assert.True(await updater.HasPendingUpdateAsync());
        File.Delete(file);
        Assert.True(await updater.HasPendingUpdateAsync());
    }

    [AvaloniaFact]
    public async Task An_update_failure_is_reported_and_logged_not_thrown()
    {
        // Nothing answers on port 1 of the loopback address, so every request fails to connect.
        TestSupport.WriteSettings(serverUrl: "http://127.0.0.1:1");
        var updater = new S3DownloaderService("tro-mg-bucket", Directory.CreateTempSubdirectory().FullName);
        var status = new List<string>();
        var buttons = new List<string>();
        updater.OnStatusChanged = status.Add;
        updater.OnButtonMessageChanged = buttons.Add;
        await updater.UpdateAsync();

        Assert.StartsWith("Update failed", status.Last());
        Assert.Equal("Play", buttons.Last());
        Assert.Contains("ERROR [tro-mg-bucket update]", File.ReadAllText(Logger.LogFilePath));
        // The pending-update check lets the failure escape instead of reporting it.
        await Assert.ThrowsAnyAsync<HttpRequestException>(updater.HasPendingUpdateAsync);
    }

    [AvaloniaFact]
    public async Task The_resource_config_rewrite_keeps_its_other_lines()
    {
        TestSupport.WriteSettings();
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllLines(Path.Combine(dir, "resource.win"), ["Width=800", "StartVol=5", "Lang=en"]);
        var updater = new S3DownloaderService("tro-dg-bucket", dir) { ResourceConfigPath = "resource.win", StartVol = 64, StartSpeed = 3 };
        await updater.UpdateAsync();
        // StartVol is rewritten in place, the other lines keep their order, and the missing
        // StartSpeed line is appended at the end.
        Assert.Equal(["Width=800", "StartVol=64", "Lang=en", "StartSpeed=3"], File.ReadAllLines(Path.Combine(dir, "resource.win")));
    }

    [AvaloniaFact]
    public async Task The_RC_tab_shows_when_its_flag_holds_true()
    {
        TestSupport.WriteSettings();
        var vm = new MainViewModel();
        // The flag is read asynchronously, so the tab starts hidden.
        Assert.False(vm.RC.IsTabVisible);
        await TestSupport.Until(() => vm.RC.IsTabVisible);
    }

    [AvaloniaFact]
    public async Task The_tab_flag_is_false_for_other_content_a_missing_object_or_no_server()
    {
        TestSupport.WriteSettings();
        var flag = Path.Combine(Bucket("tro-rc-bucket"), "tab-enabled.txt");
        File.WriteAllText(flag, "false");
        try
        {
            Assert.False(await new S3DownloaderService("tro-rc-bucket", "unused").FetchTabEnabledAsync());
        }
        finally
        {
            // Writes back the content the other tests rely on.
            File.WriteAllText(flag, "true\n");
        }
        // The MG bucket has no flag object, which must read as false.
        Assert.False(await new S3DownloaderService("tro-mg-bucket", "unused").FetchTabEnabledAsync());
        TestSupport.WriteSettings(serverUrl: "http://127.0.0.1:1");
        Assert.False(await new S3DownloaderService("tro-rc-bucket", "unused").FetchTabEnabledAsync());
    }

    [AvaloniaFact]
    public void The_settings_window_saves_volume_and_speed_which_reach_the_updaters_at_the_next_start()
    {
        TestSupport.WriteSettings(new { RcStartVol = 90 });
        var vm = new MainViewModel();
        var window = new SettingsWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(90, window.FindControl<Slider>("sliderRcVol")!.Value);
        Assert.Equal("90", window.FindControl<TextBlock>("lblRcVol")!.Text);

        window.FindControl<Button>("btnRcMute")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.FindControl<Slider>("sliderMgSpeed")!.Value = 12;
        Assert.Equal("0", window.FindControl<TextBlock>("lblRcVol")!.Text);
        Assert.Equal("12", window.FindControl<TextBlock>("lblMgSpeed")!.Text);
        window.FindControl<Button>("btnMgSpeedReset")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("0", window.FindControl<TextBlock>("lblMgSpeed")!.Text);
        window.FindControl<Slider>("sliderDgSpeed")!.Value = 9;

        // The slider and button changes are saved at once, with no save step.
        var saved = AppSettings.LoadSettings();
        Assert.Equal((0, 0, 9), (saved.RcStartVol, saved.MgStartSpeed, saved.DgStartSpeed));
        var next = new MainViewModel();
        // A volume absent from settings loads as 127, a speed as 0.
        Assert.Equal((0, 127, 9, 0), (next.RC.StartVol, next.DG.StartVol, next.DG.StartSpeed, next.MG.StartSpeed));
    }

    [AvaloniaFact]
    public async Task A_moved_game_folder_is_where_the_next_Play_downloads()
    {
        var games = TestSupport.WriteSettings();
        var vm = new MainViewModel();
        var moved = Path.Combine(games, "elsewhere", "DV");
        vm.DV.DownloadDirectory = moved;
        await Play(vm.DV);
        Assert.True(File.Exists(Path.Combine(moved, "Sciw.exe")));
        Assert.False(Directory.Exists(Path.Combine(games, "DV")));
    }

    [AvaloniaFact]
    public async Task A_download_folder_picked_on_another_volume_takes_the_installed_games_and_every_later_download()
    {
        var games = TestSupport.WriteSettings();
        var vm = new MainViewModel();
        await Play(vm.MG);
        // /dev/shm is usually a separate tmpfs mount, so the move cannot be a plain rename across
        // it.
        var root = Directory.CreateDirectory(Path.Combine("/dev/shm", "launcher-root-" + Path.GetRandomFileName())).FullName;
        var window = new SettingsWindow { DataContext = vm };
        window.Show();
        // The folder answer is queued before Browse is clicked.
        TestSupport.PickFolder(window, root);

        window.FindControl<Button>("btnBrowseDownloadDir")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await TestSupport.Until(() => window.FindControl<TextBox>("txtDownloadDir")!.Text == root);
        Assert.Equal("Download directory updated and existing files moved.", window.FindControl<TextBlock>("txtStatus")!.Text);
        Assert.True(File.Exists(Path.Combine(root, "MG", "Sciw.exe")));
        Assert.False(Directory.Exists(Path.Combine(games, "MG")));
        Assert.Equal(root, AppSettings.LoadSettings().DownloadDirectory);
        // DG was never installed, so nothing moves, but its next download goes to the new folder.
        await Play(vm.DG);
        Assert.True(File.Exists(Path.Combine(root, "DG", "Sciw.exe")));
        Assert.False(Directory.Exists(Path.Combine(games, "DG")));
        Directory.Delete(root, true);
    }
}
