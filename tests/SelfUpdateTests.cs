/*
 * Exercises the launcher self-update against the stub server's launcher manifest. One test runs
 * the full window: MainViewModel finds a newer version, stages the installer under the app's
 * update folder, and shows a banner whose command hands that file to the system opener. The other
 * calls SelfUpdateService directly to pin down which versions and hashes lead to staging. Both
 * share the manifest and staged paths, so each test deletes the staged file first, and the
 * manifest is restored afterwards.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using syrifen.Helpers;
using syrifen.Services;
using syrifen.ViewModels;
using syrifen.Views;

namespace syrifen.Tests;

public class SelfUpdateTests
{
    private static readonly string Manifest = Path.Combine(TestSupport.DataDir, "launcher", "manifest.json");
    private static readonly string Staged = Path.Combine(AppContext.BaseDirectory, "update", "brirenix-launcher-setup.exe");

    [AvaloniaFact]
    public async Task A_newer_launcher_is_staged_shown_in_the_banner_and_handed_to_the_opener()
    {
        TestSupport.WriteSettings();
        // Removing a leftover copy makes the byte comparison below prove a fresh download.
        if (File.Exists(Staged)) File.Delete(Staged);
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Single fails if no button, or more than one, carries the banner text.
        var banner = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content is TextBlock { Text: var t } && t.Contains("Launcher update available"));
        await TestSupport.Until(() => banner.IsVisible);
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestSupport.DataDir, "launcher", "brirenix-launcher-setup.exe")), File.ReadAllBytes(Staged));

        // While an update runs elsewhere, the banner must be disabled and explain why in a
        // tooltip.
        vm.RC.IsUpdating = true;
        Assert.False(banner.IsEffectivelyEnabled);
        Assert.NotNull(ToolTip.GetTip(banner));
        vm.RC.IsUpdating = false;
        Assert.True(banner.IsEffectivelyEnabled);

        banner.Command!.Execute(null);
        Assert.True(vm.IsApplyingUpdate);
        await TestSupport.Until(() => TestSupport.Opened().Contains(Staged));
    }

    [AvaloniaFact]
    public async Task Only_a_newer_version_with_a_matching_hash_is_staged()
    {
        TestSupport.WriteSettings();
        var original = File.ReadAllText(Manifest);
        async Task<bool> Ready(string version, string? sha256 = null)
        {
            // Replacing the manifest's "1.1.0" tests each candidate version against the running
            // one.
            var manifest = original.Replace("\"1.1.0\"", $"\"{version}\"");
            if (sha256 != null) manifest = System.Text.RegularExpressions.Regex.Replace(manifest, "\"Sha256\": \"\\w+\"", $"\"Sha256\": \"{sha256}\"");
            File.WriteAllText(Manifest, manifest);
            if (File.Exists(Staged)) File.Delete(Staged);
            var (ready, path, _) = await new SelfUpdateService().CheckAndDownloadAsync();
            // The result flag, the returned path and the staged file must all agree.
            Assert.Equal(ready, path != null);
            Assert.Equal(ready, File.Exists(Staged));
            return ready;
        }
        try
        {
            Assert.False(await Ready("1.0.0"));
            Assert.False(await Ready("1.0"));
            Assert.False(await Ready("0.9.9"));
            Assert.True(await Ready("1.0.0.1"));
            Assert.True(await Ready("2.0"));
            // A well-formed digest that differs from the download's must block staging and be
            // logged.
            Assert.False(await Ready("2.0", new string('0', 64)));
            Assert.Contains("Update v2.0 discarded: SHA-256 does not match", File.ReadAllText(Logger.LogFilePath));
        }
        finally
        {
            File.WriteAllText(Manifest, original);
        }
    }
}
