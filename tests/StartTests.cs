using System.Diagnostics;
using System.Text.Json;

namespace Security.Tests;

public class StartTests
{
    // Starts the built program as a user does, with 'computer' as the current directory, and
    // returns the JSON that it prints.
    internal static JsonElement Start(string computer)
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
        return JsonDocument.Parse(output).RootElement;
    }

    [Fact]
    public void PrintsTheCandidatesOfTheRegistry()
    {
        var computer = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(computer, "HKLM.reg"), """
            Windows Registry Editor Version 5.00

            [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp]

            [HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslSniBindingInfo\vpn.example.test:443]
            "AppId"=hex:80,59,19,ba,49,cd,8b,45,9e,23,c8,4e,e0,ad,cd,75
            "SslCertHash"=hex:e3,be,08,44,fa,69,88,f4,f0,8f,2c,b7,94,ad,45,3a,76,90,ea,ce
            """);

        var candidates = Start(computer).GetProperty("candidates").EnumerateArray()
            .Select(candidate => candidate.GetProperty("source").GetString()).ToArray();

        Assert.Equal(new[] { "http.sys vpn.example.test:443", "rdp listener RDP-Tcp" }, candidates);
    }
}
