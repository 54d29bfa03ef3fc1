/*
 * Judges each audio chunk from the microphone level, the output level and the chunk duration. The
 * threshold is the largest of SeuilBase, three times the learned noise floor, and Couplage × 2.5 ×
 * the loudest output of the last 400 ms. Speech needs 350 ms above the threshold, with gaps of up
 * to 120 ms bridged. A run of 150–350 ms that ends sets MotCourt instead. The noise floor and
 * coupling are learned only when no run is in progress. SuivreSonFaible separately flags sustained
 * faint sound while the output is quiet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace App.Drawing;

/// <summary>
/// Détection de la parole au micro : seuil de base réglé, suivi du bruit de la pièce, et couplage
/// mesuré entre la sortie audio et le micro pour ne pas se déclencher sur ce qui est joué.
/// </summary>
internal sealed class VoiceActivityDetector
{
    public const double DureeMinMs = 350;
    public const double DureeCourteMs = 150;
    public const double CreuxMaxMs = 120;
    public const double MemoireSortieMs = 400;
    public const double DebutMs = 300;
    public const double FaibleMs = 600;

    /// <summary>
    /// Running totals in milliseconds: elapsed time, the speech run, its current gap, the
    /// faint-sound run, and its quiet gap.
    /// </summary>
    private double ecoule, parole, creux, son, calme;
    private readonly Queue<(double Ms, float Niveau)> sorties = [];
    private readonly List<float> rapports = [];
    private float bruit = -1;
    private const float CouplageDepart = 0.5f;
    private const int MesuresCouplage = 8;
    private const int MesuresMax = 24;

    public float Couplage { get; private set; } = 0.5f;

    public VoiceActivityDetector(float seuilBase) => SeuilBase = seuilBase;
    public float SeuilBase { get; set; }
    public float Seuil { get; private set; }
    public float Bruit => Math.Max(0, bruit);

    public bool MotCourt { get; private set; }
    public bool Faible { get; private set; }

    public bool Process(float niveau, float sortie, double dureeMs)
    {
        MotCourt = Faible = false;
        ecoule += dureeMs;

        // Output levels older than 400 ms are dropped, so a sound played just before still raises
        // the threshold.
        sorties.Enqueue((ecoule, sortie));
        while (sorties.Count > 0 && sorties.Peek().Ms < ecoule - MemoireSortieMs) sorties.Dequeue();
        float sortieRecente = 0;
        foreach (var (_, niveauSortie) in sorties) sortieRecente = Math.Max(sortieRecente, niveauSortie);

        // The first chunk seeds the noise floor, and during the first 300 ms it only falls to the
        // quietest level seen.
        if (bruit < 0) bruit = niveau;
        else if (ecoule <= DebutMs) bruit = Math.Min(bruit, niveau);

        // For example, SeuilBase 0.05, noise 0.02, Couplage 0.5 and recent output 0.1 give
        // max(0.05, 0.06, 0.125) = 0.125.
        Seuil = Math.Max(SeuilBase,
            Math.Max(bruit * 3, Couplage * sortieRecente * 2.5f));
        SuivreSonFaible(niveau, sortieRecente, dureeMs);

        if (niveau > Seuil)
        {
            // A bridged gap counts as speech. For example, 200 ms, then a 100 ms gap, then 60 ms
            // gives 360 ms, which returns true.
            parole += dureeMs + creux;
            creux = 0;
            if (parole < DureeMinMs) return false;
            parole = son = calme = 0;
            return true;
        }

        if (parole > 0)
        {
            creux += dureeMs;
            if (creux > CreuxMaxMs)
            {
                MotCourt = parole >= DureeCourteMs;
                if (MotCourt) son = calme = 0;
                parole = creux = 0;
            }
            return false;
        }

        if (ecoule > DebutMs)
            bruit = niveau < bruit ? bruit * 0.6f + niveau * 0.4f : bruit + (niveau - bruit) * 0.02f;

        if (sortieRecente > 0.01f && rapports.Count < MesuresMax)
        {
            // The microphone level with the noise power removed, divided by the output level. From
            // 8 ratios on, Couplage is the 90th-percentile ratio clamped to [0.02, 0.5]; for 10
            // ratios that is index 9, the largest. Collection stops at 24.
            float mic = (float)Math.Sqrt(Math.Max(0, niveau * niveau - bruit * bruit));
            rapports.Add(mic / sortieRecente);
            if (rapports.Count >= MesuresCouplage)
            {
                var triees = rapports.OrderBy(static r => r).ToList();
                Couplage = Math.Clamp(triees[Math.Min(triees.Count - 1, (int)(triees.Count * 0.9))], 0.02f, 0.5f);
            }
        }

        return false;
    }

    /// <summary>Son faible prolongé au-dessus du bruit pendant que la sortie audio se tait.</summary>
    private void SuivreSonFaible(float niveau, float sortie, double dureeMs)
    {
        // Faible fires after 600 ms of sound above half the threshold and twice the noise floor,
        // with pauses of up to 300 ms bridged.
        if (sortie <= 0.01f && niveau > Math.Max(Seuil * 0.5f, bruit * 2))
        {
            son += dureeMs + calme;
            calme = 0;
            if (son < FaibleMs) return;
            Faible = true;
            son = 0;
            return;
        }

        if (son <= 0) return;

        calme += dureeMs;
        if (calme > DebutMs) son = calme = 0;
    }
}
