/*
 * Wraps recovered items and file categories for display in lists. ItemVm formats an item's size,
 * date, folder, state and icon. When its check box changes, it calls a callback supplied by its
 * owner. CategoryVm holds a count and a fraction for one category, and its icon comes from the
 * same IconFor mapping. Both types have a Refresh method that re-raises change notifications after
 * the language changes.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using BribeRio.Recovery.Core;

namespace BribeRio.Recovery.App.ViewModels;

public sealed partial class ItemVm : ObservableObject
{
    public RecoveredItem Item { get; }

    [ObservableProperty] private bool _isChecked;
    /// <summary>
    /// The generated setter calls this only when the value actually changes; a null callback makes
    /// it a no-op.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _checkedChanged?.Invoke(this);
    private readonly Action<ItemVm>? _checkedChanged;

    public ItemVm(RecoveredItem item, Action<ItemVm>? checkedChanged)
    {
        Item = item;
        _checkedChanged = checkedChanged;
    }

    public string Name => Item.Name;
    public long Size => Item.Size;
    public DateTime? Modified => Item.ModifiedUtc;
    public string SizeText => Fmt.Size(Item.Size);
    public string ModifiedText => Fmt.Date(Item.ModifiedUtc, Item.TimesAreLocal);
    public string OriginText => Loc.T("origin." + Item.Origin);
    public FileCategory Category => Item.Category;
    public string IconKey => IconFor(Item.Category);

    public string FolderText
    {
        get
        {
            // bez ścieżki NTFS znamy jedynie typ pliku
            if (Item.Origin == ItemOrigin.DeepScan)
                return Loc.T("files.deep") + " › " + Item.Extension.ToUpperInvariant();
            // A stored folder such as "Docs/a" is shown as "/Docs/a", and an empty folder becomes
            // "/".
            if (!string.IsNullOrEmpty(Item.Folder))
                return "/" + Item.Folder;
            return "/";
        }
    }

    /// <summary>Klucz stanu pliku — wyznacza etykietę stanu w listach.</summary>
    public string StateKey
    {
        get
        {
            // The checks run in priority order, and the first match wins. A deleted file that is
            // Valid but Overwritten shows "overwritten", because that check comes before
            // "verified". Unsupported integrity outranks every other state of a deleted file.
            if (!Item.IsDeleted) return "existing";
            if (Item.Integrity is Integrity.Unsupported) return "encrypted";
            if (Item.Prospect is Prospect.Overwritten) return "overwritten";
            if (Item.Integrity is Integrity.Damaged) return "damaged";
            if (Item.Prospect is Prospect.PartlyOverwritten) return "partial";
            if (Item.Integrity is Integrity.Valid) return "verified";
            if (Item.Prospect is Prospect.Good) return "good";
            return "unchecked";
        }
    }

    public string StateText => Loc.T("state." + StateKey);

    public static string IconFor(FileCategory c) => c switch
    {
        FileCategory.Image => "I.Photo",
        FileCategory.Document or FileCategory.Pdf => "I.Doc",
        FileCategory.Spreadsheet => "I.Sheet",
        FileCategory.Presentation => "I.Slides",
        FileCategory.Archive => "I.Archive",
        FileCategory.Audio => "I.Audio",
        FileCategory.Video => "I.Video",
        FileCategory.Text => "I.Text",
        _ => "I.File",
    };

    /// <summary>Odświeżenie wiersza po zmianie języka.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}

public sealed partial class CategoryVm : ObservableObject
{
    public required FileCategory Category { get; init; }
    public string Name => Loc.T("cat." + Category);
    public string IconKey => ItemVm.IconFor(Category);

    [ObservableProperty] private int _count;
    [ObservableProperty] private double _fraction;

    /// <summary>
    /// Name is the only member of this type that depends on the language.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(Name));
}
