using System.Text.RegularExpressions;
using AiSelection;
using App.Planning;
using Domain;
using Resources;

namespace ClaudeRunner;

/// <summary>
/// Prédit la durée d'une tâche à partir de sa consigne et de la durée mesurée des tâches terminées.
///
/// La tâche est d'abord classée (courte / moyenne / longue) d'après sa consigne, ce qui donne une durée de base.
/// Cette base est corrigée par une moyenne pondérée, en logarithme, des écarts observés sur les tâches terminées
/// (mesures entre 0,3 et 600 min). Chaque exemple compte selon :
///   - son ancienneté, avec une demi-vie de 30 jours ;
///   - son projet (trois fois plus de poids s'il s'agit du même projet) ;
///   - sa classe (même classe : ×3, sinon ×0,5) ;
///   - la ressemblance des mots des consignes (similarité de Jaccard).
/// Le résultat est borné entre 1 et 240 minutes.
/// </summary>
internal static partial class TaskEstimator
{
    private enum TaskLength { Courte, Moyenne, Longue }

    private static double DureeMoyenneMinutes(TaskLength genre) => genre switch
    {
        TaskLength.Courte => 7,
        TaskLength.Moyenne => 25,
        _ => 45,
    };

    /// <summary>Heuristique de secours : classe la tâche en courte / moyenne / longue depuis sa consigne seule.</summary>
    private static TaskLength ClasserParDefaut(Config2 tache)
    {
        string consigne = tache.Consigne.Trim().ToLowerInvariant();
        int lignes = consigne.Split('\n').Count(l => l.Trim() != StringResources.GetString138());
        bool grosMot = MotsDemandantLongueur().IsMatch(consigne);
        // Long wins over short: a long-request word plus length or several lines, or two or more
        // concerned items, makes the task long before any short test runs.
        if (consigne.Length > 1500 || lignes >= 12 || tache.Concernes.Count >= 2
            || (grosMot && (consigne.Length > 250 || lignes >= 4)))
        {
            return TaskLength.Longue;
        }
        // && binds tighter than ||: either a question with no action verb, or a "small" request
        // under 200 characters without a long-request word.
        if ((consigne.EndsWith('?') || DemandeCourte().IsMatch(consigne)) && !MotAction().IsMatch(consigne)
            || PetiteDemande().IsMatch(consigne) && !grosMot && consigne.Length < 200)
        {
            return TaskLength.Courte;
        }
        return TaskLength.Moyenne;
    }

    /// <summary>Libellé d'une estimation (en minutes) selon sa tranche : moins de 10, moins de 35, au-delà.</summary>
    public static string GetEstimateLabel(double minutes) => minutes switch
    {
        < 10 => StringResources.TravailPasseApres7Minutes(),
        < 35 => StringResources.TravailPasseApres25Minutes(),
        _ => StringResources.TravailPasseApres45Minutes(),
    };

    /// <summary>Temps de travail comptabilisé pour une tâche : saisi, plus le temps écoulé si elle est en cours.</summary>
    public static TimeSpan GetTotalWorkTime(Config2 tache)
    {
        TimeSpan saisie = TimeSpan.FromMinutes(tache.MinutesTravail);
        // Elapsed time is added only while the task is running and has a start time.
        TimeSpan enCours = tache.Statut == JobState.EnCours && tache.DebutLe is DateTimeOffset debut
            ? DateTimeOffset.Now - debut : TimeSpan.Zero;
        return saisie + enCours;
    }

    /// <summary>
    /// Rounded and floored at 1 minute, so 0.2 shows as 1 minute.
    /// </summary>
    public static string FormatMinutes(double minutes) =>
        TextFormatter.Duree(TimeSpan.FromMinutes(Math.Max(1, Math.Round(minutes))));

    private static readonly Dictionary<string, bool> passagesUniques = new();

    /// <summary>
    /// Durée mesurée d'une tâche, en minutes : le temps de travail saisi s'il y en a un ; sinon l'écart entre
    /// son début et sa fin, à condition qu'elle n'ait connu qu'un seul passage d'agent ; sinon rien.
    /// </summary>
    public static double? GetObservedMinutes(Config2 tache)
    {
        // Entered work time wins over timestamps whenever positive.
        if (tache.MinutesTravail > 0)
        {
            return tache.MinutesTravail;
        }
        if (tache is not { DebutLe: { } debut, FinLe: { } fin })
        {
            return null;
        }
        // Results are cached per task id for the process lifetime and never refreshed, so later
        // agent runs on the same task do not change the answer.
        if (!passagesUniques.TryGetValue(tache.Id, out bool unique))
        {
            passagesUniques[tache.Id] = unique =
                TaskOrchestrator.ReadJournalFile(tache).Count(a => a.StartsWith(StringResources.PrefixeAgent1()) || a.StartsWith(StringResources.PrefixeAgent2())) <= 1;
        }
        return unique ? (fin - debut).TotalMinutes : null;
    }

    private static HashSet<string> MotsDuTexte(string texte)
    {
        // Accents are stripped via FormD decomposition so "créé" and "cree" give the same word.
        string simple = new(texte.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD)
            .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
        return MotDeLaConsigne().Matches(simple).Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToHashSet();
    }

    /// <summary>
    /// Intersection over union; 0 when either set is empty, so tasks without 4-letter words add no
    /// similarity bonus.
    /// </summary>
    private static double Jaccard(HashSet<string> a, HashSet<string> b) =>
        a.Count == 0 || b.Count == 0 ? 0 : (double)a.Count(b.Contains) / (a.Count + b.Count - a.Count(b.Contains));

    public static double EstimateMinutes(Project projet, Config2 tache, IEnumerable<Project> projets)
    {
        TaskLength genre = ClasserParDefaut(tache);
        HashSet<string> mots = MotsDuTexte(tache.Consigne);

        List<(double logDuree, double poids, double proxite)> exemples = projets
            .SelectMany(p => p.Taches.Where(t => t != tache && t.Echanges.Count == 0 && (t.Statut is JobState.Terminee or JobState.AValider or JobState.Appliquee))
                .Select(t => (projet: p, tache: t, minutes: GetObservedMinutes(t))))
            .Where(e => e.minutes is > 0.3 and < 600)
            .Select(e =>
            {
                TaskLength g = ClasserParDefaut(e.tache);
                double jours = (DateTimeOffset.Now - (e.tache.FinLe ?? e.tache.CreeeLe)).TotalDays;
                // Log ratio of measured time to its own class base: a medium task taking 50 min
                // gives log(50/25) ≈ 0.69; weight halves every 30 days, so a 60-day-old example
                // counts 0.25.
                return (
                    logDuree: Math.Log(e.minutes!.Value / DureeMoyenneMinutes(g)),
                    poids: Math.Pow(0.5, jours / 30),
                    proxite: (ReferenceEquals(e.projet, projet) ? 3 : 1) * (g == genre ? 3 : 0.5) * (1 + 4 * Jaccard(mots, MotsDuTexte(e.tache.Consigne))));
            })
            .ToList();
        // The constant 3 in the denominator acts as three phantom examples at log ratio 0, pulling
        // the mean toward the class base when few or old examples exist; with no examples the mean
        // is 0 and the estimate is the base.
        double moyenne = exemples.Sum(e => e.poids * e.logDuree) / (3 + exemples.Sum(e => e.poids));
        // The residual measures how close examples deviate from the shrunk mean, damped by 4 units
        // of phantom weight, so a single similar task cannot swing the estimate far.
        double residu = exemples.Sum(e => e.poids * e.proxite * (e.logDuree - moyenne)) / (4 + exemples.Sum(e => e.poids * e.proxite));
        return Math.Clamp(DureeMoyenneMinutes(genre) * Math.Exp(moyenne + residu), 1, 240);
    }

    // ---- Expressions régulières compilées à la génération ----

    private static Regex? demandeCourteCache;
    private static Regex DemandeCourte() => demandeCourteCache ??= new Regex(@"^(comment|pourquoi|c'?est quoi|c'?ets quoi|qu'?est-ce|est-ce que|où |quel|combien|explique|dis[- ]moi|fai[ts]?[- ]moi (la|une)|r[ée]sume|liste |[ée]tudie|analyse|regarde)|faisabilit[ée]|check ?list|tchek ?list");

    private static Regex? motActionCache;
    private static Regex MotAction() => motActionCache ??= new Regex(@"\b(ajoute|rajoute|corrige|modifie|change|compile|compil|publie|importe|cr[ée]e|refai[st]|supprime|enl[èe]ve|impl[ée]mente|int[èe]gre|remplace|renomme|traduis|mets|met)\b");

    private static Regex? motsDemandantLongueurCache;
    private static Regex MotsDemandantLongueur() => motsDemandantLongueurCache ??= new Regex(@"\b(syst[èe]me|refonte|refai[st]|r[ée][ée]cri|from scratch|nouveau mod|nouvelle fonctionnalit[ée]|plusieurs|enti[èe]rement|compl[èe]tement|tous les mods|migration)");

    private static Regex? petiteDemandeCache;
    private static Regex PetiteDemande() => petiteDemandeCache ??= new Regex(@"\b(petit|petite|juste|seulement|typo|faute|orthographe|renomme)\b");

    private static Regex? motDeLaConsigneCache;
    private static Regex MotDeLaConsigne() => motDeLaConsigneCache ??= new Regex(@"\p{L}{4,}");
}
