using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BribeRio.Recovery.App.Controls;
using BribeRio.Recovery.App.ViewModels;

namespace BribeRio.Recovery.App.Views;

/// <summary>The search page. The map's pointer events and the latest finds' hover and click
/// are handed to the <see cref="WorkspaceViewModel"/>.</summary>
public partial class WorkspaceView : UserControl
{
    public WorkspaceView() => InitializeComponent();

    private WorkspaceViewModel? Vm => DataContext as WorkspaceViewModel;

    private void OnMapHover(object? sender, MapRangeEventArgs? e) => Vm?.OnMapHover(e);

    private void OnMapClick(object? sender, MapRangeEventArgs e) => Vm?.OnMapClick(e);

    private void OnSort(object sender, RoutedEventArgs e) => Vm?.SortBy((string)((FrameworkElement)sender).Tag);

    private void OnLatestEnter(object sender, MouseEventArgs e) => Vm?.HoverLatest((ItemVm)((FrameworkElement)sender).DataContext);

    private void OnLatestLeave(object sender, MouseEventArgs e) => Vm?.HoverLatest(null);

    private void OnLatestClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm is not { } vm) return;
        vm.SelectedItem = (ItemVm)((FrameworkElement)sender).DataContext;
        vm.ShowFilesCommand.Execute(null);
    }
}
