using syrifen.Helpers;
using System;
using System.Text.Json;

namespace syrifen.Models;

/// <summary>
/// The launcher's settings, kept in settings.json beside the program.
/// </summary>
public class AppSettings
{
    public static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    public string? DownloadDirectory { get; set; } = "<default>";
    public bool? DevMode { get; set; }
    public int? MgStartVol { get; set; }
    public int? DgStartVol { get; set; }
    public int? DvStartVol { get; set; }
    public int? RcStartVol { get; set; }
    public int? MgStartSpeed { get; set; }
    public int? DgStartSpeed { get; set; }
    public int? DvStartSpeed { get; set; }
    public int? RcStartSpeed { get; set; }

    /// <summary>
    /// When set, every web request goes to this server instead, keeping its path and query.
    /// </summary>
    public string? ServerUrl { get; set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings LoadSettings()
    {
        if (!File.Exists(SettingsPath)) return new AppSettings();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Logger.LogException("LoadSettings", ex);
            return new AppSettings();
        }
    }

    public static void SaveSettings(AppSettings settings) =>
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Sends url to ServerUrl when settings.json sets it, e.g. "http://host/mg/background.png"
    /// becomes "&lt;ServerUrl&gt;/mg/background.png"; unset, url is returned unchanged.
    /// </summary>
    public static string ResolveUrl(string url)
    {
        var server = LoadSettings().ServerUrl;
        return string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;
    }
}
