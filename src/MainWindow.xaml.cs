/*
 * Main window of a media converter. It keeps a queue of probed media items and lets the user pick
 * an output preset from a paged grid or a combo box. It then converts the queued items one at a
 * time, or joins them all into one output. Settings are loaded in the constructor and written back
 * on close, together with a recovery list of unfinished paths that is probed again when the window
 * loads. UpdateQueueState recomputes labels and enablement after every queue, selection, preset or
 * join change. RunConversionAsync wraps each run, turning editing off and restoring it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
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
    /// <summary>
    /// Presets are split into pages of four for the format pager, so ten presets would give pages
    /// of 4, 4 and 2. The list is built once for all windows.
    /// </summary>
    private static readonly List<ConversionPreset[]> OutputPages = PresetCatalog.All.Chunk(4).ToList();
    private readonly ObservableCollection<MediaItem> _mediaItems = [];
    private readonly SettingsService _settingsService = new();
    private readonly AppSettings _appSettings;
    /// <summary>
    /// A new source is created for each run in RunConversionAsync. It stays null until the first
    /// run, which is why Cancel and Closing use the null-conditional call.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// _pauseRequested is only checked between batches, so the current item finishes first, and it
    /// is reset at the start of every run. _updatePrompted limits the update check to once per
    /// window.
    /// </summary>
    private bool _isConverting, _isJoinConversion, _isClosing, _pauseRequested, _updatePrompted;
    private int _formatPage;
    private RateMode _rateMode;
    /// <summary>
    /// These values are read from settings in the constructor, passed into every ConversionOptions
    /// by CurrentOptions and written back by SaveSettings.
    /// </summary>
    private int _videoBitrateKbps, _targetSizeMb;
    private bool _twoPass;
    private JoinStrategy _joinStrategy;
    /// <summary>
    /// The status line is held as an English text plus arguments, which SetStatus replaces, so it
    /// can be translated again later.
    /// </summary>
    private string _statusText = "Ready — add files to begin";
    private object[] _statusArguments = [];

    public MainWindow()
    {
        // The theme comes first, so that the styles the view is based on are the theme's.
        _appSettings = _settingsService.Load();
        ThemeService.Current.Apply(_appSettings.ThemeMode);
        InitializeComponent();
        LocalizationService.MarkLiveText(OverallStatusText);
        LocalizationService.MarkLiveText(QueueCountText);
        LocalizationService.MarkLiveText(JoinHintText);
        MediaList.ItemsSource = _mediaItems;
        PresetCombo.ItemsSource = PresetCatalog.All;
        LanguageCombo.ItemsSource = LocalizationService.Languages;
        OutputFolderText.Text = _appSettings.OutputDirectory;
        // If the stored preset ID matches no preset in the catalog, the first preset is selected.
        PresetCombo.SelectedItem = PresetCatalog.All.FirstOrDefault(preset => preset.Id == _appSettings.LastPresetId) ?? PresetCatalog.All[0];
        SelectComboByContent(ResolutionCombo, _appSettings.Resolution, 0);
        SelectComboByContent(FrameRateCombo, _appSettings.FrameRate, 0);
        SelectComboByContent(HdrCombo, _appSettings.HdrHandling, 0);
        HardwareCheck.IsChecked = _appSettings.UseHardwareAcceleration;
        MetadataCheck.IsChecked = _appSettings.PreserveMetadata;
        TracksCheck.IsChecked = _appSettings.PreserveAllTracks;
        // If parsing fails, TryParse leaves the out field at the enum's default value. The same
        // applies to the join strategy below.
        Enum.TryParse(_appSettings.RateMode, out _rateMode);
        _videoBitrateKbps = _appSettings.VideoBitrateKbps;
        _targetSizeMb = _appSettings.TargetSizeMb;
        _twoPass = _appSettings.TwoPass;
        Enum.TryParse(_appSettings.JoinStrategy, out _joinStrategy);
        // On a language change the stored English status is translated again, the list is
        // refreshed so item rows re-read their text, and the queue count and join hint are
        // rebuilt.
        LocalizationService.Current.LanguageChanged += (_, _) =>
        {
            OverallStatusText.Text = T(_statusText, _statusArguments);
            MediaList.Items.Refresh();
            UpdateQueueState();
        };
        LanguageCombo.SelectionChanged += (_, _) => LocalizationService.Current.SetLanguage((string)LanguageCombo.SelectedValue);
        // Selecting the stored language raises LanguageChanged, which fills the live texts.
        LanguageCombo.SelectedValue = LocalizationService.NormalizeCode(_appSettings.Language);
        _mediaItems.CollectionChanged += (_, _) => UpdateQueueState();
        MediaList.SelectionChanged += (_, _) => UpdateQueueState();
        PresetCombo.SelectionChanged += (_, _) => UpdateQueueState();
        JoinCheck.Click += (_, _) => UpdateQueueState();
        FormatPager.SelectionChanged += (_, _) =>
        {
            if (FormatPager.SelectedItem is ConversionPreset preset) PresetCombo.SelectedItem = preset;
        };
        PreviousFormatsButton.Click += (_, _) => { _formatPage--; UpdateFormatPage(); };
        NextFormatsButton.Click += (_, _) => { _formatPage++; UpdateFormatPage(); };
        BrowsePresetsButton.Click += (_, _) => PresetCombo.IsDropDownOpen = true;
        // With an empty queue the main button acts as Add files, which matches the label and icon
        // set in UpdateQueueState.
        ConvertButton.Click += async (sender, e) =>
        {
            if (_mediaItems.Count == 0) AddFiles_Click(sender, e);
            else await ConvertQueueAsync();
        };
        PreviewSampleButton.Click += (_, _) => PreviewSample();
        CancelButton.Click += (_, _) => _cancellation?.Cancel();
        // Pause only raises the flag and disables itself. The loop in ConvertQueueAsync stops
        // before the next batch.
        PauseQueueButton.Click += (_, _) => (_pauseRequested, PauseQueueButton.IsEnabled) = (true, false);
        // Retryable items are put back to Queued first, because a non-join run only picks up
        // Queued items.
        RetryFailedButton.Click += async (_, _) =>
        {
            foreach (var item in _mediaItems.Where(item => item.CanRetry)) item.Status = MediaStatus.Queued;
            await ConvertQueueAsync();
        };
        // _isClosing is set first so that the update prompt never appears while the window closes.
        // Any running conversion is then cancelled, and settings and the recovery list are saved.
        Closing += (_, _) =>
        {
            _isClosing = true;
            _cancellation?.Cancel();
            SaveSettings();
        };
        // Paths left unfinished by the previous session are probed and queued again once the
        // window has loaded.
        Loaded += async (_, _) => await AddFilesAsync(_settingsService.LoadRecovery());
    }

    private void UpdateQueueState()
    {
        // The placeholder is replaced only while it is still showing and nothing is converting.
        // The check compares translated text, so it works in any language.
        if (!_isConverting && _mediaItems.Count > 0 && OverallStatusText.Text == T("Ready — add files to begin"))
            OverallStatusText.Text = T("Ready");
        // If any queued item lacks video, a preset that needs video is swapped for the first
        // compatible one. Setting the selection raises SelectionChanged and re-enters this method,
        // but the second pass finds the preset compatible. If no preset fits, the selection stays
        // as it is.
        if (_mediaItems.Count > 0 && PresetCombo.SelectedItem is ConversionPreset selected && !IsPresetCompatible(selected)
            && PresetCatalog.All.FirstOrDefault(IsPresetCompatible) is { } compatible)
            PresetCombo.SelectedItem = compatible;
        QueueCountText.Text = LocalizationService.Current.Text("{0} file(s)", _mediaItems.Count);
        // The preview target is the selected item, or the first item when nothing is selected. It
        // must allow source editing and have video.
        PreviewSampleButton.IsEnabled = !_isConverting && (MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault())
            is { CanEditSource: true, HasVideo: true };
        EmptyPanel.Visibility = _mediaItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LocalizationService.Current.SetLocalizedContent(ConvertButton,
            _mediaItems.Count == 0 ? "Add files" : JoinCheck.IsChecked == true ? "Join & convert" : "Convert");
        IconAssist.SetName(ConvertButton, _mediaItems.Count == 0 ? "plus" : "play");
        // Joining needs at least two files and a preset that is neither a remux nor gif.
        // Unchecking the box when it is disabled keeps a stale join choice out of
        // ConvertQueueAsync.
        JoinCheck.IsEnabled = _mediaItems.Count >= 2
            && PresetCombo.SelectedItem is ConversionPreset selectedPreset
            && !selectedPreset.IsRemux && selectedPreset.Id != "gif";
        if (!JoinCheck.IsEnabled) JoinCheck.IsChecked = false;
        JoinHintText.Text = JoinCheck.IsChecked == true
            ? T("One output in queue order")
            : _mediaItems.Count >= 2
                ? T("Off — separate outputs")
                : T("Add at least 2 files");
        UpdateFormatPage();
        // Localization of the whole window is queued at Loaded dispatcher priority instead of
        // running inline.
        Dispatcher.BeginInvoke(() => LocalizationService.Current.Apply(this), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Called with false when a run starts and with true when it ends. Cancel is the reverse of the
    /// editing controls. Pause is offered only for non-join runs, because a join is a single batch.
    /// </summary>
    private void ToggleEditing(bool enabled)
    {
        ConvertButton.IsEnabled = enabled;
        ImportToolbar.IsEnabled = enabled;
        CancelButton.IsEnabled = !enabled;
        PresetCombo.IsEnabled = enabled;
        OutputFolderText.IsEnabled = enabled;
        MediaList.IsEnabled = enabled;
        FormatPager.IsEnabled = enabled;
        PreviousFormatsButton.IsEnabled = enabled && _formatPage > 0;
        NextFormatsButton.IsEnabled = enabled && _formatPage < OutputPages.Count - 1;
        PreviewSampleButton.IsEnabled = enabled && (MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault()) is
            { CanEditSource: true, HasVideo: true };
        BrowsePresetsButton.IsEnabled = enabled;
        PauseQueueButton.IsEnabled = !enabled && !_isJoinConversion;
        RetryFailedButton.IsEnabled = enabled && _mediaItems.Any(item => item.CanRetry);
        LanguageCombo.IsEnabled = enabled;
        JoinCheck.IsEnabled = enabled && _mediaItems.Count >= 2
            && PresetCombo.SelectedItem is ConversionPreset item && !item.IsRemux && item.Id != "gif";
        // When editing is turned back on, an update check is queued at background priority.
        // TryPromptToolUpdate itself makes sure the prompt appears at most once.
        if (enabled && !_isClosing)
            Dispatcher.BeginInvoke(TryPromptToolUpdate, DispatcherPriority.Background);
    }

    /// <summary>
    /// Every control and tuning field is copied into _appSettings. When no preset is selected,
    /// "mp4-h264" is stored.
    /// </summary>
    private void SaveSettings()
    {
        _appSettings.ThemeMode = ThemeService.Current.Mode;
        _appSettings.OutputDirectory = OutputFolderText.Text.Trim();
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
            // A failed save is swallowed so that closing is never blocked, and the recovery list
            // below is still written.
            _settingsService.Save(_appSettings);
        }
        catch { }
        SaveRecovery();
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack. A directory that cannot be read yields
    /// nothing instead of ending the walk. Files are yielded lazily, one directory at a time.
    /// </summary>
    private static IEnumerable<string> EnumerateMediaFilesSafe(string root)
    {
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

    /// <summary>
    /// The Tag is preferred, then the Content, then the combo's own Text when the selected item is
    /// not a ComboBoxItem.
    /// </summary>
    private static string SelectedContent(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? combo.Text;

    /// <summary>
    /// Matches either the Tag or the Content, ignoring case. Otherwise it selects the fallback
    /// index, clamped to the item range.
    /// </summary>
    private static void SelectComboByContent(ComboBox combo, string content, int fallback)
    {
        var item = combo.Items.Cast<object>().OfType<ComboBoxItem>()
            .FirstOrDefault(x => string.Equals(x.Tag?.ToString(), content, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(x.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase));
        combo.SelectedItem = item ?? combo.Items[Math.Clamp(fallback, 0, combo.Items.Count - 1)];
    }

    /// <summary>
    /// Any unknown or empty value becomes Auto.
    /// </summary>
    private static HdrHandling ParseHdrHandling(string value) =>
        Enum.TryParse<HdrHandling>(value, out var parsed) ? parsed : HdrHandling.Auto;

    /// <summary>
    /// Reads the first space-separated token, so "2500 kbps" gives 2500, and an empty or
    /// non-numeric value gives the fallback.
    /// </summary>
    private static int ParseBitrate(string value, int fallback) =>
        int.TryParse(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var number) ? number : fallback;

    /// <summary>
    /// For example, 75 minutes shows as "1:15:00" and 95 seconds as "1:35".
    /// </summary>
    private static string FormatEta(TimeSpan eta) =>
        eta.TotalHours >= 1 ? eta.ToString(@"h\:mm\:ss") : eta.ToString(@"m\:ss");

    /// <summary>
    /// In a dialog filter the even entries are labels and the odd entries are patterns. So for
    /// "Media files|*.mp4|All files|*.*", only "Media files" and "All files" are translated.
    /// </summary>
    private static string LocalizeFilter(string filter)
    {
        var parts = filter.Split('|');
        for (var index = 0; index < parts.Length; index += 2) parts[index] = T(parts[index]);
        return string.Join('|', parts);
    }

    private static string T(string english, params object[] arguments) => LocalizationService.Current.Text(english, arguments);

    // The status line keeps its English text so a language change can rewrite it.
    private void SetStatus(string english, params object[] arguments)
    {
        (_statusText, _statusArguments) = (english, arguments);
        OverallStatusText.Text = T(english, arguments);
    }

    /// <summary>
    /// A preset that needs video fits only if every item has video. An empty queue makes All true,
    /// so every preset fits.
    /// </summary>
    private bool IsPresetCompatible(ConversionPreset preset) => !preset.NeedsVideo || _mediaItems.All(item => item.HasVideo);

    private void UpdateFormatPage()
    {
        // Clamping here catches the page index after the previous and next buttons change it.
        _formatPage = Math.Clamp(_formatPage, 0, OutputPages.Count - 1);
        FormatPager.ItemsSource = OutputPages[_formatPage];
        // If the current preset is not on this page, the pager simply shows no selection.
        FormatPager.SelectedItem = PresetCombo.SelectedItem;
        PreviousFormatsButton.IsEnabled = !_isConverting && _formatPage > 0;
        NextFormatsButton.IsEnabled = !_isConverting && _formatPage < OutputPages.Count - 1;
    }

    /// <summary>
    /// The options are read from the controls once, at the start of a run.
    /// </summary>
    private ConversionOptions CurrentOptions() => new(OutputFolderText.Text.Trim(), SelectedContent(ResolutionCombo),
        SelectedContent(FrameRateCombo), HardwareCheck.IsChecked == true, MetadataCheck.IsChecked == true,
        TracksCheck.IsChecked == true, ParseHdrHandling(SelectedContent(HdrCombo)), _rateMode, _videoBitrateKbps,
        _targetSizeMb, _twoPass, _joinStrategy);

    private async Task AddFilesAsync(IEnumerable<string> paths)
    {
        // Paths are probed one after another on the thread pool, so items join the queue in input
        // order and the UI stays responsive.
        foreach (var path in paths) _mediaItems.Add(await Task.Run(() => MediaProbeService.Probe(path)));
    }

    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        // Each extension becomes a wildcard, for example ".mp4" and ".mkv" give "*.mp4;*.mkv".
        var patterns = string.Join(';', MediaProbeService.SupportedExtensions.Select(extension => "*" + extension));
        var dialog = new OpenFileDialog { Multiselect = true, Filter = LocalizeFilter($"Media files|{patterns}|All files|*.*") };
        if (dialog.ShowDialog(this) == true) await AddFilesAsync(dialog.FileNames);
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) == true)
            await AddFilesAsync(await Task.Run(() => EnumerateMediaFilesSafe(dialog.FolderName).ToList()));
    }

    private async Task ConvertQueueAsync()
    {
        if (PresetCombo.SelectedItem is not ConversionPreset preset) return;
        var join = JoinCheck.IsChecked == true;
        var options = CurrentOptions();
        // A join takes every item, whatever its status, as one batch. Otherwise each Queued item
        // becomes its own batch. The list is taken now, so files added during the run wait for the
        // next one.
        var batches = join ? [_mediaItems.ToList()] : _mediaItems.Where(item => item.Status == MediaStatus.Queued).Select(item => new List<MediaItem> { item }).ToList();
        string? error = null;
        await RunConversionAsync(join, async token =>
        {
            foreach (var batch in batches)
            {
                // Pause and cancel are honoured only between batches.
                if (_pauseRequested || token.IsCancellationRequested) break;
                batch.ForEach(item => item.Status = MediaStatus.Converting);
                var progress = Progress(join ? T("{0} file(s)", batch.Count) : batch[0].FileName);
                try
                {
                    if (join) await ConversionService.JoinAsync(batch, preset, options, progress, token);
                    else await ConversionService.ConvertAsync(batch[0], preset, options, progress, token);
                    batch.ForEach(item => item.Status = MediaStatus.Done);
                }
                catch (OperationCanceledException) { batch.ForEach(item => item.Status = MediaStatus.Queued); }
                catch (Exception exception)
                {
                    // Only the most recent error message is kept for the summary.
                    error = exception.Message;
                    batch.ForEach(item => item.Status = MediaStatus.Failed);
                }
            }
        });
        // The failed count uses CanRetry, so it matches what Retry failed will pick up.
        SetStatus("{0} done, {1} failed{2}", _mediaItems.Count(item => item.Status == MediaStatus.Done),
            _mediaItems.Count(item => item.CanRetry), error is null ? "" : " — " + error);
    }

    /// <summary>
    /// Sets the run flags, creates a fresh cancellation source and locks editing. The finally block
    /// restores editing even if the work throws.
    /// </summary>
    private async Task RunConversionAsync(bool join, Func<CancellationToken, Task> work)
    {
        (_isConverting, _isJoinConversion, _pauseRequested) = (true, join, false);
        _cancellation = new CancellationTokenSource();
        ToggleEditing(false);
        try { await work(_cancellation.Token); }
        finally
        {
            // _isConverting is cleared before editing is restored, so that the queued update check
            // is not skipped.
            _isConverting = false;
            ToggleEditing(true);
            UpdateQueueState();
        }
    }

    /// <summary>
    /// Converts a short sample of the selected item, or the first item, with the current preset and
    /// opens the result through the shell. A failure is reported as one failed item.
    /// </summary>
    private async void PreviewSample()
    {
        if (PresetCombo.SelectedItem is not ConversionPreset preset ||
            (MediaList.SelectedItem as MediaItem ?? _mediaItems.FirstOrDefault()) is not { } item) return;
        var options = CurrentOptions();
        await RunConversionAsync(false, async token =>
        {
            try
            {
                var output = await ConversionService.ConvertAsync(item, preset, options, Progress(item.FileName), token, sample: true);
                Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
                SetStatus("Ready");
            }
            catch (OperationCanceledException) { SetStatus("Ready"); }
            catch (Exception exception) { SetStatus("{0} done, {1} failed{2}", 0, 1, " — " + exception.Message); }
        });
    }

    private Progress<double> Progress(string name)
    {
        var started = DateTime.UtcNow;
        // The remaining time is elapsed × (1 − done) / done. For example, 20 s elapsed at 0.25
        // gives 60 s, shown as "1:00". At zero progress it shows zero. Progress<T> posts to the
        // context it was created on, so these updates reach the UI thread.
        return new Progress<double>(done => SetStatus("Converting {0}: {1}% — {2} left", name, (int)(done * 100),
            FormatEta(done > 0 ? (DateTime.UtcNow - started) * ((1 - done) / done) : TimeSpan.Zero)));
    }

    private async void TryPromptToolUpdate()
    {
        if (_updatePrompted || _isConverting || _isClosing) return;
        // The flag is set before the await, so a second call made during the check returns at
        // once.
        _updatePrompted = true;
        // Nothing is shown if there is no update or if the window began closing during the check.
        if (await ToolUpdateService.CheckAsync(_appSettings.UpdateFeedUrl) is not { } update || _isClosing) return;
        if (MessageBox.Show(this, T("A newer ffmpeg, {0}, is out. Open its download page?", update.Latest),
                T("Update available"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            Process.Start(new ProcessStartInfo(update.DownloadUrl) { UseShellExecute = true });
    }

    private void SaveRecovery()
    {
        // Every item that is not Done is saved, so queued, failed and cancelled files come back on
        // the next start. Errors are ignored.
        try { _settingsService.SaveRecovery(_mediaItems.Where(item => item.Status != MediaStatus.Done).Select(item => item.Path)); }
        catch { }
    }
}
