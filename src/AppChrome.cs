using System;
using System.Drawing;

/// <summary>What every window shares, loaded once before the first one opens.</summary>
internal static class AppChrome
{
    public static Icon Icon { get; private set; }

    public static void Ensure()
    {
        if (Icon != null) return;
        try { Icon = Icon.ExtractAssociatedIcon(Arm64Hop.SelfPath()); }
        catch (Exception e) { Diag.Log("icon: " + e.Message); }
        if (Icon == null) Icon = SystemIcons.Application;
    }
}
