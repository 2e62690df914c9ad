/*
 * Collects TLS certificate bindings from three Windows sources: the HTTP.sys binding keys in the
 * registry, the Remote Desktop WinStations keys, and the IIS site configuration. Each method
 * returns a fresh list of records holding the certificate hash and where it is bound. The three
 * methods share no state and can be called in any order. The CA1416 platform-compatibility warning
 * is suppressed because the registry calls are Windows-only.
 */
#pragma warning disable CA1416

namespace ValreVio.Agent.DeploymentWorker
{
    using Microsoft.Win32;

    internal static class WindowsBindings
    {
        internal const string HttpSysParameters = @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters";
        internal const string RemoteDesktopStations = @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations";

        /// <summary>
        /// The methods walk these keys in this order, so ip entries come before sni entries, and
        /// sni entries before ccs entries. Each subkey name under a path is taken as an endpoint.
        /// </summary>
        internal static readonly (string Kind, string Path)[] HttpSysBindingKeys =
        {
            ("ip", @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslBindingInfo"),
            ("sni", @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslSniBindingInfo"),
            ("ccs", @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslCcsBindingInfo")
        };

        internal sealed record HttpSysBinding(string Kind, string Endpoint, byte[]? Hash, string? StoreName, Guid? AppId);
        internal sealed record RemoteDesktopListener(string Name, byte[]? Hash);
        internal sealed record IisHttpsBinding(
            string Site,
            string BindingInformation,
            string Host,
            int Port,
            byte[]? Hash,
            string StoreName);

        internal static List<HttpSysBinding> HttpSysBindings()
        {
            var bindings = new List<HttpSysBinding>();

            foreach (var (kind, path) in HttpSysBindingKeys)
            {
                // A key that does not exist, for example when no SNI bindings are configured, is
                // skipped rather than treated as an error, so the result can be empty.
                using var root = Registry.LocalMachine.OpenSubKey(path);
                if (root is null)
                {
                    continue;
                }

                foreach (var endpoint in root.GetSubKeyNames())
                {
                    using var key = root.OpenSubKey(endpoint);
                    if (key is null)
                    {
                        continue;
                    }

                    // The `as` casts turn a value of the wrong type into null instead of throwing,
                    // so a string SslCertHash gives a null Hash.
                    bindings.Add(new HttpSysBinding(
                        kind,
                        endpoint,
                        key.GetValue("SslCertHash") as byte[],
                        key.GetValue("SslCertStoreName") as string,
                        AppId(key.GetValue("AppId"))));
                }
            }

            return bindings;
        }

        /// <summary>
        /// Accepts an AppId stored either as 16 raw bytes or as GUID text. A 15-byte array or
        /// unparsable text gives null.
        /// </summary>
        internal static Guid? AppId(object? value) => value switch
        {
            byte[] bytes when bytes.Length == 16 => new Guid(bytes),
            string raw when Guid.TryParse(raw, out var result) => result,
            _ => null
        };

        internal static List<RemoteDesktopListener> RemoteDesktopListeners()
        {
            var listeners = new List<RemoteDesktopListener>();
            // If the WinStations key is missing, an empty list is returned.
            using var stations = Registry.LocalMachine.OpenSubKey(RemoteDesktopStations);
            if (stations is null)
            {
                return listeners;
            }

            foreach (var name in stations.GetSubKeyNames())
            {
                using var station = stations.OpenSubKey(name);
                if (station is null)
                {
                    continue;
                }

                listeners.Add(new RemoteDesktopListener(
                    name,
                    station.GetValue("SSLCertificateSHA1Hash") as byte[]));
            }

            return listeners;
        }

        /// <summary>
        /// Returns null rather than an empty list when the IIS configuration file is absent, so
        /// callers can tell a host without IIS from IIS that has no https bindings.
        /// </summary>
        internal static List<IisHttpsBinding>? IisHttpsBindings()
        {
            var iis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv");
            try
            {
                // The attributes are discarded, because this call only probes whether the file
                // exists. Exceptions other than the two caught below still propagate.
                File.GetAttributes(Path.Combine(iis, "config", "applicationHost.config"));
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return null;
            }

            // Members of the manager are bound at run time, so a missing member fails only when it
            // is reached. The finally block disposes the manager even then.
            dynamic manager = WindowsDeployment.ReadOnlyManager();
            try
            {
                var bindings = new List<IisHttpsBinding>();
                foreach (dynamic site in manager.Sites)
                {
                    foreach (dynamic binding in site.Bindings)
                    {
                        if ((string)binding.Protocol != "https")
                        {
                            continue;
                        }

                        string info = binding.BindingInformation;
                        string host = binding.Host ?? "";
                        var port = 0;
                        // The second-to-last colon-separated part is taken as the port. For
                        // "[::1]:443:" the parts end "443", "", so the port is 443. With fewer
                        // than three parts, or text that does not parse, the port stays 0.
                        var parts = info.Split(':');
                        if (parts.Length >= 3)
                        {
                            _ = int.TryParse(parts[^2], out port);
                        }

                        bindings.Add(new IisHttpsBinding(
                            (string)site.Name,
                            info,
                            host,
                            port,
                            (byte[]?)binding.CertificateHash,
                            (string?)binding.CertificateStoreName ?? "My"));
                    }
                }

                return bindings;
            }
            finally
            {
                ((IDisposable)manager).Dispose();
            }
        }
    }
}
#pragma warning restore CA1416
