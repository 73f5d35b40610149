/*
 * A plain settings bag that SettingsService writes to and reads from JSON; a key missing from the
 * file keeps the initializer's default here.
 */
namespace FreeVideoConverter.Services;

public sealed class AppSettings
{
    public string ThemeMode { get; set; } = "System";
    public string OutputDirectory { get; set; } = "";
    public string LastPresetId { get; set; } = "mp4-h264";
    public string Resolution { get; set; } = "Source";
    public string FrameRate { get; set; } = "Source";
    public bool UseHardwareAcceleration { get; set; }
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; }
    /// <summary>
    /// Stored as text, and each default is the name of a member of the matching enum, HdrHandling,
    /// RateMode or JoinStrategy.
    /// </summary>
    public string HdrHandling { get; set; } = "Auto";
    public string RateMode { get; set; } = "Quality";
    public int VideoBitrateKbps { get; set; } = 5000;
    public int TargetSizeMb { get; set; } = 100;
    public bool TwoPass { get; set; }
    public string JoinStrategy { get; set; } = "ConcatDemuxer";
    public string Language { get; set; } = "en";
    public string UpdateFeedUrl { get; set; } = "";
}
