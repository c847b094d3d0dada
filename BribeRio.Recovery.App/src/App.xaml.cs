using System.Windows;
using BribeRio.Recovery.App.ViewModels;

namespace BribeRio.Recovery.App;

public partial class App : Application
{
    /// <summary>
    /// "--lang de" or "--lang en" keeps the language of the copy that restarted this one as administrator;
    /// "--select disk:N" or "--select vol:X" selects the drive it had selected.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string? select = null;
        for (int i = 0; i + 1 < e.Args.Length; i++)
        {
            if (e.Args[i] == "--lang") Loc.Instance.SetLanguage(e.Args[i + 1]);
            else if (e.Args[i] == "--select") select = e.Args[i + 1];
        }
        var main = new MainViewModel();
        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show();
        if (select is not null) main.Start.PreselectFromArgs(select);
    }
}
