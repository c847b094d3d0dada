using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using BribeRio.Recovery.App.ViewModels;

namespace BribeRio.Recovery.App;

public partial class MainWindow : Window
{
    private const int WmDeviceChange = 0x0219, DbtDeviceArrival = 0x8000, DbtDeviceRemoveComplete = 0x8004, DbtDevNodesChanged = 0x0007;
    private readonly DispatcherTimer _deviceTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    public MainWindow()
    {
        InitializeComponent();
        _deviceTimer.Tick += (_, _) =>
        {
            _deviceTimer.Stop();
            (DataContext as MainViewModel)?.Start.Refresh();
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    /// <summary>A drive was plugged in or removed (a volume, or any device node, so also a drive
    /// without a readable partition table): the start page's lists are read again once the
    /// burst of messages Windows sends for it has settled.</summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmDeviceChange && (int)wParam is DbtDeviceArrival or DbtDeviceRemoveComplete or DbtDevNodesChanged)
        {
            _deviceTimer.Stop();
            _deviceTimer.Start();
        }
        return IntPtr.Zero;
    }
}
