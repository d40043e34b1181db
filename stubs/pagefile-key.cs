using System;
using Microsoft.Win32;

// Stand-in for the Windows registry key of the page file: puts HKLM\...\Memory Management with
// PagingFiles = "?:\pagefile.sys" (as on a new Windows PC) in Mono's registry, leaving an existing
// value alone. Run as "mono pagefile-key.exe" (root can write Mono's HKLM).
internal static class PageFileKey
{
    private static int Main()
    {
        const string path = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
        try
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.CreateSubKey(path))
            {
                if (key.GetValue("PagingFiles") == null)
                    key.SetValue("PagingFiles", new[] { @"?:\pagefile.sys" }, RegistryValueKind.MultiString);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("pagefile-key: " + ex.Message);
            return 1;
        }
    }
}
