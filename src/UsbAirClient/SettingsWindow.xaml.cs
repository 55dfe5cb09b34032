/*
 * Settings window whose only behavior is closing itself from its button.
 */
using System.Windows;

namespace UsbAirClient;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
