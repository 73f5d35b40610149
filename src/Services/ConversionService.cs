/*
 * Turns a MediaItem and a preset into ffmpeg command lines and runs them. ConvertAsync and
 * JoinAsync choose the inputs, the mapping, an output name and a filter chain. RunAsync then adds
 * rate control, runs one or two passes through RunFfmpegAsync and removes its pass logs.
 * RunFfmpegAsync turns ffmpeg's progress output into a fraction of the expected duration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed record ConversionOptions(string OutputDirectory, string Resolution, string FrameRate,
    bool UseHardwareAcceleration, bool PreserveMetadata, bool PreserveAllTracks, HdrHandling HdrHandling,
    RateMode RateMode, int VideoBitrateKbps, int TargetSizeMb, bool TwoPass, JoinStrategy JoinStrategy);

// Runs ffmpeg and reports progress from 0 to 1. A failed run throws with ffmpeg's last error line,
// a cancelled one OperationCanceledException; neither leaves an output file.
public static class ConversionService
{
    public const int SampleSeconds = 10;

    public static Task<string> ConvertAsync(MediaItem item, ConversionPreset preset, ConversionOptions options,
        IProgress<double>? progress, CancellationToken token, bool sample = false)
    {
        // Placed after the input, -t limits the output, so a sample is the first ten seconds; its
        // progress is measured against the shorter of ten seconds and the file's length, e.g. 4 s
        // for a 4 s clip.
        string[] mapping = [.. If(options.PreserveAllTracks, "-map", "0"), .. If(sample, "-t", $"{SampleSeconds}")];
        return RunAsync(OutputPath(item.Path, preset, options, sample ? "-sample" : ""), ["-i", item.Path], mapping,
            VideoFilter(preset, options, item.IsHdr), preset, options,
            sample ? TimeSpan.FromSeconds(Math.Min(SampleSeconds, item.Duration.TotalSeconds)) : item.Duration, progress, token);
    }

    public static async Task<string> JoinAsync(IReadOnlyList<MediaItem> items, ConversionPreset preset, ConversionOptions options,
        IProgress<double>? progress, CancellationToken token)
    {
        // Named after the first item, so a.mp4 gives a-joined.mp4.
        var output = OutputPath(items[0].Path, preset, options, "-joined");
        var duration = TimeSpan.FromTicks(items.Sum(item => item.Duration.Ticks));
        var filter = VideoFilter(preset, options, items.Any(item => item.IsHdr));
        if (options.JoinStrategy == JoinStrategy.ConcatFilter)
        {
            var video = preset.NeedsVideo ? 1 : 0;
            // Two items with video give
            // "[0:v:0][0:a:0][1:v:0][1:a:0]concat=n=2:v=1:a=1[joined][a];[joined]null[v]", with
            // the filter chain in place of null when there is one; each input therefore needs a
            // first audio stream.
            var graph = string.Concat(items.Select((_, index) => (video == 1 ? $"[{index}:v:0]" : "") + $"[{index}:a:0]")) +
                $"concat=n={items.Count}:v={video}:a=1" + (video == 1 ? $"[joined][a];[joined]{(filter.Length > 0 ? filter : "null")}[v]" : "[a]");
            // The filter already sits inside the graph, so an empty one is passed and no -vf is
            // added.
            return await RunAsync(output, items.SelectMany(item => new[] { "-i", item.Path }).ToArray(),
                ["-filter_complex", graph, .. If(video == 1, "-map", "[v]"), "-map", "[a]"], "", preset,
                options, duration, progress, token);
        }
        var list = Path.GetTempFileName();
        try
        {
            // A single quote is written as '\'' for the concat demuxer, so it's.mp4 becomes
            // 'it'\''s.mp4'.
            File.WriteAllLines(list, items.Select(item => $"file '{item.Path.Replace("'", @"'\''")}'"));
            // The -safe 0 flag lets the list hold absolute paths, and awaiting inside the try
            // keeps the list file until ffmpeg has finished reading it.
            return await RunAsync(output, ["-f", "concat", "-safe", "0", "-i", list],
                If(options.PreserveAllTracks, "-map", "0"), filter, preset, options, duration, progress, token);
        }
        finally { File.Delete(list); }
    }

    private static string[] If(bool condition, params string[] values) => condition ? values : [];

    // Beside the source when no folder is set; a taken name gets " (n)", so nothing is overwritten.
    private static string OutputPath(string source, ConversionPreset preset, ConversionOptions options, string suffix)
    {
        var folder = string.IsNullOrWhiteSpace(options.OutputDirectory) ? Path.GetDirectoryName(Path.GetFullPath(source))! : options.OutputDirectory;
        Directory.CreateDirectory(folder);
        var name = Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + suffix);
        var path = name + preset.Extension;
        // If clip.mp4 is taken, this tries "clip (1).mp4", then "clip (2).mp4", and so on.
        for (var number = 1; File.Exists(path); number++) path = $"{name} ({number}){preset.Extension}";
        return path;
    }

    private static string VideoFilter(ConversionPreset preset, ConversionOptions options, bool isHdr)
    {
        if (!preset.NeedsVideo) return "";
        var filters = new List<string>();
        if (isHdr && options.HdrHandling == HdrHandling.Auto)
            filters.Add("zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p");
        // "Source" does not parse and adds nothing; "720" gives scale=-2:720, which keeps the
        // aspect ratio with an even width.
        if (int.TryParse(options.Resolution, out var height)) filters.Add($"scale=-2:{height}");
        if (int.TryParse(options.FrameRate, out var rate)) filters.Add($"fps={rate}");
        return string.Join(',', filters);
    }

    private static async Task<string> RunAsync(string output, string[] input, string[] mapping, string filter,
        ConversionPreset preset, ConversionOptions options, TimeSpan duration, IProgress<double>? progress, CancellationToken token)
    {
        // Only video presets with their own Quality get rate arguments. TargetSize turns megabytes
        // into kilobits (×8192), spreads them over the duration, subtracts the audio rate and
        // keeps at least 50: 100 MB over 100 s gives 8192 − 160 = 8032k.
        string[] rate = !preset.NeedsVideo || preset.Quality.Length == 0 ? [] : options.RateMode switch
        {
            RateMode.Bitrate => ["-b:v", $"{options.VideoBitrateKbps}k"],
            RateMode.TargetSize => ["-b:v", $"{Math.Max(50, (int)(options.TargetSizeMb * 8192 / Math.Max(1, duration.TotalSeconds)) - preset.AudioKbps)}k"],
            _ => preset.Quality.Split(' ')
        };
        // Two passes run only in Bitrate or TargetSize mode; Quality mode runs once.
        var passes = options.TwoPass && options.RateMode != RateMode.Quality && rate.Length > 0 ? 2 : 1;
        var log = Path.Combine(Path.GetTempPath(), "fvc-" + Guid.NewGuid().ToString("N"));
        string[] head = ["-hide_banner", "-nostdin", "-v", "error", "-nostats", "-progress", "pipe:1", "-n",
            .. If(options.UseHardwareAcceleration && preset.NeedsVideo, "-hwaccel", "auto"), .. input, .. mapping,
            .. preset.Arguments.Split(' '), .. rate, .. If(filter.Length > 0, "-vf", filter)];
        try
        {
            for (var pass = 1; pass <= passes; pass++)
            {
                var tail = If(passes == 2, "-pass", $"{pass}", "-passlogfile", log);
                // A first pass only gathers statistics, without audio and into the null muxer; the
                // last pass writes the file and either copies metadata (0) or drops it (-1).
                tail = pass < passes ? [.. tail, "-an", "-f", "null", "-"] : [.. tail, "-map_metadata", options.PreserveMetadata ? "0" : "-1", output];
                var done = pass - 1;
                // Each pass fills its share of the bar, so halfway through pass 2 of 2 reports (1
                // + 0.5) / 2 = 0.75.
                await RunFfmpegAsync([.. head, .. tail], duration, value => progress?.Report((done + value) / passes), token);
            }
            return output;
        }
        catch
        {
            File.Delete(output);
            throw;
        }
        finally
        {
            // ffmpeg adds suffixes to the pass log name, so every temp file starting with that
            // prefix is removed.
            foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(log) + "*")) File.Delete(file);
        }
    }

    private static async Task RunFfmpegAsync(string[] arguments, TimeSpan duration, Action<double> report, CancellationToken token)
    {
        using var process = Process.Start(MediaProbeService.Tool("ffmpeg", arguments))!;
        var lastError = "ffmpeg failed";
        // The last non-blank stderr line becomes the failure message; the null that ends the
        // stream leaves it unchanged.
        process.ErrorDataReceived += (_, line) => lastError = string.IsNullOrWhiteSpace(line.Data) ? lastError : line.Data.Trim();
        process.BeginErrorReadLine();
        using (token.Register(() => { try { process.Kill(true); } catch { } }))
        {
            // Microseconds × 10 are ticks, so out_time_us=1000000 on a 2 s item reports 10,000,000
            // / 20,000,000 = 0.5, and a zero duration reports nothing. The token is not passed
            // here, so a killed process is still read to its end and awaited.
            while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
                if (line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var microseconds) && duration > TimeSpan.Zero)
                    report(Math.Clamp(microseconds * 10.0 / duration.Ticks, 0, 1));
            await process.WaitForExitAsync(CancellationToken.None);
        }
        // This is checked before the exit code, so a kill surfaces as cancellation rather than as
        // a failure.
        token.ThrowIfCancellationRequested();
        if (process.ExitCode != 0) throw new InvalidOperationException(lastError);
    }
}
