/// <summary>One freeze of the game's window within a session, as the game report sends it.</summary>
internal sealed class FreezeInfo
{
    public double Seconds;
    public bool Recovered;
    public string BlockedBy = "";
    public string BlockedType = "";
    public string WaitType = "";
    public string Chain = "";
    public string Rescue = "";
    public bool RescueWorked;
}
