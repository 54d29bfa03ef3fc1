using System.IO;
using NAudio.Wave;
using App.Drawing;

namespace Domain;

/// <summary>Les deux petits signaux de la dictée : une note qui monte à l'ouverture du micro, une qui descend à sa fermeture.</summary>
internal static class ToneCues
{
    const int Echantillons = 24000;
    static readonly TimeSpan Duree = TimeSpan.FromMilliseconds(180);

    /// <summary>Joue le signal montant. Rend l'heure où il se tait, pour que la prise de son l'ignore jusque-là, ou null s'il ne joue pas.</summary>
    public static DateTime? PlayRisingCue(AppSettings config) => Play(config, 660, 990);

    /// <summary>Joue le signal descendant ; même retour que <see cref="PlayRisingCue"/>.</summary>
    public static DateTime? PlayFallingCue(AppSettings config) => Play(config, 990, 660);

    static DateTime? Play(AppSettings config, double de, double vers)
    {
        float volume = Math.Clamp(config.VolumeSons, 0, 100) / 100f;
        if (!config.ConversationSons || volume <= 0) return null;
        try
        {
            var joueur = new WaveOutEvent { Volume = volume };
            joueur.Init(new RawSourceWaveStream(new MemoryStream(Sweep(de, vers)), new WaveFormat(Echantillons, 16, 1)));
            joueur.PlaybackStopped += (_, _) => joueur.Dispose();
            joueur.Play();
        }
        catch (Exception ex) when (ex is NAudio.MmException or DllNotFoundException or InvalidOperationException)
        {
            // No output device: nothing plays, so nothing needs to be kept out of the recording.
            return null;
        }
        // 50 ms more for the device latency.
        return DateTime.Now + Duree + TimeSpan.FromMilliseconds(50);
    }

    /// <summary>A 16-bit mono sine gliding from one frequency to the other, faded in and out so it does not click.</summary>
    static byte[] Sweep(double de, double vers)
    {
        int n = (int)(Echantillons * Duree.TotalSeconds);
        int fondu = n / 6;
        byte[] pcm = new byte[n * 2];
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double frequence = de + (vers - de) * i / n;
            phase += 2 * Math.PI * frequence / Echantillons;
            double enveloppe = Math.Min(1.0, Math.Min(i, n - 1 - i) / (double)fondu);
            short valeur = (short)(Math.Sin(phase) * enveloppe * 0.4 * short.MaxValue);
            pcm[2 * i] = (byte)valeur;
            pcm[2 * i + 1] = (byte)(valeur >> 8);
        }
        return pcm;
    }
}
