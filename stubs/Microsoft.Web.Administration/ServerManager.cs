// Stand-in for IIS's Microsoft.Web.Administration library: ServerManager reads the sites and their
// bindings from the applicationHost.config that it is given. IIS keeps an https binding's
// certificate in http.sys; this stand-in reads it from the binding element's certificateHash (hex)
// and certificateStoreName attributes instead.
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        public ServerManager(bool readOnly, string applicationHostConfigurationPath)
        {
            Sites = XDocument.Load(applicationHostConfigurationPath)
                .Descendants("sites")
                .Elements("site")
                .Select(site => new Site(site))
                .ToList();
        }

        public IReadOnlyList<Site> Sites { get; }

        public void Dispose()
        {
        }
    }

    public sealed class Site
    {
        internal Site(XElement site)
        {
            Name = (string?)site.Attribute("name") ?? "";
            Bindings = site.Elements("bindings").Elements("binding").Select(binding => new Binding(binding)).ToList();
        }

        public string Name { get; }

        public IReadOnlyList<Binding> Bindings { get; }
    }

    public sealed class Binding
    {
        internal Binding(XElement binding)
        {
            Protocol = (string?)binding.Attribute("protocol") ?? "";
            BindingInformation = (string?)binding.Attribute("bindingInformation") ?? "";
            // bindingInformation is address:port:host.
            Host = BindingInformation[(BindingInformation.LastIndexOf(':') + 1)..];
            var hash = (string?)binding.Attribute("certificateHash");
            CertificateHash = hash == null ? null : Convert.FromHexString(hash);
            CertificateStoreName = (string?)binding.Attribute("certificateStoreName");
        }

        public string Protocol { get; }

        public string BindingInformation { get; }

        public string Host { get; }

        public byte[]? CertificateHash { get; }

        public string? CertificateStoreName { get; }
    }
}
