using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BribeRio.Recovery.Core;

namespace BribeRio.Recovery.App.ViewModels;

/// <summary>One node of the Files tab's folder tree, and the rule for which items it shows.</summary>
public sealed partial class FolderNodeVm : ObservableObject
{
    private readonly Action<FolderNodeVm> _onSelected;

    /// <param name="path">The folder path for Folder nodes, the extension for DeepType nodes.</param>
    public FolderNodeVm(FolderKind kind, string rawName, int volumeIndex, string path, Action<FolderNodeVm> onSelected)
    {
        Kind = kind;
        RawName = rawName;
        VolumeIndex = volumeIndex;
        Path = path;
        _onSelected = onSelected;
    }

    public FolderKind Kind { get; }
    public string RawName { get; }
    public int VolumeIndex { get; }
    public string Path { get; }

    /// <summary>Unique over kind, volume and path; the tree keeps expansion and selection by it.</summary>
    public string Key => $"{Kind}:{VolumeIndex}:{Path}";

    public string Name => Kind switch
    {
        FolderKind.All => Loc.T("files.all"),
        FolderKind.Deep => Loc.T("files.deep"),
        FolderKind.Unknown => Loc.T("files.unknownFolder"),
        _ => RawName,
    };

    public void RefreshName() => OnPropertyChanged(nameof(Name));

    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        if (value) _onSelected(this);
    }

    /// <summary>Children by raw name, while the tree is built.</summary>
    public Dictionary<string, FolderNodeVm> ByName { get; } = [];
    public ObservableCollection<FolderNodeVm> Children { get; } = [];

    public bool Matches(RecoveredItem item) => Kind switch
    {
        FolderKind.All => true,
        FolderKind.Volume => item.Origin == ItemOrigin.FileSystem && item.VolumeIndex == VolumeIndex,
        FolderKind.Folder => item.Origin == ItemOrigin.FileSystem && item.VolumeIndex == VolumeIndex
            && (item.Folder == Path || item.Folder.StartsWith(Path + "/", StringComparison.Ordinal)),
        FolderKind.Unknown => item.Origin == ItemOrigin.FileSystem && item.VolumeIndex == VolumeIndex && item.Folder.StartsWith('…'),
        FolderKind.Deep => item.Origin == ItemOrigin.DeepScan,
        FolderKind.DeepType => item.Origin == ItemOrigin.DeepScan && item.Extension == Path,
        _ => false,
    };
}
