using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using FreeVideoConverter.Controls;
using FreeVideoConverter.Models;
using FreeVideoConverter.Services;
using Microsoft.Win32;

namespace FreeVideoConverter;

public partial class MainWindow : Window
{
    private void UpdateQueueState()
    {
        // The placeholder text is only swapped while it still shows the exact localized "add
        // files" prompt, so any other status message set elsewhere is left alone.
        if (!_isConverting && _mediaItems.Count > 0 && OverallStatusText.Text == T("Ready — add files to begin"))
            OverallStatusText.Text = T("Ready");
        // If the chosen preset cannot handle the current queue, the first compatible preset in
        // catalog order replaces it; when none is compatible the selection stays as it was.
        if (_mediaItems.Count > 0 && PresetCombo.SelectedItem is ConversionPreset selected && !IsPresetCompatible(selected)
            && PresetCatalog.All.FirstOrDefault(IsPresetCompatible) is { } compatible)
            PresetCombo.SelectedItem = compatible;
        QueueCountText.Text = LocalizationService.Current.Text("{0} file(s)", _mediaItems.Count);
        PreviewSampleButton.IsEnabled = !_isConverting && (MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault())
            is { CanEditSource: true, HasVideo: true };
        EmptyPanel.Visibility = _mediaItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The button label depends on the join checkbox, so it reads the checkbox before the lines
        // below may clear it.
        LocalizationService.Current.SetLocalizedContent(ConvertButton,
            _mediaItems.Count == 0 ? "Add files" : JoinCheck.IsChecked == true ? "Join & convert" : "Convert");
        IconAssist.SetName(ConvertButton, _mediaItems.Count == 0 ? "plus" : "play");
        // Joining needs at least two files and is not offered for remux or the "gif" preset;
        // ToggleEditing repeats this rule and the two must stay in step.
        JoinCheck.IsEnabled = _mediaItems.Count >= 2
            && PresetCombo.SelectedItem is ConversionPreset selectedPreset
            && !selectedPreset.IsRemux && selectedPreset.Id != "gif";
        // Unchecking here keeps a hidden join choice from carrying into a conversion whose preset
        // cannot join.
        if (!JoinCheck.IsEnabled) JoinCheck.IsChecked = false;
        JoinHintText.Text = JoinCheck.IsChecked == true
            ? T("One output in queue order")
            : _mediaItems.Count >= 2
                ? T("Off — separate outputs")
                : T("Add at least 2 files");
        UpdateFormatPage();
        // Localization runs at Loaded priority so it sees the content and icon changes made above
        // after layout.
        Dispatcher.BeginInvoke(() => LocalizationService.Current.Apply(this), DispatcherPriority.Loaded);
    }

    private void ToggleEditing(bool enabled)
    {
        ConvertButton.IsEnabled = enabled;
        ImportToolbar.IsEnabled = enabled;
        CancelButton.IsEnabled = !enabled;
        PresetCombo.IsEnabled = enabled;
        OutputFolderText.IsEnabled = enabled;
        MediaList.IsEnabled = enabled;
        FormatPager.IsEnabled = enabled;
        // Pager arrows stay disabled at the first and last page even when editing is enabled.
        PreviousFormatsButton.IsEnabled = enabled && _formatPage > 0;
        NextFormatsButton.IsEnabled = enabled && _formatPage < OutputPages.Count - 1;
        PreviewSampleButton.IsEnabled = enabled && (MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault()) is
            { CanEditSource: true, HasVideo: true };
        BrowsePresetsButton.IsEnabled = enabled;
        // Pause is offered only while converting and never for a join, which produces one output.
        PauseQueueButton.IsEnabled = !enabled && !_isJoinConversion;
        RetryFailedButton.IsEnabled = enabled && _mediaItems.Any(item => item.CanRetry);
        LanguageCombo.IsEnabled = enabled;
        JoinCheck.IsEnabled = enabled && _mediaItems.Count >= 2
            && PresetCombo.SelectedItem is ConversionPreset item && !item.IsRemux && item.Id != "gif";
        // The tool update prompt is queued at Background priority only after a conversion ends,
        // and not while the window is closing.
        if (enabled && !_isClosing)
            Dispatcher.BeginInvoke(TryPromptToolUpdate, DispatcherPriority.Background);
    }

    private void SaveSettings()
    {
        _appSettings.ThemeMode = ThemeService.Current.Mode;
        _appSettings.OutputDirectory = OutputFolderText.Text.Trim();
        // With no preset selected, "mp4-h264" is stored so the next start still has a preset id.
        _appSettings.LastPresetId = (PresetCombo.SelectedItem as ConversionPreset)?.Id ?? "mp4-h264";
        _appSettings.Resolution = SelectedContent(ResolutionCombo);
        _appSettings.FrameRate = SelectedContent(FrameRateCombo);
        _appSettings.UseHardwareAcceleration = HardwareCheck.IsChecked == true;
        _appSettings.PreserveMetadata = MetadataCheck.IsChecked == true;
        _appSettings.PreserveAllTracks = TracksCheck.IsChecked == true;
        _appSettings.HdrHandling = SelectedContent(HdrCombo);
        _appSettings.RateMode = _rateMode.ToString();
        _appSettings.VideoBitrateKbps = _videoBitrateKbps;
        _appSettings.TargetSizeMb = _targetSizeMb;
        _appSettings.TwoPass = _twoPass;
        _appSettings.JoinStrategy = _joinStrategy.ToString();
        _appSettings.Language = LocalizationService.Current.LanguageCode;
        try
        {
            _settingsService.Save(_appSettings);
        }
        catch { }
        SaveRecovery();
    }

    private static IEnumerable<string> EnumerateMediaFilesSafe(string root)
    {
        // An explicit stack walks the tree depth-first without recursion; a folder that cannot be
        // read yields no files and no subfolders, and the walk continues.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            string[] files = [];
            string[] subdirectories = [];
            try { files = Directory.GetFiles(directory); } catch { }
            try { subdirectories = Directory.GetDirectories(directory); } catch { }
            foreach (var file in files)
                if (MediaProbeService.SupportedExtensions.Contains(System.IO.Path.GetExtension(file))) yield return file;
            foreach (var subdirectory in subdirectories) pending.Push(subdirectory);
        }
    }

    private static string SelectedContent(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? combo.Text;

    private static void SelectComboByContent(ComboBox combo, string content, int fallback)
    {
        var item = combo.Items.Cast<object>().OfType<ComboBoxItem>()
            .FirstOrDefault(x => string.Equals(x.Tag?.ToString(), content, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(x.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase));
        // The fallback index is clamped into range, but an empty combo still throws here.
        combo.SelectedItem = item ?? combo.Items[Math.Clamp(fallback, 0, combo.Items.Count - 1)];
    }

    private static HdrHandling ParseHdrHandling(string value) =>
        Enum.TryParse<HdrHandling>(value, out var parsed) ? parsed : HdrHandling.Auto;

    private static int ParseBitrate(string value, int fallback) =>
        int.TryParse(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var number) ? number : fallback;

    private static string FormatEta(TimeSpan eta) =>
        eta.TotalHours >= 1 ? eta.ToString(@"h\:mm\:ss") : eta.ToString(@"m\:ss");

    private static string LocalizeFilter(string filter)
    {
        var parts = filter.Split('|');
        // Filter strings alternate label and pattern, so only even positions (labels) are
        // translated.
        for (var index = 0; index < parts.Length; index += 2) parts[index] = T(parts[index]);
        return string.Join('|', parts);
    }

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);
}
