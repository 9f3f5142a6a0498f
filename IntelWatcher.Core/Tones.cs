namespace IntelWatcher;

/// <summary>
/// The 20 named alert tones, numbered 01 – 20.
/// </summary>
public static class ToneCatalog
{
    public static int Count => Names.Length;

    /// <summary>The label the combo box and the config sample line share, e.g. "07 Radar Warning".</summary>
    public static string Label(int tone) =>
        $"{tone:00} {Names[Math.Clamp(tone, 1, Count) - 1]}";

    /// <summary>
    /// Out-of-range tones are pulled to the nearest end, so 0 gives "01_" and 25 gives "20_".
    /// </summary>
    public static string Prefix(int tone) => $"{Math.Clamp(tone, 1, Count):00}_";

    /// <summary>
    /// A tone's number is its position plus one, so reordering changes which name saved settings
    /// point to.
    /// </summary>
    public static readonly string[] Names =
    [
        "Klaxon Burst", "Harsh Buzzer", "Metallic Alarm", "Glitch Warning",
        "Double Urgent Beep", "Digital Distress", "Radar Warning", "Ascending Siren",
        "Descending Siren", "Rapid Chirp", "Alternating High Low", "Triple Warning Pulse",
        "Emergency Trill", "Sharp Bell Alarm", "Pulsing Horn", "Staccato Alert",
        "Oscillating Whistle", "Static Burst Alarm", "Two Tone Danger", "Final Warning",
    ];
}
