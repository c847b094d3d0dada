using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using BribeRio.Recovery.App.Infrastructure;
using BribeRio.Recovery.Core.Devices;

namespace BribeRio.Recovery.App.ViewModels;

/// <summary>One row in the device list: a physical disk, with its child partitions nested beneath.</summary>
public sealed partial class DeviceRowVm : ObservableObject
{
    public required DeviceInfo Info { get; init; }
    /// <summary>Glyph shown for the disk.</summary>
    public required string Icon { get; init; }
    public string Title => Info.DisplayName;
    public bool IsSystem => Info.IsSystem;
    public string Meta
    {
        get
        {
            // The bus value becomes a localization key, "bus." plus Info.Bus. Partition style is
            // appended only when non-empty.
            var parts = new List<string> { Loc.T("bus." + Info.Bus), Fmt.Size(Info.Size) };
            if (Info.PartitionStyle.Length > 0) parts.Add(Info.PartitionStyle);
            return string.Join(" · ", parts);
        }
    }
    [ObservableProperty] private bool _isSelected;
    public List<PartitionRowVm> Partitions { get; } = new();

    /// <summary>
    /// An empty property name signals that every property changed, so bindings re-read the
    /// localized Meta text.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);   // language flip
}

/// <summary>A child row under its <see cref="DeviceRowVm"/>.</summary>
public sealed partial class PartitionRowVm : ObservableObject
{
    /// <summary>Parent disk this partition belongs to.</summary>
    public required DeviceInfo Device { get; init; }
    public required DevicePartition Part { get; init; }
    public string Title
    {
        get
        {
            if (Part.Letter is { } letter)
                return string.IsNullOrWhiteSpace(Part.Label) ? $"{letter}:" : $"{letter}:  „{Part.Label}“";
            return $"Partition {Part.Number}" + (Part.TypeName.Length > 0 ? " · " + Part.TypeName : "");
        }
    }
    public string Meta
    {
        get
        {
            var parts = new List<string>();
            if (Part.FileSystem.Length > 0) parts.Add(Part.FileSystem);
            parts.Add(Fmt.Size(Part.Length));
            if (Part.FreeBytes is { } free) parts.Add(Loc.F("start.free", Fmt.Size(free)));
            return string.Join(" · ", parts);
        }
    }
    /// <summary>
    /// A positive total is required so UsedFraction never divides by zero.
    /// </summary>
    public bool HasUsage => Part.TotalBytes is > 0 && Part.FreeBytes is not null;
    /// <summary>
    /// Example: 100 GB total with 25 GB free gives 0.75. Without usage data the result is 0.
    /// </summary>
    public double UsedFraction => HasUsage ? 1 - Part.FreeBytes!.Value / (double)Part.TotalBytes!.Value : 0;
    [ObservableProperty] private bool _isSelected;

    public void Refresh() => OnPropertyChanged(string.Empty);   // language flip
}
