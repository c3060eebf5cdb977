using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using syrifen.Helpers;
using syrifen.Models;
using syrifen.Views;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace syrifen.Services;

/// <summary>
/// The launcher's update manifest: the new version, its installer's address and SHA-256.
/// </summary>
public class LauncherManifest
{
    public string? Version { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
}

public class SelfUpdateService
{
    private const string ManifestUrl = "http://tro-lr-bucket.s3-website-us-east-1.amazonaws.com/launcher/manifest.json";
    private static readonly HttpClient Client = new();

    /// <summary>
    /// Stages the installer in the update folder beside the program when the manifest names a newer
    /// version and the download matches its SHA-256. Network errors propagate.
    /// </summary>
    public async Task<(bool Ready, string? StagedPath, LauncherManifest? Manifest)> CheckAndDownloadAsync()
    {
        var manifest = JsonSerializer.Deserialize<LauncherManifest>(await Client.GetStringAsync(AppSettings.ResolveUrl(ManifestUrl)));
        if (manifest?.Url is null || !Version.TryParse(manifest.Version, out var remote) || !IsNewer(remote, AppVersion.GetCurrentVersion()))
            return (false, null, manifest);

        var updateDir = Path.Combine(AppContext.BaseDirectory, "update");
        Directory.CreateDirectory(updateDir);
        var stagedPath = Path.Combine(updateDir, Path.GetFileName(new Uri(manifest.Url).LocalPath));
        var bytes = await Client.GetByteArrayAsync(AppSettings.ResolveUrl(manifest.Url));
        await File.WriteAllBytesAsync(stagedPath, bytes);

        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(stagedPath);
            Logger.Log($"[Launcher] Update v{manifest.Version} discarded: SHA-256 does not match the manifest.");
            return (false, null, manifest);
        }
        return (true, stagedPath, manifest);
    }

    /// <summary>
    /// Missing version parts count as 0, so 1.0 and 1.0.0.0 are equal.
    /// </summary>
    private static bool IsNewer(Version remote, Version current) =>
        new Version(remote.Major, remote.Minor, Math.Max(remote.Build, 0), Math.Max(remote.Revision, 0)) >
        new Version(current.Major, current.Minor, Math.Max(current.Build, 0), Math.Max(current.Revision, 0));

    public void StartUpdaterAndExit(string stagedPath)
    {
        Process.Start(new ProcessStartInfo(stagedPath) { UseShellExecute = true });
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
