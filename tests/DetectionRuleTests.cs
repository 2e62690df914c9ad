/*
 * Unit tests that give ServerDetection.Detect a hand-built IServerFacts and check the candidates
 * it returns. Facts answers every query from its own collections, so each test fills in only what
 * its rule needs; the private Detect flattens each candidate to one string for comparison.
 */
using ValreVio.Agent.DeploymentWorker;
using static ValreVio.Agent.DeploymentWorker.WindowsBindings;

namespace Security.Tests;

// Rules of ServerDetection.Detect that the example computer does not reach.
public class DetectionRuleTests
{
    /// <summary>
    /// Twenty bytes, the length of a SHA-1 thumbprint, shared by every binding that needs some
    /// certificate hash.
    /// </summary>
    private static readonly byte[] Hash = Convert.FromHexString("00112233445566778899AABBCCDDEEFF00112233");

    private sealed class Facts : IServerFacts
    {
        public List<IisHttpsBinding> Iis { get; init; } = new();
        public List<HttpSysBinding> HttpSys { get; } = new();
        public bool HttpSysUnknown { get; init; }
        public Dictionary<string, int> Services { get; } = new();
        public List<CertificateFacts> Certificates { get; } = new();

        /// <summary>
        /// Returning null when HttpSysUnknown is set models http.sys bindings that could not be
        /// read; the null-forgiving operator gets it past the non-null return type.
        /// </summary>
        public IReadOnlyList<HttpSysBinding> HttpSysBindings() => HttpSysUnknown ? null! : HttpSys;
        public IReadOnlyList<RemoteDesktopListener> RemoteDesktopListeners() => [];
        public IReadOnlyList<IisHttpsBinding> IisBindings() => Iis;
        public IReadOnlyList<WinRmListener> WinRmListeners() => [];
        public bool ServiceInstalled(string name) => Services.ContainsKey(name);
        public int? ServiceStart(string name) => Services.TryGetValue(name, out var start) ? start : null;
        public bool RemoteDesktopEnabled() => true;
        /// <summary>
        /// Matches the store exactly and the thumbprint in any case; when none matches, the null
        /// from FirstOrDefault stands for a certificate that is not there.
        /// </summary>
        public CertificateFacts Certificate(string store, string thumbprint) => Certificates.FirstOrDefault(c =>
            c.Store == store && string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))!;
        public CertificateFacts RemoteDesktopSelfSigned() => null!;
    }

    /// <summary>
    /// Gives "service source | notes", e.g. "rras-sstp http.sys [::]:443 | The certificate is not
    /// in LocalMachine\My.".
    /// </summary>
    private static string[] Detect(Facts facts) => ServerDetection.Detect(facts, DateTime.UtcNow).Candidates
        .Select(candidate => candidate.Service + " " + candidate.Source + " | " + string.Join(" ", candidate.Notes))
        .ToArray();

    [Fact]
    public void KeepsTheFirst256CandidatesAndDropsRepeatsWhateverTheirCase()
    {
        var facts = new Facts
        {
            Iis = Enumerable.Range(0, 300)
                .Select(i => new IisHttpsBinding("site", "*:443:host" + i, "", 443, Hash, "My"))
                .ToList(),
        };
        // This repeat of host0 differs only in case; candidates[1] being host1 shows it was
        // dropped, and with 256 kept the last is host255.
        facts.Iis.Insert(1, new IisHttpsBinding("SITE", "*:443:HOST0", "", 443, Hash, "My"));

        var candidates = ServerDetection.Detect(facts, DateTime.UtcNow).Candidates;

        Assert.Equal(256, candidates.Count);
        Assert.Equal("iis site site *:443:host1", candidates[1].Source);
        Assert.Equal("iis site site *:443:host255", candidates[^1].Source);
    }

    // Only an IP binding on port 443 with TSGateway installed is a gateway; RRAS that is not
    // disabled gets no note.
    [Fact]
    public void RdGatewayNeedsTheServiceAndAnIpBindingOnPort443()
    {
        var facts = new Facts();
        // Only two candidates are expected from these: the 8443 port, the SNI binding and the
        // hashless [::]:444 give none.
        facts.HttpSys.AddRange(
        [
            new("ip", "0.0.0.0:443", Hash, null, ServerDetection.IisAppId),
            new("ip", "0.0.0.0:8443", Hash, null, ServerDetection.IisAppId),
            new("sni", "gw.example.test:443", Hash, null, ServerDetection.IisAppId),
            new("ip", "[::]:443", Hash, null, ServerDetection.SstpAppId),
            new("ip", "[::]:444", null, null, ServerDetection.SstpAppId),
        ]);
        facts.Services["RemoteAccess"] = 2;
        Assert.Equal(new[] { "rras-sstp http.sys [::]:443 | The certificate is not in LocalMachine\\My." }, Detect(facts));

        facts.Services["TSGateway"] = 3;
        Assert.Equal(new[]
        {
            "rd-gateway http.sys 0.0.0.0:443 | The certificate is not in LocalMachine\\My.",
            "rras-sstp http.sys [::]:443 | The certificate is not in LocalMachine\\My.",
        }, Detect(facts));

        // http.sys bindings that are unknown give none, and the IIS sites are still listed.
        Assert.Equal(new[]
        {
            "iis iis site site *:443:host | No certificate is bound; the binding may use the IIS Central Certificate Store.",
        }, Detect(new Facts { HttpSysUnknown = true, Iis = [new("site", "*:443:host", "host", 443, null, "My")] }));
    }

    // A valid host wins; else up to 32 of the certificate's valid names, lowercased, each once.
    // Times are cut to whole seconds in UTC.
    [Fact]
    public void NamesStoreAndExpiryComeFromTheCertificate()
    {
        // HOST0 and an invalid name come first, so the expected host0 to host31 shows the invalid
        // name skipped, the repeat of host0 kept once and the cut after 32 distinct names.
        var names = Enumerable.Range(0, 40).Select(i => "Host" + i + ".example.test")
            .Prepend("not a name").Prepend("HOST0.example.test").ToArray();
        // "bad host" has a space, so the names come from the certificate, and store WebHosting is
        // expected as localmachine-webhosting.
        var facts = new Facts { Iis = [new("site", "*:443:bad host", "bad host", 443, Hash, "WebHosting")] };
        facts.Certificates.Add(new("WebHosting", Convert.ToHexString(Hash), "AB12",
            new DateTime(2030, 1, 1, 12, 0, 0, 700, DateTimeKind.Utc), names));

        var candidate = ServerDetection.Detect(facts, DateTime.UtcNow).Candidates.Single();

        Assert.Equal("localmachine-webhosting", candidate.Store);
        Assert.Equal("ab12", candidate.FingerprintSha256);
        Assert.Equal(new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc), candidate.NotAfter);
        Assert.Equal(Enumerable.Range(0, 32).Select(i => "host" + i + ".example.test"), candidate.ServerNames);
    }
}
