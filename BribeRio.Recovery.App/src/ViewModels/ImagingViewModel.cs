/*
 * Builds a disk image from a block source on one screen that moves from choosing a target, to
 * copying, to the finished result. The constructor proposes a target file, and Check re-evaluates
 * it whenever it changes; the outcome decides whether Start is enabled. Start runs DiskImager on a
 * worker thread. Copied and bad ranges go into Map, and progress goes into the text properties.
 * The run is paused through the shared PauseGate and stopped through _cts. Back and SearchImage
 * both leave this screen, and each one releases _source.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BribeRio.Recovery.App.Controls;
using BribeRio.Recovery.Core;
using BribeRio.Recovery.Core.Export;
using BribeRio.Recovery.Core.Imaging;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Scanning;

namespace BribeRio.Recovery.App.ViewModels;

/// <summary>Obraz dysku: trzy stany w jednym ekranie — konfiguracja, imaging, efekt.</summary>
public sealed partial class ImagingViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly IBlockSource _source;
    private readonly PauseGate _pause = new();
    private CancellationTokenSource? _cts;
    private Task<ImagingResult>? _run;

    public DiskMapModel Map { get; } = new();
    public string SourceTitle { get; }
    public string SourceMeta { get; }
    public string SourceIcon { get; }

    [ObservableProperty] private string _targetPath;
    [ObservableProperty] private string _targetText = "";
    [ObservableProperty] private string _targetState = "ok"; // ok | warn | alert
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _badText = "";
    [ObservableProperty] private string? _sha;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _resumes;
    private bool _blocked;

    public ImagingViewModel(MainViewModel main, IBlockSource source, string sourceMeta, string icon)
    {
        _main = main;
        _source = source;
        SourceTitle = source.DisplayName;
        SourceMeta = sourceMeta;
        SourceIcon = icon;
        Map.Reset(source.Length);
        Map.ImagingMode = true;

        var dir = main.Settings.LastTarget.Length > 0 && Directory.Exists(main.Settings.LastTarget)
            ? main.Settings.LastTarget
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Invalid file-name characters are removed by splitting on them and joining the pieces.
        // For example, "Disk: 1" becomes "Disk 1". Today's date is then added as yyyy-MM-dd.
        var safe = string.Concat(source.DisplayName.Split(Path.GetInvalidFileNameChars())).Trim();
        _targetPath = Path.Combine(dir, $"{safe} {DateTime.Now:yyyy-MM-dd}.img");
        Check();
    }

    private void Check()
    {
        var tc = TargetGuard.Check(Path.GetDirectoryName(TargetPath) ?? "", _source, _source.Length);
        // _blocked is a plain field, not an observable property, so StartCommand is re-notified by
        // hand below.
        _blocked = tc.Blocks;
        TargetText = tc.Verdict switch
        {
            TargetVerdict.Ok => Loc.F("target.Ok", tc.FreeBytes is { } f ? Fmt.Size(f) : "?"),
            TargetVerdict.NotEnoughSpace => Loc.F("target.NotEnoughSpace", Fmt.Size(tc.RequiredBytes), Fmt.Size(tc.FreeBytes ?? 0)),
            _ => Loc.T("target." + tc.Verdict),
        };
        // A blocking result shows alert, Ok shows ok, and every other verdict that does not block
        // shows warn.
        TargetState = tc.Blocks ? "alert" : tc.Verdict == TargetVerdict.Ok ? "ok" : "warn";
        // Resumes reflects whether the file that DiskImager.MapPathFor derives from the target
        // path already exists.
        Resumes = File.Exists(DiskImager.MapPathFor(TargetPath));
        StartCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ChooseTarget()
    {
        // The overwrite prompt is off, so an existing image can be picked without a prompt; Check
        // then recomputes Resumes for it.
        var dlg = new SaveFileDialog
        {
            Filter = Loc.T("start.filterImages") + "|*.img",
            FileName = Path.GetFileName(TargetPath),
            InitialDirectory = Path.GetDirectoryName(TargetPath),
            OverwritePrompt = false,
        };
        if (dlg.ShowDialog() != true) return;
        TargetPath = dlg.FileName;
        Check();
    }

    /// <summary>
    /// IsDone stays true after a completed run, so Start cannot run again on this screen.
    /// </summary>
    private bool CanStart() => !_blocked && !IsRunning && !IsDone;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task Start()
    {
        IsRunning = true;
        Error = null;
        StartCommand.NotifyCanExecuteChanged();
        _cts = new CancellationTokenSource();

        var imager = new DiskImager();
        // HeadOffset marks the end of the most recently copied range; it is set to -1 once the run
        // finishes.
        imager.RangeCopied += (o, l) => { Map.AddRange(Map.Copied, o, l); Map.HeadOffset = o + l; };
        imager.BadRange += (o, l) => Map.AddRange(Map.Bad, o, l);

        // This Progress is created inside the command handler, so it captures that synchronization
        // context and posts its callback there instead of the worker thread.
        var progress = new Progress<ImagingProgress>(p =>
        {
            // When Total is 0, the value stays at 0 instead of dividing. The ETA is the remaining
            // bytes divided by the speed, so 100 MB total, 40 MB done at 20 MB/s gives 3 s.
            Progress = p.Total > 0 ? (double)p.Done / p.Total : 0;
            var eta = p.BytesPerSecond > 0 ? TimeSpan.FromSeconds((p.Total - p.Done) / p.BytesPerSecond) : TimeSpan.Zero;
            ProgressText = Loc.F("img.progress", Fmt.Size(p.Done), Fmt.Size(p.Total), Fmt.Size((long)p.BytesPerSecond), Fmt.Duration(eta));
            BadText = p.BadBytes > 0 ? Loc.F("img.bad", Fmt.Size(p.BadBytes)) : "";
        });

        try
        {
            // The task is kept in _run so that Back can dispose the source only after this run has
            // finished.
            var result = await (_run = Task.Run(() => imager.Run(_source, TargetPath, _pause, progress, _cts.Token)));
            Sha = result.Sha256;
            // An incomplete result leaves IsDone false, so Start becomes available again once
            // finally runs.
            IsDone = result.Completed;
            Map.HeadOffset = -1;
            _main.Settings.LastTarget = Path.GetDirectoryName(TargetPath) ?? "";
            _main.Settings.Save();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Error = e.Message;
        }
        finally
        {
            IsRunning = false;
            IsPaused = false;
            StartCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void TogglePause()
    {
        if (_pause.IsPaused) { _pause.Resume(); IsPaused = false; }
        else { _pause.Pause(); IsPaused = true; }
    }

    /// <summary>
    /// The gate is reopened along with cancelling, so a paused run is not left held at the gate.
    /// </summary>
    [RelayCommand] private void Cancel() { _pause.Resume(); _cts?.Cancel(); }

    [RelayCommand]
    private void Back()
    {
        _cts?.Cancel();
        _pause.Resume();
        // Navigation doesn't wait. The source is disposed once the cancelled run has let go of it.
        _ = (_run ?? Task.CompletedTask).ContinueWith(_ => _source.Dispose());
        _main.GoStart();
    }

    [RelayCommand]
    private void SearchImage()
    {
        // The device source is released before the written image file is opened and handed to a
        // new scan.
        _source.Dispose();
        var src = new ImageFileSource(TargetPath);
        _main.StartScan(src, new ScanOptions(), null,
            Loc.T("start.imageFile") + " · " + Fmt.Size(src.Length), "I.Image");
    }
}
