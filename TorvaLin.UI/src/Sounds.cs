using System.Media;

namespace TorvaLin.UI;

/// <summary>The moments that make a sound.</summary>
public enum Sound { Info, Chat, Done, Alert, Ended }

/// <summary>Short notification sounds, from the system's own set.</summary>
public static class Sounds
{
    /// <summary>Off means <see cref="Play"/> does nothing.</summary>
    public static bool Enabled { get; set; } = true;

    public static void Play(Sound sound)
    {
        if (!Enabled) return;
        try
        {
            var s = sound switch
            {
                Sound.Alert => SystemSounds.Hand,
                Sound.Ended => SystemSounds.Exclamation,
                Sound.Done => SystemSounds.Beep,
                _ => SystemSounds.Asterisk,
            };
            s.Play();
        }
        catch { }   // no sound device: silence is fine
    }
}
