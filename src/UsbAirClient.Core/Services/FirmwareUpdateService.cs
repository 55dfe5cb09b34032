using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UsbAirClient.Helpers;

namespace UsbAirClient.Services
{
    /// <summary>
    /// Checks a static manifest for a newer firmware build, verifies it by SHA-256, then
    /// pushes it over ESPHome OTA (port 3232 by default, configured in FirmwareManifest.OtaPort).
    ///
    /// Manifest format:
    ///   {
    ///     "version": "6.5.1",                                  // required
    ///     "url": "https://firmware.example/firmware/usbair-6.5.1.bin",
    ///     "sha256": "a4f2...",                                // required
    ///     "size_bytes": 1234567,
    ///     "min_compatible_fw": "6.0.0",
    ///     "release_notes": "...",
    ///     "released_at": "2026-05-13T20:00+10:00",
    ///     "ota_protocol": "esphome_ota_v1"
    ///   }
    /// </summary>
    public sealed class FirmwareUpdateService
    {
        public string ManifestUrl { get; init; } = "https://firmware.example/firmware/latest.json";
        /// <summary>
        /// One shared client serves both the manifest and the firmware requests.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
        private readonly EsphomeOtaClient _ota = new();

        public async Task<UpdateCheckResult> CheckForUpdateAsync(string deviceFwVersion, CancellationToken ct = default)
        {
            try
            {
                // Explicit no-cache: the manifest may be served with a long TTL, so a
                // plain GET can return a stale copy for minutes after a release publishes.
                using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
                req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using var resp = await Http.SendAsync(req, ct);
                resp.EnsureSuccessStatusCode();
                var body = await resp.Content.ReadAsStringAsync(ct);
                var manifest = JsonSerializer.Deserialize<FirmwareManifest>(body);
                // A null manifest, HasBuild false or missing, or a blank version all mean no
                // update.
                if (manifest?.HasBuild != true || string.IsNullOrWhiteSpace(manifest.Version))
                {
                    AppLog.Info("[FwUpdate] Manifest has no build available — nothing to do");
                    return UpdateCheckResult.None;
                }

                // This runs before the newer-version check. A device below the floor never gets
                // UpdateAvailable, even when a newer build exists.
                if (!string.IsNullOrWhiteSpace(manifest.MinCompatibleFw) &&
                    CompareVersions(deviceFwVersion, manifest.MinCompatibleFw) < 0)
                {
                    AppLog.Warn($"[FwUpdate] Device fw {deviceFwVersion} < min_compatible {manifest.MinCompatibleFw} — manual recovery required");
                    return new UpdateCheckResult
                    {
                        UpdateAvailable = false,
                        RequiresManualRecovery = true,
                        // Carried through so the card can offer "Recover by hand" with the
                        // release notes + download link of the build that's actually available.
                        CurrentVersion = deviceFwVersion,
                        Manifest = manifest,
                    };
                }

                // Equal versions mean no update. Because suffixes are dropped, "6.5.1-beta.1"
                // against "6.5.1" also gives no update.
                bool available = CompareVersions(manifest.Version, deviceFwVersion) > 0;
                AppLog.Info($"[FwUpdate] device={deviceFwVersion} latest={manifest.Version} updateAvailable={available}");
                return new UpdateCheckResult
                {
                    UpdateAvailable = available,
                    CurrentVersion = deviceFwVersion,
                    Manifest = available ? manifest : null,
                };
            }
            catch (Exception ex)
            {
                AppLog.Warn("[FwUpdate] Update check failed (non-fatal): " + ex.Message);
                return UpdateCheckResult.None;  // never break the app over an offline check
            }
        }

        /// <summary>Downloads and SHA-256-verifies a manifest's firmware bin without flashing it.
        /// Shared by the automatic ESPHome-OTA install path (UpdateAsync) and the "Recover by
        /// hand" path, which needs the verified bytes to show/save but walks the user
        /// through a manual flash rather than pushing them.</summary>
        public async Task<byte[]> DownloadAndVerifyAsync(FirmwareManifest manifest, IProgress<double>? progress, CancellationToken ct = default)
        {
            AppLog.Info("[FwUpdate] Downloading firmware " + manifest.Version + " from " + manifest.Url);
            using var resp = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // Falls back to the manifest's size. If neither size is known (0 or less), no progress
            // is reported.
            long total = resp.Content.Headers.ContentLength ?? manifest.SizeBytes;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            // Preallocates the expected size, or 1 << 20 = 1048576 bytes when unknown.
            using var ms = new System.IO.MemoryStream(total > 0 ? (int)total : 1 << 20);
            var buffer = new byte[81920];
            long received = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await ms.WriteAsync(buffer.AsMemory(0, n), ct);
                received += n;
                if (total > 0) progress?.Report((double)received / total);
            }
            var bytes = ms.ToArray();

            // The size is checked only when the manifest gives a positive size. The SHA-256 check
            // below always runs.
            if (manifest.SizeBytes > 0 && bytes.Length != manifest.SizeBytes)
            {
                throw new InvalidOperationException($"Firmware size mismatch: expected {manifest.SizeBytes} bytes, got {bytes.Length}");
            }
            string actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // Trimmed and lower-cased so padded or upper-case hex in the manifest still matches.
            string expected = manifest.Sha256.Trim().ToLowerInvariant();
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Firmware SHA-256 mismatch — download corrupt or tampered.\nexpected: {expected}\nactual:   {actual}");
            }
            AppLog.Info($"[FwUpdate] Download verified ({bytes.Length} bytes, sha256 OK)");
            return bytes;
        }

        /// <summary>
        /// Downloads + verifies the firmware and pushes it to the device over ESPHome OTA.
        /// Reports stage transitions so the UI can show meaningful progress.
        /// Returns false on any failure.
        /// </summary>
        public async Task<bool> UpdateAsync(string deviceIp, FirmwareManifest manifest, Func<string?> probeFw,
            IProgress<(UpdateStage stage, double progress)>? progress, CancellationToken ct = default)
        {
            var telemetry = TelemetryService.Instance;
            telemetry.TrackEvent("firmware_update_started", new() { ["ip"] = deviceIp, ["to_version"] = manifest.Version ?? "" });
            try
            {
                progress?.Report((UpdateStage.Downloading, 0));
                var bytes = await DownloadAndVerifyAsync(manifest,
                    new Progress<double>(p => progress?.Report((UpdateStage.Downloading, p))), ct);

                progress?.Report((UpdateStage.Flashing, 0));
                // No password is passed. If the device asks for auth, PushAsync throws an
                // OtaException, which is reported as stage "push".
                await _ota.PushAsync(deviceIp, manifest.OtaPort, bytes, null,
                    new Progress<double>(p => progress?.Report((UpdateStage.Flashing, p))), ct);

                progress?.Report((UpdateStage.Rebooting, 0));
                // Device reboots after a clean OTA. Give it a moment, then probe until the
                // version turns over (or we hit a timeout).
                await Task.Delay(TimeSpan.FromSeconds(12), ct);
                progress?.Report((UpdateStage.Verifying, 0));
                bool success = await WaitForVersionAsync(probeFw, manifest.Version, TimeSpan.FromSeconds(45), ct);
                if (!success)
                {
                    AppLog.Warn("[FwUpdate] Could not confirm new version within timeout (device may still be rebooting)");
                    telemetry.TrackEvent("firmware_update_failed", new() { ["ip"] = deviceIp, ["to_version"] = manifest.Version ?? "", ["stage"] = "version-mismatch" });
                    progress?.Report((UpdateStage.Failed, 0));
                    return false;
                }
                AppLog.Info("[FwUpdate] ✅ Device now running " + manifest.Version);
                telemetry.TrackEvent("firmware_update_succeeded", new() { ["ip"] = deviceIp, ["to_version"] = manifest.Version ?? "" });
                progress?.Report((UpdateStage.Done, 1));
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                telemetry.TrackEvent("firmware_update_failed", new() { ["ip"] = deviceIp, ["to_version"] = manifest.Version ?? "", ["stage"] = "cancelled" });
                progress?.Report((UpdateStage.Failed, 0));
                throw;
            }
            catch (Exception ex)
            {
                // The stage label comes from the exception type alone. HTTP failures from
                // EnsureSuccessStatusCode end up as "unknown".
                string stage = ex is EsphomeOtaClient.OtaException ? "push"
                    : ex is InvalidOperationException ? "download-or-sha256"
                    : "unknown";
                AppLog.Error($"[FwUpdate] Update failed at stage '{stage}': " + ex.Message);
                telemetry.TrackEvent("firmware_update_failed", new() { ["ip"] = deviceIp, ["to_version"] = manifest.Version ?? "", ["stage"] = stage, ["error"] = ex.Message });
                progress?.Report((UpdateStage.Failed, 0));
                return false;
            }
        }

        private static async Task<bool> WaitForVersionAsync(Func<string?> probeFw, string target, TimeSpan timeout, CancellationToken ct)
        {
            var deadline = DateTime.UtcNow + timeout;
            // The probe runs at least once when the timeout is positive. The last delay can
            // overrun the deadline by up to 3 s.
            while (DateTime.UtcNow < deadline)
            {
                var v = probeFw();
                // Uses >= so a device reporting an even newer version also counts as success.
                if (!string.IsNullOrWhiteSpace(v) && CompareVersions(v!, target) >= 0)
                {
                    return true;
                }
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
            return false;
        }

        /// <summary>
        /// Loose version compare: drops any pre-release/build suffix, then compares the numeric
        /// dot segments left to right (missing segments count as 0). "6.5.1-beta.1" therefore
        /// equals "6.5.1".
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            var pa = ParseParts(a);
            var pb = ParseParts(b);
            int n = Math.Max(pa.Length, pb.Length);
            // "6.5" equals "6.5.0", and "6.10" is greater than "6.9", because segments compare as
            // numbers.
            for (int i = 0; i < n; i++)
            {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va != vb) return va.CompareTo(vb);
            }
            return 0;
        }

        private static int[] ParseParts(string v)
        {
            // A null or blank version parses as [0], so it equals "0".
            if (string.IsNullOrWhiteSpace(v)) return new[] { 0 };
            // Cut off any pre-release suffix before splitting.
            int dash = v.IndexOfAny(new[] { '-', '+' });
            if (dash >= 0) v = v.Substring(0, dash);
            var parts = v.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries);
            var nums = new int[parts.Length == 0 ? 1 : parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // A non-numeric segment counts as 0. For example, "6.x.1" becomes [6, 0, 1].
                nums[i] = int.TryParse(parts[i], out var n) ? n : 0;
            }
            return nums;
        }

        public enum UpdateStage
        {
            Downloading,
            Flashing,
            Rebooting,
            Verifying,
            Done,
            Failed,
        }
    }
}
