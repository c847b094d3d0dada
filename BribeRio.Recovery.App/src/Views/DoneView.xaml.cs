using System.Windows.Controls;

namespace BribeRio.Recovery.App.Views;

/// <summary>The page after a recovery.</summary>
public partial class DoneView : UserControl
{
    public DoneView() => InitializeComponent();
}
