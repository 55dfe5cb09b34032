/*
 * Tells the user that the usbip-win2 driver is needed and, when an installer path is given, offers
 * to run it. Without a path the install button is hidden and the advice points to a manual
 * install.
 */
using System.Diagnostics;
using System.Windows;
using UsbAirClient.Helpers;

namespace UsbAirClient;

public partial class DriverCheckDialog : Window
{
    private readonly string? _installerPath;

    public DriverCheckDialog(string? installerPath)
    {
        InitializeComponent();
        _installerPath = installerPath;
        if (installerPath == null)
        {
            BtnInstall.Visibility = Visibility.Collapsed;
            TxtAdvice.Text = "Install usbip-win2, then start Air USB again.";
        }
        else
        {
            TxtAdvice.Text = "Install it now (administrator rights are needed), then start Air USB again.";
        }
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The runas verb asks Windows to elevate the installer through shell execute. A
            // declined prompt throws, which is logged, and the dialog closes in either case. The
            // null-forgiving operator relies on the button being hidden when no path was given.
            Process.Start(new ProcessStartInfo(_installerPath!, "install") { UseShellExecute = true, Verb = "runas" });
        }
        catch (Exception ex)
        {
            AppLog.Warn("[DriverCheck] Driver install did not start: " + ex.Message);
        }
        Close();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
