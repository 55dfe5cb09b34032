/*
 * Modal prompt that hands back a trimmed server entry through ServerInput with DialogResult true,
 * or DialogResult false on cancel.
 */
using System.Windows;
using System.Windows.Input;

namespace UsbAirClient;

public partial class AddServerDialog : Window
{
    public string? ServerInput { get; private set; }

    public AddServerDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => TxtInput.Focus();
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only input is ignored, which keeps the dialog open.
        if (string.IsNullOrWhiteSpace(TxtInput.Text)) return;
        ServerInput = TxtInput.Text.Trim();
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void TxtInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape reuse the button handlers, so the same validation applies.
        if (e.Key == Key.Enter) BtnAdd_Click(sender, new RoutedEventArgs());
        if (e.Key == Key.Escape) BtnCancel_Click(sender, new RoutedEventArgs());
    }
}
