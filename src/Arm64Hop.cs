using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

/// <summary>
/// On ARM64 Windows an x64 copy runs emulated; a native copy shipped in arm64\ beside the exe is
/// started in its place.
/// </summary>
internal static class Arm64Hop
{
    private const ushort ImageFileMachineArm64 = 0xAA64;

    /// <summary>This exe's full path (under Mono the main module is mono itself).</summary>
    public static string SelfPath()
    {
        return Path.GetFullPath((Assembly.GetEntryAssembly() ?? typeof(Arm64Hop).Assembly).Location);
    }

    public static bool TryRelaunch(string[] args)
    {
        try
        {
            ushort processMachine, nativeMachine;
            if (Telemetry.Arch != "x64"
                || !Native.IsWow64Process2(Native.GetCurrentProcess(), out processMachine, out nativeMachine)
                || nativeMachine != ImageFileMachineArm64)
                return false;
            string self = SelfPath();
            string native = Path.Combine(Path.GetDirectoryName(self), "arm64", Path.GetFileName(self));
            if (!File.Exists(native)) return false;
            using (Process.Start(new ProcessStartInfo(native, Native.QuoteArgs(args)) { UseShellExecute = false })) { }
            Diag.Log("arm64: started the native copy " + native);
            return true;
        }
        catch (Exception e)
        {
            Diag.Log("arm64: staying on x64 (" + e.Message + ")");
            return false;
        }
    }
}
