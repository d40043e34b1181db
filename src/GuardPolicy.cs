/// <summary>
/// The guard's cap settings, handed to the background threads as one object.
/// </summary>
sealed class GuardPolicy
{
    public long CapBytes;            // hard cap (bytes); exposed in GB below
    public bool HardCommit;          // also ask Windows to refuse growth past the cap
    public bool IncludeWebview;      // extend the cap across WebView2's msedgewebview2.exe tree
    public bool Adaptive;            // Windows may lift the cap briefly during heavy pressure
    public int ReliefSeconds;        // cap for each lifted window
    public int ReliefFaultsPerSec;   // page-fault rate that counts as heavy usage

    /// <summary>
    /// Binary gigabytes: 2147483648 bytes gives 2.0.
    /// </summary>
    public double CapGb { get { return CapBytes / Units.Gb; } }

    /// <summary>
    /// The string covers only CapBytes, HardCommit and IncludeWebview. Changing Adaptive or the
    /// relief settings leaves the signature unchanged.
    /// </summary>
    public string Signature()   // cheap change detection
    {
        return CapBytes + "|" + (HardCommit ? "1" : "0") + "|" + (IncludeWebview ? "1" : "0");
    }
}
