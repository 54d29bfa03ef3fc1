/*
 * Captures 16-bit mono microphone audio into a fixed ring buffer and raises Parole when
 * VoiceActivityDetector reports speech or a short word. Create and CreateForConversation differ
 * only in the threshold and the label written to the log. Both start recording on a background
 * task that takes the same lock Dispose uses, so a recorder disposed first is never started. Each
 * capture chunk is written into the ring, reduced to an RMS level and passed to the detector.
 * After a trigger, detection is skipped until ResetTrigger is called. GetRecordedAudio hands back
 * the recent audio, and Dispose stops capture and appends a summary to the threshold log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using App.Planning;
using Domain;
using NAudio.Wave;
using Resources;

namespace App.Drawing;

/// <summary>
/// Écoute du micro : garde les dernières secondes (16 bits mono 16 kHz) et annonce la parole dès
/// qu'elle dépasse le seuil choisi.
/// </summary>
internal sealed class SpeechRecorder : IDisposable
{
    /// <summary>Secondes d'audio gardées dans l'anneau (32 000 octets par seconde).</summary>
    private const int SecondesAnneau = 3;

    /// <summary>
    /// 3 × 32,000 = 96,000 bytes. position is the next byte to write. Once plein is set, position
    /// is also the oldest byte.
    /// </summary>
    private readonly byte[] anneau = new byte[SecondesAnneau * 32_000];
    private readonly IWaveIn entree;
    private readonly VoiceActivityDetector detecteur;
    /// <summary>
    /// Guards anneau, position, plein and fermee. These are shared by the capture callback, the
    /// start task, GetRecordedAudio and Dispose.
    /// </summary>
    private readonly object verrou = new();
    private int position;
    private bool plein;
    private bool fermee;
    /// <summary>
    /// Output level, read once per chunk so the detector can raise its threshold while audio is
    /// being played.
    /// </summary>
    private readonly Func<float> sortie;
    /// <summary>
    /// Read and written outside the lock, both by the capture callback and through ResetTrigger.
    /// </summary>
    private volatile bool declenchee;
    private long declencheeLe;
    private readonly long ouverteLe = Environment.TickCount64;
    private readonly string genre;
    /// <summary>
    /// Statistics used only for the line that JournaliserSeuil writes.
    /// </summary>
    private float niveauMax, seuilAuMax, seuilMin = float.MaxValue;
    private int declenchements, faibles;

    /// <summary>Parole détectée ; <see cref="Courte"/> dit si ce n'était qu'un mot court.</summary>
    public event Action? Parole;
    public bool Courte { get; private set; }
    public float Niveau { get; private set; }
    public float Seuil => detecteur.Seuil;

    /// <summary>Seuil d'annonce réglé, de 1 à 50.</summary>
    public int SeuilRegle { get; private set; }

    /// <summary>Moment du dernier son faible repéré (TickCount64).</summary>
    public long FaibleLe { get; private set; }

    /// <summary>Change le seuil réglé pendant l'écoute.</summary>
    public void SetThreshold(int seuil)
    {
        // The setting is mapped to a base level by dividing by 300. For example, 15 gives 0.05,
        // and 80 is clamped to 50, giving about 0.167.
        SeuilRegle = Math.Clamp(seuil, 1, 50);
        detecteur.SeuilBase = SeuilRegle / 300f;
    }

    private SpeechRecorder(AppSettings reglages, Func<float> niveauSortie, int seuil, string genreEcoute)
    {
        sortie = niveauSortie;
        genre = genreEcoute;
        SeuilRegle = Math.Clamp(seuil, 1, 50);
        detecteur = new VoiceActivityDetector(SeuilRegle / 300f);
        entree = SampleWaveIn.Create(Dictation.ValidateDevice(reglages.DicteeMicro), 30);
        entree.DataAvailable += SurDonnees;
    }

    /// <summary>Écoute de la dictée — null si aucun micro n'est présent.</summary>
    public static SpeechRecorder? Create(AppSettings reglages, Func<float> niveauSortie)
    {
        // Returns null when no microphone is present, so callers must handle a missing recorder.
        if (!SampleWaveIn.Present) return null;
        return Demarrer(new SpeechRecorder(reglages, niveauSortie, ComputeThreshold(reglages), StringResources.Ua()));
    }

    /// <summary>Seuil de la dictée : le plus bas des deux quand la veille est active.</summary>
    internal static int ComputeThreshold(AppSettings reglages) =>
        reglages.ConversationVeille ? Math.Min(reglages.DicteeSeuil, reglages.ConversationVeilleSeuil) : reglages.DicteeSeuil;

    /// <summary>Veille : le seuil réglé pour elle seule (<see cref="AppSettings.ConversationVeilleSeuil"/>).</summary>
    public static SpeechRecorder? CreateForConversation(AppSettings reglages, Func<float> niveauSortie) =>
        SampleWaveIn.Present ? Demarrer(new SpeechRecorder(reglages, niveauSortie, reglages.ConversationVeilleSeuil, StringResources.Nb())) : null;

    private static SpeechRecorder Demarrer(SpeechRecorder ecoute)
    {
        // StartRecording runs off the caller's thread. Checking fermee under the lock keeps it
        // from starting after Dispose. An MmException is reported and then swallowed, which leaves
        // the recorder without any data.
        _ = Task.Run(() =>
        {
            lock (ecoute.verrou)
            {
                if (!ecoute.fermee)
                    try
                    {
                        ecoute.entree.StartRecording();
                    }
                    catch (NAudio.MmException ex)
                    {
                        ErrorReporter.Report(ex, false);
                    }
            }
        });
        return ecoute;
    }

    private void SurDonnees(object? expediteur, WaveInEventArgs donnees)
    {
        double somme = 0;
        int echantillons = donnees.BytesRecorded / 2;

        // Each sample is a little-endian signed short scaled to [-1, 1). For example, bytes 0x00,
        // 0x40 give 16384, which is 0.5. A trailing odd byte is left out of the sum.
        for (int i = 0; i + 1 < donnees.BytesRecorded; i += 2)
        {
            double valeur = unchecked((short)((donnees.Buffer[i] & 0xff) | (donnees.Buffer[i + 1] << 8))) / 32_768.0;
            somme += valeur * valeur;
        }

        lock (verrou)
        {
            if (fermee) return;
            // The index wraps modulo the ring length. Reaching 0 marks the ring as full.
            for (int i = 0; i < donnees.BytesRecorded; i++)
            {
                anneau[position] = donnees.Buffer[i];
                position = (position + 1) % anneau.Length;
                if (position == 0) plein = true;
            }
        }

        if (echantillons == 0) return;

        float niveau = (float)Math.Sqrt(somme / echantillons);
        Niveau = niveau;
        if (declenchee) return;

        // At 16 kHz there are 16 samples per millisecond, so 480 samples make a chunk of 30 ms.
        bool parle = detecteur.Process(niveau, sortie.Invoke(), echantillons / 16.0);
        if (niveau > niveauMax) { niveauMax = niveau; seuilAuMax = detecteur.Seuil; }
        seuilMin = Math.Min(seuilMin, detecteur.Seuil);
        if (detecteur.Faible) { FaibleLe = Environment.TickCount64; faibles++; }
        // Full speech and a short word both trigger. Courte is true only when the trigger was a
        // short word.
        if (!parle && !detecteur.MotCourt) return;

        declenchements++;
        Courte = !parle;
        declencheeLe = Stopwatch.GetTimestamp();
        // The flag is set before the event so that later chunks skip detection until ResetTrigger.
        declenchee = true;
        Parole?.Invoke();
    }

    /// <summary>Audio gardé depuis 0,8 s avant la détection, au plus tout l'anneau.</summary>
    public byte[] GetRecordedAudio()
    {
        lock (verrou)
        {
            // Rebuilds the ring in time order: from position to the end, then from the start up to
            // position.
            var audio = plein ? anneau.Skip(position).Concat(anneau.Take(position)).ToArray() : anneau.Take(position).ToArray();
            double depuis = declenchee ? Stopwatch.GetElapsedTime(declencheeLe).TotalSeconds : 0;
            // Keeps 0.8 s plus the time since the trigger, capped at the ring size. The & ~1
            // rounds down to an even count so no sample is split. For example, 0.5 s after a
            // trigger gives 32,000 × 1.3 = 41,600 bytes. Without a trigger it is 25,600 bytes.
            int taille = Math.Min(audio.Length, (int)(32_000 * (0.8 + depuis))) & ~1;
            return audio.Skip(audio.Length - taille).ToArray();
        }
    }

    public void ResetTrigger() => declenchee = false;

    public void Dispose()
    {
        lock (verrou)
        {
            // A second Dispose returns here. Setting fermee under the lock stops the callback from
            // writing and the start task from starting.
            if (fermee) return;
            fermee = true;
        }
        try
        {
            // An MmException on stop is ignored so that the device is still disposed and the log
            // line is still written.
            entree.StopRecording();
        }
        catch (NAudio.MmException)
        {
        }
        entree.Dispose();
        JournaliserSeuil();
    }

    /// <summary>Ajoute au journal des seuils une ligne sur l'écoute (400 lignes gardées).</summary>
    private void JournaliserSeuil()
    {
        double secondes = (Environment.TickCount64 - ouverteLe) / 1000.0;
        // Nothing is logged while SampleWaveIn.Actif is set, for recorders open under 3 s, or when
        // no level above zero was ever seen.
        if (SampleWaveIn.Actif || secondes < 3 || niveauMax <= 0) return;

        try
        {
            string dossier = Path.Combine(AppPaths.Donnees, StringResources.ha());
            Directory.CreateDirectory(dossier);
            string fichier = Path.Combine(dossier, StringResources.UB());
            var culture = CultureInfo.InvariantCulture;
            string ligne =
                DateTime.Now.ToString(StringResources.MR(), culture) + StringResources.iy() + genre + StringResources.GetString197()
                + secondes.ToString(StringResources.GetString236(), culture) + StringResources.Ub()
                + SeuilRegle.ToString(culture) + StringResources.GetString262()
                + (SeuilRegle / 300f).ToString(StringResources.UC(), culture) + StringResources.Uc()
                + detecteur.Bruit.ToString(StringResources.UC(), culture) + StringResources.GetString314() + StringResources.UD()
                + niveauMax.ToString(StringResources.UC(), culture) + StringResources.Ud()
                + seuilAuMax.ToString(StringResources.UC(), culture) + StringResources.UE()
                + seuilMin.ToString(StringResources.UC(), culture) + StringResources.Ue()
                + detecteur.Couplage.ToString(StringResources.UF(), culture) + StringResources.GetString314()
                + declenchements.ToString(culture) + StringResources.Uf()
                + faibles.ToString(culture) + StringResources.UG();
            // Reads the whole file, appends the line and writes back only the last 400 lines. IO
            // and access errors are swallowed.
            var lignes = File.Exists(fichier) ? File.ReadAllLines(fichier).ToList() : new List<string>();
            lignes.Add(ligne);
            File.WriteAllLines(fichier, lignes.Skip(Math.Max(0, lignes.Count - 400)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
