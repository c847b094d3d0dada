using System.Windows.Controls;

namespace BribeRio.Recovery.App.Views;

/// <summary>The start page: drives, images and saved searches to choose from, and the scan options.</summary>
public partial class StartView : UserControl
{
    public StartView() => InitializeComponent();
}
