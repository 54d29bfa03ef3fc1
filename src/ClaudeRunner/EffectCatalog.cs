/*
 * Keeps a catalogue of named visual effects, their weights and their groups, and tracks which
 * effects are switched off. UpdateCutAnimations loads the switched-off keys from settings into one
 * shared static set, refreshes the backdrop painter and raises Change when the set differs.
 * IsAnimationAllowed and IsAnimationCut read that set. ApplyAnimationSettings asks
 * DetectPerformanceProfile which effects the machine should drop, merges them with the user's list
 * and saves the result. Detection weighs core count, RAM, battery use, remote sessions and primary
 * screen size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using static Resources.StringResources;

namespace ClaudeRunner;

/// <summary>Profil « Mode confort » : effets souvent coûteux, coupés selon le profil ou la machine.</summary>
internal static class EffectCatalog
{
    public const string Bonshommes = "bonshommes";
    public const string FinEnScene = "fin_scene";
    public const string Bascule = "bascule";
    public const string Fondus = "fondus";
    public const string Secousses = "secousses";
    public const string BonhommeAttente = "bonhomme_attente";
    public const string Compagnon = "compagnon";
    public const string Addictions = "bonhomme_addictions";
    public const string ArbreFluide = "arbre_fluide";
    public const string ArbreSurvol = "arbre_survol";
    public const string BonhommeDessus = "bonhomme_dessus";
    public const string Fond = "fond_decor";
    public const string FondAnime = "fond_anime";
    public const string Depot = "depot_fichier";
    public const string Glissements = "glissements";
    public const string Reflets = "reflets";
    public const string Pulsations = "pulsations";
    public const string Clics = "clics";
    public const string ArrierePlan = "arriere_plan";

    /// <summary>
    /// Poids defaults to 1, and the list below uses weights from 1 to 3.
    /// </summary>
    public sealed record Effet(string Cle, string Nom, string Detail, int Poids = 1);

    /// <summary>
    /// Nineteen entries, each with a key, name and detail taken from string resources, so the keys
    /// are whatever those resources return.
    /// </summary>
    public static readonly Effet[] Liste =
    [
        new(GetString841(), GetString2570(), GetString2571(), 3),
        new(GetString2572(), GetString2573(), GetString2574(), 1),
        new(GetString2575(), GetString2576(), GetString2577(), 2),
        new(GetString2508(), GetString2578(), GetString2579(), 1),
        new(GetString2559(), GetString2580(), GetString2581(), 1),
        new(GetString561(), GetString2582(), GetString2583(), 3),
        new(GetString1127(), GetString2584(), GetString2583(), 2),
        new(GetString563(), GetString2585(), GetString2586(), 1),
        new(GetString2587(), GetString2588(), GetString2589(), 2),
        new(GetString2561(), GetString2590(), GetString2591(), 3),
        new(GetString2562(), GetString2592(), GetString2593(), 3),
        new(GetString2183(), GetString2594(), GetString2595(), 2),
        new(GetString2185(), GetString2596(), GetString2597(), 3),
        new(GetString243(), GetString2598(), GetString2599(), 1),
        new(GetString661(), GetString2600(), GetString2601(), 2),
        new(GetString630(), GetString2602(), GetString2603(), 2),
        new(GetString2560(), GetString2604(), GetString2605(), 3),
        new(GetString792(), GetString2606(), GetString2607(), 1),
        new(GetString2563(), GetString2608(), GetString2609(), 3),
    ];

    /// <summary>
    /// Cles holds effect keys from Liste, and Teinte is a fixed colour per group.
    /// </summary>
    public sealed record Groupe(string Icone, string Nom, string Resume, Color Teinte, string[] Cles);

    /// <summary>Effets regroupes par nature.</summary>
    public static readonly Groupe[] Groupes =
    [
        new(GetString2610(), GetString2611(), GetString2612(),
            Color.FromArgb(245, 150, 30),
            [GetString841(), GetString2572(), GetString561(), GetString563(), GetString1127(), GetString2562()]),
        new(GetString2613(), GetString2614(), GetString2615(),
            Color.FromArgb(171, 124, 232),
            [GetString2183(), GetString2185()]),
        new(GetString2616(), GetString2617(), GetString2618(),
            Color.FromArgb(66, 133, 244),
            [GetString2575(), GetString661(), GetString2559(), GetString2563()]),
        new(GetString514(), GetString2619(), GetString2620(),
            Color.FromArgb(95, 208, 104),
            [GetString2508(), GetString792(), GetString630(), GetString2560(), GetString243()]),
        new(GetString2621(), GetString2622(), GetString2623(),
            Color.FromArgb(38, 166, 154),
            [GetString2587(), GetString2561()]),
    ];

    /// <summary>
    /// Starts empty with the default case-sensitive comparer, so every effect is allowed until the
    /// first load unless ModuleRegistry.Optimise is set. UpdateCutAnimations later replaces it
    /// wholesale with a case-insensitive set.
    /// </summary>
    private static HashSet<string> coupees = new HashSet<string>();

    /// <summary>True si l'effet peut animer (utilisateur ET auto : machine modeste / session à distance).</summary>
    public static bool IsAnimationAllowed(string cle) => !ModuleRegistry.Optimise && !coupees.Contains(cle);

    /// <summary>True si l'effet est coupé par la détection AUTO (pas par un choix du dosage).</summary>
    public static bool IsAnimationCut(string cle) => coupees.Contains(cle);

    /// <summary>« Règle seul » selon la machine : les effets coûteux s'éteignent.</summary>
    public static string? ApplyAnimationSettings(AppSettings reglages)
    {
        // Once the settings record that optimisation is settled, nothing is detected or saved and
        // the caller gets null.
        if (reglages.OptimisationReglee) return null;
        var o = DetectPerformanceProfile();
        // Keeps the user's own cuts and adds the detected ones, ignoring case, so {"A"} merged
        // with {"a","B"} yields "A","B".
        var coupe = reglages.AnimationsCoupees.Union(o.Item1, StringComparer.OrdinalIgnoreCase);
        // Writes the joined list under one key and a fixed resource value under a second key. The
        // in-memory set is untouched until UpdateCutAnimations is called.
        AppSettings.SaveOverrides(new Dictionary<string, string>
        {
            [GetString1486()] = string.Join(GetString366(), coupe),
            [GetString1517()] = GetString217(),
        });
        return o.Item2;
    }

    public static event Action? Change;

    /// <summary>Charge les effets coupes (profil) ; true si quelque chose change.</summary>
    public static bool UpdateCutAnimations(AppSettings reglages)
    {
        // This local shadows the static field, which is why the field is written with the class
        // name.
        var coupees = new HashSet<string>(reglages.AnimationsCoupees, StringComparer.OrdinalIgnoreCase);
        // SetEquals uses the new case-insensitive set, so going from {"Fondus"} to {"fondus"}
        // counts as no change and raises no event.
        var change = !coupees.SetEquals(EffectCatalog.coupees);
        // The set is swapped in before RefreshState and Change run, so IsAnimationAllowed already
        // answers with the new keys.
        EffectCatalog.coupees = coupees;
        // Runs even when nothing changed.
        BackdropPainter.RefreshState();
        if (change) Change?.Invoke();
        return change;
    }

    /// <summary>
    /// Cles des effets lourds a couper automatiquement sur machine modeste (vieux PC, session a distance…).
    /// </summary>
    public static (HashSet<string> Cles, string Raison) DetectPerformanceProfile()
    {
        var coeurs = Environment.ProcessorCount;
        // Converts bytes to gigabytes, so 8589934592 bytes gives 8.0.
        var ramGo = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / (1024.0 * 1024.0 * 1024.0);
        bool batterie;
        try
        {
            // Counts as battery only when a battery exists and the power line is offline. A
            // missing PowerStatus also yields false.
            batterie = SystemInformation.PowerStatus is { } pw && pw.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery
                       && pw.PowerLineStatus == PowerLineStatus.Offline;
        }
        catch (NotImplementedException)
        {
            // Mono's Windows Forms can't report power on some platforms: counted as mains power.
            batterie = false;
        }
        var distant = SystemInformation.TerminalServerSession;
        // With no primary screen, 1920x1080 is assumed, which never counts as small.
        var ecran = Screen.PrimaryScreen?.Bounds.Size ?? new Size(1920, 1080);
        // Either dimension alone is enough, so 1280x1024 counts as small.
        var petitEcran = ecran.Width < 1366 || ecran.Height < 768;
        var infos = string.Concat(coeurs.ToString(), GetString2553(), ramGo.ToString(GetString236()), GetString2554(),
            ecran.Width.ToString(), GetString2505(), ecran.Height.ToString());

        // Session à distance (RDP/Citrix).
        if (distant)
        {
            var c = new HashSet<string>();
            // Checked first, so a remote session wins over every other rule and cuts every listed
            // effect except two keys.
            foreach (var cle in Liste.Select(e => e.Cle).Where(cle => cle != GetString2508() && cle != GetString2183())) c.Add(cle);
            return (c, GetString2555() + infos + GetString2556());
        }

        // Machine faible ou petit écran.
        if ((coeurs <= 4 || ramGo < 6) || petitEcran)
        {
            var c = new HashSet<string>();
            // Fires for 4 cores with 16 GB, for 8 cores with 4 GB, or for any screen below
            // 1366x768.
            foreach (var cle in Liste.Select(e => e.Cle).Where(cle => cle != GetString2508() && cle != GetString2183())) c.Add(cle);
            return (c, GetString2557() + infos + GetString2558());
        }

        // Reached only with more than 4 cores, at least 6 GB and a normal screen, and then cuts a
        // fixed set of ten keys.
        if (batterie) return ([GetString841(), GetString561(), GetString1127(), GetString2559(), GetString2185(), GetString2560(), GetString630(), GetString2561(), GetString2562(), GetString2563()], GetString2564() + infos + GetString2565());
        // For example, 6 cores with 16 GB on mains, or 8 cores with 8 GB, cut a single key.
        if (coeurs < 8 || ramGo < 12) return ([GetString2559()], GetString2566() + infos + GetString2567());
        // At least 8 cores and 12 GB on mains cuts nothing but still returns a reason.
        return ([], GetString2568() + infos + GetString2569());
    }
}
