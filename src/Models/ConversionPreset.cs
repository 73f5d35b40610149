/*
 * Describes each output format as ffmpeg arguments plus what ConversionService needs to decide on
 * rate control, video filters and hardware decoding; PresetCatalog is the fixed list of built-in
 * formats.
 */
using System.Collections.Generic;

namespace FreeVideoConverter.Models;

// Quality is the preset's own rate control, which the Bitrate and TargetSize modes replace.
public sealed record ConversionPreset(string Id, string Name, string Extension, string Arguments, string Quality = "",
    int AudioKbps = 0, bool NeedsVideo = false, bool IsRemux = false);

public static class PresetCatalog
{
    /// <summary>
    /// Order matters to the tests, which take All[0] as H.264 and All[1] as H.265; rows with an
    /// empty Quality (remux, GIF, MP3, M4A) never get -crf or -b:v arguments.
    /// </summary>
    public static IReadOnlyList<ConversionPreset> All { get; } =
    [
        new("mp4-h264", "MP4 H.264", ".mp4", "-c:v libx264 -preset medium -pix_fmt yuv420p -c:a aac -b:a 160k", "-crf 23", 160, true),
        new("mp4-h265", "MP4 H.265", ".mp4", "-c:v libx265 -tag:v hvc1 -pix_fmt yuv420p -c:a aac -b:a 160k", "-crf 28", 160, true),
        new("webm-vp9", "WebM VP9", ".webm", "-c:v libvpx-vp9 -row-mt 1 -c:a libopus -b:a 128k", "-crf 32 -b:v 0", 128, true),
        new("mkv-remux", "MKV remux", ".mkv", "-c copy", IsRemux: true),
        new("gif", "GIF", ".gif", "-c:v gif -an", NeedsVideo: true),
        new("mp3", "MP3", ".mp3", "-vn -c:a libmp3lame -b:a 192k"),
        new("m4a", "M4A AAC", ".m4a", "-vn -c:a aac -b:a 192k")
    ];
}
