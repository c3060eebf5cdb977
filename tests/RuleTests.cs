/*
 * Checks launcher rules through the app's static helpers and a view model under the headless
 * Avalonia runner: settings fall back to defaults, requests are redirected to a configured
 * ServerUrl, logging reaches both the log file and the UI hook without passing on hook errors, and
 * crash-log names are parsed for prefix and time. The tests share the settings file at
 * AppSettings.SettingsPath and Logger's static OnUILog hook, so each one rewrites or deletes that
 * state before asserting.
 */
using Avalonia.Headless.XUnit;
using syrifen.Helpers;
using syrifen.Models;
using syrifen.ViewModels;

namespace syrifen.Tests;

public class RuleTests
{
    [AvaloniaFact]
    public void Settings_are_the_defaults_when_the_file_is_missing_or_broken()
    {
        // null means no file, "{ broken" is malformed JSON and "null" is valid JSON holding no
        // object; all three must give the same defaults.
        foreach (var content in new[] { null, "{ broken", "null" })
        {
            // Deleting first turns the null case into a missing file and clears settings written
            // by earlier tests.
            File.Delete(AppSettings.SettingsPath);
            if (content != null) File.WriteAllText(AppSettings.SettingsPath, content);
            var settings = AppSettings.LoadSettings();
            Assert.Equal("<default>", settings.DownloadDirectory);
            Assert.Null(settings.DevMode);
            Assert.Null(settings.MgStartVol);
            Assert.Null(settings.ServerUrl);
        }
    }

    [AvaloniaFact]
    public void Requests_go_to_ServerUrl_with_their_path_and_query_only_when_it_is_set()
    {
        const string url = "http://tro-lr-bucket.s3-website-us-east-1.amazonaws.com/mg/background.png?v=2";
        TestSupport.WriteSettings(serverUrl: "http://127.0.0.1:8000/");
        // Only scheme, host and port are swapped; the path /mg/background.png and the query ?v=2
        // come from the original URL.
        Assert.Equal("http://127.0.0.1:8000/mg/background.png?v=2", AppSettings.ResolveUrl(url));
        File.Delete(AppSettings.SettingsPath);
        // With the file gone, ServerUrl is unset and the URL must come back unchanged.
        Assert.Equal(url, AppSettings.ResolveUrl(url));
    }

    [AvaloniaFact]
    public void Logging_appends_timestamped_lines_feeds_the_ui_and_never_throws()
    {
        var seen = new List<string>();
        Logger.OnUILog = seen.Add;
        Logger.LogException("context", new InvalidOperationException("boom"));
        // The UI hook gets the line without the timestamp, which only the file line carries.
        Assert.Equal("ERROR [context] System.InvalidOperationException: boom", seen.Single());
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ERROR \[context\] System.InvalidOperationException: boom$",
            File.ReadAllLines(Logger.LogFilePath).Last());

        // A throwing hook must not escape Log; resetting it afterwards keeps later tests
        // unaffected.
        Logger.OnUILog = _ => throw new InvalidOperationException();
        Logger.Log("still fine");
        Logger.OnUILog = null;
    }

    [AvaloniaFact]
    public void Crash_log_names_give_prefix_and_time_and_other_names_fall_back_to_the_file()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string Make(string name, DateTime written)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, name);
            File.SetLastWriteTime(path, written);
            return path;
        }
        // This write time differs from every time encoded in the names, so each assertion shows
        // which source was used.
        var fileTime = new DateTime(2025, 5, 5, 5, 5, 5);

        var fatal = new CrashLogViewModel(Make("FATAL_20260102_030405.log", fileTime));
        Assert.Equal(("fatal", new DateTime(2026, 1, 2, 3, 4, 5)), (fatal.Prefix, fatal.Timestamp));
        Assert.StartsWith("Fatal — Jan 02, 2026", fatal.DisplayName);

        // Month 13, day 99 and hour 25 cannot parse, so the prefix still comes from the name while
        // the time falls back to the write time and the display name to the bare file name.
        var badDate = new CrashLogViewModel(Make("crash_20261399_250000.log", fileTime));
        Assert.Equal(("crash", fileTime, "crash_20261399_250000.log"), (badDate.Prefix, badDate.Timestamp, badDate.DisplayName));

        // These fail through having no time part, a short time, a different extension, or an
        // unrecognized prefix.
        foreach (var other in new[] { "game.log", "crash_2026.log", "crash_20260102_030405.txt", "xcrash_20260102_030405.log" })
            Assert.Equal("unknown", new CrashLogViewModel(Make(other, fileTime)).Prefix);
    }
}
