/*
 * Compares the ffmpeg that Tool would launch with the version a feed advertises. CheckAsync
 * downloads the feed, runs InstalledVersion off the calling thread, and returns an update only
 * when both versions parse and the feed's is higher; every failure gives null.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FreeVideoConverter.Services;

public sealed record ToolUpdate(Version Latest, string DownloadUrl);

// Reads a release feed, JSON with "version" and "url", and tells whether it lists a newer ffmpeg.
public static class ToolUpdateService
{
    /// <summary>
    /// One shared client, and each request gives up after ten seconds.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static Version? InstalledVersion()
    {
        try
        {
            using var process = Process.Start(MediaProbeService.Tool("ffmpeg", ["-version"]))!;
            // Reads the first line of ffmpeg -version: "ffmpeg version 7.1 …" gives 7.1 and
            // "version n6.1.1" gives 6.1.1; any other form gives null.
            var match = Regex.Match(process.StandardOutput.ReadLine() ?? "", @"version n?(\d+\.\d+(\.\d+)?)");
            return match.Success ? Version.Parse(match.Groups[1].Value) : null;
        }
        catch { return null; }
    }

    public static async Task<ToolUpdate?> CheckAsync(string? feedUrl)
    {
        if (string.IsNullOrWhiteSpace(feedUrl)) return null;
        try
        {
            using var feed = JsonDocument.Parse(await Client.GetStringAsync(feedUrl));
            var latest = Version.Parse(feed.RootElement.GetProperty("version").GetString()!);
            var installed = await Task.Run(InstalledVersion);
            return installed is not null && latest > installed
                ? new ToolUpdate(latest, feed.RootElement.GetProperty("url").GetString()!)
                : null;
        }
        catch { return null; }
    }
}
