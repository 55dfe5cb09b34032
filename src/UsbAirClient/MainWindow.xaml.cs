using System.ComponentModel;
using System.Windows;
using UsbAirClient.ViewModels;

namespace UsbAirClient;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>Shows the window at the bottom-right of the work area, next to the tray.</summary>
    public void ShowAboveTray()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 12;
        Top = area.Bottom - Height - 12;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    // A tray program: closing only hides the window; the tray's Exit shuts the program down.
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    private void BtnAddServer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddServerDialog { Owner = this };
        if (dialog.ShowDialog() == true && dialog.ServerInput != null)
            ((MainViewModel)DataContext).AddServer(dialog.ServerInput);
    }

    private void BtnSettings_Click(object sender, RoutedEventArgs e) =>
        new SettingsWindow { Owner = this }.ShowDialog();
}
