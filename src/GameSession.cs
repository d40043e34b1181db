/*
 * Holds one session's figures as public fields: start and end times, commit, process and VRAM
 * readings with their peaks, a browser record, and a freeze list that starts empty rather than
 * null.
 */
using System;
using System.Collections.Generic;

internal sealed class GameSession
{
    public DateTime StartUtc, EndUtc;
    public double   CommitPct, CurioGb;
    public double   PeakCommitPct, PeakCurioGb;
    public int      CapGb;
    public bool     HardCommit;
    public int      CurioPid;

    public double   VramPct, PeakVramPct;
    public double   CurioVramGb, PeakCurioVramGb;
    public double   VramTotalGb;

    public BrowserDeath           Browser;
    public List<FreezeInfo>       Freezes = new List<FreezeInfo>();
}
