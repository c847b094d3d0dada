using System.Windows.Controls;

namespace BribeRio.Recovery.App.Views;

/// <summary>The imaging page: copy the source to an image file before searching it.</summary>
public partial class ImagingView : UserControl
{
    public ImagingView() => InitializeComponent();
}
