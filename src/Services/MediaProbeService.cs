/*
 * Finds the ffmpeg tools and asks ffprobe about a file. Tool builds the start info that
 * ConversionService and ToolUpdateService also use. Probe turns ffprobe's JSON into a MediaItem,
 * and on any exception it falls back to an unreadable item of zero length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public static class MediaProbeService
{
    /// <summary>
    /// Compared without regard to case, so ".MP4" matches too.
    /// </summary>
    public static IReadOnlySet<string> SupportedExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".wmv", ".mpg", ".ts", ".mp3", ".m4a", ".wav", ".flac", ".ogg"
    };

    // ffmpeg and ffprobe beside the program (on Windows) come before the ones on PATH.
    public static ProcessStartInfo Tool(string name, IEnumerable<string> arguments)
    {
        var local = Path.Combine(AppContext.BaseDirectory, name + ".exe");
        var start = new ProcessStartInfo(File.Exists(local) ? local : name)
            { RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        // ArgumentList quotes each argument on its own, so paths with spaces pass intact.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    public static MediaItem Probe(string path)
    {
        try
        {
            // Asks only for the container duration, each stream's type and colour transfer, and
            // the attached-picture flag.
            using var process = Process.Start(Tool("ffprobe", ["-v", "quiet", "-of", "json", "-show_entries",
                "format=duration:stream=codec_type,color_transfer:stream_disposition=attached_pic", path]))!;
            // Standard output is read to the end before waiting, so a full pipe cannot stall
            // ffprobe.
            using var json = JsonDocument.Parse(process.StandardOutput.ReadToEnd());
            process.WaitForExit();
            var streams = json.RootElement.GetProperty("streams").EnumerateArray().ToList();
            // ffprobe prints the duration as text with a dot, hence the invariant parsing; a
            // missing duration becomes 0.
            var duration = json.RootElement.GetProperty("format").TryGetProperty("duration", out var seconds)
                ? double.Parse(seconds.GetString()!, CultureInfo.InvariantCulture) : 0;
            // A cover picture is a video stream too, but not a video.
            var hasVideo = streams.Any(stream => stream.GetProperty("codec_type").GetString() == "video" &&
                stream.GetProperty("disposition").GetProperty("attached_pic").GetInt32() == 0);
            // smpte2084 (PQ) and arib-std-b67 (HLG) are the HDR transfer curves.
            var isHdr = streams.Any(stream => stream.TryGetProperty("color_transfer", out var transfer) &&
                transfer.GetString() is "smpte2084" or "arib-std-b67");
            // A nonzero exit code still yields an item, but one whose source cannot be edited.
            return new MediaItem(path, TimeSpan.FromSeconds(duration), hasVideo, isHdr, process.ExitCode == 0);
        }
        catch
        {
            return new MediaItem(path, TimeSpan.Zero, false, false, false);
        }
    }
}
