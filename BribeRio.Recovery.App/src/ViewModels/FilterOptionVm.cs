using CommunityToolkit.Mvvm.ComponentModel;

namespace BribeRio.Recovery.App.ViewModels;

/// <summary>One check box of the Files tab's filters, with the number of items it would show.</summary>
public sealed partial class FilterOptionVm : ObservableObject
{
    private readonly string _textKey;
    private readonly Action _onChanged;

    /// <param name="tone">Colour hint for the view: ok, warn, alert or gray.</param>
    public FilterOptionVm(string key, string textKey, Action onChanged, string? tone = null)
    {
        Key = key;
        _textKey = textKey;
        _onChanged = onChanged;
        Tone = tone;
    }

    public string Key { get; }
    public string? Tone { get; }
    public string Name => Loc.T(_textKey);

    [ObservableProperty] private bool _isChecked = true;
    [ObservableProperty] private int _count;

    partial void OnIsCheckedChanged(bool value) => _onChanged();

    public void Refresh() => OnPropertyChanged(nameof(Name));
}

/// <summary>A label and a value in the preview's details.</summary>
public sealed record DetailRow(string Label, string Value);
