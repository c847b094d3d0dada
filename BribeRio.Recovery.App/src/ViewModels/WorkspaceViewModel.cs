/*
 * Drives one scan-and-recover workspace: it starts a scan engine on a background thread, collects
 * what the engine reports, and turns it into the map, category counters, folder tree, filtered
 * file list, and the selection and export bar. Engine callbacks arrive through the nested
 * Listener, which writes map data directly but queues every change to bound collections; a 100 ms
 * dispatcher timer drains that queue on the UI thread. Filtering and tree building are lazy:
 * changes only set dirty flags, and the timer or a tab switch does the actual work. Export and
 * session saving pause a running scan for their duration and resume it afterwards. Dispose cancels
 * both background tasks and closes the source only after both have finished.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Recovery.App.Controls;
using BribeRio.Recovery.Core;
using BribeRio.Recovery.Core.Export;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Scanning;
using BribeRio.Recovery.Core.Sessions;
using Win32 = Microsoft.Win32;

namespace BribeRio.Recovery.App.ViewModels;

public sealed partial class WorkspaceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Owner of the app-wide settings, dialogs and navigation that this workspace calls back into.
    /// </summary>
    private readonly MainViewModel _main;
    private readonly ScanOptions _options;
    /// <summary>
    /// Saved state from an earlier session, or null for a fresh scan; it is handed to the engine
    /// and also read when saving a new session.
    /// </summary>
    private readonly ScanResumeState? _resume;
    private readonly ScanEngine _engine;
    /// <summary>
    /// Cancels the scan run only; an export has its own token source in _exportCts.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    // The engine run and an export read Source; Dispose closes it once both have ended.
    private Task _engineRun = Task.CompletedTask, _exportRun = Task.CompletedTask;
    /// <summary>
    /// Work posted from engine threads, run in order by Pump on the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> _ui = new();
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// Every item the engine reported, deleted or existing, in arrival order; _byId indexes the
    /// same view models by item id to skip duplicates and find items to refresh.
    /// </summary>
    private readonly List<ItemVm> _all = [];
    private readonly Dictionary<long, ItemVm> _byId = [];
    /// <summary>
    /// Keys of folder nodes that were expanded before the last rebuild, so a rebuilt tree keeps
    /// what the user opened.
    /// </summary>
    private readonly HashSet<string> _expanded = [];
    /// <summary>
    /// Replaced as a whole by the listener on every report, so reading .Value gets one consistent
    /// snapshot without locking.
    /// </summary>
    private StrongBox<ScanProgressInfo> _lastProgress = new();
    private ScanPhase _phase;
    private string _phaseDetail = "";
    private DateTime _lastTreeBuild = DateTime.MinValue;
    private bool _filterDirty, _treeDirty;
    /// <summary>
    /// Done count at the last rate sample; with _rateWatch and _rate it yields a smoothed
    /// processing rate for the ETA.
    /// </summary>
    private long _rateDone;
    private readonly Stopwatch _rateWatch = Stopwatch.StartNew();
    private double _rate;
    private string _sortKey = "folder";
    private bool _sortDescending;
    /// <summary>
    /// Read errors as flat pairs: offset at even positions, length at the following odd one;
    /// guarded by locking the list itself.
    /// </summary>
    private readonly List<long> _readErrors = [];

    public DiskMapModel Map { get; } = new();
    public ObservableCollection<CategoryVm> Categories { get; } = [];
    public ObservableCollection<ItemVm> Latest { get; } = [];
    public ObservableCollection<FolderNodeVm> Folders { get; } = [];
    public ObservableCollection<FilterOptionVm> TypeFilters { get; } = [];
    public ObservableCollection<FilterOptionVm> StateFilters { get; } = [];
    public ObservableCollection<FilterOptionVm> OriginFilters { get; } = [];
    public ObservableCollection<MapVolume> Volumes { get; } = [];

    [ObservableProperty] private bool _isMapTab = true;
    [ObservableProperty] private bool _isFilesTab;
    [ObservableProperty] private string _phaseText = "";
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private bool _isFinished;
    [ObservableProperty] private bool _showDoneBanner;
    [ObservableProperty] private string _doneBannerText = "";
    [ObservableProperty] private string? _problemText;
    [ObservableProperty] private int _totalFound;
    [ObservableProperty] private int _goodCount;
    [ObservableProperty] private RecoveredItem? _mapHighlight;
    [ObservableProperty] private string _hoverText = "";
    [ObservableProperty] private List<ItemVm> _filtered = [];
    [ObservableProperty] private string _countText = "";

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private int _sizeFilter;
    [ObservableProperty] private bool _showExisting;
    [ObservableProperty] private bool _hasRange;
    [ObservableProperty] private string _rangeText = "";
    [ObservableProperty] private ItemVm? _selectedItem;

    [ObservableProperty] private string _selectionText = "";
    [ObservableProperty] private bool _hasChecked;
    [ObservableProperty] private string _targetFolder = "";
    [ObservableProperty] private string _targetText = "";
    [ObservableProperty] private string _targetState = "ok";
    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private double _exportProgress;
    [ObservableProperty] private string _exportText = "";

    /// <summary>
    /// Byte range picked on the map, treated as half-open [Start, End); null when no range filter
    /// is active.
    /// </summary>
    private (long Start, long End)? _range;
    /// <summary>
    /// Folder node currently selected in the tree; null until the first tree build, which then
    /// defaults it to the All node.
    /// </summary>
    private FolderNodeVm? _folder;
    /// <summary>
    /// Result of the last target-folder check; null means Recover stays disabled.
    /// </summary>
    private TargetCheck? _targetCheck;
    private CancellationTokenSource? _exportCts;

    public WorkspaceViewModel(
        MainViewModel main,
        IBlockSource source,
        ScanOptions options,
        ScanResumeState? resume,
        string sourceMeta,
        string icon)
    {
        _main = main;
        Source = source;
        _options = options;
        _resume = resume;
        SourceMeta = sourceMeta;
        SourceIcon = icon;

        // Sizes the map to the whole source before the engine can report any region.
        Map.Reset(source.Length);

        _engine = new ScanEngine(source, options, new Listener(this), resume);
        Preview = new PreviewViewModel(source);

        // One counter per category, in enum order; AddItems indexes this list by the category's
        // integer value, so that position has to match.
        foreach (FileCategory c in Enum.GetValues<FileCategory>())
            Categories.Add(new CategoryVm { Category = c });

        // Same enum order as Categories; ApplyFilter indexes TypeFilters by the category's integer
        // value.
        foreach (FileCategory c in Enum.GetValues<FileCategory>())
            TypeFilters.Add(new FilterOptionVm(c.ToString(), "cat." + c, MarkFilterDirty));
        StateFilters.Add(new FilterOptionVm("good", "state.good", MarkFilterDirty, "ok"));
        StateFilters.Add(new FilterOptionVm("partial", "state.partial", MarkFilterDirty, "warn"));
        StateFilters.Add(new FilterOptionVm("damaged", "state.damaged", MarkFilterDirty, "alert"));
        StateFilters.Add(new FilterOptionVm("unchecked", "state.unchecked", MarkFilterDirty, "gray"));
        OriginFilters.Add(new FilterOptionVm("FileSystem", "origin.FileSystem", MarkFilterDirty));
        OriginFilters.Add(new FilterOptionVm("DeepScan", "origin.DeepScan", MarkFilterDirty));

        // Writes the backing field directly, so no change notification or target check fires yet;
        // the check runs at the end of the constructor.
        _targetFolder = DefaultTarget();

        // Background priority lets input and rendering go first; each tick drains posted work and
        // refreshes progress.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Pump();
        _timer.Start();

        // Unsubscribed in Dispose; otherwise the shared Loc instance would keep this workspace
        // alive.
        Loc.Instance.LanguageChanged += OnLanguageChanged;
        UpdateTargetCheck();
    }

    public IBlockSource Source { get; }
    public string SourceTitle => Source.DisplayName;
    public string SourceMeta { get; }
    public string SourceIcon { get; }
    public PreviewViewModel Preview { get; }

    public void Run()
    {
        // The engine runs on the thread pool; the continuation posts OnScanEnded whether the run
        // completed, was cancelled or faulted, and _engineRun is kept so Dispose can wait for it.
        IsRunning = true;
        (_engineRun = Task.Run(() => _engine.Run(_cts.Token))).ContinueWith(_ => Post(OnScanEnded));
    }

    // ---------- thread → UI ----------

    private void Post(Action a) => _ui.Enqueue(a);

    /// <summary>
    /// Runs on each timer tick: executes up to 400 queued actions, leaving the rest for the next
    /// tick so one burst of results cannot block the UI, then refreshes progress and any dirty list
    /// or tree.
    /// </summary>
    private void Pump()
    {
        int budget = 400;
        while (budget-- > 0 && _ui.TryDequeue(out var a))
            a();

        UpdateProgressText();

        if (_filterDirty)
            ApplyFilter();
        // Tree rebuilds walk all items, so they wait until the tree is visible or the scan is
        // over, and happen at most once every 1.5 seconds.
        if (_treeDirty && (IsFilesTab || IsFinished) &&
            (DateTime.UtcNow - _lastTreeBuild).TotalSeconds > 1.5)
            BuildTree();
    }

    /// <summary>
    /// Called through the queue when the engine enters a new phase; the rate is reset because done
    /// counts of different phases are not comparable.
    /// </summary>
    private void SetPhase(ScanPhase phase, string detail)
    {
        _phase = phase;
        _phaseDetail = detail;
        _rateDone = 0;
        _rate = 0;
        _rateWatch.Restart();
        UpdateProgressText();
    }

    // ---------- progress panel ----------

    private void UpdateProgressText()
    {
        string phase = Loc.T("phase." + _phase);
        if (_phaseDetail.Length > 0)
            phase += " · " + _phaseDetail;
        if (IsPaused)
            phase = Loc.T("phase.paused") + " · " + phase;
        PhaseText = phase;

        ScanProgressInfo p = _lastProgress.Value;
        // A stored report from a previous phase is ignored, so a phase change does not show the
        // old phase's numbers while waiting for its first report.
        if (!IsRunning || p.Total <= 0 || p.Phase != _phase)
        {
            ProgressText = "";
            Progress = IsFinished ? 1 : 0;
            return;
        }

        double fraction = Math.Clamp(p.Done / (double)p.Total, 0, 1);
        Progress = fraction;

        // The rate is sampled at most about once a second and smoothed: with an old rate of 100
        // and a new sample of 200 per second, the rate becomes 100·0.7 + 200·0.3 = 130.
        double elapsed = _rateWatch.Elapsed.TotalSeconds;
        if (elapsed > 1)
        {
            double inst = (p.Done - _rateDone) / elapsed;
            _rate = _rate <= 0 ? inst : _rate * 0.7 + inst * 0.3;
            _rateDone = p.Done;
            _rateWatch.Restart();
        }

        string pct = (fraction * 100).ToString("0", Loc.Instance.Culture);
        // ETA is remaining work divided by the smoothed rate: Total 1000, Done 400 and rate 50
        // give 12 seconds.
        if (_phase == ScanPhase.DeepScan && p.BytesPerSecond > 0 && _rate > 0)
        {
            TimeSpan eta = TimeSpan.FromSeconds((p.Total - p.Done) / _rate);
            ProgressText = Loc.F("progress.speed", pct,
                Fmt.Size((long)p.BytesPerSecond), Fmt.Duration(eta));
        }
        else if (_phase is ScanPhase.CheckingFiles or ScanPhase.ReadingFileSystem)
        {
            ProgressText = Loc.F("progress.items", Fmt.Number(p.Done), Fmt.Number(p.Total));
        }
        else
        {
            ProgressText = Loc.F("progress.percent", pct);
        }
    }

    // ---------- engine end ----------

    private void OnScanEnded()
    {
        // Runs on the UI thread after the engine task ends, whatever its outcome.
        IsRunning = false;
        IsPaused = false;
        IsFinished = true;
        // A head offset of -1 clears the scan-position marker on the map.
        Map.HeadOffset = -1;
        Map.Touch();

        // A cancelled scan keeps its Cancelled phase text instead of being shown as finished.
        if (_phase != ScanPhase.Cancelled)
            _phase = ScanPhase.Finished;
        UpdateProgressText();
        Progress = 1;

        if (_engine.Problems.Where(p => p.StartsWith("BITLOCKER", StringComparison.Ordinal)).ToList() is { Count: > 0 })
            ProblemText = Loc.T("found.problems.BITLOCKER");

        DoneBannerText = Loc.F("found.doneBanner", Fmt.Number(TotalFound), Fmt.Number(GoodCount));
        ShowDoneBanner = true;

        // Forces an immediate rebuild and refilter, bypassing the 1.5 second throttle in Pump.
        _treeDirty = true;
        BuildTree();
        ApplyFilter();
    }

    [RelayCommand]
    private void TogglePause()
    {
        if (!IsRunning)
            return;
        // The engine's pause object is the source of truth; IsPaused only mirrors it for the UI.
        if (_engine.Pause.IsPaused)
        {
            _engine.Pause.Resume();
            IsPaused = false;
        }
        else
        {
            _engine.Pause.Pause();
            IsPaused = true;
        }
        UpdateProgressText();
    }

    [RelayCommand]
    private void CancelScan()
    {
        // The pause is lifted before cancelling, so the scan is not left held in the paused state
        // when the token fires.
        _engine.Pause.Resume();
        _cts.Cancel();
    }

    [RelayCommand]
    private async Task Back()
    {
        // Leaving while the scan runs needs confirmation; a finished scan leaves at once.
        if (IsRunning && !await _main.ConfirmAsync(Loc.T("ws.confirmLeave")))
            return;
        _main.GoStart();
    }

    [RelayCommand]
    private void ShowMap()
    {
        IsMapTab = true;
        IsFilesTab = false;
    }

    [RelayCommand]
    private void ShowFiles()
    {
        IsMapTab = false;
        IsFilesTab = true;
        ShowDoneBanner = false;
        // The tree may have been skipped by Pump while this tab was hidden, so it is rebuilt now
        // if stale.
        if (_treeDirty)
            BuildTree();
        ApplyFilter();
    }

    // ---------- incoming data ----------

    private void AddItems(IReadOnlyList<RecoveredItem> items)
    {
        // Runs on the UI thread via the queue; items already known by id are skipped, so a
        // repeated report does not double the counters.
        foreach (RecoveredItem it in items)
        {
            if (_byId.ContainsKey(it.Id))
                continue;
            var vm = new ItemVm(it, OnCheckedChanged);
            _all.Add(vm);
            _byId[it.Id] = vm;

            // Existing files are stored for the "show existing" option but count toward no totals,
            // categories or the latest list.
            if (!it.IsDeleted)
                continue;
            TotalFound++;
            if (vm.StateKey is "good" or "verified")
                GoodCount++;
            Categories[(int)it.Category].Count++;

            // Latest holds at most 12 items, newest first: the oldest is dropped before the new
            // one is inserted at the top.
            if (Latest.Count >= 12)
                Latest.RemoveAt(Latest.Count - 1);
            Latest.Insert(0, vm);
        }

        // Fractions are relative to the largest category, which gets 1.0; the floor of 1 avoids
        // dividing by zero while all counts are zero.
        int max = Math.Max(1, Categories.Max(c => c.Count));
        foreach (CategoryVm c in Categories)
            c.Fraction = c.Count / (double)max;

        _treeDirty = true;
        _filterDirty = true;
    }

    private void UpdateItems(IReadOnlyList<RecoveredItem> items)
    {
        // Recounted over all items because an update can move an item into or out of the good
        // states.
        GoodCount = _all.Count(v => v.Item.IsDeleted && v.StateKey is "good" or "verified");
        foreach (RecoveredItem it in items)
            if (_byId.TryGetValue(it.Id, out ItemVm? vm))
                vm.Refresh();
        // The preview details are refreshed only when the selected item is among the updated ones.
        if (SelectedItem != null && items.Any(i => i.Id == SelectedItem.Item.Id))
            Preview.RefreshDetails();

        _filterDirty = true;
        _treeDirty = true;
    }

    /// <summary>
    /// Without a hovered item the map highlight falls back to the current selection.
    /// </summary>
    public void HoverLatest(ItemVm? item) => MapHighlight = item?.Item ?? SelectedItem?.Item;

    public void OnMapHover(MapRangeEventArgs? e)
    {
        if (e == null)
        {
            HoverText = "";
            return;
        }
        // Counts only deleted items whose data lies in the hovered range, using the same overlap
        // rule as the range filter.
        int n = _all.Count(v => v.Item.IsDeleted && Overlaps(v.Item, e.Start, e.End));
        HoverText = Loc.F("map.hover", Fmt.Size(e.Start), Fmt.Size(e.End), Fmt.Number(n));
    }

    public void OnMapClick(MapRangeEventArgs e)
    {
        _range = (e.Start, e.End);
        HasRange = true;
        RangeText = Loc.F("files.range", Fmt.Size(e.Start), Fmt.Size(e.End));
        // Switching tabs applies the new range at once, so Filtered is current when its first
        // entry is selected.
        ShowFiles();
        if (Filtered.FirstOrDefault() is { } first)
            SelectedItem = first;
    }

    [RelayCommand]
    private void ClearRange()
    {
        _range = null;
        HasRange = false;
        MarkFilterDirty();
    }

    /// <summary>
    /// True when any non-sparse extent overlaps the half-open range: an extent 100–200 overlaps
    /// range 150–300 but not 200–300. Items without extents are placed by their metadata offset
    /// instead.
    /// </summary>
    private static bool Overlaps(RecoveredItem i, long start, long end)
    {
        foreach (Extent e in i.Extents)
            if (!e.IsSparse && e.Offset < end && e.End > start)
                return true;
        return i.Extents.Length == 0 && i.MetadataOffset >= start && i.MetadataOffset < end;
    }

    // ---------- filters ----------

    private void MarkFilterDirty() => _filterDirty = true;

    private void OnFolderSelected(FolderNodeVm node)
    {
        _folder = node;
        MarkFilterDirty();
    }

    /// <summary>
    /// Folds item states into the four state filter keys; any state not listed counts as unchecked.
    /// </summary>
    private static string StateGroup(ItemVm v) => v.StateKey switch
    {
        "good" or "verified" => "good",
        "partial" => "partial",
        "damaged" or "overwritten" => "damaged",
        _ => "unchecked",
    };

    /// <summary>
    /// Builds Filtered in two stages: search, folder, range, size and existing-file rules make the
    /// matching set, and the type, state and origin checkboxes then pick what is shown from it.
    /// </summary>
    private void ApplyFilter()
    {
        _filterDirty = false;

        var types = TypeFilters.Where(f => f.IsChecked).Select(f => f.Key).ToHashSet();
        var states = StateFilters.Where(f => f.IsChecked).Select(f => f.Key).ToHashSet();
        var origins = OriginFilters.Where(f => f.IsChecked).Select(f => f.Key).ToHashSet();

        // Size option index to minimum byte count: 1 is 10 KiB (10240), 2 is 1 MiB, 3 is 100 MiB;
        // any other value disables the size filter.
        long minSize = SizeFilter switch
        {
            1 => 10 << 10,
            2 => 1 << 20,
            3 => 100 << 20,
            _ => 0,
        };

        string search = SearchText.Trim();
        IEnumerable<ItemVm> q = _all;
        if (!ShowExisting)
            q = q.Where(v => v.Item.IsDeleted);
        if (_folder != null)
            q = q.Where(v => _folder.Matches(v.Item));
        if (search.Length > 0)
            q = q.Where(v => v.Name.Contains(search, StringComparison.OrdinalIgnoreCase));
        if (_range is { } r)
            q = q.Where(v => Overlaps(v.Item, r.Start, r.End));
        if (minSize > 0)
            q = q.Where(v => v.Size >= minSize);

        var matching = q.ToList();

        // Option counts come from the matching set before checkboxes apply, so an unchecked option
        // still shows how many items it would add.
        foreach (FilterOptionVm f in TypeFilters)
            f.Count = 0;
        foreach (FilterOptionVm f in StateFilters)
            f.Count = 0;
        foreach (FilterOptionVm f in OriginFilters)
            f.Count = 0;
        foreach (ItemVm v in matching)
        {
            // Type and origin options are looked up by the enum's integer value, so their list
            // positions have to match those values.
            TypeFilters[(int)v.Category].Count++;
            StateFilters.First(f => f.Key == StateGroup(v)).Count++;
            OriginFilters[(int)v.Item.Origin].Count++;
        }

        IEnumerable<ItemVm> shown = matching
            .Where(v => types.Contains(v.Category.ToString()) &&
                        states.Contains(StateGroup(v)) &&
                        origins.Contains(v.Item.Origin.ToString()));
        shown = Sort(shown);
        // A new list instance is assigned so the property raises a change notification.
        Filtered = shown.ToList();

        CountText = Loc.F("files.count", Fmt.Number(Filtered.Count));
    }

    /// <summary>
    /// Clicking the current column flips the direction; a new column starts ascending, except size
    /// and modified, which start with the largest or newest first.
    /// </summary>
    public void SortBy(string key)
    {
        if (_sortKey == key)
            _sortDescending = !_sortDescending;
        else
        {
            _sortKey = key;
            _sortDescending = key is "size" or "modified";
        }
        ApplyFilter();
    }

    private IEnumerable<ItemVm> Sort(IEnumerable<ItemVm> q)
    {
        IOrderedEnumerable<ItemVm> o = _sortKey switch
        {
            "name" => q.OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase),
            "size" => q.OrderBy(v => v.Size),
            "modified" => q.OrderBy(v => v.Modified ?? DateTime.MinValue),
            "state" => q.OrderBy(v => v.StateKey),
            "origin" => q.OrderBy(v => v.Item.Origin),
            _ => q.OrderBy(v => v.Item.Origin)
                  .ThenBy(v => v.Item.VolumeIndex)
                  .ThenBy(v => v.Item.Folder, StringComparer.CurrentCultureIgnoreCase)
                  .ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase),
        };
        // Descending is the ascending order reversed, including the tie-breaks of the folder
        // order.
        return _sortDescending ? o.Reverse() : o;
    }

    /// <summary>
    /// Rebuilds the whole tree from _all: an All node, one node per volume with its folder
    /// hierarchy, and a deep-scan node grouped by extension. Expand state and the selected folder
    /// are carried over by node key.
    /// </summary>
    private void BuildTree()
    {
        _treeDirty = false;
        _lastTreeBuild = DateTime.UtcNow;

        // Records the expand state of the current nodes before they are thrown away.
        foreach (FolderNodeVm n in Flatten(Folders))
        {
            if (n.IsExpanded)
                _expanded.Add(n.Key);
            else
                _expanded.Remove(n.Key);
        }
        string? selectedKey = _folder?.Key;

        var all = new FolderNodeVm(FolderKind.All, "", -1, "", OnFolderSelected);
        var roots = new List<FolderNodeVm> { all };

        var byVolume = new Dictionary<int, FolderNodeVm>();
        FolderNodeVm? deep = null;

        foreach (ItemVm v in _all)
        {
            RecoveredItem it = v.Item;
            // Uses the same existing-file rule as the list, so node counts match what the files
            // list can show.
            if (!ShowExisting && !it.IsDeleted)
                continue;

            all.Count++;

            if (it.Origin == ItemOrigin.DeepScan)
            {
                deep ??= new FolderNodeVm(FolderKind.Deep, "", -1, "", OnFolderSelected);
                deep.Count++;

                string ext = it.Extension;
                if (!deep.ByName.TryGetValue(ext, out FolderNodeVm? t))
                {
                    // Deep-scan items have no folder, so they are grouped by file extension under
                    // the deep node; these children are added in first-seen order here, which is
                    // why Finalize leaves the deep node's children unsorted.
                    t = new FolderNodeVm(FolderKind.DeepType, ext.ToUpperInvariant(), -1, ext, OnFolderSelected);
                    deep.ByName[ext] = t;
                    deep.Children.Add(t);
                }
                t.Count++;
                continue;
            }

            if (!byVolume.TryGetValue(it.VolumeIndex, out FolderNodeVm? volume))
            {
                volume = new FolderNodeVm(FolderKind.Volume, it.VolumeName, it.VolumeIndex, "", OnFolderSelected);
                byVolume[it.VolumeIndex] = volume;
            }
            volume.Count++;

            // Folders starting with an ellipsis are collected into one Unknown node per volume
            // instead of a real path.
            if (it.Folder.StartsWith('…'))
            {
                // The leading control character keeps this key apart from the plain folder names
                // stored in the same dictionary.
                if (!volume.ByName.TryGetValue("\u0001unknown", out FolderNodeVm? unknown))
                {
                    unknown = new FolderNodeVm(FolderKind.Unknown, "", it.VolumeIndex, "…", OnFolderSelected);
                    volume.ByName["\u0001unknown"] = unknown;
                }
                unknown.Count++;
                continue;
            }

            FolderNodeVm node = volume;
            string current = "";
            // Every folder on the path gets the item counted, so a count includes subfolders: an
            // item in "a/b" adds one to "a" and to "a/b". The key "current" is the path so far.
            foreach (string part in it.Folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                current = current.Length == 0 ? part : current + "/" + part;
                if (!node.ByName.TryGetValue(part, out FolderNodeVm? child))
                {
                    child = new FolderNodeVm(FolderKind.Folder, part, it.VolumeIndex, current, OnFolderSelected);
                    node.ByName[part] = child;
                }
                child.Count++;
                node = child;
            }
        }

        // Volumes are ordered by index, and the deep-scan node comes after all volumes.
        foreach (FolderNodeVm volume in byVolume.OrderBy(k => k.Key).Select(k => k.Value))
            roots.Add(volume);
        if (deep != null)
            roots.Add(deep);

        foreach (FolderNodeVm root in roots)
            Finalize(root);

        Folders.Clear();
        foreach (FolderNodeVm root in roots)
            Folders.Add(root);

        // The previously selected folder is found again by key; if it no longer exists the All
        // node is selected.
        FolderNodeVm selected = selectedKey != null ? Flatten(Folders).FirstOrDefault(n => n.Key == selectedKey) ?? all : all;
        _folder = selected;
        selected.IsSelected = true;
    }

    /// <summary>
    /// Sorts each node's children by name with the Unknown node last, then recurses and sets expand
    /// state.
    /// </summary>
    private void Finalize(FolderNodeVm n)
    {
        if (n.Kind != FolderKind.Deep)
            foreach (FolderNodeVm c in n.ByName.Values.OrderBy(c => c.Kind == FolderKind.Unknown).ThenBy(c => c.RawName, StringComparer.CurrentCultureIgnoreCase))
                n.Children.Add(c);
        foreach (FolderNodeVm c in n.Children)
            Finalize(c);
        // Keep a remembered expand state; otherwise expand volumes and the deep-scan node.
        n.IsExpanded = _expanded.Contains(n.Key) || n.Kind is FolderKind.Volume or FolderKind.Deep;
    }

    /// <summary>
    /// Depth-first, parent before children, over the whole tree.
    /// </summary>
    private static IEnumerable<FolderNodeVm> Flatten(IEnumerable<FolderNodeVm> nodes)
    {
        foreach (FolderNodeVm n in nodes)
        {
            yield return n;
            foreach (FolderNodeVm c in Flatten(n.Children))
                yield return c;
        }
    }

    // ---------- checks & target ----------

    private void OnCheckedChanged(ItemVm _) => UpdateSelection();

    /// <summary>
    /// Recomputes the checked count and size from all items, including ones hidden by the current
    /// filter, then rechecks the target since the required space depends on that size.
    /// </summary>
    private void UpdateSelection()
    {
        var checkedItems = _all.Where(v => v.IsChecked).ToList();
        HasChecked = checkedItems.Count > 0;
        SelectionText = HasChecked
            ? Loc.F("bar.selected", Fmt.Number(checkedItems.Count), Fmt.Size(checkedItems.Sum(v => v.Size)))
            : Loc.T("bar.none");
        UpdateTargetCheck();
        RecoverCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void CheckAllVisible()
    {
        // Checks only what the current filter shows; CheckNone below clears every item, hidden
        // ones included.
        foreach (ItemVm v in Filtered)
            v.IsChecked = true;
        UpdateSelection();
    }

    [RelayCommand]
    private void CheckNone()
    {
        foreach (ItemVm v in _all)
            v.IsChecked = false;
        UpdateSelection();
    }

    /// <summary>
    /// Uses the last chosen folder when it still exists, else the user's Documents folder.
    /// </summary>
    private string DefaultTarget()
    {
        string last = _main.Settings.LastTarget;
        if (last.Length > 0 && Directory.Exists(last))
            return last;
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    [RelayCommand]
    private void ChooseTarget()
    {
        var dlg = new Win32.OpenFolderDialog
        {
            Title = Loc.T("export.folderPick"),
            InitialDirectory = TargetFolder,
        };
        if (dlg.ShowDialog() != true)
            return;
        TargetFolder = dlg.FolderName;
        // The chosen folder is saved to settings so the next workspace starts with it.
        _main.Settings.LastTarget = TargetFolder;
        _main.Settings.Save();
        UpdateTargetCheck();
    }

    internal void SetTargetForScreenshot(string folder)
    {
        TargetFolder = folder;
        UpdateTargetCheck();
    }

    /// <summary>
    /// The required size passed to the guard is the total size of all checked items; Blocks decides
    /// whether Recover can run.
    /// </summary>
    private void UpdateTargetCheck()
    {
        long size = _all.Where(v => v.IsChecked).Sum(v => v.Size);
        _targetCheck = TargetGuard.Check(TargetFolder, Source, size);

        TargetText = _targetCheck.Verdict switch
        {
            TargetVerdict.Ok => Loc.F("target.Ok", _targetCheck.FreeBytes is long free ? Fmt.Size(free) : "?"),
            TargetVerdict.NotEnoughSpace => Loc.F("target.NotEnoughSpace",
                Fmt.Size(_targetCheck.RequiredBytes), Fmt.Size(_targetCheck.FreeBytes ?? 0)),
            var v => Loc.T("target." + v),
        };
        // Blocking results show as alert, Ok as ok, and any other non-blocking verdict as warn.
        TargetState = _targetCheck.Blocks ? "alert" : _targetCheck.Verdict == TargetVerdict.Ok ? "ok" : "warn";

        RecoverCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Recover needs checked items, no export already running, and a target check that does not
    /// block.
    /// </summary>
    private bool CanRecover() => HasChecked && !IsExporting && _targetCheck is { Blocks: false };

    [RelayCommand(CanExecute = nameof(CanRecover))]
    private async Task Recover()
    {
        // Items are sorted by their first disk offset before export.
        var items = _all.Where(v => v.IsChecked)
            .Select(v => v.Item)
            .OrderBy(i => i.FirstOffset)
            .ToList();
        if (items.Count == 0)
            return;

        // Only a scan that is actually running gets paused here, so an already paused scan is not
        // resumed afterwards.
        bool wasRunning = IsRunning && !IsPaused;
        if (wasRunning)
            TogglePause();

        IsExporting = true;
        RecoverCommand.NotifyCanExecuteChanged();
        _exportCts = new CancellationTokenSource();

        // Progress is created on the UI thread, so its callback updates the bound properties
        // there.
        var progress = new Progress<ExportProgress>(p =>
        {
            ExportProgress = p.BytesTotal > 0 ? p.BytesDone / (double)p.BytesTotal : 0;
            ExportText = Loc.F("export.progress", Fmt.Number(p.FilesDone), Fmt.Number(p.FilesTotal), p.CurrentName);
        });

        var options = new ExportOptions
        {
            TargetFolder = TargetFolder,
            RunFolderName = Loc.F("export.runFolder", DateTime.Now.ToString("yyyy-MM-dd HH-mm")),
            FolderName = s => s == "$deep" ? Loc.T("files.deep") : s,
            Texts = Loc.Instance.IsGerman ? ReportTexts.German : ReportTexts.English,
            SourceName = SourceTitle + " · " + SourceMeta,
        };

        try
        {
            var export = Task.Run(() =>
                new RecoveryExporter().Export(Source, items, options, progress, _exportCts.Token));
            // Stored so Dispose waits for the export before closing the source it reads.
            _exportRun = export;
            ExportSummary summary = await export;
            _main.ShowDone(summary);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ProblemText = ex.Message;
        }
        finally
        {
            IsExporting = false;
            // Resumes only if the scan is still paused, so a user who resumed during the export is
            // not toggled back to paused.
            if (wasRunning && IsPaused)
                TogglePause();
            RecoverCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void CancelExport() => _exportCts?.Cancel();

    [RelayCommand]
    private async Task SaveSession()
    {
        // The suggested file name is the source name with invalid characters replaced, a timestamp
        // and the session extension.
        var dlg = new Win32.SaveFileDialog
        {
            Filter = Loc.T("start.filterSessions") + "|*" + SessionStore.Extension,
            FileName = $"{SessionTitle()} {DateTime.Now:yyyy-MM-dd HH-mm}{SessionStore.Extension}",
        };
        if (dlg.ShowDialog() != true)
            return;

        // If running, briefly pause so the item list/bitmap don't change during serialisation.
        bool wasRunning = IsRunning && !IsPaused;
        if (wasRunning)
            TogglePause();
        // After pausing, the short wait and a manual Pump drain results the engine had already
        // posted, so the saved item list is as complete as possible.
        await Task.Delay(300);

        Pump();

        // A sub-source is saved with its parent's kind; the done flags and deep-scan position let
        // a loaded session resume where this scan stopped.
        var data = new SessionData
        {
            SourceKind = Source is SubSource s ? s.Parent.Kind : Source.Kind,
            SourceIdentity = Source.Identity,
            SourceName = SourceTitle,
            SourceLength = Source.Length,
            QuickScan = _options.QuickScan,
            DeepScan = _options.DeepScan,
            DeepScanFreeSpaceOnly = _options.DeepScanFreeSpaceOnly,
            IncludeExistingFiles = _options.IncludeExistingFiles,
            DeepScanTypes = [.. _options.DeepScanTypes],
            QuickScanDone = _resume?.QuickScanDone == true || _engine.QuickScanDone,
            CheckDone = _engine.CheckDone,
            DeepScanDone = _engine.DeepScanDone,
            DeepScanOffset = _engine.DeepScanPosition,
            Items = _all.Select(v => SessionItem.From(v.Item)).ToList(),
        };
        // Rebuilds offset/length pairs from the flat list; the i + 1 bound skips any unpaired
        // trailing value.
        lock (_readErrors)
            for (int i = 0; i + 1 < _readErrors.Count; i += 2)
                data.ReadErrors.Add([_readErrors[i], _readErrors[i + 1]]);

        try
        {
            // Fingerprinting and writing read the source and disk, so both run off the UI thread.
            data.Fingerprint = await Task.Run(() => SessionStore.Fingerprint(Source));
            await Task.Run(() => SessionStore.Save(dlg.FileName, data));
            _main.ShowToast(Loc.F("ws.sessionSaved", Path.GetFileName(dlg.FileName)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ProblemText = ex.Message;
        }

        // Resumes only a scan this method paused, and only if it is still paused.
        if (wasRunning && IsPaused)
            TogglePause();
    }

    /// <summary>
    /// Makes the source name usable as a file name by replacing each invalid file-name character
    /// with an underscore.
    /// </summary>
    private string SessionTitle()
    {
        string name = SourceTitle;
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    // ---------- events ----------

    private void OnLanguageChanged()
    {
        // Re-renders every localized text already on screen, since the texts were formatted when
        // created.
        foreach (ItemVm v in _all)
            v.Refresh();
        foreach (CategoryVm c in Categories)
            c.Refresh();
        foreach (FilterOptionVm f in TypeFilters.Concat(StateFilters).Concat(OriginFilters))
            f.Refresh();
        foreach (FolderNodeVm n in Flatten(Folders))
            n.RefreshName();
        UpdateProgressText();
        UpdateSelection();
        if (IsFinished)
            DoneBannerText = Loc.F("found.doneBanner", Fmt.Number(TotalFound), Fmt.Number(GoodCount));
        CountText = Loc.F("files.count", Fmt.Number(Filtered.Count));
        Preview.RefreshDetails();
    }

    partial void OnSearchTextChanged(string value) => MarkFilterDirty();
    partial void OnSizeFilterChanged(int value) => MarkFilterDirty();
    /// <summary>
    /// The tree's node counts depend on this option too, so the tree is marked stale as well as the
    /// list.
    /// </summary>
    partial void OnShowExistingChanged(bool value)
    {
        _treeDirty = true;
        MarkFilterDirty();
    }

    partial void OnSelectedItemChanged(ItemVm? value)
    {
        MapHighlight = value?.Item;
        // The preview loads in the background; its task is not awaited.
        _ = Preview.LoadAsync(value?.Item);
    }

    public void Dispose()
    {
        // The timer stops first so no further queued work runs against a closing workspace.
        _timer.Stop();
        Loc.Instance.LanguageChanged -= OnLanguageChanged;
        // Lifts a pause before cancelling, so a paused scan is not left held while it is
        // cancelled.
        _engine.Pause.Resume();
        _cts.Cancel();
        _exportCts?.Cancel();
        // Close once the engine and an export have let go of the source.
        Task.WhenAll(_engineRun, _exportRun).ContinueWith(_ => Source.Dispose());
    }

    // The engine calls from a background thread; list changes are posted to the UI thread.
    private sealed class Listener(WorkspaceViewModel vm) : IScanListener
    {
        /// <summary>
        /// Map data is written directly from the engine thread; the volume list is copied first and
        /// the bound collection is only changed on the UI thread.
        /// </summary>
        public void OnVolumes(IReadOnlyList<VolumeInfo> volumes)
        {
            vm.Map.SetVolumes(volumes);
            var copy = volumes.Select(v => new MapVolume(v.Offset, v.Length, v.DisplayName)).ToList();
            vm.Post(() =>
            {
                vm.Volumes.Clear();
                foreach (MapVolume v in copy)
                    vm.Volumes.Add(v);
            });
        }

        /// <summary>
        /// Phase changes are queued so they run in order with the items posted around them.
        /// </summary>
        public void OnPhase(ScanPhase phase, string detail) => vm.Post(() => vm.SetPhase(phase, detail));

        public void OnProgress(ScanProgressInfo progress)
        {
            // Stored without posting; the timer reads the latest value on each tick. Each report
            // gets its own box, so the timer never reads a mix of two reports.
            vm._lastProgress = new(progress);
            // The map head follows the engine's current read offset.
            vm.Map.HeadOffset = progress.CurrentOffset;
        }

        public void OnItemsFound(IReadOnlyList<RecoveredItem> items)
        {
            // Found items go onto the map at once, while the list and counters are updated later
            // through the queue.
            foreach (RecoveredItem i in items)
                vm.Map.AddItem(i, true);
            vm.Map.Touch();
            vm.Post(() => vm.AddItems(items));
        }

        public void OnItemsUpdated(IReadOnlyList<RecoveredItem> items) => vm.Post(() => vm.UpdateItems(items));

        public void OnMetadataRegions(IReadOnlyList<Extent> regions)
        {
            foreach (Extent e in regions)
                vm.Map.AddRange(vm.Map.Metadata, e.Offset, e.Length, false);
            vm.Map.Touch();
        }

        /// <summary>
        /// Marks a scanned region on the map; this only touches the map, not any bound collection.
        /// </summary>
        public void OnRegionScanned(long offset, long length) => vm.Map.AddRange(vm.Map.Scanned, offset, length, true);

        public void OnReadError(long offset, long length)
        {
            vm.Map.AddRange(vm.Map.Bad, offset, length, true);
            // Locked because SaveSession copies this list on the UI thread while the engine may
            // still report errors.
            lock (vm._readErrors)
            {
                vm._readErrors.Add(offset);
                vm._readErrors.Add(length);
            }
        }
    }
}
