using syrifen.Helpers;
using syrifen.Models;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace syrifen.Services;

/// <summary>
/// Keeps one game folder in step with the objects of the game's public S3 bucket. A local file is
/// current when it exists with the listed size and an MD5 equal to the object's ETag.
/// </summary>
public class S3DownloaderService
{
    private const string S3BaseUrl = "https://s3.amazonaws.com/";
    private static readonly HttpClient Client = new();

    private readonly string _bucketName;

    public string GameDir { get; set; }
    public int StartVol { get; set; } = 127;
    public int StartSpeed { get; set; }
    /// <summary>
    /// Relative to the game folder.
    /// </summary>
    public string ResourceConfigPath { get; set; } = "resource.cfg";

    public Action<string>? OnStatusChanged { get; set; }
    public Action<string>? OnButtonMessageChanged { get; set; }
    /// <summary>
    /// 0 to 100 over the bytes to fetch.
    /// </summary>
    public Action<double>? OnProgressChanged { get; set; }

    public S3DownloaderService(string bucketName, string gameDir)
    {
        _bucketName = bucketName;
        GameDir = gameDir;
    }

    private record S3Object(string Key, long Size, string ETag);

    private string ObjectUrl(string key) =>
        AppSettings.ResolveUrl(S3BaseUrl + _bucketName + "/" + string.Join("/", key.Split('/').Select(Uri.EscapeDataString)));

    private string LocalPath(string key) => Path.Combine(new[] { GameDir }.Concat(key.Split('/')).ToArray());

    private async Task<List<S3Object>> ListObjectsAsync()
    {
        var xdoc = XDocument.Parse(await Client.GetStringAsync(AppSettings.ResolveUrl(S3BaseUrl + _bucketName + "?list-type=2")));
        string Child(XElement e, string name) => e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value ?? "";
        return xdoc.Descendants().Where(e => e.Name.LocalName == "Contents")
            .Select(c => new S3Object(Child(c, "Key"), long.Parse(Child(c, "Size")), Child(c, "ETag").Trim('"')))
            .Where(o => !o.Key.EndsWith('/'))
            .ToList();
    }

    private bool IsCurrent(S3Object obj)
    {
        var file = new FileInfo(LocalPath(obj.Key));
        if (!file.Exists || file.Length != obj.Size) return false;
        using var stream = file.OpenRead();
        return Convert.ToHexString(MD5.HashData(stream)).Equals(obj.ETag, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<List<S3Object>> PendingObjectsAsync() => (await ListObjectsAsync()).Where(o => !IsCurrent(o)).ToList();

    /// <summary>
    /// True when any listed object is missing locally or not current. Runs off the UI thread;
    /// network errors propagate.
    /// </summary>
    public Task<bool> HasPendingUpdateAsync() => Task.Run(async () => (await PendingObjectsAsync()).Count > 0);

    /// <summary>
    /// Downloads only the missing or changed objects, then writes StartVol and StartSpeed into the
    /// resource config. Runs off the UI thread, so the callbacks come from background work.
    /// Failures are reported and logged, never thrown.
    /// </summary>
    public Task UpdateAsync() => Task.Run(async () =>
    {
        try
        {
            OnButtonMessageChanged?.Invoke("Updating...");
            OnStatusChanged?.Invoke("Checking for updates...");
            var pending = await PendingObjectsAsync();
            long total = pending.Sum(o => o.Size), done = 0;
            foreach (var obj in pending)
            {
                OnStatusChanged?.Invoke($"Downloading {obj.Key}...");
                var path = LocalPath(obj.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var response = await Client.GetAsync(ObjectUrl(obj.Key), HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    OnProgressChanged?.Invoke(total == 0 ? 100 : done * 100.0 / total);
                }
            }

            WriteResourceConfig();
            OnProgressChanged?.Invoke(100);
            OnStatusChanged?.Invoke(pending.Count == 0 ? "Game is up to date." : $"Update complete: {pending.Count} file(s) downloaded.");
        }
        catch (Exception ex)
        {
            Logger.LogException($"{_bucketName} update", ex);
            OnStatusChanged?.Invoke("Update failed: " + ex.Message);
        }
        finally
        {
            OnButtonMessageChanged?.Invoke("Play");
        }
    });

    /// <summary>
    /// Replaces or appends the StartVol= and StartSpeed= lines, keeping every other line.
    /// </summary>
    private void WriteResourceConfig()
    {
        var path = Path.Combine(GameDir, ResourceConfigPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        foreach (var (key, value) in new[] { ("StartVol", StartVol), ("StartSpeed", StartSpeed) })
        {
            var i = lines.FindIndex(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
            if (i < 0) lines.Add($"{key}={value}");
            else lines[i] = $"{key}={value}";
        }
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// True only when the bucket's tab-enabled.txt holds "true"; anything else, a missing object
    /// or an unreachable server gives false.
    /// </summary>
    public async Task<bool> FetchTabEnabledAsync()
    {
        try
        {
            return (await Client.GetStringAsync(ObjectUrl("tab-enabled.txt"))).Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logger.LogException($"{_bucketName} FetchTabEnabled", ex);
            return false;
        }
    }
}
