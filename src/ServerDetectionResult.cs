/*
 * Data shapes of server discovery: a result holds the scan time and a list of candidates, each
 * written to JSON under the camelCase names its attributes set. WinRmListener and CertificateFacts
 * are immutable records carrying what was read about one listener or one certificate.
 */
namespace ValreVio.Agent.DeploymentWorker
{
    // What server discovery found: the scan's time and one candidate for each
    // service that uses a certificate.
    internal sealed class ServerDetectionResult
    {
        [JsonPropertyName("detectedAt")]
        public DateTime DetectedAt { get; init; }

        /// <summary>
        /// Get-only with an initializer, so the list is created once and filled in place, never
        /// replaced.
        /// </summary>
        [JsonPropertyName("candidates")]
        public List<ServerCandidate> Candidates { get; } = new();
    }

    internal sealed class ServerCandidate
    {
        [JsonPropertyName("service")]
        public string Service { get; init; } = "";

        [JsonPropertyName("source")]
        public string Source { get; init; } = "";

        [JsonPropertyName("suggestedTemplate")]
        public string SuggestedTemplate { get; init; } = "";

        [JsonPropertyName("store")]
        public string? Store { get; set; }

        [JsonPropertyName("thumbprintSha1")]
        public string? ThumbprintSha1 { get; set; }

        [JsonPropertyName("fingerprintSha256")]
        public string? FingerprintSha256 { get; set; }

        [JsonPropertyName("notAfter")]
        public DateTime? NotAfter { get; set; }

        /// <summary>
        /// Both lists start empty, so a candidate with no names or notes keeps empty lists rather
        /// than null.
        /// </summary>
        [JsonPropertyName("serverNames")]
        public List<string> ServerNames { get; } = new();

        [JsonPropertyName("notes")]
        public List<string> Notes { get; } = new();
    }

    internal sealed record WinRmListener(string Name, string Thumbprint, string Hostname, int Port);

    internal sealed record CertificateFacts(
        string Store,
        string Thumbprint,
        string Sha256,
        DateTime NotAfter,
        string[] Names);
}
