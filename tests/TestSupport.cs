using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using syrifen.Models;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

[assembly: AvaloniaTestApplication(typeof(syrifen.Tests.TestSupport))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace syrifen.Tests;

/// <summary>
/// Runs the launcher's own App headless, against stubs/server.py serving a temporary copy of
/// stubs/data, with a recording xdg-open first on PATH in place of the desktop's opener.
/// </summary>
public static class TestSupport
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Environment.ProcessId);
    public static readonly string OpenerLog = Path.Combine(DataDir + "-bin", "opened.txt");
    public static readonly string ServerUrl = StartServer();

    private static string FindRepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    private static string StartServer()
    {
        CopyDirectory(Path.Combine(RepoRoot, "stubs", "data"), DataDir);
        var bin = Directory.CreateDirectory(DataDir + "-bin").FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" >> '{OpenerLog}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        var server = Process.Start(new ProcessStartInfo("python3", $"-u \"{Path.Combine(RepoRoot, "stubs", "server.py")}\" \"{DataDir}\" 0")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        server.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        return server.StandardOutput.ReadLine()!;
    }

    public static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Writes the launcher's settings.json: ServerUrl points at the stand-in server (or at
    /// serverUrl), games go to a fresh folder, and any other settings given are added.
    /// </summary>
    public static string WriteSettings(object? extra = null, string? serverUrl = null)
    {
        var gamesDir = Directory.CreateTempSubdirectory("launcher-games-").FullName;
        var settings = new Dictionary<string, object?> { ["ServerUrl"] = serverUrl ?? ServerUrl, ["DownloadDirectory"] = gamesDir };
        foreach (var p in extra?.GetType().GetProperties() ?? [])
            settings[p.Name] = p.GetValue(extra);
        File.WriteAllText(AppSettings.SettingsPath, JsonSerializer.Serialize(settings));
        return gamesDir;
    }

    public static string[] Opened() => File.Exists(OpenerLog) ? File.ReadAllLines(OpenerLog) : [];

    /// <summary>
    /// Lets the UI thread run until the condition holds, or fails after ten seconds.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 10_000, "condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Gives the window a folder picker whose user always picks the given folder; every other
    /// call goes to the window's own storage provider.
    /// </summary>
    public static void PickFolder(TopLevel window, string path)
    {
        var picker = DispatchProxy.Create<IStorageProvider, FolderPicker>();
        ((FolderPicker)(object)picker).Set(window.StorageProvider, path);
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, picker);
    }

    public class FolderPicker : DispatchProxy
    {
        private IStorageProvider _inner = null!;
        private string _path = "";

        public void Set(IStorageProvider inner, string path) => (_inner, _path) = (inner, path);

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_CanPickFolder" => true,
            nameof(IStorageProvider.OpenFolderPickerAsync) => Pick(),
            _ => method.Invoke(_inner, args),
        };

        private async Task<IReadOnlyList<IStorageFolder>> Pick() => [(await _inner.TryGetFolderFromPathAsync(new Uri(_path)))!];
    }
}
