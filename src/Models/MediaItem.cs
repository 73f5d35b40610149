/*
 * Holds one queued source file as ffprobe reported it, plus its conversion Status; setting Status
 * notifies bindings for every property, so the derived flags and the localized status text refresh
 * together.
 */
using System;
using System.ComponentModel;
using FreeVideoConverter.Services;

namespace FreeVideoConverter.Models;

public enum MediaStatus { Queued, Converting, Done, Failed }

public enum HdrHandling { Auto, Preserve }

public enum RateMode { Quality, Bitrate, TargetSize }

public enum JoinStrategy { ConcatDemuxer, ConcatFilter }

// isReadable: ffprobe could read the file.
public sealed class MediaItem(string path, TimeSpan duration, bool hasVideo, bool isHdr, bool isReadable) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Path => path;
    public string FileName => System.IO.Path.GetFileName(path);
    public TimeSpan Duration => duration;
    public bool HasVideo => hasVideo;
    public bool IsHdr => isHdr;
    public bool CanEditSource => isReadable && Status != MediaStatus.Converting;
    public bool CanRetry => Status == MediaStatus.Failed;
    /// <summary>
    /// The lookup key is the enum member's name, such as "Failed", so renaming a MediaStatus member
    /// needs a matching catalog row.
    /// </summary>
    public string StatusText => LocalizationService.Current.Text(Status.ToString());

    public MediaStatus Status
    {
        get;
        set { field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); }
    }
}
