/*
 * Finds the services this Windows computer offers over TLS and serializes them as JSON. Detect
 * walks IIS bindings, WinRM listeners, http.sys bindings and Remote Desktop listeners in that
 * order, all read through IServerFacts. Each source becomes a ServerCandidate through New, is
 * filled in by Describe from a certificate-store lookup, and is then passed to Remember, which
 * drops repeats and stops at MaxCandidates. LiveServerFacts supplies the real reads from the
 * registry, WindowsBindings and LocalMachine certificate stores, and several of those reads return
 * null or an empty list when they fail. Write runs a scan stamped with the current time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValreVio.Agent.DeploymentWorker;

// Server discovery: a read-only look at what this Windows computer runs
// over TLS and which certificate each of those services uses.
//
// Every Windows fact is read through IServerFacts and the logic only sees
// those answers.
internal static class ServerDetection
{
    /// <summary>
    /// Application IDs that Detect compares with each http.sys binding's AppId to decide which
    /// service the binding belongs to.
    /// </summary>
    internal static readonly Guid IisAppId = Guid.Parse("4dc3e181-e14b-4a21-b022-59fc669b0914");
    internal static readonly Guid SstpAppId = Guid.Parse("ba195980-cd49-458b-9e23-c84ee0adcd75");
    internal static readonly Guid IpHttpsAppId = Guid.Parse("5d8e2743-ef20-4d38-8751-7e400f200e65");
    internal static readonly Guid WinRmAppId = Guid.Parse("afebb9ad-9b97-4a91-9ab5-daf4d59122f6");
    /// <summary>
    /// Enforced in Remember: once 256 candidates are kept, every later candidate is dropped without
    /// a note.
    /// </summary>
    internal const int MaxCandidates = 256;
    // Names kept per candidate.
    private const int MaxNames = 32;
    /// <summary>
    /// Properties whose value is null are left out of the written JSON instead of being written as
    /// null.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Lists what this computer offers over TLS: iis, winrm, rras-sstp,
    // directaccess, rd-gateway and rdp.
    // Detection only reads through facts and builds its answer from that input.
    internal static ServerDetectionResult Detect(IServerFacts facts, DateTime now)
    {
        // Passed by ref to Remember. The seen keys compare case-insensitively, so a source or
        // thumbprint that differs only in letter case counts as a repeat.
        var state = (result: new ServerDetectionResult { DetectedAt = Seconds(now) },
            seen: new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        // A null list here means the IIS read failed, and it is treated like a server with no
        // bindings.
        foreach (var binding in facts.IisBindings() ?? Array.Empty<WindowsBindings.IisHttpsBinding>())
        {
            var candidate = New(
                "iis",
                "iis site " + binding.Site + " " + binding.BindingInformation,
                "iis-standard");
            // A binding without a hash gets no Describe call, so the host name is added directly
            // further down.
            if (binding.Hash == null)
            {
                candidate.Notes.Add(
                    "No certificate is bound; the binding may use the IIS Central Certificate Store.");
            }
            else
            {
                Describe(facts, candidate, binding.StoreName,
                    Convert.ToHexString(binding.Hash), binding.Host);
            }

            // When a hash is present, Describe has already added a valid host. This branch covers
            // only hashless bindings, for example one that may rely on the Central Certificate
            // Store.
            if (binding.Hash == null && ValidName(binding.Host))
            {
                candidate.ServerNames.Add(binding.Host.ToLowerInvariant());
            }

            Remember(candidate, ref state);
        }

        // The roles behind the bindings below: Routing and Remote Access serves
        // SSTP and DirectAccess, and the TSGateway service Remote Desktop Gateway.
        var rrasDisabled = facts.ServiceStart("RemoteAccess") == 4;
        var rdGatewayInstalled = facts.ServiceInstalled("TSGateway");

        // WinRM keeps the listener certificate in its own configuration.
        var winrmListeners = facts.WinRmListeners();
        // Not null-guarded, unlike the other lists. The live implementation returns an empty list
        // when the WSMAN key is missing.
        foreach (var listener in winrmListeners)
        {
            var candidate = New(
                "winrm",
                "winrm listener " + listener.Name,
                "winrm-https");
            Describe(facts, candidate, "My", listener.Thumbprint, listener.Hostname);
            // Port 0 means the port could not be read, so it produces no note. 5986 is the usual
            // WinRM HTTPS port and is not worth a note either.
            if (listener.Port > 0 && listener.Port != 5986)
            {
                candidate.Notes.Add("The listener uses port " + listener.Port + ".");
            }

            Remember(candidate, ref state);
        }

        foreach (var binding in facts.HttpSysBindings() ?? Array.Empty<WindowsBindings.HttpSysBinding>())
        {
            // CCS entries and entries without a hash have no thumbprint that could be looked up,
            // so they produce no candidate.
            if (binding.Kind == "ccs" || binding.Hash == null)
            {
                continue;
            }

            // ToHexString gives uppercase hex. Describe later lowercases it for output.
            var thumbprint = Convert.ToHexString(binding.Hash);
            // An SNI binding's endpoint is hostname:port.
            var host = binding.Kind == "sni"
                ? binding.Endpoint[..Math.Max(0, binding.Endpoint.LastIndexOf(':'))]
                : "";
            var source = "http.sys " + binding.Endpoint;
            var store = binding.StoreName ?? "My";
            if (binding.AppId == SstpAppId)
            {
                var candidate = New("rras-sstp", source, "rras-sstp");
                Describe(facts, candidate, store, thumbprint, host);
                if (rrasDisabled)
                {
                    candidate.Notes.Add(
                        "Routing and Remote Access is disabled on this computer.");
                }

                Remember(candidate, ref state);
            }
            else if (binding.AppId == IpHttpsAppId)
            {
                var candidate = New("directaccess", source, "directaccess-iphttps");
                Describe(facts, candidate, store, thumbprint, host);
                candidate.Notes.Add(
                    "Microsoft has deprecated DirectAccess; plan a move to Always On VPN.");
                if (rrasDisabled)
                {
                    candidate.Notes.Add(
                        "Routing and Remote Access is disabled on this computer.");
                }

                Remember(candidate, ref state);
            }
            else if (binding.AppId == WinRmAppId)
            {
                // A WinRM listener also has an http.sys entry; the listener read
                // above already covers it.
                if (winrmListeners.Any(listener => string.Equals(
                        listener.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var candidate = New("winrm", source, "winrm-https");
                Describe(facts, candidate, store, thumbprint, host);
                Remember(candidate, ref state);
            }

            // An IP binding on port 443 that is neither SSTP nor IP-HTTPS, on a
            // computer with the TSGateway service installed, is taken for
            // Remote Desktop Gateway.
            if (rdGatewayInstalled && binding.Kind == "ip" && binding.Endpoint.EndsWith(":443", StringComparison.Ordinal)
                && binding.AppId != SstpAppId && binding.AppId != IpHttpsAppId)
            {
                var candidate = New(
                    "rd-gateway",
                    source,
                    "rd-gateway");
                Describe(facts, candidate, store, thumbprint, "");
                Remember(candidate, ref state);
            }
        }

        // Remote Desktop listeners are not http.sys bindings; they are read
        // separately.
        var remoteDesktopEnabled = facts.RemoteDesktopEnabled();
        foreach (var listener in facts.RemoteDesktopListeners())
        {
            // The Console listener is skipped.
            if (string.Equals(listener.Name, "Console", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var candidate = New("rdp", "rdp listener " + listener.Name,
                "rdp-listener");
            if (listener.Hash != null)
            {
                // The lookups here only choose the store. Describe then reads the certificate
                // again from the chosen store.
                var thumbprint = Convert.ToHexString(listener.Hash);
                // Look in My, then in Remote Desktop; a certificate in neither
                // is still reported against My.
                if (facts.Certificate("My", thumbprint) != null)
                {
                    Describe(facts, candidate, "My", thumbprint, "");
                }
                else if (facts.Certificate("Remote Desktop", thumbprint) != null)
                {
                    Describe(facts, candidate, "Remote Desktop", thumbprint, "");
                }
                else
                {
                    Describe(facts, candidate, "My", thumbprint, "");
                }
            }
            else if (!string.Equals(listener.Name, "RDP-Tcp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            else
            {
                // For RDP-Tcp without a hash, the newest Remote Desktop store certificate is
                // passed as known, so Describe skips its own lookup. The self-signed note is added
                // even when no certificate was found.
                var certificate = facts.RemoteDesktopSelfSigned();
                if (certificate != null)
                {
                    Describe(facts, candidate, "Remote Desktop",
                        certificate.Thumbprint, "", certificate);
                }

                candidate.Notes.Add("Remote Desktop uses its self-signed certificate.");
            }

            // Every kept rdp candidate gets this note when connections are denied.
            if (!remoteDesktopEnabled)
            {
                candidate.Notes.Add(
                    "Remote Desktop connections are turned off on this computer.");
            }

            Remember(candidate, ref state);
        }

        return state.result;
    }

    /// <summary>
    /// Source is capped at 512 characters. The capped text is what Remember uses in its repeat key,
    /// so two sources that share the same first 512 characters collapse into one.
    /// </summary>
    private static ServerCandidate New(string service, string source, string template) =>
        new()
        {
            Service = service,
            Source = source.Length > 512 ? source[..512] : source,
            SuggestedTemplate = template,
        };

    // Fills in the candidate from the certificate bound to it: store,
    // fingerprints, expiry and server names.
    private static void Describe(
        IServerFacts facts,
        ServerCandidate candidate,
        string store,
        string thumbprint,
        string host,
        CertificateFacts? known = null)
    {
        // Set even when the store is unknown or the certificate is missing, so the candidate
        // always carries the thumbprint it was bound with.
        candidate.ThumbprintSha1 = thumbprint.ToLowerInvariant();
        candidate.Store = StoreValue(store);
        if (candidate.Store == null)
        {
            candidate.Notes.Add(
                "The certificate is in store " + store + ", which ValreVio does not deploy to.");
        }

        // An unknown store skips the lookup entirely. A supplied known certificate also replaces
        // the lookup.
        var certificate = candidate.Store == null ? null : known ?? facts.Certificate(store, thumbprint);
        // The host is added before the certificate check, so a candidate keeps its binding name
        // even when the certificate cannot be found.
        if (ValidName(host))
        {
            candidate.ServerNames.Add(host.ToLowerInvariant());
        }

        if (certificate == null)
        {
            // When the store is unknown, the note above already explains the problem, so no second
            // note is added.
            if (candidate.Store != null)
            {
                candidate.Notes.Add(
                    "The certificate is not in LocalMachine\\" + StoreName(candidate.Store) + ".");
            }
            return;
        }

        candidate.FingerprintSha256 = certificate.Sha256.ToLowerInvariant();
        candidate.NotAfter = Seconds(certificate.NotAfter);
        // Certificate names are used only when the binding gave no valid host. They are lowercased
        // before Distinct, so names that differ only in case count once, and at most 32 are taken.
        if (candidate.ServerNames.Count == 0)
        {
            foreach (var name in certificate.Names
                .Where(ValidName)
                .Select(name => name.ToLowerInvariant())
                .Distinct()
                .Take(MaxNames))
            {
                candidate.ServerNames.Add(name);
            }
        }
    }

    /// <summary>
    /// Case-insensitive through uppercasing. For example, "Remote Desktop" becomes "REMOTE DESKTOP"
    /// and maps to "localmachine-remote-desktop". Any other store name gives null.
    /// </summary>
    internal static string? StoreValue(string store) => store.ToUpperInvariant() switch
    {
        "MY" => "localmachine-my",
        "WEBHOSTING" => "localmachine-webhosting",
        "REMOTE DESKTOP" => "localmachine-remote-desktop",
        _ => null,
    };

    /// <summary>
    /// Maps a value from StoreValue back to a display name for notes. Every other value falls back
    /// to My.
    /// </summary>
    private static string StoreName(string value) => value switch
    {
        "localmachine-webhosting" => "WebHosting",
        "localmachine-remote-desktop" => "Remote Desktop",
        _ => "My",
    };

    // Truncates to whole seconds in UTC.
    private static DateTime Seconds(DateTime time)
    {
        var utc = time.ToUniversalTime();
        // For example, 12,345,678 ticks minus 12,345,678 % 10,000,000 (which is 2,345,678) leaves
        // 10,000,000, exactly one second.
        return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    // A DNS name or wildcard: letters, digits, dots, hyphens, asterisks and
    // underscores only.
    internal static bool ValidName(string? name) =>
        !string.IsNullOrEmpty(name) && name.Length <= 253 && name.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '*' or '_');

    private static void Remember(ServerCandidate candidate, ref (ServerDetectionResult result,
        HashSet<string> seen) state)
    {
        // The cap is checked first, so once the list is full nothing is added to seen. An IIS
        // candidate without a certificate has a null thumbprint, which joins into the key as empty
        // text.
        if (state.result.Candidates.Count >= MaxCandidates
            || !state.seen.Add(candidate.Service + "|" + candidate.Source + "|" +
                candidate.ThumbprintSha1))
        {
            return;
        }

        state.result.Candidates.Add(candidate);
    }

    // Writes the detection result as JSON; detectedAt is the scan's time.
    internal static void Write(Stream output, IServerFacts facts)
    {
        // The scan time is always UTC, and Detect truncates it to whole seconds.
        JsonSerializer.Serialize(output, Detect(facts, DateTime.UtcNow), Json);
        // Pushes the serialized JSON through any buffering in output. The stream itself is left
        // open for the caller.
        output.Flush();
    }
}

// The live reads behind server discovery. Registry and certificate stores are
// opened read-only.
internal sealed class LiveServerFacts : IServerFacts
{
    public IReadOnlyList<WindowsBindings.HttpSysBinding>? HttpSysBindings() =>
        WindowsBindings.HttpSysBindings();

    public IReadOnlyList<WindowsBindings.RemoteDesktopListener> RemoteDesktopListeners() =>
        WindowsBindings.RemoteDesktopListeners();
    /// <summary>
    /// Any exception from the IIS read becomes null. Detect then reports no IIS candidates rather
    /// than failing the whole scan.
    /// </summary>
    public IReadOnlyList<WindowsBindings.IisHttpsBinding>? IisBindings()
    {
        try
        {
            return WindowsBindings.IisHttpsBindings();
        }
        catch
        {
            // Unknown is different from a server with no HTTPS bindings.
            return null;
        }
    }

    public IReadOnlyList<WinRmListener> WinRmListeners()
    {
        var found = new List<WinRmListener>();
        using var listeners = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Listener");
        if (listeners == null)
        {
            return found;
        }

        // Only listener subkeys whose name ends in "+HTTPS" are read. HTTP listeners carry no
        // certificate.
        foreach (var name in listeners.GetSubKeyNames()
            .Where(name => name.EndsWith("+HTTPS", StringComparison.OrdinalIgnoreCase)))
        {
            using var listener = listeners.OpenSubKey(name);
            if (listener?.GetValue("certThumbprint") is not string thumbprint)
            {
                continue;
            }

            // Keeps only hex digits, which strips spaces and other separators. A result that is
            // not 40 characters long, the length of a SHA-1 thumbprint, skips the listener.
            thumbprint = new string(thumbprint.Where(System.Char.IsAsciiHexDigit).ToArray());
            if (thumbprint.Length != 40)
            {
                continue;
            }

            // The port may be stored as a DWORD or as text. Text that does not parse, or a missing
            // value, gives 0.
            var port = listener.GetValue("Port") switch
            {
                int value => value,
                string text when int.TryParse(text, out var parsed) => parsed,
                _ => 0,
            };
            found.Add(new WinRmListener(
                name,
                thumbprint,
                listener.GetValue("hostname") as string ?? "",
                port));
        }

        return found;
    }

    public bool ServiceInstalled(string name)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + name);
        // A service counts as installed when its key exists under Services, whatever that key
        // contains.
        return key != null;
    }

    public int? ServiceStart(string name)
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + name);
        // A Start value that is not a DWORD gives null, just as a missing key does.
        return key?.GetValue("Start") as int?;
    }

    public bool RemoteDesktopEnabled()
    {
        // No value means Remote Desktop was never configured, which Windows
        // treats as allowed.
        using var server = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Terminal Server");
        var value = server?.GetValue("fDenyTSConnections");
        // Only an integer value of exactly 1 turns connections off. Any other value or type counts
        // as enabled.
        return !(value is int deny && deny == 1);
    }

    public CertificateFacts? Certificate(string store, string thumbprint)
    {
        try
        {
            using var stored = new System.Security.Cryptography.X509Certificates.X509Store(
                store,
                System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
            // OpenExistingOnly makes a missing store throw CryptographicException, which gives
            // null instead of creating the store.
            stored.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
            var certificates = stored.Certificates;
            try
            {
                var found = certificates.Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>()
                    .FirstOrDefault(c => string.Equals(
                        c.Thumbprint,
                        thumbprint,
                        StringComparison.OrdinalIgnoreCase));
                // Facts copies strings, the date and the names before the finally block disposes
                // every certificate in the collection.
                return found == null ? null : Facts(store, found);
            }
            finally
            {
                foreach (var certificate in certificates)
                {
                    certificate.Dispose();
                }
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    // The certificate in LocalMachine\Remote Desktop with the latest expiry. A
    // store that cannot be read gives nothing.
    public CertificateFacts? RemoteDesktopSelfSigned()
    {
        try
        {
            using var stored = new System.Security.Cryptography.X509Certificates.X509Store(
                "Remote Desktop",
                System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
            stored.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
            var certificates = stored.Certificates;
            try
            {
                // Picks the certificate with the latest NotAfter without checking that it is
                // self-signed. An empty store gives null.
                var newest = certificates.Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>()
                    .OrderByDescending(c => c.NotAfter)
                    .FirstOrDefault();
                return newest == null ? null : Facts("Remote Desktop", newest);
            }
            finally
            {
                foreach (var certificate in certificates)
                {
                    certificate.Dispose();
                }
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    private static CertificateFacts Facts(
        string store,
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        // DNS names are taken from the Subject Alternative Name extensions. The subject's DNS name
        // is used only when none are found, and an empty subject leaves the list empty.
        var names = certificate.Extensions
            .OfType<System.Security.Cryptography.X509Certificates.X509SubjectAlternativeNameExtension>()
            .SelectMany(extension => extension.EnumerateDnsNames())
            .ToList();
        if (names.Count == 0)
        {
            var subject = certificate.GetNameInfo(
                System.Security.Cryptography.X509Certificates.X509NameType.DnsName,
                forIssuer: false);
            if (!string.IsNullOrEmpty(subject))
            {
                names.Add(subject);
            }
        }

        // GetCertHashString returns uppercase hex, and Describe lowercases it before output.
        return new CertificateFacts(
            store,
            certificate.Thumbprint,
            certificate.GetCertHashString(
                System.Security.Cryptography.HashAlgorithmName.SHA256),
            certificate.NotAfter,
            names.ToArray());
    }
}
