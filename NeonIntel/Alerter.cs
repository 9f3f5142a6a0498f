using System.IO;

namespace IntelWatcher;

/// <summary>
/// Plays an alert, either spoken or as one of the tones in the Sounds folder.
/// </summary>
public sealed class Alerter
{
    readonly System.Speech.Synthesis.SpeechSynthesizer _speech = new();
    System.Windows.Media.MediaPlayer? _player;
    double _volume = 1;

    public void Play(CharacterSettings character, double volume, bool spike = false)
    {
        // Volumes at or below 0.01 are treated as silent, so nothing is spoken or opened.
        if (volume <= 0.01) return;

        if (character.Sound == "voice")
        {
            // The synthesizer takes 0 to 100, so 0.456 becomes 46.
            _speech.Volume = (int)Math.Clamp(Math.Round(volume * 100), 0, 100);
            // Drops any speech still queued, so repeated alerts don't pile up behind each other.
            _speech.SpeakAsyncCancelAll();
            _speech.SpeakAsync(spike ? "Multiple Hostiles Detected!" : "Hostile Detected!");
            return;
        }

        string? path = FindTone(character.Tone);
        if (path is null) return;
        _player ??= new System.Windows.Media.MediaPlayer();
        // Removing before adding keeps exactly one handler however many times Play runs.
        _player.MediaOpened -= OnOpened;
        _player.MediaOpened += OnOpened;
        // Kept in a field so OnOpened can reapply it once the file has opened.
        _volume = Math.Clamp(volume, 0, 1);
        _player.Stop();
        _player.Open(new Uri(path));
        _player.Volume = _volume;
        _player.Play();
    }

    void OnOpened(object? sender, EventArgs e)
    {
        if (_player is not null) _player.Volume = _volume;
    }

    /// <summary>
    /// Tones live in Sounds beside the exe. The first file, by name, that starts
    /// with the tone's prefix is the one played.
    /// </summary>
    public static string? FindTone(int tone)
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "Sounds");
        if (!Directory.Exists(dir)) return null;
        // Sorting makes the chosen file the same whatever order the folder lists them in.
        return Directory.GetFiles(dir, ToneCatalog.Prefix(tone) + "*.wav")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// The label is the file's own words after its first underscore. The catalog
    /// is the fallback when no file is found.
    /// </summary>
    public static string Label(int tone)
    {
        string? path = FindTone(tone);
        if (path is null) return ToneCatalog.Label(tone);

        string name = Path.GetFileNameWithoutExtension(path);
        int cut = name.IndexOf('_');
        // A file named "a_b_c" with tone 7 gives "07 b c".
        string words = (cut < 0 ? name : name[(cut + 1)..]).Replace('_', ' ');
        return $"{tone:00} {words}";
    }
}
