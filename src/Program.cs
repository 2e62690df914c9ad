/*
 * Declares the queries a source of server facts must answer, covering HTTP.sys, IIS, WinRM and
 * Remote Desktop endpoints, services and certificates, then starts the report by passing a live
 * source and standard output to ServerDetection.Write.
 */
using static ValreVio.Agent.DeploymentWorker.WindowsBindings;
namespace ValreVio.Agent.DeploymentWorker;

internal interface IServerFacts
{
    IReadOnlyList<HttpSysBinding> HttpSysBindings();
    IReadOnlyList<RemoteDesktopListener> RemoteDesktopListeners();
    IReadOnlyList<IisHttpsBinding> IisBindings();
    IReadOnlyList<WinRmListener> WinRmListeners();
    bool ServiceInstalled(string name);
    int? ServiceStart(string name);
    bool RemoteDesktopEnabled();
    CertificateFacts Certificate(string store, string thumbprint);
    CertificateFacts RemoteDesktopSelfSigned();
}

internal static class Program
{
    // Writes what this computer offers over TLS as JSON to standard output.
    private static void Main()
    {
        // The using declaration disposes the stream only after Write returns.
        using var output = Console.OpenStandardOutput();
        ServerDetection.Write(output, new LiveServerFacts());
    }
}
