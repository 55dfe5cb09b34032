using System.Text.Json.Serialization;

namespace UsbAirClient.Services
{
    /// <summary>Latest firmware build published to the static manifest hub.</summary>
    public sealed class FirmwareManifest
    {
        /// <summary>
        /// Absent keys stay null; HasBuild checks only Url and Sha256.
        /// </summary>
        [JsonPropertyName("version")]        public string? Version { get; set; }
        [JsonPropertyName("url")]            public string? Url { get; set; }
        [JsonPropertyName("sha256")]         public string? Sha256 { get; set; }
        /// <summary>
        /// Not nullable, so a manifest without "size_bytes" deserializes to 0 rather than failing.
        /// </summary>
        [JsonPropertyName("size_bytes")]     public long   SizeBytes { get; set; }
        [JsonPropertyName("min_compatible_fw")] public string? MinCompatibleFw { get; set; }
        [JsonPropertyName("release_notes")]  public string? ReleaseNotes { get; set; }
        [JsonPropertyName("released_at")]    public string? ReleasedAt { get; set; }
        [JsonPropertyName("ota_protocol")]   public string? OtaProtocol { get; set; }

        /// <summary>True when this manifest actually carries a downloadable, verifiable build.</summary>
        public bool HasBuild => !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Sha256);

        // Optional in the manifest; defaults to the ESPHome OTA port.
        [JsonPropertyName("ota_port")]       public int OtaPort { get; set; } = 3232;
    }

    /// <summary>What the update banner needs to know.</summary>
    public sealed class UpdateCheckResult
    {
        public bool UpdateAvailable { get; init; }
        public bool RequiresManualRecovery { get; init; }
        public string? CurrentVersion { get; init; }
        public FirmwareManifest? Manifest { get; init; }

        /// <summary>
        /// Shared instance whose init-only properties cannot be reassigned after construction. It
        /// leaves RequiresManualRecovery false and both CurrentVersion and Manifest null, so
        /// callers must null-check Manifest.
        /// </summary>
        public static readonly UpdateCheckResult None = new() { UpdateAvailable = false };
    }
}
