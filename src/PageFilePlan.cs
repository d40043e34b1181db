/// <summary>
/// What PageFile.Plan found: the page file now, the room on the system drive, and what may be set.
/// </summary>
internal sealed class PageFilePlan
{
    public string Drive = "";
    public double RamGb;
    public double CommitLimitGb;
    public double CurrentPageGb;        // commit limit above RAM
    public bool SystemManaged;
    public string CurrentDescription = "";
    public double FreeDiskGb;
    public string Reason = "";
    public bool CanIncrease;
    public int TargetMb;                // 0 when there is nothing to apply
}
