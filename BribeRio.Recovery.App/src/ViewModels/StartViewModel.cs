/*
 * Backs the start page: it lists Windows disks as device rows with partition rows, split into
 * removable and internal, and keeps one selection, which is a device, a partition or an image file
 * path. Every selection change goes through Select, which clears the image path and the error and
 * then recomputes the summary texts and whether the commands can run. The scan and imaging
 * commands open a block source for the selection through OpenSelected and hand it to the main view
 * model. OpenSession instead rebuilds the source and a resume state from a saved session file.
 * Refresh recreates all rows, so it reapplies the old selection by a key built from values.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using BribeRio.Recovery.Core;
using BribeRio.Recovery.Core.Devices;
using BribeRio.Recovery.Core.Io;
using BribeRio.Recovery.Core.Scanning;
using BribeRio.Recovery.Core.Sessions;

namespace BribeRio.Recovery.App.ViewModels;

/// <summary>Page 1: data source picker plus scan options.</summary>
public sealed partial class StartViewModel : ObservableObject
{
    /// <summary>
    /// Owner that supplies the elevation state and takes over once a scan, an imaging run or a
    /// confirmation prompt is needed.
    /// </summary>
    private readonly MainViewModel _main;

    /// <summary>
    /// Path of an image file picked through OpenImage; it can only be in effect while no row is
    /// selected, because Select resets it to null.
    /// </summary>
    private string? _imagePath;

    /// <summary>
    /// Selected row: a DeviceRowVm, a PartitionRowVm, or null, in which case an image path may be
    /// the selection.
    /// </summary>
    private object? _selected;

    /// <summary>
    /// Devices that report Removable or sit on a USB or SD bus; all others go to Internal.
    /// </summary>
    public ObservableCollection<DeviceRowVm> Removable { get; } =
        new ObservableCollection<DeviceRowVm>();

    public ObservableCollection<DeviceRowVm> Internal { get; } =
        new ObservableCollection<DeviceRowVm>();

    /// <summary>
    /// Not stored here, so NotifyElevation must be called whenever the main view model's value
    /// changes, or bindings and NeedsElevation stay stale.
    /// </summary>
    public bool IsElevated => _main.IsElevated;

    internal void NotifyElevation()
    {
        OnPropertyChanged(nameof(IsElevated));
        UpdateSelectionText();
    }

    /// <summary>
    /// Computed from the list, so Refresh and LoadDemoDevices raise its change notice by hand after
    /// refilling Removable.
    /// </summary>
    public bool HasRemovable => Removable.Count > 0;

    [ObservableProperty]
    private string _selectionTitle = "";

    [ObservableProperty]
    private string _selectionMeta = "";

    [ObservableProperty]
    private bool _hasSelection;

    /// <summary>
    /// True only while a device or partition is selected without elevation; an image file never
    /// needs it.
    /// </summary>
    [ObservableProperty]
    private bool _needsElevation;

    [ObservableProperty]
    private string? _error;

    // Options
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartScanCommand))]
    private bool _quickScan = true;

    /// <summary>
    /// Both scan toggles re-query StartScanCommand, because CanStart needs at least one of them on.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartScanCommand))]
    private bool _deepScan = true;

    [ObservableProperty]
    private bool _freeOnly = true;

    [ObservableProperty]
    private bool _includeExisting;

    /// <summary>
    /// The four type toggles fill the deep scan type set in Options; with all four off the deep
    /// scan is switched off there even when DeepScan is checked.
    /// </summary>
    [ObservableProperty]
    private bool _typeJpeg = true;

    [ObservableProperty]
    private bool _typePng = true;

    [ObservableProperty]
    private bool _typePdf = true;

    [ObservableProperty]
    private bool _typeZip = true;

    public StartViewModel(MainViewModel main)
    {
        _main = main;
        // Rows hold language-bound texts that are computed once, so each device and partition row
        // is refreshed and the summary rebuilt when the language changes.
        Loc.Instance.LanguageChanged += () =>
        {
            // Re-derive the language-bound texts of every row.
            foreach (var d in Removable.Concat(Internal))
            {
                d.Refresh();
                foreach (var p in d.Partitions)
                {
                    p.Refresh();
                }
            }
            UpdateSelectionText();
        };
        Refresh();
    }

    /// <summary>
    /// Rebuilds both lists from a fresh enumeration, sorted by device number, and keeps the
    /// previous selection where a matching row still exists.
    /// </summary>
    [RelayCommand]
    public void Refresh()
    {
        List<DeviceInfo> devices;
        // Only these three exception kinds become empty lists; any other failure propagates to the
        // caller.
        try { devices = WindowsDevices.Enumerate(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Even under elevation this can fail without device read access (VM volumes).
            devices = new List<DeviceInfo>();
        }
        // The key is taken before clearing, because the old row objects are discarded and the
        // selection has to be matched against the new rows by value.
        var key = SelectedKey();
        Removable.Clear();
        Internal.Clear();
        foreach (var d in devices.OrderBy(d => d.Number))
        {
            var row = new DeviceRowVm { Info = d, Icon = IconFor(d) };
            // Partitions under 1 MiB (1,048,576 bytes) get no row; a 100 MiB EFI partition is
            // listed, one of 512 KiB is not.
            foreach (var p in d.Partitions.Where(p => p.Length >= 1024 * 1024))
            {
                row.Partitions.Add(new PartitionRowVm { Device = d, Part = p });
            }
            // Not-removable-but-plugged-in drives (portable USB HDDs report Fixed)
            // count as removable for users.
            if (d.Removable || d.Bus is BusKind.Usb or BusKind.Sd)
            {
                Removable.Add(row);
            }
            else
            {
                Internal.Add(row);
            }
        }
        OnPropertyChanged(nameof(HasRemovable));
        // A null key means nothing or only an image file was selected, so the selection is left as
        // it is and the image path survives a refresh.
        if (key is not null)
        {
            RestoreSelection(key);
        }
    }

    /// <summary>Design-time helper: a realistic set of devices without reading
    /// the disk. Lets the Starter UI be tested and screenshotted in an unelevated
    /// shell — device enumeration itself needs admin rights.</summary>
    public void LoadDemoDevices()
    {
        // Local builder; TotalBytes is set to the partition length only when free space is given,
        // so partitions without a file system show no usage.
        DevicePartition P(int i, long ofs, long len, string type, char? letter, string label, string fs, long? free) =>
            new DevicePartition { Number = i, Offset = ofs, Length = len, TypeName = type,
                Letter = letter, Label = label, FileSystem = fs, FreeBytes = free, TotalBytes = free is null ? null : len };

        // Names are fixed in the language active at this call; a later language switch leaves
        // these model and type strings as they are.
        var de = Loc.Instance.IsGerman;
        var sd = new DeviceInfo
        {
            Number = 4, Model = de ? "SD-Karte 64 GB" : "SD card 64 GB", Bus = BusKind.Sd, Removable = true,
            Size = 63_864_569_856L, SectorSize = 512, PartitionStyle = "MBR", IsSystem = false,
        };
        sd.Partitions.Add(P(1, 4L * 1024 * 1024, sd.Size - 4L * 1024 * 1024, "", 'F', "KAMERA", "exFAT", 41_200_000_000));

        var usb = new DeviceInfo
        {
            Number = 3, Model = de ? "USB-Stick 32 GB" : "USB flash drive 32 GB", Bus = BusKind.Usb, Removable = true,
            Size = 32_017_047_552L, SectorSize = 512, PartitionStyle = "MBR", IsSystem = false,
        };
        usb.Partitions.Add(P(1, 1024 * 1024, usb.Size - 1024 * 1024, "", 'E', "TRANSFER", "FAT32", 19_800_000_000));

        var hdd = new DeviceInfo
        {
            Number = 2, Model = de ? "Externe Festplatte 1 TB" : "External hard drive 1 TB",
            Bus = BusKind.Usb, IncursSeekPenalty = true, Removable = false,
            Size = 1_000_204_886_016L, SectorSize = 512, PartitionStyle = "GPT", IsSystem = false,
        };
        hdd.Partitions.Add(P(1, 1024 * 1024, hdd.Size - 2L * 1024 * 1024, de ? "Basisdaten" : "Basic data", 'G', "Daten", "NTFS", 512_000_000_000));

        var ssd = new DeviceInfo
        {
            Number = 0, Model = "NVMe SSD 1 TB", Bus = BusKind.Nvme, IncursSeekPenalty = false,
            Removable = false, Size = 1_000_204_886_016L, SectorSize = 512,
            PartitionStyle = "GPT", IsSystem = true,
        };
        ssd.Partitions.Add(P(1, 1024 * 1024, 100L * 1024 * 1024, de ? "EFI-System" : "EFI system", null, "", "", null));
        ssd.Partitions.Add(P(3, 122_683_392, 999_380_000_000, de ? "Basisdaten" : "Basic data", 'C', "Windows", "NTFS", 402_000_000_000));
        ssd.Partitions.Add(P(4, 999_502_683_392, 700_448_768, de ? "Windows-Wiederherstellung" : "Windows recovery", null, "", "", null));

        // Unlike Refresh, the demo rows are placed by hand: the external drive reports Removable
        // false but goes to Removable, as a USB device would, and no size filter applies.
        Removable.Clear();
        Internal.Clear();
        foreach (var d in new[] { sd, usb, hdd })
        {
            var row = new DeviceRowVm { Info = d, Icon = IconFor(d) };
            foreach (var p in d.Partitions)
            {
                row.Partitions.Add(new PartitionRowVm { Device = d, Part = p });
            }
            Removable.Add(row);
        }
        var ssdRow = new DeviceRowVm { Info = ssd, Icon = IconFor(ssd) };
        foreach (var p in ssd.Partitions)
        {
            ssdRow.Partitions.Add(new PartitionRowVm { Device = ssd, Part = p });
        }
        Internal.Add(ssdRow);
        OnPropertyChanged(nameof(HasRemovable));
        // Selects the SD card's partition so the summary texts are filled for screenshots.
        Select(Removable[0].Partitions[0]);
    }

    /// <summary>
    /// Chooses an icon key from bus and seek penalty. A USB device counts as a hard disk only with
    /// a seek penalty and more than 400 GiB (429,496,729,600 bytes), so the demo's 1 TB drive gets
    /// "I.Hdd" and the 32 GB stick "I.Usb". On other buses the SSD icon needs the penalty to
    /// compare equal to false; otherwise the HDD icon is used.
    /// </summary>
    public static string IconFor(DeviceInfo d) => d.Bus switch
    {
        BusKind.Sd => "I.Sd",
        BusKind.Nvme => "I.Ssd",
        BusKind.Usb => d.IncursSeekPenalty == true && d.Size > 400L * 1024 * 1024 * 1024 ? "I.Hdd" : "I.Usb",
        _ => d.IncursSeekPenalty == false ? "I.Ssd" : "I.Hdd",
    };

    /// <summary>
    /// Keys use device number and partition byte offset, for example "p:2:1048576" for a partition
    /// at 1 MiB on disk 2, because row objects do not survive Refresh.
    /// </summary>
    private string? SelectedKey() => _selected switch
    {
        DeviceRowVm dr => "d:" + dr.Info.Number,
        PartitionRowVm pr => $"p:{pr.Device.Number}:{pr.Part.Offset}",
        _ => null,
    };

    /// <summary>
    /// When nothing matches, as after the device was removed, the selection is cleared through
    /// Select(null), which also drops any image path and error.
    /// </summary>
    private void RestoreSelection(string key)
    {
        foreach (var d in Removable.Concat(Internal))
        {
            if (key == "d:" + d.Info.Number)
            {
                Select(d);
                return;
            }
            foreach (var p in d.Partitions)
            {
                if (key == $"p:{p.Device.Number}:{p.Part.Offset}")
                {
                    Select(p);
                    return;
                }
            }
        }
        Select(null);
    }

    /// <summary>Preselects a device from the command line ("--select vol:E", "--select disk:2").</summary>
    public void PreselectFromArgs(string arg)
    {
        // Only the current lists are searched, so this must run after they are filled. "disk:N"
        // must match exactly, "vol:X" ignores case, and an argument that matches nothing leaves
        // the selection unchanged.
        foreach (var d in Removable.Concat(Internal))
        {
            if (arg == "disk:" + d.Info.Number)
            {
                Select(d);
                return;
            }
            foreach (var p in d.Partitions)
            {
                if (p.Part.Letter is char c && arg.Equals("vol:" + c, StringComparison.OrdinalIgnoreCase))
                {
                    Select(p);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Flags only the row that is the same object as the argument, so null or a row outside the
    /// lists clears every highlight. It always resets the image path and error, which is why
    /// OpenImage sets its path after calling this.
    /// </summary>
    [RelayCommand]
    public void Select(object? row)
    {
        foreach (var d in Removable.Concat(Internal))
        {
            d.IsSelected = ReferenceEquals(d, row);
            foreach (var p in d.Partitions)
            {
                p.IsSelected = ReferenceEquals(p, row);
            }
        }
        _selected = row;
        _imagePath = null;
        Error = null;
        UpdateSelectionText();
    }

    /// <summary>
    /// The default branch covers both no selection and an image file. Both commands are re-queried
    /// at the end because CanStart and CanImage depend on the selection.
    /// </summary>
    private void UpdateSelectionText()
    {
        switch (_selected)
        {
            case DeviceRowVm d:
                SelectionTitle = d.Title;
                SelectionMeta = Loc.T("start.wholeDevice") + " · " + d.Meta;
                break;
            case PartitionRowVm p:
                SelectionTitle = p.Title;
                SelectionMeta = p.Device.DisplayName + " · " + p.Meta;
                break;
            default:
                var img = _imagePath;
                SelectionTitle = img is not null ? Path.GetFileName(img) : Loc.T("start.nothing");
                SelectionMeta = img is not null ? Loc.T("start.imageFile") + " · " + Fmt.Size(new FileInfo(img).Length) : "";
                break;
        }
        HasSelection = _selected is not null || _imagePath is not null;
        // Image files never need elevation, only device and partition reads do.
        NeedsElevation = !IsElevated && _selected is not null;
        StartScanCommand.NotifyCanExecuteChanged();
        CreateImageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void OpenImage()
    {
        var dlg = new OpenFileDialog
        {
            Filter = Loc.T("start.filterImages") + "|*.img;*.dd;*.raw;*.bin;*.ima;*.001;*.vhd;*.iso|" + Loc.T("start.filterAll") + "|*.*",
            CheckFileExists = true,
        };
        // A cancelled dialog leaves the current selection untouched.
        if (dlg.ShowDialog() != true) return;
        // Clears the row highlights first; because Select also resets _imagePath, the chosen path
        // is assigned afterwards and the texts are computed again.
        Select(null);
        _imagePath = dlg.FileName;
        UpdateSelectionText();
    }

    /// <summary>
    /// An image file alone counts as a selection; the file type toggles are not checked here.
    /// </summary>
    private bool CanStart() => HasSelection && (QuickScan || DeepScan);

    /// <summary>Opens the source for the current selection (null + error text on failure).</summary>
    private (IBlockSource Src, string Meta, string Icon)? OpenSelected()
    {
        // A partition with a drive letter is opened as a volume. One without a letter is cut out
        // of the whole disk as a SubSource at its offset and length. On the caught errors the
        // result is null with Error set; other exceptions propagate to the command.
        Error = null;
        try
        {
            switch (_selected)
            {
                case DeviceRowVm d:
                    return (WindowsDevices.OpenDisk(d.Info), d.Meta, d.Icon);

                case PartitionRowVm p:
                    var letter = p.Part.Letter;
                    if (letter is not null)
                    {
                        return (WindowsDevices.OpenVolume(letter.Value, p.Device.Number), p.Meta, IconFor(p.Device));
                    }
                    return (new SubSource(WindowsDevices.OpenDisk(p.Device), p.Part.Offset, p.Part.Length, p.Title), p.Meta, IconFor(p.Device));

                default:
                    if (_imagePath is not null)
                    {
                        return (new ImageFileSource(_imagePath), Loc.T("start.imageFile") + " · " + Fmt.Size(new FileInfo(_imagePath).Length), "I.Image");
                    }
                    return null;
            }
        }
        catch (UnauthorizedAccessException)
        {
            Error = Loc.T("start.err.access");
        }
        catch (NotSupportedException ex) when (ex.Message == "VHD_DYNAMIC")
        {
            // Only a NotSupportedException with exactly this message gets the dynamic-VHD text;
            // any other NotSupportedException is not caught here.
            Error = Loc.T("start.err.vhd");
        }
        catch (IOException ex)
        {
            Error = Loc.F("start.err.open", ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Type names are compared ignoring case. The deep scan flag is on only when DeepScan is
    /// checked and at least one type is chosen.
    /// </summary>
    private ScanOptions Options()
    {
        var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (TypeJpeg) types.Add("jpeg");
        if (TypePng) types.Add("png");
        if (TypePdf) types.Add("pdf");
        if (TypeZip) types.Add("zip");
        return new ScanOptions
        {
            QuickScan = QuickScan,
            DeepScan = DeepScan && types.Count > 0,
            DeepScanFreeSpaceOnly = FreeOnly,
            IncludeExistingFiles = IncludeExisting,
            DeepScanTypes = types,
        };
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private void StartScan()
    {
        // Returns early when OpenSelected gave null, either with Error already set or because
        // nothing was selected.
        if (OpenSelected() is not var (src, meta, icon)) return;
        _main.StartScan(src, Options(), null, meta, icon);
    }

    /// <summary>
    /// Imaging needs a device or partition row; an image file alone does not enable it.
    /// </summary>
    private bool CanImage() => _selected is not null;

    [RelayCommand(CanExecute = nameof(CanImage))]
    private void CreateImage()
    {
        if (OpenSelected() is not var (src, meta, icon)) return;
        _main.StartImaging(src, meta, icon);
    }

    /// <summary>
    /// Loads a session, reopens its source by kind, checks it against the saved length and
    /// fingerprint, and then resumes the scan. Load failures of the caught kinds and failures
    /// opening the source end with an error text instead of a scan.
    /// </summary>
    [RelayCommand]
    private async Task OpenSession()
    {
        var dlg = new OpenFileDialog
        {
            Filter = $"{Loc.T("start.filterSessions")}|*{SessionStore.Extension}|{Loc.T("start.filterAll")}|*.*",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog() != true) return;
        SessionData data;
        try { data = SessionStore.Load(dlg.FileName); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException)
        {
            Error = Loc.T("start.err.session");
            return;
        }

        IBlockSource src;
        string meta, icon = "I.Hdd";
        try
        {
            switch (data.SourceKind)
            {
                case SourceKind.ImageFile:
                    src = new ImageFileSource(data.SourceIdentity);
                    meta = Loc.T("start.imageFile");
                    icon = "I.Image";
                    break;
                case SourceKind.PhysicalDisk:
                {
                    // Disks are matched by device path, ignoring case; a missing one becomes an
                    // IOException carrying the source name, so the shared catch below shows the
                    // source text.
                    var dev = WindowsDevices.Enumerate().FirstOrDefault(d => d.Path.Equals(data.SourceIdentity, StringComparison.OrdinalIgnoreCase))
                        ?? throw new IOException(data.SourceName);
                    src = WindowsDevices.OpenDisk(dev);
                    meta = Fmt.Size(dev.Size);
                    icon = IconFor(dev);
                    break;
                }
                default:
                {
                    // Takes the last character after trailing colons are trimmed, so the identity
                    // "E:" gives the letter 'E'.
                    var letter = data.SourceIdentity.TrimEnd(':').Last();
                    var dev = WindowsDevices.Enumerate().FirstOrDefault(d => d.Partitions.Any(p => p.Letter == letter));
                    // When no enumerated device has that letter, -1 is passed as the device
                    // number.
                    src = WindowsDevices.OpenVolume(letter, dev?.Number ?? -1);
                    meta = data.SourceName;
                    break;
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            Error = Loc.T("start.err.access");
            return;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            Error = Loc.F("start.err.sessionSource", data.SourceName);
            return;
        }

        // A length or fingerprint mismatch needs the user's consent; on refusal the source is
        // disposed here because no scan takes it over.
        if (src.Length != data.SourceLength || SessionStore.Fingerprint(src) != data.Fingerprint)
        {
            if (!await _main.ConfirmAsync(Loc.T("start.sessionMismatch")))
            {
                src.Dispose();
                return;
            }
        }

        var opts = SessionStore.OptionsOf(data);
        if (data.DeepScanDone)
        {
            opts.DeepScan = false; // the deep scan has nothing left to do
        }
        // Saved items are reused only when the quick scan had finished; otherwise the list starts
        // empty.
        var resume = new ScanResumeState
        {
            Items = data.QuickScanDone ? data.Items.Select(i => i.ToItem()).ToList() : new List<RecoveredItem>(),
            QuickScanDone = data.QuickScanDone,
            CheckDone = data.CheckDone,
            DeepScanOffset = data.DeepScanOffset,
        };
        _main.StartScan(src, opts, resume, meta, icon);
    }

    /// <summary>
    /// Restarts the same executable with the "runas" verb, passing the selection and the language,
    /// and shuts this instance down once the start call returns.
    /// </summary>
    [RelayCommand]
    private void RestartElevated()
    {
        // Hand the selected source over to the elevated instance so scanning can
        // start right away without re-selecting.
        var exePath = Environment.ProcessPath;
        if (exePath is null) return;
        // Only devices and partitions with a letter can be passed on; for a partition without a
        // letter, or for an image file, the new instance starts with no preselection.
        string preselect = _selected switch
        {
            DeviceRowVm d => "--select disk:" + d.Info.Number,
            PartitionRowVm { Part.Letter: char c } => "--select vol:" + c,
            _ => "",
        };
        // The selected language goes along so the elevated copy keeps it.
        var args = preselect + " --lang " + Loc.Instance.Language;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath, args) { UseShellExecute = true, Verb = "runas" });
            // Reached only when Process.Start did not throw, so a refused prompt keeps this
            // instance running.
            System.Windows.Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // User declined UAC.
        }
    }

    /// <summary>
    /// Opens a fixed web address through the main view model's helper.
    /// </summary>
    [RelayCommand]
    private static void OpenBribeRio() => MainViewModel.OpenUrl("https://briberio.example/?utm_source=recovery-app");
}
