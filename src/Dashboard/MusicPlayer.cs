using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace App.Planning;

/// <summary>
/// La musique de la page de fête : une piste tirée au hasard dans le dossier de musique, jouée à
/// l'endroit ou à l'envers, enchaînée avec une autre à sa fin. La porte (<see cref="PorteFermee"/>)
/// la met en pause tant que le travail reprend ou que l'on a quitté la page. La position du temps
/// fort suit un tempo régulier depuis le début de la piste, pour que les scènes dansent en mesure.
/// </summary>
internal static class MusicPlayer
{
    private static readonly string[] Extensions = [".mp3", ".wav", ".aiff", ".wma", ".m4a", ".aac"];
    private const double Tempo = 120;

    private static readonly object Verrou = new();
    private static WaveOutEvent? sortie;
    private static IDisposable? source;
    private static string? piste;
    private static string? dossierCourant;
    private static int volumeCourant = 100;
    private static DateTime debut;
    private static TimeSpan enPause;
    private static DateTime? pauseDepuis;
    private static bool porteFermee;
    private static int generation;

    /// <summary>La dernière piste a été lancée à l'envers.</summary>
    public static bool Inverse { get; private set; }

    /// <summary>Une musique est lancée (même en pause derrière la porte).</summary>
    public static bool EnCours
    {
        get { lock (Verrou) return sortie is not null; }
    }

    /// <summary>Une piste joue en ce moment.</summary>
    public static bool IsTrackPlaying()
    {
        lock (Verrou) return sortie?.PlaybackState == PlaybackState.Playing;
    }

    /// <summary>La porte fermée met la musique en pause ; rouverte, elle reprend où elle en était.</summary>
    public static bool PorteFermee
    {
        get { lock (Verrou) return porteFermee; }
        set
        {
            lock (Verrou)
            {
                if (porteFermee == value) return;
                porteFermee = value;
                if (sortie is null) return;
                if (value)
                {
                    sortie.Pause();
                    pauseDepuis = DateTime.Now;
                }
                else
                {
                    sortie.Play();
                    if (pauseDepuis is { } depuis) enPause += DateTime.Now - depuis;
                    pauseDepuis = null;
                }
            }
        }
    }

    /// <summary>Lance une piste du dossier au volume donné (en pour cent) ; rend son nom, ou <see langword="null"/> sans piste.</summary>
    public static string? Play(string dossier, int volume, bool inverse)
    {
        Stop(true);
        List<string> pistes;
        try
        {
            pistes = Directory.Exists(dossier)
                ? Directory.EnumerateFiles(dossier).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { pistes = []; }
        if (pistes.Count == 0) return null;

        string fichier = pistes[new Random().Next(pistes.Count)];
        try
        {
            WaveStream lecteur = Path.GetExtension(fichier).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                ? new WaveFileReader(fichier)
                : new MediaFoundationReader(fichier);
            ISampleProvider flux = inverse ? new Renverse(lecteur.ToSampleProvider()) : lecteur.ToSampleProvider();
            var joueur = new WaveOutEvent { Volume = Math.Max(0f, Math.Min(1f, volume / 100f)) };
            joueur.Init(flux);
            int tour;
            lock (Verrou)
            {
                sortie = joueur;
                source = lecteur;
                piste = fichier;
                dossierCourant = dossier;
                volumeCourant = volume;
                Inverse = inverse;
                debut = DateTime.Now;
                enPause = TimeSpan.Zero;
                pauseDepuis = porteFermee ? DateTime.Now : null;
                tour = ++generation;
            }
            // At the natural end of a track another one follows, in the same direction.
            joueur.PlaybackStopped += delegate
            {
                bool suivante;
                lock (Verrou) suivante = tour == generation && sortie == joueur;
                if (suivante) Play(dossier, volumeCourant, inverse);
            };
            if (!porteFermee) joueur.Play();
            return Path.GetFileNameWithoutExtension(fichier);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or FormatException or System.Runtime.InteropServices.COMException or NAudio.MmException or DllNotFoundException or EntryPointNotFoundException)
        {
            ErrorReporter.Report(ex, false);
            Stop(true);
            return null;
        }
    }

    /// <summary>Arrête la musique, tout de suite ou en baissant le son pendant une seconde.</summary>
    public static void Stop(bool immediat)
    {
        WaveOutEvent? joueur;
        IDisposable? ancienne;
        lock (Verrou)
        {
            joueur = sortie;
            ancienne = source;
            sortie = null;
            source = null;
            piste = null;
            generation++;
        }
        if (joueur is null) return;
        if (immediat)
        {
            Fermer(joueur, ancienne);
            return;
        }
        _ = Task.Run(async () =>
        {
            float depart = joueur.Volume;
            for (int pas = 9; pas >= 0; pas--)
            {
                joueur.Volume = depart * pas / 10f;
                await Task.Delay(100).ConfigureAwait(false);
            }
            Fermer(joueur, ancienne);
        });
    }

    private static void Fermer(WaveOutEvent joueur, IDisposable? ancienne)
    {
        try { joueur.Stop(); } catch (Exception ex) when (ex is InvalidOperationException or NAudio.MmException) { }
        joueur.Dispose();
        ancienne?.Dispose();
    }

    /// <summary>Change le volume de la musique en cours (en pour cent).</summary>
    public static void SetVolume(int volume)
    {
        lock (Verrou)
        {
            volumeCourant = volume;
            if (sortie is not null) sortie.Volume = Math.Max(0f, Math.Min(1f, volume / 100f));
        }
    }

    /// <summary>Le nombre de temps écoulés depuis le début de la piste (hors pauses) ; sa partie décimale est la phase.</summary>
    public static double GetBeatPosition(DateTime quand)
    {
        lock (Verrou)
        {
            var pauses = enPause + (pauseDepuis is { } depuis ? quand - depuis : TimeSpan.Zero);
            return Math.Max(0, (quand - debut - pauses).TotalSeconds) * Tempo / 60;
        }
    }

    /// <summary>La musique joue à cet instant (lancée, porte ouverte).</summary>
    public static bool IsPlayingAt(DateTime quand)
    {
        lock (Verrou) return sortie is not null && !porteFermee && quand >= debut;
    }

    /// <summary>Le chemin de la piste qui joue, pour le fichier servi au téléphone ; vide sans musique active.</summary>
    public static string GetResourcePath(bool actif)
    {
        lock (Verrou) return actif && piste is not null ? piste : "";
    }

    /// <summary>Une piste lue à l'envers : tous ses échantillons, servis de la fin vers le début, image par image.</summary>
    private sealed class Renverse : ISampleProvider
    {
        private readonly float[] echantillons;
        private int position;

        public Renverse(ISampleProvider source)
        {
            WaveFormat = source.WaveFormat;
            var tout = new List<float>();
            var tampon = new float[WaveFormat.SampleRate * WaveFormat.Channels];
            int lus;
            while ((lus = source.Read(tampon, 0, tampon.Length)) > 0)
                for (int i = 0; i < lus; i++) tout.Add(tampon[i]);
            echantillons = tout.ToArray();
            position = echantillons.Length;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            int canaux = WaveFormat.Channels;
            int ecrits = 0;
            // Frames go backwards, but the channels inside a frame keep their order.
            while (ecrits + canaux <= count && position - canaux >= 0)
            {
                position -= canaux;
                Array.Copy(echantillons, position, buffer, offset + ecrits, canaux);
                ecrits += canaux;
            }
            return ecrits;
        }
    }
}
