internal static class Units
{
	/// <summary>
	/// Binary gigabyte, 2^30 bytes; for example 8589934592 bytes is 8.0.
	/// </summary>
	public const double Gb = 1073741824.0;
	public const long GbL = 1073741824L;
	public const ulong Mb = 1048576UL;
}

/// <summary>How a panel button is coloured.</summary>
internal enum ButtonStyle { Primary, Secondary, Plain }

/// <summary>Where the guard is.</summary>
internal enum GuardState { Idle, Capped, Relief, Failed }

/// <summary>Where this machine stands against the licence.</summary>
internal enum LicenseStatus { NotActivated, Valid, NeedsOnlineCheck, Revoked, InUseElsewhere }

/// <summary>Memory figures of one process.</summary>
internal struct ProcInfo
{
	public int Id;
	public long WorkingSet;
	public long PrivateBytes;
	public uint PageFaults;
}
