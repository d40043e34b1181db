using System.Runtime.InteropServices;

internal static class Telemetry
{
    /// <summary>This process's architecture as the reports send it: "x64", "x86" or "arm64".</summary>
    public static string Arch
    {
        get { return RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(); }
    }
}
