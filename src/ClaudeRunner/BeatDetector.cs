using System.Runtime.InteropServices;
using App.Planning;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ClaudeRunner;

/// <summary>
/// Écoute la sortie audio du système (WASAPI en boucle) pour mesurer le niveau de la musique qui joue
/// et en détecter les temps, afin d'animer l'interface au rythme.
/// </summary>
internal static partial class BeatDetector
{
    public static bool Actif { get; private set; }
    public static int Sensibilite { get; set; } = 50;

    /// <summary>Niveau, en %, à partir duquel la musique est jugée forte.</summary>
    public static int Seuil { get; set; } = 55;

    public static bool Tremble { get; set; } = true;

    public static event Action? Change;

    private static WasapiLoopbackCapture? capture;

    // Fenêtres d'analyse : environ 43 par seconde ; l'historique couvre 43 fenêtres, soit environ une seconde.
    private const int ParSeconde = 43;
    private const int Trames = 43;
    private static readonly object verrou = new();
    private static readonly double[] energies = new double[Trames];
    private static readonly double[] basses = new double[Trames];
    private static int rangEnergie, remplies;
    private static int echantillons;
    private static double accumule, accumuleBasses;
    private static double niveau;
    private static double passeBas1, passeBas2;
    private static DateTime dernierTemps = DateTime.MinValue;

    // ---- Pouls : les temps détectés dans la musique ----

    private static long nombreTemps;
    private static double forceTemps;
    private static DateTime dernierSon = DateTime.MinValue;
    private static readonly List<double> intervalles = new();
    private static DateTime lisseLe = DateTime.MinValue;
    private static double lisse, forceLisse;

    /// <summary>Niveau sonore récent, de 0 à 1, qui retombe progressivement.</summary>
    public static double Niveau { get { lock (verrou) return niveau; } }

    /// <summary>Vrai si le niveau atteint le seuil.</summary>
    public static bool Fort => Niveau * 100 >= Seuil;

    /// <summary>Durée du temps courant en ms : 60000 / Bpm.</summary>
    public static double IntervalleMs { get { lock (verrou) return TempsCourant(); } }

    public static int? Bpm
    {
        get
        {
            lock (verrou)
                return intervalles.Count >= 2 ? (int)Math.Round(60000 / TempsCourant()) : null;
        }
    }

    /// <summary>Durée moyenne d'un temps (en ms) : moyenne des intervalles après retrait du quart le plus court et du quart le plus long.</summary>
    private static double TempsCourant()
    {
        if (intervalles.Count == 0) return 500;
        List<double> triees = intervalles.OrderBy(i => i).ToList();
        int coupe = triees.Count / 4;
        // With 12 intervals, 3 shortest and 3 longest are dropped; Max(1, ...) keeps one value
        // when fewer than 4 exist. Without intervals, 500 ms (120 BPM) is assumed.
        return triees.Skip(coupe).Take(Math.Max(1, triees.Count - 2 * coupe)).Average();
    }

    public static void Toggle()
    {
        if (Actif) Stop(); else Demarrer();
    }

    public static DateTimeOffset DebutLe { get; private set; }

    /// <summary>
    /// Ouvre l'écoute en boucle de la sortie audio et remet l'analyse à zéro ; une sortie audio
    /// absente laisse l'écoute arrêtée.
    /// </summary>
    private static void Demarrer()
    {
        if (Actif) return;
        lock (verrou)
        {
            Array.Clear(energies, 0, energies.Length);
            Array.Clear(basses, 0, basses.Length);
            rangEnergie = remplies = echantillons = 0;
            accumule = accumuleBasses = niveau = passeBas1 = passeBas2 = 0;
            nombreTemps = 0;
            forceTemps = lisse = forceLisse = 0;
            intervalles.Clear();
            dernierTemps = dernierSon = lisseLe = DateTime.MinValue;
        }
        try
        {
            capture = new WasapiLoopbackCapture();
            capture.DataAvailable += Recu;
            capture.StartRecording();
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or DllNotFoundException or PlatformNotSupportedException or TypeInitializationException)
        {
            ErrorReporter.Ecrit(exception, journaliser: false);
            capture?.Dispose();
            capture = null;
            return;
        }
        Actif = true;
        DebutLe = DateTimeOffset.Now;
        Change?.Invoke();
    }

    public static void Stop()
    {
        if (!Actif) return;
        Actif = false;
        // Capture errors on stop are reported without logging; Actif is already false so a second
        // Stop returns immediately.
        try { capture?.StopRecording(); } catch (Exception exception) when (exception is COMException or InvalidOperationException) { ErrorReporter.Ecrit(exception, journaliser: false); }
        capture?.Dispose();
        capture = null;
        Change?.Invoke();
    }

    private static void Recu(object? source, WaveInEventArgs e)
    {
        WaveFormat? format = capture?.WaveFormat;
        if (format is null || format.Channels <= 0) return;
        int octetsParEchantillon = format.BitsPerSample / 8;
        int octetsParTrame = octetsParEchantillon * format.Channels;
        // Only 32-bit float and 16-bit integer samples are decoded; any other depth contributes
        // silence.
        bool virgulesFlottantes = format.BitsPerSample == 32;
        // Mixage en mono des canaux source : la moyenne des canaux.
        float[] sources = new float[e.BytesRecorded / octetsParTrame];
        for (int trame = 0; trame < sources.Length; trame++)
        {
            double somme = 0;
            for (int canal = 0; canal < format.Channels; canal++)
            {
                int position = trame * octetsParTrame + canal * octetsParEchantillon;
                somme += virgulesFlottantes
                    ? BitConverter.ToSingle(e.Buffer, position)
                    : (octetsParEchantillon == 2 ? BitConverter.ToInt16(e.Buffer, position) / 32768.0 : 0);
            }
            sources[trame] = (float)(somme / format.Channels);
        }
        ProcessSamples(sources, format.SampleRate, DateTime.Now);
    }

    /// <summary>Échantillons mono (entre -1 et 1) et leur fréquence d'échantillonnage.</summary>
    internal static void ProcessSamples(float[] sources, int frequence, DateTime quand)
    {
        if (frequence <= 0) return;
        // Window length in samples: 48000 Hz gives 1116; never below 32.
        int trame = Math.Max(32, frequence / ParSeconde);
        // Double filtre passe-bas du premier ordre (coupure vers 150 Hz) pour isoler les basses.
        double coefficient = 1 - Math.Exp(-942.4777960769379 / frequence);
        for (int indice = 0; indice < sources.Length; indice++)
        {
            double observation = sources[indice];
            passeBas1 += coefficient * (observation - passeBas1);
            passeBas2 += coefficient * (passeBas1 - passeBas2);
            accumule += observation * observation;
            accumuleBasses += passeBas2 * passeBas2;
            // Fenêtre complète : énergie moyenne datée à son dernier échantillon.
            if (++echantillons >= trame)
            {
                // Each window is timestamped at its last sample by backing off the samples still
                // left in this buffer.
                Temps(accumule / echantillons, accumuleBasses / echantillons, quand - TimeSpan.FromSeconds((sources.Length - 1 - indice) / (double)frequence));
                accumule = accumuleBasses = 0;
                echantillons = 0;
            }
        }
    }

    /// <summary>Moyenne et écart-type des premières valeurs d'un historique.</summary>
    private static (double moyenne, double ecart) Stats(double[] valeurs, int nombre)
    {
        if (nombre == 0) return (0, 0);
        double somme = 0, carres = 0;
        for (int rang = 0; rang < nombre; rang++)
        {
            somme += valeurs[rang];
            carres += valeurs[rang] * valeurs[rang];
        }
        double moyenne = somme / nombre;
        // Max(0, …) stops rounding from making the variance negative before the square root.
        return (moyenne, Math.Sqrt(Math.Max(0, carres / nombre - moyenne * moyenne)));
    }

    private static void Temps(double observation, double observationBasses, DateTime quand)
    {
        lock (verrou)
        {
            // Énergie et basses passées (hors fenêtre courante) : référence du bruit de fond.
            var (moyenne, ecart) = Stats(energies, remplies);
            var (moyenneBasses, ecartBasses) = Stats(basses, remplies);
            // Previous window index read before writing the current one, wrapping from 0 to Trames
            // - 1.
            int precedent = (rangEnergie + Trames - 1) % Trames;
            double uneEnergie = remplies > 0 ? energies[precedent] : observation;
            double unePasseBasse = remplies > 0 ? basses[precedent] : observationBasses;
            energies[rangEnergie] = observation;
            basses[rangEnergie] = observationBasses;
            rangEnergie = (rangEnergie + 1) % Trames;
            remplies = Math.Min(Trames, remplies + 1);

            // Level is the RMS scaled by 4.5 and capped at 1; an RMS of about 0.22 already reads
            // as full scale.
            double entre = Math.Min(1, Math.Sqrt(observation) * 4.5);
            // Peak hold with decay: each window keeps 93 % of the previous level, so at about 43
            // windows per second it falls to half in roughly a quarter of a second.
            niveau = Math.Max(entre, niveau * 0.93);
            if (entre > 0.015) dernierSon = quand;

            double sensibilite = Math.Clamp(Sensibilite, 0, 100) / 100.0;
            double exigencePulse = 2.2 - 1.4 * sensibilite; // écarts-types exigés au-dessus du fond
            double seuilBasse = 1.5 - 0.35 * sensibilite; // rapport exigé à la moyenne
            double seuilEnergie = 1.4 - 0.15 * sensibilite; // rapport exigé à la fenêtre précédente

            // Deux détecteurs : l'un sur les basses, l'autre sur l'énergie totale.
            bool pulseBasse = observationBasses > 1e-9
                && observationBasses > observation * 0.03
                && observationBasses > moyenneBasses + exigencePulse * ecartBasses
                && observationBasses > moyenneBasses * seuilBasse
                && observationBasses > unePasseBasse * seuilEnergie;
            bool pulseEnergie = observation > 1e-9
                && observation > moyenne + (exigencePulse + 0.4) * ecart
                && observation > moyenne * (seuilBasse + 0.1)
                && observation > uneEnergie * seuilEnergie;
            // No beat during the first 10 windows (about a quarter second) nor within 230 ms of
            // the previous beat, which caps detection near 260 BPM.
            if (remplies < 10 || !(pulseBasse || pulseEnergie) || (quand - dernierTemps).TotalMilliseconds < 230)
                return;

            // Force du temps selon le dépassement de la moyenne, atténuée quand le son est faible.
            double forceBasse = moyenneBasses > 0 ? (observationBasses / moyenneBasses - 1) / 3 : 1;
            double forceEnergie = moyenne > 0 ? (observation / moyenne - 1) / 2 : 1;
            forceTemps = Math.Clamp(Math.Max(forceBasse, forceEnergie), 0, 1) * Math.Clamp(entre * 2.5, 0.25, 1);
            if (dernierTemps != DateTime.MinValue)
            {
                double apresMs = (quand - dernierTemps).TotalMilliseconds;
                // Gaps of 1.5 s or more (under 40 BPM) are treated as dropouts and not recorded;
                // at most the 12 latest intervals are kept.
                if (apresMs < 1500)
                {
                    intervalles.Add(apresMs);
                    if (intervalles.Count > 12) intervalles.RemoveAt(0);
                }
            }
            dernierTemps = quand;
            nombreTemps++;
        }
    }

    /// <summary>Position en nombre de temps écoulés, interpolée depuis le dernier temps détecté.</summary>
    public static double GetPhase(DateTime quand) { lock (verrou) return Depuis(quand); }

    private static double Depuis(DateTime quand)
    {
        return dernierTemps == DateTime.MinValue
            ? Math.Max(0, (quand - DebutLe.LocalDateTime).TotalMilliseconds) / 500.0
            : nombreTemps - 1 + Math.Max(0, (quand - dernierTemps).TotalMilliseconds) / TempsCourant();
    }

    /// <summary>
    /// Position des temps écoulés, lissée : elle avance à la vitesse du tempo courant et rejoint
    /// progressivement la mesure, pour éviter les saccades entre deux détections.
    /// </summary>
    public static double GetSmoothedBeat(DateTime quand) { lock (verrou) { MettreAJourLisse(quand); return lisse; } }

    /// <summary>Force du temps à cet instant, de 0 à 1, lissée sur la même courbe.</summary>
    public static double GetSmoothedStrength(DateTime quand) { lock (verrou) { MettreAJourLisse(quand); return forceLisse; } }

    private static void MettreAJourLisse(DateTime quand)
    {
        double cible = Depuis(quand);
        double force = dernierTemps != DateTime.MinValue && (quand - dernierTemps).TotalMilliseconds <= TempsCourant() * 2.5
            ? forceTemps : 0;
        double ecoule = (quand - lisseLe).TotalSeconds;
        // Premier passage, longue pause ou écart trop grand : on se cale directement sur la mesure.
        if (lisseLe == DateTime.MinValue || ecoule > 0.5 || Math.Abs(cible - lisse) > 2)
        {
            lisse = cible;
            forceLisse = force;
            lisseLe = quand;
            return;
        }
        // A non-positive elapsed time leaves the smoothed values unchanged.
        if (ecoule <= 0) return;
        double tempsParSeconde = 1000 / TempsCourant();
        // On avance au tempo courant, accéléré ou ralenti (entre ×0,3 et ×2,5) pour rejoindre la mesure.
        lisse += ecoule * tempsParSeconde * Math.Clamp(1 + 2.5 * (cible - lisse), 0.3, 2.5);
        // Strength follows its target with a 0.3 s time constant.
        forceLisse += (force - forceLisse) * (1 - Math.Exp(-ecoule / 0.3));
        lisseLe = quand;
    }

    /// <summary>Faux si aucun son depuis trois secondes ou si l'écoute est arrêtée.</summary>
    public static bool IsSoundRecent(DateTime quand)
    {
        lock (verrou)
            return Actif && dernierSon != DateTime.MinValue && (quand - dernierSon).TotalSeconds < 3;
    }

    /// <summary>Faux si aucun temps n'a été détecté depuis plus de deux temps et demi.</summary>
    public static bool IsBeatRecent(DateTime quand)
    {
        lock (verrou)
            return dernierTemps != DateTime.MinValue && (quand - dernierTemps).TotalMilliseconds <= TempsCourant() * 2.5;
    }
}
