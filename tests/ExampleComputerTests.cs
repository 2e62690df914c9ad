/*
 * Integration tests that run the built program once on the example computer folder and check each
 * service's candidates in the JSON it prints. xUnit creates one ExampleComputer for the class, so
 * the copy and the program run happen once and every test reads the same parsed candidates. Most
 * expected thumbprints, and the fingerprints, are computed from the certificate files in the
 * folder, so they follow any change to those files.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Security.Tests;

// The example computer, stubs/computer, copied beside the tests with the Microsoft.Web.Administration
// stand-in in its inetsrv folder, and the candidates that the program prints on it.
public sealed class ExampleComputer
{
    public ExampleComputer()
    {
        // The copy has to be in place before Start runs the program; overwrite lets a later run
        // replace it.
        File.Copy(
            Path.Combine(AppContext.BaseDirectory, "Microsoft.Web.Administration.dll"),
            Path.Combine(Folder, "inetsrv", "Microsoft.Web.Administration.dll"),
            overwrite: true);
        Candidates = ProgramTests.Start(Folder);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Folder is already set when the
    /// constructor uses it.
    /// </summary>
    public string Folder { get; } = Path.Combine(AppContext.BaseDirectory, "computer");

    public JsonElement[] Candidates { get; }
}

public class ExampleComputerTests(ExampleComputer example) : IClassFixture<ExampleComputer>
{
    private X509Certificate2 Certificate(string file) =>
        X509CertificateLoader.LoadCertificateFromFile(Path.Combine(example.Folder, "certificates", file));

    /// <summary>
    /// Lowercased, since X509Certificate2.Thumbprint is uppercase hex and the printed thumbprints
    /// are compared in lowercase.
    /// </summary>
    private string Thumbprint(string file) => Certificate(file).Thumbprint.ToLowerInvariant();

    // Source, store, thumbprint, server names and notes of each candidate of the service.
    private string[] Found(string service) => example.Candidates
        .Where(candidate => candidate.GetProperty("service").GetString() == service)
        .Select(candidate => string.Join(" | ",
            candidate.GetProperty("source"),
            candidate.TryGetProperty("store", out var store) ? store : "-",
            candidate.TryGetProperty("thumbprintSha1", out var thumbprint) ? thumbprint : "-",
            string.Join(",", candidate.GetProperty("serverNames").EnumerateArray()),
            string.Join(" ", candidate.GetProperty("notes").EnumerateArray())))
        .ToArray();

    /// <summary>
    /// Shop has no certificate hash, so store and thumbprint show "-", while its server name still
    /// comes from the binding's host.
    /// </summary>
    [Fact]
    public void Iis() => Assert.Equal(new[]
    {
        $"iis site Default Web Site *:443:www.example.test | localmachine-my | {Thumbprint("My/web.pem")} | www.example.test | ",
        "iis site Shop *:443:shop.example.test | - | - | shop.example.test | No certificate is bound; the binding may use the IIS Central Certificate Store.",
    }, Found("iis"));

    [Fact]
    public void WinRm() => Assert.Equal(new[]
    {
        $"winrm listener *+HTTPS | localmachine-my | {Thumbprint("My/server.pem")} | server01.example.test | The listener uses port 5987.",
    }, Found("winrm"));

    /// <summary>
    /// Both bindings use vpn.pem, but the SNI one finds it in store CA, so it has no store and an
    /// extra note.
    /// </summary>
    [Fact]
    public void RrasSstp() => Assert.Equal(new[]
    {
        $"http.sys [::]:443 | localmachine-my | {Thumbprint("My/vpn.pem")} | vpn.example.test | Routing and Remote Access is disabled on this computer.",
        $"http.sys vpn.example.test:443 | - | {Thumbprint("My/vpn.pem")} | vpn.example.test | The certificate is in store CA, which ValreVio does not deploy to. Routing and Remote Access is disabled on this computer.",
    }, Found("rras-sstp"));

    /// <summary>
    /// With the certificate not in LocalMachine\My, the thumbprint is written out and the server
    /// names are empty, hence the two spaces between separators.
    /// </summary>
    [Fact]
    public void DirectAccess() => Assert.Equal(new[]
    {
        "http.sys 0.0.0.0:8443 | localmachine-my | a431419847d454d25c8df8ceba8bfb746c901743 |  | The certificate is not in LocalMachine\\My. Microsoft has deprecated DirectAccess; plan a move to Always On VPN. Routing and Remote Access is disabled on this computer.",
    }, Found("directaccess"));

    [Fact]
    public void RdGateway() => Assert.Equal(new[]
    {
        $"http.sys 0.0.0.0:443 | localmachine-my | {Thumbprint("My/web.pem")} | www.example.test,shop.example.test | ",
    }, Found("rd-gateway"));

    /// <summary>
    /// RDP-Tcp is expected to use the self-signed certificate of the Remote Desktop store and say
    /// so; RDP-Kiosk names another certificate of that store without that note.
    /// </summary>
    [Fact]
    public void Rdp() => Assert.Equal(new[]
    {
        $"rdp listener RDP-Tcp | localmachine-remote-desktop | {Thumbprint("Remote Desktop/rdp-new.pem")} | server01.example.test | Remote Desktop uses its self-signed certificate. Remote Desktop connections are turned off on this computer.",
        $"rdp listener RDP-Admin | localmachine-my | {Thumbprint("My/server.pem")} | server01.example.test | Remote Desktop connections are turned off on this computer.",
        $"rdp listener RDP-Kiosk | localmachine-remote-desktop | {Thumbprint("Remote Desktop/rdp-old.pem")} | server01.example.test | Remote Desktop connections are turned off on this computer.",
    }, Found("rdp"));

    // The fingerprint and expiry are the certificate's own, in My and in Remote Desktop.
    [Fact]
    public void CertificateFacts()
    {
        foreach (var (source, file) in new[]
        {
            ("iis site Default Web Site *:443:www.example.test", "My/web.pem"),
            ("rdp listener RDP-Tcp", "Remote Desktop/rdp-new.pem"),
        })
        {
            var candidate = example.Candidates.Single(candidate => candidate.GetProperty("source").GetString() == source);
            var certificate = Certificate(file);
            Assert.Equal(
                certificate.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant(),
                candidate.GetProperty("fingerprintSha256").GetString());
            // NotAfter is in local time, so it is converted to UTC to match the printed expiry.
            Assert.Equal(certificate.NotAfter.ToUniversalTime(), candidate.GetProperty("notAfter").GetDateTime());
        }
    }
}
