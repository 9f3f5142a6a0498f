namespace IntelWatcher;

/// <summary>
/// What the pilot has last been told. It holds the system of the last alert and whether that
/// alert was a spike. It also holds the system last reported for the pilot and when that
/// report came in.
/// </summary>
public sealed class Speaker
{
    /// <summary>
    /// Null until the first alert is stored.
    /// </summary>
    public string? LastSystem { get; set; }

    public bool LastWasSpike { get; set; }

    /// <summary>
    /// Null, with ReportedAt zero, until a report is stored.
    /// </summary>
    public string? ReportedSystem { get; set; }

    public long ReportedAt { get; set; }
}
