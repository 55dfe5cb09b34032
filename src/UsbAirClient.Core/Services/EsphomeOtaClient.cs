/*
 * Uploads a firmware image to a device over one TCP connection using the ESPHome OTA exchange.
 * PushAsync drives the whole sequence in a fixed order: connect, magic and version check, feature
 * negotiation, optional challenge/response, size, MD5, chunked upload, then the final
 * acknowledgements. Each step writes through SendAsync and reads the device's answer through
 * ReceiveExactAsync. ReceiveExactAsync first fills an exact-length buffer under a timeout, then
 * runs CheckError against the shared ErrorMessages table and the set of bytes the step expects.
 * Every failure the protocol can detect surfaces as OtaException, which FirmwareUpdateService
 * reports as the "push" stage.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UsbAirClient.Helpers;

namespace UsbAirClient.Services
{
    /// <summary>
    /// Client for the ESPHome OTA protocol. Pushes a firmware .bin to a device so the
    /// running app updates itself over Wi-Fi.
    ///
    /// Procedure:
    ///   Host sends magic bytes {0x6C, 0x26, 0xF7, 0x5C, 0x45}.
    ///   Device answers OK followed by its OTA version (1 or 2).
    ///   Host sends its feature flags; the device answers with its own features
    ///   (on the extended protocol, a marker byte followed by a flags byte).
    ///   Host: answers an MD5 or SHA-256 challenge/response when the device asks for auth,
    ///   then sends the firmware size and the firmware's MD5 hex.
    ///   Device answers OTA_RESPONSE_UPDATE_PREPARE_OK; the host streams the firmware in
    ///   8192-byte chunks, then waits for OTA_RESPONSE_RECEIVE_OK followed by
    ///   OTA_RESPONSE_UPDATE_END_OK. Finally the host sends one closing byte.
    ///
    /// The firmware is gzip-compressed before upload when the device reports compression support.
    /// </summary>
    public sealed class EsphomeOtaClient
    {
        /// <summary>
        /// Type byte sent only when the device chose the extended protocol; it asks for an
        /// application update.
        /// </summary>
        private const byte OtaTypeUpdateApp = 0;
        private const byte ResponseOk = 0x00;
        private const byte ResponseRequestAuth = 0x01;
        private const byte ResponseRequestSha256Auth = 0x02;
        private const byte ResponseAuthOk = 0x41;
        private const byte ResponseUpdatePrepareOk = 0x42;
        private const byte ResponseBinMd5Ok = 0x43;
        private const byte ResponseReceiveOk = 0x44;
        private const byte ResponseUpdateEndOk = 0x45;
        private const byte ResponseSupportsCompression = 0x46;
        private const byte ResponseChunkOk = 0x47;
        /// <summary>
        /// CheckError looks up every first response byte in ErrorMessages, so codes from 0x80
        /// upward always abort, even where the expected set would allow them.
        /// </summary>
        private const byte ResponseFeatureFlags = 0x48;  // followed by a feature flags byte
        private const byte ClientFeatureSupportsCompression = 0x01;
        private const byte ClientFeatureSupportsSha256Auth = 0x02;
        private const byte ClientFeatureSupportsExtendedProtocol = 0x04;
        private const byte ServerFeatureSupportsCompression = 0x01;
        private const int OtaVersion1 = 1;
        private const int OtaVersion2 = 2;  // acknowledges every chunk
        /// <summary>
        /// Chunk size for the upload loop. For example, 20000 bytes go out as 8192, 8192 and 3616,
        /// and progress reads about 0.41, 0.82 and 1.0.
        /// </summary>
        private const int UploadBlockSize = 8192;

        private static readonly byte[] MagicBytes = { 0x6C, 0x26, 0xF7, 0x5C, 0x45 };

        /// <summary>How long the device may stay silent while an answer is awaited.</summary>
        public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(30);

        /// <summary>Reports a 0.0–1.0 fraction while streaming firmware bytes.</summary>
        public async Task PushAsync(string host, int port, byte[] firmware, string? password,
            IProgress<double> progress, CancellationToken ct = default)
        {
            AppLog.Info($"[OTA] Connecting to {host}:{port} ({firmware.Length} bytes to flash)");
            // NoDelay turns off Nagle batching, so the small handshake writes reach the device
            // immediately instead of waiting to be coalesced.
            using var tcp = new TcpClient { NoDelay = true };
            // Bound the connect — otherwise an unreachable-but-resolvable IP (common after a
            // router DHCP reassignment) hangs until the OS socket timeout.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(TimeSpan.FromSeconds(20));
            // The linked token fires either on the caller's cancellation or after 20 seconds. The
            // filter below tells the two apart, so only the timer case becomes an OtaException.
            try { await tcp.ConnectAsync(host, port, connectCts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new OtaException($"Timed out connecting to {host}:{port}. Is the device online?");
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { throw new OtaException($"Could not connect to {host}:{port}: {ex.Message}"); }
            var stream = tcp.GetStream();
            // Stored in milliseconds on the stream (30 s gives 30000) because ReceiveExactRawAsync
            // reads it back from there to arm each read's timer.
            stream.ReadTimeout = (int)ReadTimeout.TotalMilliseconds;
            AppLog.Info("[OTA] Connected — beginning handshake");

            await SendAsync(stream, MagicBytes, ct);
            // Device answers OK followed by its OTA version (1 or 2).
            var versionBuf = await ReceiveExactAsync(stream, 2, "version", ResponseOk, ct);
            // Byte 0 has already been checked against ResponseOk by CheckError; byte 1 is the
            // version, and only 1 or 2 are accepted.
            int otaVersion = versionBuf[1];
            if (otaVersion != OtaVersion1 && otaVersion != OtaVersion2)
            {
                throw new OtaException($"Device uses unsupported OTA version {otaVersion}");
            }
            AppLog.Info($"[OTA] Device OTA version {otaVersion}");

            // Advertises all three client features at once (0x01 | 0x02 | 0x04 = 0x07). The device
            // replies with what it will actually use.
            await SendAsync(stream, new byte[] {ClientFeatureSupportsCompression | ClientFeatureSupportsSha256Auth | ClientFeatureSupportsExtendedProtocol}, ct);
            // Passing null accepts any feature byte that is not an error code. The cast picks the
            // array overload, since a bare null would be ambiguous with the byte? overload.
            var deviceFeatureByte = (await ReceiveExactAsync(stream, 1, "features", (byte[]?)null, ct))[0];
            // 0x48 (ResponseFeatureFlags) switches to the extended protocol and is followed by a
            // byte of feature flags; 0x46 alone just says the device supports compression.
            bool extendedProto, deviceSupportsCompression;
            if (deviceFeatureByte == ResponseFeatureFlags)
            {
                extendedProto = true;
                var deviceFlags = (await ReceiveExactAsync(stream, 1, "feature flags", (byte[]?)null, ct))[0];
                deviceSupportsCompression = (deviceFlags & ServerFeatureSupportsCompression) != 0;
            }
            else if (deviceFeatureByte == ResponseSupportsCompression)
            {
                extendedProto = false;
                deviceSupportsCompression = true;
            }
            else
            {
                // Any other non-error byte means the device uses neither the extended protocol nor
                // compression, so the firmware is sent as-is.
                extendedProto = false;
                deviceSupportsCompression = false;
            }

            byte[] uploadBytes;
            if (deviceSupportsCompression)
            {
                // Compression happens before the size and MD5 are computed. Both therefore
                // describe the gzip bytes the device receives, not the raw image.
                uploadBytes = GzipCompress(firmware);
                AppLog.Info($"[OTA] Device supports compression — compressed to {uploadBytes.Length} bytes");
            }
            else
            {
                uploadBytes = firmware;
            }

            // The device answers either 0x41 for no password needed, or 0x01 or 0x02 to request
            // MD5 or SHA-256 authentication. Any other non-error byte is reported as unexpected.
            var challengeResponse = (await ReceiveExactAsync(stream, 1, "auth",
                new byte[] {ResponseRequestAuth, ResponseRequestSha256Auth, ResponseAuthOk}, ct))[0];
            if (challengeResponse != ResponseAuthOk)
            {
                // Runs with the method byte the device chose. It returns only after the device
                // confirms with ResponseAuthOk, otherwise it throws.
                await PerformAuthAsync(stream, challengeResponse, password, ct);
            }

            if (extendedProto)
            {
                await SendAsync(stream, new[] {OtaTypeUpdateApp}, ct);
            }

            int uploadSize = uploadBytes.Length;
            // Upload size as four big-endian bytes. For example, 1234567 (0x0012D687) becomes
            // 0x00, 0x12, 0xD6, 0x87.
            var sizeBytes = new[]
            {
                (byte)((uploadSize >> 24) & 0xFF),
                (byte)((uploadSize >> 16) & 0xFF),
                (byte)((uploadSize >> 8) & 0xFF),
                (byte)(uploadSize & 0xFF),
            };
            await SendAsync(stream, sizeBytes, ct);

            await ReceiveExactAsync(stream, 1, "update prepare", ResponseUpdatePrepareOk, ct);
            // The MD5 of the upload bytes is sent as 32 lowercase ASCII hex characters, only after
            // the device has acknowledged the size.
            string md5 = Md5Hex(uploadBytes);
            await SendAsync(stream, System.Text.Encoding.ASCII.GetBytes(md5), ct);
            await ReceiveExactAsync(stream, 1, "binary md5", ResponseBinMd5Ok, ct);

            AppLog.Info($"[OTA] Uploading {uploadSize} bytes in {UploadBlockSize}-byte chunks");
            int offset = 0;
            while (offset < uploadSize)
            {
                // Cancellation is checked only between chunks, so a chunk whose write has started
                // finishes or fails on its own.
                ct.ThrowIfCancellationRequested();
                int len = Math.Min(UploadBlockSize, uploadSize - offset);
                await stream.WriteAsync(uploadBytes.AsMemory(offset, len), ct);
                offset += len;
                // Version 2 acknowledges every chunk; version 1 does not.
                if (otaVersion >= OtaVersion2)
                {
                    // On version 2, each chunk waits for a fresh ResponseChunkOk under its own
                    // read timeout before the next one is written.
                    await ReceiveExactAsync(stream, 1, "chunk", ResponseChunkOk, ct);
                }
                // The fraction is measured against the upload size, which is the compressed length
                // when gzip was used.
                progress?.Report((double)offset / uploadSize);
            }

            await ReceiveExactAsync(stream, 1, "receive result", ResponseReceiveOk, ct);
            await ReceiveExactAsync(stream, 1, "update end", ResponseUpdateEndOk, ct);
            // The closing byte is written only after both the receive and end acknowledgements
            // have arrived.
            await SendAsync(stream, new byte[] {0}, ct);
            AppLog.Info("[OTA] Upload successful — device will reboot");
        }

        private static async Task PerformAuthAsync(NetworkStream stream, byte authMethod,
            string? password, CancellationToken ct)
        {
            // Checked before reading the nonce, so a missing password fails without consuming any
            // more of the exchange.
            if (string.IsNullOrEmpty(password))
            {
                throw new OtaException("Device requires an OTA password, but none was configured.");
            }

            int nonceSize;
            Func<byte[], byte[]> hash;
            // SHA-256 uses a 64-character nonce and MD5 a 32-character one; these lengths match
            // the hex digest length of each hash.
            if (authMethod == ResponseRequestSha256Auth) { nonceSize = 64; hash = System.Security.Cryptography.SHA256.HashData; }
            else { nonceSize = 32; hash = System.Security.Cryptography.MD5.HashData; }

            var nonceBuf = await ReceiveExactRawAsync(stream, nonceSize, "auth nonce", ct);
            string nonce = System.Text.Encoding.ASCII.GetString(nonceBuf);
            // Half the nonce size in random bytes gives the same length in hex: 32 bytes become 64
            // characters and 16 become 32.
            string cnonce = RandomHex(nonceSize / 2);

            await SendAsync(stream, System.Text.Encoding.ASCII.GetBytes(cnonce), ct);

            // Device combines password + nonce + cnonce the same way before hashing.
            byte[] combined = System.Text.Encoding.UTF8.GetBytes(password + nonce + cnonce);
            // Lowercase hex of the digest: 32 characters for MD5, 64 for SHA-256.
            string resultHex = Convert.ToHexString(hash(combined)).ToLowerInvariant();
            await SendAsync(stream, System.Text.Encoding.ASCII.GetBytes(resultHex), ct);

            await ReceiveExactAsync(stream, 1, "auth result", ResponseAuthOk, ct);
        }

        private static async Task SendAsync(NetworkStream stream, byte[] data, CancellationToken ct)
        {
            await stream.WriteAsync(data, ct);
        }

        /// <summary>
        /// Callers pass the set of acceptable first bytes, or null to accept any first byte that is
        /// not an error code.
        /// </summary>
        private static async Task<byte[]> ReceiveExactAsync(NetworkStream stream, int amount, string what,
            byte[]? expect, CancellationToken ct)
        {
            var buf = await ReceiveExactRawAsync(stream, amount, what, ct);
            CheckError(buf, what, expect);
            return buf;
        }

        // Convenience overload for a single expected response byte.
        private static Task<byte[]> ReceiveExactAsync(NetworkStream stream, int amount, string what, byte? expect, CancellationToken ct) =>
            ReceiveExactAsync(stream, amount, what, expect.HasValue ? new[] {expect.Value} : null, ct);

        /// <summary>
        /// Loops because one ReadAsync may return fewer bytes than asked. It returns only once the
        /// buffer holds exactly the requested amount.
        /// </summary>
        private static async Task<byte[]> ReceiveExactRawAsync(NetworkStream stream, int amount, string what, CancellationToken ct)
        {
            byte[] buf = new byte[amount];
            int read = 0;
            // Async reads ignore the socket's ReadTimeout, so it bounds them here.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timer covers the whole call, not each partial read. A 2-byte answer arriving as
            // two 1-byte reads therefore shares one 30-second budget.
            readCts.CancelAfter(stream.ReadTimeout);
            while (read < amount)
            {
                int n;
                try { n = await stream.ReadAsync(buf.AsMemory(read, amount - read), readCts.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new OtaException($"Timed out receiving {what}. The device stopped responding.");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw new OtaException($"Error receiving {what}: {ex.Message}");
                }
                // A zero-byte read means the peer closed the socket. Without this check the loop
                // would spin forever on an unfilled buffer.
                if (n == 0)
                {
                    throw new OtaException($"Device closed the connection while receiving {what}. It may have run out of memory or the network dropped.");
                }
                read += n;
            }
            return buf;
        }

        private static void CheckError(byte[] data, string what, byte[]? expect)
        {
            // Only the first byte is inspected. For the version answer, byte 1 is the version
            // number and is never matched against the error table.
            byte first = data[0];
            if (ErrorMessages.TryGetValue(first, out var message))
            {
                throw new OtaException($"{message} (while receiving {what})");
            }
            // An empty or null expected set skips this check, so any non-error byte passes.
            if (expect is not null && Array.IndexOf(expect, first) < 0)
            {
                throw new OtaException($"Unexpected response 0x{first:X2} from device while receiving {what}");
            }
        }

        private static string Md5Hex(byte[] data)
        {
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data)).ToLowerInvariant();
        }

        private static string RandomHex(int byteCount)
        {
            byte[] b = new byte[byteCount];
            System.Security.Cryptography.RandomNumberGenerator.Fill(b);
            return Convert.ToHexString(b).ToLowerInvariant();
        }

        private static byte[] GzipCompress(byte[] data)
        {
            using var ms = new System.IO.MemoryStream();
            // The inner using disposes the GZipStream before ToArray so the gzip trailer is
            // written. leaveOpen keeps the MemoryStream usable afterwards.
            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            {
                gz.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Keyed by the device's error response byte. CheckError consults this table before the
        /// expected set on every received answer.
        /// </summary>
        private static readonly Dictionary<byte, string> ErrorMessages = new()
        {
            [0x80] = "Invalid magic byte",
            [0x81] = "Couldn't prepare flash for update (binary too big?). Try restarting the device.",
            [0x82] = "Authentication invalid. Is the OTA password correct?",
            [0x83] = "Writing OTA data to flash failed.",
            [0x84] = "Finishing the update failed.",
            [0x85] = "A manual reset is required on the first OTA after a USB flash. Press reset and retry.",
            [0x88] = "Device does not have enough space to store the OTA file.",
            [0x89] = "The OTA partition is too small.",
            [0x8A] = "The OTA partition couldn't be found.",
            [0x8B] = "Firmware MD5 mismatch during transfer. Retry.",
            [0x8D] = "Firmware signature verification failed.",
            [0x8E] = "The requested OTA type is not supported by the device.",
            [0xFF] = "Unknown error from device",
        };

        /// <summary>
        /// Nested so callers such as FirmwareUpdateService can tell OTA protocol failures apart
        /// from download and verification errors.
        /// </summary>
        public sealed class OtaException : Exception
        {
            public OtaException(string message) : base(message) { }
        }
    }
}
