using System.IO;
using System.Media;

namespace KShot.Services;

/// <summary>A short rising chime, built in memory as a PCM WAV once.</summary>
public static class SoundService
{
    private static readonly Lazy<SoundPlayer> Player = new(() =>
    {
        var player = new SoundPlayer(new MemoryStream(BuildChime()));
        player.Load();
        return player;
    });

    /// <summary>Plays without blocking the UI; never throws.</summary>
    public static void PlayHarmony()
    {
        try { Player.Value.Play(); }
        catch (Exception ex) { LogService.Warn($"Sound failed: {ex.Message}"); }
    }

    /// <summary>C6, E6 and G6, each starting 70 ms after the last and fading out; 16-bit mono.</summary>
    private static byte[] BuildChime()
    {
        const int rate = 22050;
        double[] notes = { 1046.5, 1318.5, 1568.0 };
        const double step = 0.07, length = 0.35;
        int total = (int)(rate * (step * (notes.Length - 1) + length));
        var samples = new double[total];
        for (int n = 0; n < notes.Length; n++)
        {
            int start = (int)(rate * step * n);
            for (int i = 0; start + i < total && i < rate * length; i++)
            {
                double t = (double)i / rate;
                samples[start + i] += Math.Sin(2 * Math.PI * notes[n] * t) * Math.Exp(-t * 12) * Math.Min(1, t * 400);
            }
        }

        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + total * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(total * 2);
        foreach (var s in samples)
            w.Write((short)(Math.Clamp(s / notes.Length, -1, 1) * 0.8 * short.MaxValue));
        w.Flush();
        return stream.ToArray();
    }
}
