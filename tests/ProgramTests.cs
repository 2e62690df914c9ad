using System.Diagnostics;
using System.Text.Json;

namespace Security.Tests;

public class ProgramTests
{
    // Starts the built program as a user does, with 'computer' as the current directory, and
    // returns the candidates of the JSON that it prints.
    internal static JsonElement[] Start(string computer)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Security.dll")])
        {
            WorkingDirectory = computer,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return JsonDocument.Parse(output).RootElement.GetProperty("candidates").EnumerateArray().ToArray();
    }

    // A computer with no IIS and no certificate stores, whose registry holds values of shapes that
    // the live reads do not take as they stand, and stations with no certificate to be found.
    [Fact]
    public void LiveReadsSkipOrTolerateValuesOfOtherShapes()
    {
        var computer = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(computer, "HKLM.reg"), $$"""
            Windows Registry Editor Version 5.00

            [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Listener\Short+HTTPS]
            "certThumbprint"="c764cdae142df013604c29b8aa6cc1704109453"

            [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Listener\Text+HTTPS]
            "certThumbprint"="{{"\u200e"}}c764cdae142df013604c29b8aa6cc1704109453b"
            "Port"="5986"

            [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslBindingInfo\0.0.0.0:5999]
            "AppId"="{afebb9ad-9b97-4a91-9ab5-daf4d59122f6}"
            "SslCertHash"=hex:00,11,22,33,44,55,66,77,88,99,aa,bb,cc,dd,ee,ff,00,11,22,33

            [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server]
            "fDenyTSConnections"="1"

            [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp]

            [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\Other]

            [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\Station]
            "SSLCertificateSHA1Hash"=hex:00,11,22,33,44,55,66,77,88,99,aa,bb,cc,dd,ee,ff,00,11,22,33
            """);

        var candidates = Start(computer).Select(candidate =>
            candidate.GetProperty("source") + " | " + string.Join(" ", candidate.GetProperty("notes").EnumerateArray()));

        Assert.Equal(new[]
        {
            "winrm listener Text+HTTPS | The certificate is not in LocalMachine\\My.",
            "http.sys 0.0.0.0:5999 | The certificate is not in LocalMachine\\My.",
            "rdp listener RDP-Tcp | Remote Desktop uses its self-signed certificate.",
            "rdp listener Station | The certificate is not in LocalMachine\\My.",
        }, candidates);
        Directory.Delete(computer, recursive: true);
    }
}
