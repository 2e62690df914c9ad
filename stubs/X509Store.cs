// Stand-in for the LocalMachine certificate stores (X509Store), compiled into the program only when
// the build is not on Windows. The store NAME is the folder certificates/NAME of the current
// directory, matched case-insensitively as on Windows, with one certificate file (PEM or DER) each.
namespace System.Security.Cryptography.X509Certificates
{
    internal sealed class X509Store : IDisposable
    {
        private readonly string? folder;

        public X509Store(string storeName, StoreLocation storeLocation)
        {
            folder = Directory.Exists("certificates")
                ? Directory.GetDirectories("certificates").FirstOrDefault(path => string.Equals(
                    Path.GetFileName(path), storeName, StringComparison.OrdinalIgnoreCase))
                : null;
        }

        public X509Certificate2Collection Certificates { get; } = new();

        public void Open(OpenFlags flags)
        {
            if (folder == null)
            {
                // Without OpenExistingOnly, Windows would create the store; it is then empty.
                if (flags.HasFlag(OpenFlags.OpenExistingOnly))
                {
                    throw new CryptographicException("The certificate store does not exist.");
                }

                return;
            }

            foreach (var file in Directory.GetFiles(folder).Order(StringComparer.Ordinal))
            {
                Certificates.Add(X509CertificateLoader.LoadCertificateFromFile(file));
            }
        }

        public void Dispose()
        {
        }
    }
}
