using System;
using System.IO;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace App.Drawing;

/// <summary>
/// Entrée audio des écoutes et de la dictée (16 bits mono 16 kHz) : le micro choisi, ou, quand
/// CREW_SAMPLE_WAV nomme un fichier WAV, cet échantillon rejoué en temps réel à la place du micro.
/// </summary>
internal static class SampleWaveIn
{
    private static string? Echantillon =>
        Environment.GetEnvironmentVariable("CREW_SAMPLE_WAV") is { Length: > 0 } f && File.Exists(f) ? f : null;

    /// <summary>L'échantillon remplace le micro.</summary>
    public static bool Actif => Echantillon is not null;

    /// <summary>Une entrée est disponible : l'échantillon ou au moins un micro.</summary>
    public static bool Present => Actif || NombreDeMicros() > 0;

    /// <summary>Ouvre l'entrée ; <paramref name="micro"/> -1 choisit le micro par défaut.</summary>
    public static IWaveIn Create(int micro, int tamponMs) =>
        Echantillon is { } fichier
            ? new Rejoue(fichier, tamponMs)
            : new WaveInEvent { DeviceNumber = micro, WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = tamponMs };

    private static int NombreDeMicros()
    {
        try { return WaveInEvent.DeviceCount; }
        // Without the Windows sound library there is no microphone at all.
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }

    /// <summary>Rejoue un WAV converti en 16 kHz mono, par tranches de la durée du tampon, puis du silence jusqu'à l'arrêt.</summary>
    private sealed class Rejoue : IWaveIn
    {
        private readonly string fichier;
        private readonly int tamponMs;
        private Thread? fil;
        private volatile bool arret;

        public Rejoue(string fichier, int tamponMs)
        {
            this.fichier = fichier;
            this.tamponMs = Math.Max(10, tamponMs);
        }

        public WaveFormat WaveFormat { get; set; } = new WaveFormat(16000, 16, 1);
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            if (fil is not null) return;
            arret = false;
            fil = new Thread(Lire) { IsBackground = true };
            fil.Start();
        }

        public void StopRecording() => arret = true;

        private void Lire()
        {
            Exception? erreur = null;
            try
            {
                using var lecteur = new WaveFileReader(fichier);
                ISampleProvider source = lecteur.ToSampleProvider();
                if (source.WaveFormat.Channels == 2) source = source.ToMono();
                if (source.WaveFormat.SampleRate != 16000) source = new WdlResamplingSampleProvider(source, 16000);
                IWaveProvider pcm = source.ToWaveProvider16();
                // 32 bytes per millisecond at 16 kHz, 16 bits, mono.
                var tampon = new byte[tamponMs * 32];
                bool fini = false;
                while (!arret)
                {
                    int lus = fini ? 0 : pcm.Read(tampon, 0, tampon.Length);
                    if (lus < tampon.Length)
                    {
                        fini = true;
                        Array.Clear(tampon, lus, tampon.Length - lus);
                    }
                    DataAvailable?.Invoke(this, new WaveInEventArgs(tampon, tampon.Length));
                    Thread.Sleep(tamponMs);
                }
            }
            catch (Exception e) when (e is IOException or FormatException or ArgumentException or InvalidOperationException)
            {
                erreur = e;
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(erreur));
        }

        public void Dispose()
        {
            arret = true;
            fil?.Join(1000);
        }
    }
}
