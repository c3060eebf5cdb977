using Avalonia.Media.Imaging;
using Avalonia.Platform;
using syrifen.Models;
using System;
using System.Net.Http;

namespace syrifen.Helpers;

public static class FileHelper
{
    private static readonly HttpClient Client = new();

    public static Bitmap LoadImageFromAsset(string avaresUri)
    {
        using var stream = AssetLoader.Open(new Uri(avaresUri));
        return new(stream);
    }

    /// <summary>
    /// Returns the decoded image and its raw bytes, or (null, null) when the download or the
    /// decoding fails; the failure is logged.
    /// </summary>
    public static async Task<(Bitmap? Bitmap, byte[]? Bytes)> LoadImageFromUrlWithBytes(string url)
    {
        try
        {
            var bytes = await Client.GetByteArrayAsync(AppSettings.ResolveUrl(url));
            return (new Bitmap(new MemoryStream(bytes)), bytes);
        }
        catch (Exception ex)
        {
            Logger.LogException($"LoadImageFromUrlWithBytes {url}", ex);
            return (null, null);
        }
    }
}
