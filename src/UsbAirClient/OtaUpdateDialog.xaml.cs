/*
 * Shows a pending firmware update for one device and runs it through FirmwareUpdateService,
 * showing progress in the window. The constructor fills in the subtitle and release notes.
 * Clicking update swaps the buttons for a progress bar fed by a Progress callback and awaits the
 * service. When it finishes, the buttons come back as Close, or as Close and Retry after a
 * failure.
 */
using System;
using System.Threading;
using System.Windows;
using UsbAirClient.Helpers;
using UsbAirClient.Services;

namespace UsbAirClient;

public partial class OtaUpdateDialog : Window
{
    private readonly FirmwareUpdateService _service;
    private readonly FirmwareManifest _manifest;
    private readonly string _deviceIp;
    private readonly Func<string> _probeFw;

    public OtaUpdateDialog(FirmwareUpdateService service, FirmwareManifest manifest, string deviceIp,
                           string currentVersion, Func<string> probeFw)
    {
        InitializeComponent();
        _service = service;
        _manifest = manifest;
        _deviceIp = deviceIp;
        _probeFw = probeFw;
        TxtSubtitle.Text = $"{deviceIp}  ·  {currentVersion}  →  {manifest.Version}";
        TxtNotes.Text = string.IsNullOrWhiteSpace(manifest.ReleaseNotes)
            ? "This update improves stability and device compatibility."
            : manifest.ReleaseNotes;
    }

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        ButtonPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;

        // Progress created here posts each report back to the UI thread, so the callback can set
        // Bar and TxtProgress directly; P0 shows a fraction such as 0.5 as a whole percentage.
        var progress = new Progress<(FirmwareUpdateService.UpdateStage stage, double fraction)>(p =>
        {
            Bar.Value = p.fraction;
            TxtProgress.Text = p.stage switch
            {
                FirmwareUpdateService.UpdateStage.Downloading => $"Downloading firmware… {p.fraction:P0}",
                FirmwareUpdateService.UpdateStage.Flashing    => $"Flashing device… {p.fraction:P0}  (do not unplug)",
                FirmwareUpdateService.UpdateStage.Rebooting   => "Rebooting device…",
                FirmwareUpdateService.UpdateStage.Verifying   => "Verifying new firmware…",
                FirmwareUpdateService.UpdateStage.Done        => "Update complete ✓",
                FirmwareUpdateService.UpdateStage.Failed      => "Update failed.",
                _ => "Working…",
            };
        });

        bool ok;
        try
        {
            // A default token is passed, so the update cannot be cancelled from this dialog.
            ok = await _service.UpdateAsync(_deviceIp, _manifest, _probeFw, progress, default(CancellationToken));
        }
        catch (Exception ex)
        {
            AppLog.Error("[OTA] Update threw: " + ex.Message);
            ok = false;
        }

        if (ok)
        {
            TxtProgress.Text = "Updated to " + _manifest.Version + " ✓  You can close this window.";
            ShowCloseButton();
            // Keep the window open so the user sees the result.
        }
        else
        {
            TxtProgress.Text = "Update did not complete. The device safely keeps its previous firmware. You can retry, or close this window.";
            ShowCloseButton(retry: true);
        }
    }

    private void ShowCloseButton(bool retry = false)
    {
        ButtonPanel.Visibility = Visibility.Visible;
        // Retry reuses BtnUpdate, so clicking it runs BtnUpdate_Click again from the start.
        BtnUpdate.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        BtnUpdate.Content = "Retry";
        BtnUpdate.IsEnabled = true;
        BtnLater.Content = "Close";
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        // Reports false to the caller even after a successful update.
        DialogResult = false;
        Close();
    }
}
