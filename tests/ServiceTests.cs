/*
 * Integration tests that run the real ffmpeg and ffprobe on media generated on the fly. Each test
 * instance gets its own temp folder, removed in Dispose, so outputs written beside their sources
 * land there and leftover files can be counted. Make renders a lavfi source into a file and probes
 * it, and Options fixes every conversion option except the rate mode and the join strategy.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

public sealed class ServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string In(string name) => Path.Combine(_folder, name);

    // Made by ffmpeg from a test source, with a tone of the given length.
    private MediaItem Make(string name, string source, int tone = 0)
    {
        // The sine source becomes a second input, which gives the file an audio track as long as
        // the tone.
        string[] audio = tone > 0 ? ["-f", "lavfi", "-i", $"sine=d={tone}"] : [];
        Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", source, .. audio, "-preset", "ultrafast", In(name)]).WaitForExit();
        return MediaProbeService.Probe(In(name));
    }

    /// <summary>
    /// Each clip carries a tone of its own length, which joining with the concat filter requires.
    /// </summary>
    private MediaItem Clip(string name, int seconds) => Make(name, $"testsrc2=d={seconds}:s=320x240", seconds);

    private static ConversionPreset H264 => PresetCatalog.All[0];

    /// <summary>
    /// Output goes beside the source at source resolution and frame rate, with two-pass on and a 1
    /// MB target; two-pass only takes effect outside Quality mode.
    /// </summary>
    private static ConversionOptions Options(RateMode rate = RateMode.Quality, JoinStrategy join = JoinStrategy.ConcatDemuxer) =>
        new("", "Source", "Source", false, true, false, HdrHandling.Auto, rate, 5000, 1, true, join);

    [Fact]
    public void ProbeTellsVideoAudioAndNonMediaApart()
    {
        var video = Clip("v.mp4", 2);
        var audio = Make("a.wav", "sine=d=3");
        File.WriteAllText(In("x.mp4"), "not media");
        Assert.True(video.HasVideo && video.CanEditSource && !audio.HasVideo);
        Assert.Equal(2, video.Duration.TotalSeconds, 0.1);
        Assert.Equal(3, audio.Duration.TotalSeconds, 0.1);
        // A text file named .mp4 must come back neither as video nor as editable.
        Assert.False(MediaProbeService.Probe(In("x.mp4")) is { HasVideo: true } or { CanEditSource: true });
    }

    [Fact]
    public async Task ConvertWritesThePresetsKindBesideTheSourceWithoutOverwriting()
    {
        var output = await ConversionService.ConvertAsync(Clip("v.mp4", 2), H264, Options(), null, default);
        // v.mp4 itself already exists, so the output gets the " (1)" suffix.
        Assert.Equal(In("v (1).mp4"), output);
        Assert.True(MediaProbeService.Probe(output) is { HasVideo: true, Duration.TotalSeconds: > 1.9 and < 2.1 });
    }

    [Theory]
    [InlineData(JoinStrategy.ConcatDemuxer)]
    [InlineData(JoinStrategy.ConcatFilter)]
    public async Task JoinGivesOneOutputOfSummedDuration(JoinStrategy strategy)
    {
        var output = await ConversionService.JoinAsync([Clip("a.mp4", 2), Clip("b.mp4", 3)], H264, Options(join: strategy), null, default);
        // Clips of 2 s and 3 s, joined with either strategy, must give about 5 s, within 0.2 s.
        Assert.Equal(5, MediaProbeService.Probe(output).Duration.TotalSeconds, 0.2);
    }

    [Fact]
    public async Task CancelAndFailureLeaveNoOutput()
    {
        var busy = Make("long.mp4", "testsrc2=d=60:s=320x240");
        using var cancel = new CancellationTokenSource(1000);
        // A 60 s clip encoded as H.265 and scaled to 1080 lines is expected to still be running
        // when the one-second timeout cancels it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ConversionService.ConvertAsync(busy, PresetCatalog.All[1], Options() with { Resolution = "1080" }, null, cancel.Token));
        File.WriteAllText(In("x.mp4"), "not media");
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ConversionService.ConvertAsync(MediaProbeService.Probe(In("x.mp4")), H264, Options(), null, default));
        // The message is ffmpeg's last error line for the unreadable input.
        Assert.Contains("Invalid data", failure.Message);
        // Only the two inputs remain, so neither the cancelled run nor the failed run left an
        // output.
        Assert.Equal(["long.mp4", "x.mp4"], Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task TargetSizeWithTwoPassLandsNearTheTarget()
    {
        var busy = Make("n.mp4", "testsrc2=d=8:s=640x360,noise=alls=40:allf=t", 8);
        var output = await ConversionService.ConvertAsync(busy, H264, Options(RateMode.TargetSize), null, default);
        // 1 MB over 8 s gives 8192 / 8 − 160 = 864k of video, and the file must land between 0.85
        // and 1.1 MiB.
        Assert.InRange(new FileInfo(output).Length / 1048576.0, 0.85, 1.1);
    }

    [Fact]
    public void SettingsAndRecoveryComeBackAndBadSettingsGiveDefaults()
    {
        var service = new SettingsService(_folder);
        // Every property differs from its default, so any field that does not round-trip makes
        // Assert.Equivalent fail.
        var saved = new AppSettings
        {
            ThemeMode = "Dark", OutputDirectory = "/out", LastPresetId = "gif", Resolution = "720", FrameRate = "30",
            UseHardwareAcceleration = true, PreserveMetadata = false, PreserveAllTracks = true, HdrHandling = "Preserve",
            RateMode = "Bitrate", VideoBitrateKbps = 1234, TargetSizeMb = 55, TwoPass = true, JoinStrategy = "ConcatFilter",
            Language = "ja", UpdateFeedUrl = "http://127.0.0.1:1/"
        };
        service.Save(saved);
        Assert.Equivalent(saved, service.Load());
        File.WriteAllText(In("settings.json"), "{ broken");
        Assert.Equivalent(new AppSettings(), service.Load());
        // gone.mp4 was never created, so LoadRecovery drops it.
        service.SaveRecovery([In("settings.json"), In("gone.mp4")]);
        Assert.Equal([In("settings.json")], service.LoadRecovery());
    }

    [Fact]
    public async Task UpdateCheckReportsOnlyANewerFfmpeg()
    {
        // The port depends on the process id and falls between 20000 and 49999, so parallel test
        // processes tend to use different ports.
        var address = $"http://127.0.0.1:{20000 + Environment.ProcessId % 30000}/";
        using var feed = new HttpListener { Prefixes = { address } };
        feed.Start();
        async Task<ToolUpdate?> Check(string version)
        {
            // The request starts before the listener accepts it, and each check then serves
            // exactly one response.
            var check = ToolUpdateService.CheckAsync(address);
            var context = await feed.GetContextAsync();
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","url":"{{address}}"}"""));
            context.Response.Close();
            return await check;
        }
        var installed = ToolUpdateService.InstalledVersion()!;
        // A version one major number ahead counts as newer; the same version, an unparsable one
        // and an empty feed address all give null.
        Assert.Equal(address, (await Check($"{installed.Major + 1}.0"))?.DownloadUrl);
        Assert.Null(await Check(installed.ToString()));
        Assert.Null(await Check("not a version"));
        Assert.Null(await ToolUpdateService.CheckAsync(""));
    }
}
