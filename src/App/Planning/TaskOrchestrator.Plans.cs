/*
 * Splits a task into parts from a WorkEstimate and builds the texts, labels and time estimates
 * that go with the split. ApplyPlan keeps the first part of the plan's ensemble in the current
 * task. ScheduleSuites merges follow-up parts into the current task and creates the rest under the
 * root task. Both first pass the plan through AddModStep, then create the ordinary parts, then
 * build a separator-joined id list and create the parts flagged Apres with that list. TrimEnsemble
 * decides whether a split pays off using EstimateRange, where Min is the sequential total and Max
 * the parallel wall time, and reports through a callback when it does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AiSelection;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    /// <summary>
    /// Normalises line endings and drops blank lines, treating a null response as empty. It prefers
    /// the first line mentioning "Pourquoi" in any case, then the first line, then "épuré". Text
    /// after the first colon is kept only when the colon is not the first character. For example,
    /// "Pourquoi : trop long." gives "trop long", which then goes through TextFormatter.Truncate
    /// with 120.
    /// </summary>
    private static string ExtractAnswerLine(string reponse)
    {
        List<string> lignes = (reponse ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        string ligne = lignes.FirstOrDefault(l => l.Contains("Pourquoi", StringComparison.OrdinalIgnoreCase))
            ?? lignes.FirstOrDefault() ?? "épuré";
        int i = ligne.IndexOf(':');
        return TextFormatter.Truncate((i > 0 ? ligne[(i + 1)..] : ligne).Trim().TrimEnd('.'), 120);
    }

    /// <summary>
    /// Trims and lowercases with the invariant culture, then applies the resource-string
    /// replacements in this fixed order, so each replacement sees the output of the earlier ones.
    /// The input must not be null. ExtractPlaceNames builds both of its sets through this, so
    /// changing it changes which names count as already known.
    /// </summary>
    private static string NormalizeText(string m)
        => m.Trim().ToLowerInvariant().Replace(StringResources.GetString197(), "").Replace(StringResources.GetString5460(), "")
            .Replace(StringResources.GetString6681(), StringResources.GetString5731()).Replace(StringResources.GetString6682(), StringResources.GetString5731())
            .Replace(StringResources.GetString6683(), StringResources.GetString5731())
            .Replace(StringResources.GetString1960(), StringResources.GetString351()).Replace(StringResources.GetString6684(), StringResources.GetString351());

    private void ApplyPlan(Project projet, Config2 tache, WorkEstimate plan)
    {
        // Runs first so a mod project gets its closing step before counts and lists are built.
        // AddModStep returns a new estimate and leaves the caller's one untouched.
        plan = AddModStep(projet, plan);
        List<TaskPart> ensemble = plan.Ensemble;
        // The ensemble must be non-empty; its first part stays in this task.
        TaskPart premiere = ensemble[0];
        // The trimmed original instruction is captured before it is rewritten, so every created
        // task embeds the original and not the text with the party block appended.
        string consigne = tache.Consigne.Trim();
        bool appliquer = plan.Parties.Any(p => p.Apres);
        tache.Consigne = consigne + StringResources.GetString274() + BuildPartyText(plan, premiere, appliquer, StringResources.GetString6685());
        // Adds the same 3-minute setup cost that CreateTask uses; a first part without minutes
        // makes the estimate null.
        tache.MinutesPrevues = premiere.Minutes + 3d;

        List<(Config2 Tache, TaskPart Partie)> creees = new();
        // Remaining ensemble parts are created with a null apres argument.
        foreach (TaskPart partie in ensemble.Skip(1))
        {
            creees.Add((CreateTask(projet, tache, BuildSuiteText(plan, partie, consigne, appliquer), tache.Pieces, null, partie.Minutes), partie));
        }

        // Built only after the ensemble tasks exist, so their ids are included. For example, this
        // task plus two created ones gives three ids joined by the resource separator.
        string ids = string.Join(StringResources.GetString1580(), new[] { tache }.Concat(creees.Select(c => c.Tache)).Select(t => t.Id));
        // Apres parts receive that id list as their apres argument.
        foreach (TaskPart partie in plan.Parties.Where(p => p.Apres))
        {
            creees.Add((CreateTask(projet, tache, BuildSuiteText(plan, partie, consigne, appliquer), tache.Pieces, ids, partie.Minutes), partie));
        }

        LogAndNotify(projet, tache, BuildEnsembleDetail(projet, plan, StringResources.GetString6686(), premiere));
        tache.Choix = DescribeEstimate(plan);
        tache.ChoixMultitache = true;
        RefreshAll();
        // The event gets the first created task. That is an ensemble task when the ensemble had
        // more than one part, otherwise the first Apres task.
        if (creees.Count > 0)
        {
            TacheSeparee?.Invoke(projet, tache, creees[0].Tache);
        }
    }

    /// <summary>
    /// Returns null when Choix is null or empty. Otherwise it picks the multitask or single prefix
    /// from ChoixMultitache and appends the translated choice after the separator.
    /// </summary>
    public static string BuildChoiceLabel(Config2 tache)
    {
        string choix = tache.Choix;
        if (choix != null && choix.Length > 0)
        {
            return (tache.ChoixMultitache
                    ? StringResources.GetString5056() + Translator.Translate(StringResources.GetString6688())
                    : StringResources.GetString716() + Translator.Translate(StringResources.GetString6687()))
                + StringResources.GetString235() + Translator.Translate(choix);
        }

        return null;
    }

    /// <summary>
    /// The checks run in order: parallel first, then a project task limit below 2, then instruction
    /// length. A trimmed instruction of 100 characters or more selects the long label.
    /// </summary>
    private string GetBlockLabel(Project projet, string consigne, bool parallele)
    {
        if (parallele)
        {
            return StringResources.GetString6692();
        }

        if (GetTaskLimit(projet) < 2)
        {
            return StringResources.GetString6691();
        }

        return consigne.Trim().Length >= 100 ? StringResources.GetString6689() : StringResources.GetString6690();
    }

    /// <summary>
    /// A null line, or a separator that is missing or at index 0, yields the fallback label. So
    /// does a label starting with the excluded prefix. The substring skips three characters from
    /// the separator's start.
    /// </summary>
    private static string ExtractLabel(string ligne)
    {
        int i = ligne?.IndexOf(StringResources.GetString235(), StringComparison.Ordinal) ?? -1;
        string libelle = i > 0 ? ligne.Substring(i + 3).Trim().TrimEnd('.') : "";
        if (libelle.Length != 0 && !libelle.StartsWith(StringResources.GetString6693(), StringComparison.Ordinal))
        {
            return libelle;
        }

        return StringResources.GetString6694();
    }

    /// <summary>
    /// Starts with the ensemble size; the reason is wrapped in and added only when non-empty. The
    /// tuple prints Item2 before Item1, so for ranges from TrimEnsemble the parallel time comes
    /// first, then the sequential total.
    /// </summary>
    private static string DescribeEstimate(WorkEstimate plan)
    {
        string texte = $"{plan.Ensemble.Count}{StringResources.GetString6695()}{(plan.Pourquoi == "" ? "" : StringResources.GetString262() + plan.Pourquoi + StringResources.GetString381())}";
        string estimation = plan.Estimation is { } e
            ? StringResources.GetString6696() + e.Item2.ToString(StringResources.GetString236()) + StringResources.GetString6697()
                + e.Item1.ToString(StringResources.GetString236()) + StringResources.GetString6698()
            : "";
        return texte + estimation;
    }

    private void ScheduleSuites(Project projet, Config2 tache, string consigne, IReadOnlyList<string> pieces, WorkEstimate plan)
    {
        plan = AddModStep(projet, plan);
        // Every new task here is parented to this root, while ApplyPlan parents to the current
        // task.
        Config2 racine = FindRoot(projet, tache);
        // Follow-up parts that are not Apres are the candidates to stay in this task.
        List<TaskPart> suites = plan.Parties.Where(p => p.Suite && !p.Apres).ToList();
        bool appliquer = plan.Parties.Any(p => p.Apres);
        // With none, this is null; with one, that part is used as is. Several merge into one Suite
        // part with texts joined by " + ". Minutes are summed only if every part has them: 10 and
        // 15 give 25, while 10 and unknown give null.
        TaskPart ici = suites.Count == 0
            ? null
            : suites.Count == 1
                ? suites[0]
                : new TaskPart(string.Join(" + ", suites.Select(p => p.Texte)), false, true,
                    suites.All(p => p.Minutes.HasValue) ? suites.Sum(p => p.Minutes) : null);
        // The merged part goes first and replaces its sources, so counts and party lists in the
        // texts reflect the merge.
        List<TaskPart> parties = ici == null ? plan.Parties : plan.Parties.Where(p => !suites.Contains(p)).Prepend(ici).ToList();
        WorkEstimate nouveau = new WorkEstimate(plan.Pourquoi, parties, plan.Estimation);

        List<Config2> liees = new();
        // Only when a part stays here is the current task resubmitted with it and added to the
        // dependency list.
        if (ici != null)
        {
            Submit(projet, tache, string.Concat(consigne.Trim(), StringResources.GetString274(), BuildPartyText(nouveau, ici, appliquer, StringResources.GetString6699())), pieces, false, null, true);
            liees.Add(tache);
        }

        List<Config2> creees = new();
        foreach (TaskPart partie in parties.Where(p => p != ici && !p.Apres))
        {
            creees.Add(CreateTask(projet, racine, BuildSuiteText(nouveau, partie, consigne.Trim(), appliquer), pieces, null, partie.Minutes));
        }

        liees.AddRange(creees);
        // Also adds the tasks CollectSeparableTasks finds under the root, removing duplicates
        // before the ids are taken.
        string ids = string.Join(StringResources.GetString1580(), liees.Concat(CollectSeparableTasks(projet, racine)).Distinct().Select(t => t.Id));
        foreach (TaskPart partie in parties.Where(p => p.Apres))
        {
            creees.Add(CreateTask(projet, racine, BuildSuiteText(nouveau, partie, consigne.Trim(), appliquer), pieces, ids, partie.Minutes));
        }

        LogAndNotify(projet, racine, BuildEnsembleDetail(projet, nouveau, StringResources.GetString6700(), ici));
        RefreshAll();
        Change?.Invoke();
        if (creees.Count > 0)
        {
            TacheSeparee?.Invoke(projet, racine, creees[0]);
        }
    }

    /// <summary>
    /// Appends the mod step (Apres, not Suite, 5 minutes) only when no part is Apres yet. Calling
    /// this twice therefore adds the step once.
    /// </summary>
    private static WorkEstimate AddModStep(Project projet, WorkEstimate plan)
    {
        if (projet.EstMod && !plan.Parties.Any(p => p.Apres))
        {
            List<TaskPart> parties = plan.Parties
                .Append(new TaskPart(StringResources.GetString6701() + projet.NomMod + StringResources.GetString6702(), true, false, 5))
                .ToList();
            return new WorkEstimate(plan.Pourquoi, parties, plan.Estimation);
        }

        return plan;
    }

    /// <summary>
    /// The block gives the part count, this part's text, the other parts and, when any part is
    /// Apres, the Appliquer text.
    /// </summary>
    private static string BuildPartyText(WorkEstimate plan, TaskPart partie, bool appliquer, string bloc)
        => $"{StringResources.GetString6703()}{bloc}{StringResources.GetString1621()}{plan.Parties.Count}{StringResources.GetString6704()}{StringResources.GetString129()}{partie.Texte}{StringResources.GetString242()}"
            + BuildPartyList(plan, partie) + StringResources.GetString6705() + (appliquer ? Appliquer : "");

    /// <summary>
    /// A part flagged Apres gets its own closing text instead of Appliquer; the original
    /// instruction comes last.
    /// </summary>
    private static string BuildSuiteText(WorkEstimate plan, TaskPart partie, string consigne, bool appliquer)
        => string.Concat(
            partie.Texte,
            StringResources.GetString274(),
            $"{StringResources.GetString6706()}{plan.Parties.Count}{StringResources.GetString6707()}",
            StringResources.GetString6708(),
            BuildPartyList(plan, partie),
            partie.Apres ? StringResources.GetString6709() : appliquer ? Appliquer : "",
            StringResources.GetString6710(),
            consigne,
            StringResources.GetString614());

    /// <summary>
    /// Empty when this is the plan's only part; otherwise every other part, each followed by the
    /// separator.
    /// </summary>
    private static string BuildPartyList(WorkEstimate plan, TaskPart partie)
    {
        List<TaskPart> autres = plan.Parties.Where(p => p != partie).ToList();
        if (autres.Count != 0)
        {
            return StringResources.GetString6711() + string.Join(StringResources.GetString242(), autres.Select(p => p.Texte)) + StringResources.GetString242();
        }

        return "";
    }

    private static string Appliquer => StringResources.GetString6712();

    /// <summary>Crée une partie du découpage, rattachée à la tâche racine, avec sa durée prévue.</summary>
    private Config2 CreateTask(Project projet, Config2 racine, string consigne, IReadOnlyList<string> pieces, string? apres, int? minutes)
    {
        // The part starts as EnAttente under the root id, with apres passed through as given.
        Config2 partie = CreateTask(projet, consigne, JobState.EnAttente, null, pieces, racine.Id, false, null, apres);
        // The 3 minutes match the fixed setup cost used for the first part.
        if (minutes != null)
            partie.MinutesPrevues = minutes.Value + 3d;
        return partie;
    }

    /// <summary>Détail d'un découpage pour le journal : le libellé, l'estimation, puis la partie gardée ici.</summary>
    private static string BuildEnsembleDetail(Project projet, WorkEstimate plan, string libelle, TaskPart? ici)
        => libelle + DescribeEstimate(plan)
            + (ici == null ? "" : StringResources.GetString262() + ici.Texte + StringResources.GetString381());

    /// <summary>
    /// True when the second value is strictly below the first. TrimEnsemble passes (Min, Max), so
    /// true means the parallel time beats the sequential total.
    /// </summary>
    public static bool IsBelow(double min, double max) => max < min;

    private double GetRemainingMinutes(Config2 tache)
    {
        // Without a tracked progression, this returns the planned minutes, or 5 when none are set.
        if (!progressions.TryGetValue(tache, out ProgressEstimator2 progression))
        {
            return tache.MinutesPrevues.GetValueOrDefault(5d);
        }

        double restantes = progression.MinutesRestantes;
        // The negation sends NaN here too. Elapsed minutes divided by 3, at least 1, stand in: 12
        // minutes gives 4, and 2 minutes gives 1.
        if (!(restantes >= 0d))
        {
            return Math.Max(1d, progression.Ecoule.TotalMinutes / 3d);
        }

        return restantes;
    }

    /// <summary>
    /// Returns null and leaves the text unchanged when Duree does not match. Otherwise it parses
    /// whichever of the first two groups matched and replaces the match with the resource string.
    /// It then trims, applies a second pattern and clamps to 1..240, so 300 becomes 240.
    /// </summary>
    internal static int? ExtractDuration(ref string consigne)
    {
        Match m = Duree.Match(consigne);
        if (!m.Success)
        {
            return null;
        }

        int valeur = int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value,
            System.Globalization.CultureInfo.InvariantCulture);
        consigne = (consigne[..m.Index] + StringResources.GetString197() + consigne[(m.Index + m.Length)..]).Trim();
        consigne = Regex.Replace(consigne, StringResources.GetString6726(), StringResources.GetString197());
        return Math.Clamp(valeur, 1, 240);
    }

    /// <summary>
    /// Parts of 10 and 20 with no Apres part give Min 3+30 = 33 and Max 3+20+1 = 24. An Apres part
    /// of 5 gives 38 and 3+20+1+3+5 = 32. The collection must be non-empty for Max.
    /// </summary>
    public static (double Min, double Max) EstimateRange(IReadOnlyCollection<TaskPart> ensemble, TaskPart apres)
    {
        double surcout = apres is null ? 0 : GetMinutesOrDefault(apres);
        double min = 3 + ensemble.Sum(GetMinutesOrDefault) + surcout;
        double max = 3 + ensemble.Max(GetMinutesOrDefault) + 1 + (apres is null ? 0 : 3 + surcout);
        return (min, max);
    }

    /// <summary>
    /// The share of the sequential total spent on setup: 3 minutes for each part beyond the first,
    /// plus one for the Apres part. The 10/20 example gives 3/33, about 0.09.
    /// </summary>
    private static double ComputeOverrun(IReadOnlyCollection<TaskPart> ensemble, TaskPart apres)
        => (ensemble.Count - 1 + (apres is not null ? 1 : 0)) * 3.0 / EstimateRange(ensemble, apres).Min;

    /// <summary>
    /// Returns null when the split should not happen, telling the optional callback why. Any part
    /// without minutes rejects the split outright.
    /// </summary>
    private static WorkEstimate TrimEnsemble(WorkEstimate plan, List<TaskPart> parties, TaskPart apres, bool blocIndivisible, Action<string> entiere)
    {
        if (parties.Any(p => p.Minutes is null))
        {
            entiere?.Invoke(StringResources.GetString6727());
            return null;
        }

        // Kept so the message can describe the plan as it was before any merge.
        var avant = EstimateRange(parties, apres);

        bool retire = false;
        if (blocIndivisible)
        {
            // Merges the two smallest parts while setup overhead exceeds SurcoutEconomeMax,
            // stopping before fewer than two parts remain.
            while (parties.Count >= 2 && ComputeOverrun(parties, apres) > SurcoutEconomeMax)
            {
                MergeSmallestPair(parties, plan);
                retire = true;
            }
        }

        // There is nothing to split with a single part or only follow-ups. The span format is used
        // only when merging happened and the unmerged split would have been faster.
        if (parties.Count < 2 || parties.All(p => p.Suite))
        {
            entiere?.Invoke(retire && IsBelow(avant.Min, avant.Max) ? FormatEstimateSpan(avant) : FormatEstimate(avant));
            return null;
        }

        var fin = EstimateRange(parties, apres);
        // Also rejects a split whose parallel time is not strictly below the sequential total.
        if (!IsBelow(fin.Min, fin.Max))
        {
            entiere?.Invoke(FormatEstimate(fin));
            return null;
        }

        // The Apres part is appended last, and the final range becomes the estimate.
        return new WorkEstimate(plan.Pourquoi, apres is null ? parties : parties.Append(apres).ToList(), fin);
    }

    internal static bool HasNoTaskSource(Config2 tache, IReadOnlyList<Exchange2> jonctions)
    {
        // With junctions, true when any has status "em" or "ready". Without, true when the
        // instruction carries the "(épurée)" marker that MergeParties adds.
        return jonctions.Count > 0
            ? jonctions.Any(j => j.Statut == "em" || j.Statut == "ready")
            : tache.Consigne.Contains("(épurée)", StringComparison.Ordinal);
    }

    public static bool IsDelivery(string consigne) => Livraison.IsMatch(consigne);

    internal static HashSet<string> ExtractPlaceNames(string consigne, IEnumerable<string> jonctions)
    {
        // Junction names are normalised so the ordinal lookups match NormalizeText output. File
        // matches are only lowercased.
        HashSet<string> deja = new(jonctions.Select(NormalizeText), StringComparer.Ordinal);
        HashSet<string> attendus = new(StringComparer.Ordinal);
        foreach (Match f in Fichier.Matches(consigne))
        {
            attendus.Add(f.Value.ToLowerInvariant());
        }

        foreach (Match nom in NomPropre.Matches(consigne))
        {
            string v = NormalizeText(nom.Value);
            // Début de phrase exclu : seul un nom propre en cours de phrase vaut signalement.
            string avant = consigne[..nom.Index].TrimEnd();
            // The third check catches a line break between the preceding text and the name, which
            // TrimEnd removed.
            bool debut = avant.Length == 0 || "!?.\u2026\n".Contains(avant[^1]) || consigne[avant.Length..nom.Index].Contains('\n');
            if (v.Length < 4 || debut || PasUnLieu.Contains(v) || deja.Contains(v))
            {
                continue;
            }

            attendus.Add(v);
        }

        // Group 2 is checked against the exclusions. The stored entry joins normalised group 1 and
        // group 2 with the resource separator.
        foreach (Match lieu in LieuNomme.Matches(consigne))
        {
            string d = NormalizeText(lieu.Groups[2].Value);
            if (PasUnLieu.Contains(d) || deja.Contains(d))
            {
                continue;
            }

            attendus.Add(NormalizeText(lieu.Groups[1].Value) + StringResources.GetString197() + d);
        }

        return attendus;
    }

    /// <summary>
    /// A single part already on the requested side is returned unchanged. Otherwise texts are
    /// joined with " + " and marked " (épurée)". The result is a follow-up only if it is not Apres
    /// and some source was one. Minutes are summed only when all are known, so 5 and 7 give 12.
    /// </summary>
    private static TaskPart MergeParties(IEnumerable<TaskPart> parties, bool apres)
    {
        List<TaskPart> liste = [.. parties];
        if (liste.Count == 1 && liste[0].Apres == apres)
        {
            return liste[0];
        }

        return new TaskPart(string.Join(" + ", liste.Select(p => p.Texte)) + " (épurée)",
            apres, !apres && liste.Any(p => p.Suite), liste.All(p => p.Minutes is not null) ? liste.Sum(p => p.Minutes) : null);
    }

    /// <summary>
    /// Picks one of two templates depending on whether Max reaches Min, that is, whether the
    /// parallel time fails to beat the sequential total.
    /// </summary>
    private static string FormatEstimate((double Min, double Max) temps) => temps.Max >= temps.Min
        ? StringResources.GetString6723() + temps.Min.ToString(StringResources.GetString236()) + StringResources.GetString6724() + temps.Max.ToString(StringResources.GetString236()) + StringResources.GetString6722()
        : StringResources.GetString6720() + temps.Min.ToString(StringResources.GetString236()) + StringResources.GetString6721() + temps.Max.ToString(StringResources.GetString236()) + StringResources.GetString6722();

    /// <summary>
    /// Uses the span template whatever the order of the two values.
    /// </summary>
    private static string FormatEstimateSpan((double Min, double Max) temps)
        => StringResources.GetString6725() + temps.Min.ToString(StringResources.GetString236()) + StringResources.GetString6721() + temps.Max.ToString(StringResources.GetString236()) + StringResources.GetString6722();
}
