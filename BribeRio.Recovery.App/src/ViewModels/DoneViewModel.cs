using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BribeRio.Recovery.Core.Export;

namespace BribeRio.Recovery.App.ViewModels;

/// <summary>The page after a recovery: what was saved, and the way back to the files.</summary>
public sealed partial class DoneViewModel : ObservableObject
{
    private readonly Action _back;

    public DoneViewModel(ExportSummary summary, Action back)
    {
        Summary = summary;
        _back = back;
    }

    public ExportSummary Summary { get; }

    /// <summary>Files that were written, completely or with limitations.</summary>
    public int Recovered => Summary.Saved + Summary.Partial;

    [RelayCommand]
    private void OpenFolder() => MainViewModel.OpenUrl(Summary.RootFolder);

    [RelayCommand]
    private void OpenReport()
    {
        if (Summary.ReportHtml is { } report) MainViewModel.OpenUrl(report);
    }

    [RelayCommand]
    private void Back() => _back();
}
