/*
 * Builds one first-person digest of what a root task's separated teams did during its current
 * turn, and stores that digest in the root's ResumesEquipe dictionary. BuildTurns collects
 * timestamped replies from three sources. FindTurnStart dates the start of the turn,
 * FilterNewTurns keeps the replies after that point, and TurnKey fingerprints the result.
 * NeedsSummary and FindPendingTasks find turns whose key has no stored digest. SummarizeAsync
 * sends a BuildPrompt text to ContextResolver.GenerateAsync and stores the answer only if the
 * turn's key has not changed by the time the call returns. GenerateSummary reads the stored digest
 * back under the recomputed key.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AiSelection;

// Le résumé de ce qu'une équipe a fait, quand elle termine. Sans ça il faut tout relire pour savoir
// où on en est. Ça envoie les messages de l'utilisateur au service de résumé, et ça peut s'éteindre.
internal static class SessionDigest
{
    /// <summary>
    /// French instruction passed as the instruction argument of GenerateAsync in SummarizeAsync. It
    /// asks for a single first-person reply with step sections, optional failure and to-check
    /// sections, a verification list, and the "Résultat" lines copied as they are.
    /// </summary>
    private const string Consigne = "Claude Code a mené pour l'utilisateur une conversation sur un de ses projets : parfois seul, parfois avec plusieurs Claude en même temps.\r\nTu reçois sa demande (ou, si la conversation durait déjà, seulement son dernier message), puis chaque réponse de Claude à ce message, dans l'ordre.\r\nÉcris UNE SEULE réponse à ce message, à la première personne (« j'ai … »), comme si un seul Claude avait tout fait. Elle raconte ce qui a été demandé, ce qui s'est passé et ce qui a été fait ; ce n'est jamais un résumé global :\r\n- ne redis jamais ce qui avait été fait avant ce message, même si une réponse le rappelle ;\r\n- commence par 1 ou 2 phrases courtes : ce que l'utilisateur a demandé (avec ses mots), puis ce qui en est sorti ; si son message pose une question, réponds-y d'abord ;\r\n- pas de récapitulatif en « d'abord… puis… enfin… », pas de « Réponse 1 » ni de numéro de réponse : les étapes racontent le détail ;\r\n- puis une partie « ## Étape N · titre court » par grand sujet, dans l'ordre (regroupe ce qui va ensemble, 8 étapes au plus) : une phrase qui dit à quoi il a servi, puis une puce courte (20 mots au plus) par chose faite, avec les vrais chiffres et les vrais noms ;\r\n- puis, seulement s'il y en a, « ## Ce qui n'a pas marché » : ce qui a échoué ou reste bloqué à la fin (pas ce qui a été réparé ensuite) ;\r\n- puis, seulement s'il y en a, « ## À vérifier de ton côté » : ce que l'utilisateur doit encore essayer ou faire, 5 puces au plus ;\r\n- puis « ## Vérification » : une ligne par chose demandée dans les messages reçus ici (avec ses mots) : « - ✓ … → où c'est fait (étape N) », « - ◐ … → ce qui manque » ou « - ✗ … → pourquoi ce n'est pas fait » ;\r\n- finis par les lignes « Résultat : … » des réponses qui donnent un chemin ou une adresse, recopiées telles quelles, sans doublon (pas celles qui disent que rien n'a été créé).\r\nUne chose refaite ou corrigée plus tard ne compte qu'une fois, dans son état final. Ne parle jamais de parties, de sous-tâches, de petites tâches, de séances, d'agents ni d'orchestrateur.\r\nTutoie l'utilisateur, en phrases simples et courtes. Laisse de côté les skills utilisés, les marques entre << >>, les tableaux et les détails techniques inutiles. N'invente rien.\r\nRéponds seulement par la réponse, en Markdown simple.";
    public const string Modele = "anthropic/claude-sonnet-5.5";
    /// <summary>
    /// Limits how many of the latest turn entries BuildPrompt sends and TurnKey sums the lengths
    /// of; with 20 entries, only the last 15 count.
    /// </summary>
    public const int Maximum = 15;
    /// <summary>
    /// Settable at run time and passed straight through to GenerateAsync in SummarizeAsync.
    /// </summary>
    public static int Reflexion { get; set; } = 1024;

    /// <summary>
    /// Returns the entries sorted by time. Only the group entries have aRelire set to true. etats
    /// must hold every member of every group, or the indexer throws KeyNotFoundException.
    /// </summary>
    public static System.Collections.Generic.List<(System.DateTimeOffset aLe, string texte, string origine, bool aRelire)>
        BuildTurns(global::Domain.Config2 racine,
            System.Collections.Generic.List<System.Collections.Generic.List<global::Domain.Config2>> groupes,
            System.Collections.Generic.IReadOnlyDictionary<global::Domain.Config2, global::Domain.TaskSummary.TaskState> etats)
    {
        // numero increases inside the select, so the origins number only the kept exchanges in
        // enumeration order. For example, if three exchanges are sent and the second has a blank
        // report, the origins end in #0 and #1.
        int numero = 0;
        var rendus = (from echange in racine.Echanges
                      where echange.EnvoyeLe.HasValue && !string.IsNullOrWhiteSpace(echange.CompteRenduAvant)
                      select (aLe: echange.EnvoyeLe!.Value, texte: echange.CompteRenduAvant, origine: global::Resources.StringResources.bAf() + racine.Id + "#" + (numero++),
                       aRelire: false)).ToList();
        // The root's own result is added only when it is non-empty and has no error. With no FinLe
        // it is dated now, so it sorts last.
        if (racine is { Resultat.Length: > 0 } and { Erreur: null } complete)
            rendus.Add((complete.FinLe ?? System.DateTimeOffset.Now, complete.Resultat, global::Resources.StringResources.bAf() + complete.Id + " · terminée", false));
        // A group enters once at least one member has finished or failed. Its date is the maximum
        // over its members of FinLe, falling back to DebutLe and then to CreeeLe.
        rendus.AddRange(groupes.Where(g => g.Any(ex => etats[ex].Fini || etats[ex].Echec))
            .Select(g => (g.Max(ex => ex.FinLe ?? ex.DebutLe ?? ex.CreeeLe), SessionReport.BuildResumeText(racine, g, etats),
                global::Resources.StringResources.bAf() + g[0].Id + global::Resources.StringResources.bAg(), true)));
        // List.Sort is not stable, so entries with equal times may swap places.
        rendus.Sort((a, b) => a.aLe.CompareTo(b.aLe));
        return rendus;
    }

    // Le début du tour en cours : on remonte les messages écrits pendant qu'une équipe travaillait,
    // jusqu'au message qui a lancé ces équipes.
    private static System.DateTimeOffset FindTurnStart(global::Domain.Config2 racine, System.Collections.Generic.List<System.Collections.Generic.List<global::Domain.Config2>> equipes)
    {
        // Only user-written exchanges that have been sent are used, oldest first. The walk below
        // starts from the newest one.
        var ecrits = racine.Echanges.Where(e => e.EnvoyeLe.HasValue && !e.Auto).OrderBy(e => e.EnvoyeLe).ToList();
        int i = ecrits.Count - 1;
        while (i >= 0)
        {
            var ecrit = ecrits[i].Timestamp;
            // Finds the groups that were running when message i was written. A group with no FinLe
            // counts as still running.
            var depart = equipes.Where(g => g.Min(ex => ex.CreeeLe) < ecrit && g.Max(ex => ex.FinLe ?? System.DateTimeOffset.MaxValue) > ecrit).ToList();
            // No team was busy when message i was written, so that message opens the turn.
            if (depart.Count == 0) break;
            var debut = depart.Min(g => g.Min(ex => ex.CreeeLe));
            // Looks for the latest written message in the two minutes before the busy teams
            // started, which is taken as the message that launched them.
            int parent = ecrits.FindLastIndex(e => e.Timestamp <= debut && e.Timestamp >= debut.AddMinutes(-2));
            // With no launching message, if the teams started within two minutes of the root's
            // creation, the root's own request launched them. i becomes -1 and the turn covers the
            // whole conversation.
            if (parent < 0 && debut <= racine.CreeeLe.AddMinutes(2)) { i = -1; break; }
            // Stops when no earlier message exists, so the loop always moves backwards and ends.
            // For example, with messages at 10:00 and 10:30 and a team running 10:01–11:00, the
            // start is 10:00.
            if (parent < 0 || parent >= i) break;
            i = parent;
        }
        // MinValue means the turn starts at the beginning, and BuildPrompt then includes the
        // root's original request.
        var debutTour = i < 0 ? System.DateTimeOffset.MinValue : ecrits[i].EnvoyeLe!.Value;
        // Groups that started after debutTour with no nearby user message and not right after the
        // root's creation were launched without a typed message. The latest such start becomes the
        // turn start.
        var marques = equipes.Select(g => g.Min(ex => ex.CreeeLe))
            .Where(d => d > debutTour && d > racine.CreeeLe.AddMinutes(2) && !HasManualMessageNear(racine, d)).ToList();
        // One tick is subtracted so that FilterNewTurns' strict comparison still keeps an entry
        // dated exactly at that start.
        return marques.Count > 0 ? marques.Max().AddTicks(-1) : debutTour;
    }

    /// <summary>
    /// Looks for a user-written exchange in the window from two minutes before to five seconds
    /// after depart.
    /// </summary>
    private static bool HasManualMessageNear(global::Domain.Config2 racine, System.DateTimeOffset depart) =>
        racine.Echanges.Any(e => !e.Auto && e.Timestamp <= depart.AddSeconds(5) && e.Timestamp >= depart.AddMinutes(-2));

    /// <summary>
    /// For groups launched after debut without a nearby user message, each task's extracted
    /// instruction is dated at its group's start. Empty instructions are dropped, duplicates of the
    /// same text keep only the first, and the result is ordered by time.
    /// </summary>
    private static System.Collections.Generic.List<(System.DateTimeOffset le, string message)>
        CollectGroupInstructions(global::Domain.Config2 racine, System.Collections.Generic.List<System.Collections.Generic.List<global::Domain.Config2>> equipes,
            System.DateTimeOffset debut) =>
        [.. (from groupe in equipes
             where groupe.Min(g => g.CreeeLe) > debut && !HasManualMessageNear(racine, groupe.Min(g => g.CreeeLe))
             from tache in groupe
             select (le: groupe.Min(g => g.CreeeLe), message: global::Domain.TaskSummary.ExtractInstruction(tache)))
                  .Where(m => m.message.Length > 0)
                  .DistinctBy(m => m.message)
                  .OrderBy(m => m.le)];

    // Les réponses reçues depuis le début du tour en cours.
    public static System.Collections.Generic.List<(System.DateTimeOffset aLe, string texte, string origine, bool aRelire)>
        FilterNewTurns(global::Domain.Config2 racine, System.Collections.Generic.List<System.Collections.Generic.List<global::Domain.Config2>> groupes,
            System.Collections.Generic.List<(System.DateTimeOffset aLe, string texte, string origine, bool aRelire)> rendus)
    {
        // Computes the same start that SummarizeAsync recomputes for BuildPrompt. Entries at
        // exactly debut are excluded.
        var debut = FindTurnStart(racine, groupes);
        return [.. rendus.Where(r => r.aLe > debut)];
    }

    /// <summary>
    /// For example, root 7 with 18 entries whose last 15 hold 9000 characters gives "r7:18:9000". A
    /// new entry or a change in text length changes the key; an edit that keeps the same length
    /// does not.
    /// </summary>
    private static string TurnKey(global::Domain.Config2 racine, System.Collections.Generic.List<(System.DateTimeOffset aLe, string texte, string origine, bool aRelire)> tour) =>
        "r" + racine.Id + ":" + tour.Count + ":" + tour.TakeLast(Maximum).Sum(r => r.texte.Length);

    // Le résumé de ce tour, d'un appel précédent du même service ; null s'il n'y en a pas encore.
    public static string? FindExistingSummary(global::Domain.Config2 racine, System.Collections.Generic.List<(System.DateTimeOffset aLe, string texte, string origine, bool aRelire)> tour) =>
        tour.Count > 1 && racine.ResumesEquipe.TryGetValue(TurnKey(racine, tour), out var vu) && vu.Length > 0 ? vu : null;

    // Le service a-t-il quelque chose à résumer pour ce tour ?
    public static bool ShouldSummarize(global::Domain.Config2 racine, System.Collections.Generic.List<global::Domain.Config2> groupe,
        System.Collections.Generic.List<(System.DateTimeOffset aLe, string texte, string origine, bool aRelire)> tour) =>
        global::App.Planning.ModuleRegistry.IsModuleAllowed(global::Resources.StringResources.BJi()) && tour.Count > 1 && !racine.ResumesEquipe.ContainsKey(TurnKey(racine, tour))
        && ((System.DateTimeOffset?[])[.. groupe.Select(g => g.FinLe), racine.FinLe]).Max() > System.DateTimeOffset.Now.AddMinutes(-5);

    /// <summary>
    /// Also used for the ShouldSummarize check: the turn needs more than one entry and no stored
    /// key, and its latest FinLe among teams and root must fall within the last five minutes. Max
    /// ignores nulls, and if every FinLe is null the comparison is false.
    /// </summary>
    public static bool NeedsSummary(global::App.Planning.TaskOrchestrator orchestrateur, global::Domain.Project projet, global::Domain.Config2 racine)
    {
        if (racine.Separees.Count == 0 || !global::App.Planning.ModuleRegistry.IsModuleAllowed(global::Resources.StringResources.BJi())) return false;
        var equipes = global::App.Planning.TaskOrchestrator.GetSeparatedTasks(projet, racine);
        if (equipes.Count == 0 || !IsTeamIdle(orchestrateur, racine, equipes)) return false;
        var etats = equipes.ToDictionary(g => g, g => global::Domain.TaskSummary.BuildTaskState(orchestrateur, projet, g));
        // A paused team counts as settled here, so it does not block the check.
        if (!equipes.All(g => etats[g].Fini || etats[g].Echec || etats[g].Pause)) return false;
        var groupes = global::Domain.TaskSummary.GroupByTimeWindow(equipes);
        // Returns true at once when any group is not skipped by SessionReport.ShouldSkipResume,
        // before any turn or key is computed.
        if (!groupes.All(g => SessionReport.ShouldSkipResume(racine, g, etats))) return true;
        return ShouldSummarize(racine, equipes, FilterNewTurns(racine, groupes, BuildTurns(racine, groupes, etats)));
    }

    // Le résumé déjà écrit pour le tour en cours ; null s'il n'y en a pas.
    public static string? GenerateSummary(global::App.Planning.TaskOrchestrator orchestrateur, global::Domain.Project projet, global::Domain.Config2 racine)
    {
        // Checks neither idleness nor the module. The lookup succeeds only while the recomputed
        // key still matches the stored one, so any new entry in the turn hides the digest.
        if (racine.Separees.Count == 0) return null;
        var equipes = global::App.Planning.TaskOrchestrator.GetSeparatedTasks(projet, racine);
        if (equipes.Count == 0) return null;
        var etats = equipes.ToDictionary(g => g, g => global::Domain.TaskSummary.BuildTaskState(orchestrateur, projet, g));
        var groupes = global::Domain.TaskSummary.GroupByTimeWindow(equipes);
        return FindExistingSummary(racine, FilterNewTurns(racine, groupes, BuildTurns(racine, groupes, etats)));
    }

    // Les conversations des quatorze derniers jours dont les équipes sont au repos mais dont le tour
    // n'a pas encore de résumé.
    public static System.Collections.Generic.List<(global::Domain.Project projet, global::Domain.Config2 racine)>
        FindPendingTasks(System.Collections.Generic.IEnumerable<global::Domain.Project> projets, global::App.Planning.TaskOrchestrator orchestrateur)
    {
        var a_faire = new System.Collections.Generic.List<(global::Domain.Project, global::Domain.Config2)>();
        // Returns an empty list when the module is not allowed.
        if (!global::App.Planning.ModuleRegistry.IsModuleAllowed(global::Resources.StringResources.BJi())) return a_faire;
        var limite = System.DateTimeOffset.Now.AddDays(-14);
        foreach (var projet in projets)
            foreach (var racine in projet.Taches.Where(t => t.Separees.Count > 0))
            {
                var equipes = global::App.Planning.TaskOrchestrator.GetSeparatedTasks(projet, racine);
                if (equipes.Count == 0 || !IsTeamIdle(orchestrateur, racine, equipes)) continue;
                // Max skips null FinLe values. If every value is null, dernier is null and the
                // root is skipped below.
                var dernier = equipes.Select(g => g.FinLe).Append(racine.FinLe).Max();
                if (dernier is null || dernier < limite) continue;
                var groupes = global::Domain.TaskSummary.GroupByTimeWindow(equipes);
                var etats = equipes.ToDictionary(g => g, g => global::Domain.TaskSummary.BuildTaskState(orchestrateur, projet, g));
                // Only roots whose groups are all skipped by ShouldSkipResume go on, which is the
                // reverse of NeedsSummary's early true.
                if (!groupes.All(g => SessionReport.ShouldSkipResume(racine, g, etats))) continue;
                var tour = FilterNewTurns(racine, groupes, BuildTurns(racine, groupes, etats));
                // Uses the same turn rule as ShouldSummarize, but with the 14-day limit instead of
                // the five-minute one.
                if (tour.Count > 1 && !racine.ResumesEquipe.ContainsKey(TurnKey(racine, tour))) a_faire.Add((projet, racine));
            }
        return a_faire;
    }

    /// <summary>
    /// The first argument must not be running, must have no sorted messages and no task-time
    /// description, and must have no unsent exchange. Every team in groupe must also be neither
    /// running nor awaiting a run.
    /// </summary>
    private static bool IsTeamIdle(global::App.Planning.TaskOrchestrator orchestrateur, global::Domain.Config2 equipe, System.Collections.Generic.List<global::Domain.Config2> groupe) =>
        !orchestrateur.IsRunning(equipe) && orchestrateur.GetSortedMessages(equipe).Count == 0 && orchestrateur.DescribeTaskTime(equipe) is null
        && !equipe.Echanges.Any(e => !e.EnvoyeLe.HasValue)
        && groupe.All(g => !orchestrateur.IsRunning(g) && !global::Domain.TaskSummary.IsAwaitingRun(orchestrateur, g));

    public static async System.Threading.Tasks.Task SummarizeAsync(global::App.Drawing.AppSettings config, global::App.Planning.TaskOrchestrator orchestrateur, global::Domain.Project projet, global::Domain.Config2 racine)
    {
        var equipes = global::App.Planning.TaskOrchestrator.GetSeparatedTasks(projet, racine);
        var etats = equipes.ToDictionary(g => g, g => global::Domain.TaskSummary.BuildTaskState(orchestrateur, projet, g));
        var groupes = global::Domain.TaskSummary.GroupByTimeWindow(equipes);
        var debut = FindTurnStart(racine, groupes);
        var tour = FilterNewTurns(racine, groupes, BuildTurns(racine, groupes, etats));
        // The key is taken before the call so it can be compared with a fresh one when the call
        // returns.
        var empreinte = TurnKey(racine, tour);
        string texte;
        try
        {
            texte = (await global::Animation.ContextResolver.GenerateAsync(config, Consigne, BuildPrompt(projet, racine, groupes, tour, debut), 4000,
                projet, "Claude Opus 4.8 (actif)", false, Reflexion, null, true)).Trim();
            // Trims backticks from both ends and then whitespace. A language tag written after an
            // opening fence stays in the text.
            if (texte.StartsWith("```", StringComparison.Ordinal)) texte = texte.Trim('`').Trim();
            // Removes the first eight characters when the text begins with the resource string
            // CDh, matched ignoring case.
            if (texte.StartsWith(global::Resources.StringResources.CDh(), StringComparison.OrdinalIgnoreCase)) texte = texte[8..].Trim();
            // An answer under 20 characters is turned into an exception so the catch below handles
            // it like a failed call.
            if (texte.Length < 20) throw new System.InvalidOperationException("réponse trop courte");
        }
        catch (System.Exception e) when (e is HttpRequestException or System.Threading.Tasks.TaskCanceledException or System.InvalidOperationException or System.Text.Json.JsonException or System.IO.IOException or System.ComponentModel.Win32Exception)
        {
            // Only the listed exception types are caught; any other exception propagates. The
            // fallback text is stored like a digest, so this turn's key is not picked up again.
            global::App.Planning.ErrorReporter.Report(e, true);
            texte = global::Resources.StringResources.GetString138();
        }
        // On relit les équipes au retour : une équipe a pu repartir pendant que le service travaillait.
        var relues = global::App.Planning.TaskOrchestrator.GetSeparatedTasks(projet, racine);
        var etats_relus = relues.ToDictionary(g => g, g => global::Domain.TaskSummary.BuildTaskState(orchestrateur, projet, g));
        var groupes_relus = global::Domain.TaskSummary.GroupByTimeWindow(relues);
        // If an entry was added or changed during the call, the key differs and nothing is stored.
        // The next check then sees the new key missing.
        if (TurnKey(racine, FilterNewTurns(racine, groupes_relus, BuildTurns(racine, groupes_relus, etats_relus))) != empreinte) return;
        // ToList copies the keys first, because removing entries while enumerating the dictionary
        // would throw. The colon in the prefix keeps root 7 from matching root 70.
        foreach (var vieille in racine.ResumesEquipe.Keys.Where(cle => cle.StartsWith("r" + racine.Id + ":", StringComparison.Ordinal)).ToList())
            racine.ResumesEquipe.Remove(vieille); // l'ancien résumé ne sert plus rien, place pour un seul
        racine.ResumesEquipe[empreinte] = texte;
    }

    // Ce qu'on envoie au service : la demande ou les messages du tour, puis les réponses reçues.
    private static string BuildPrompt(global::Domain.Project projet, global::Domain.Config2 racine,
        System.Collections.Generic.List<System.Collections.Generic.List<global::Domain.Config2>> groupes,
        System.Collections.Generic.List<(System.DateTimeOffset aLe, string texte, string origine, bool aRelire)> tour, System.DateTimeOffset debut)
    {
        // Only the last Maximum entries are sent, and their numbering restarts at 1.
        tour = [.. tour.TakeLast(Maximum)];
        var dialogue = new StringBuilder("Projet : " + projet.Nom + "\n");
        // The original request is included, truncated to 3000 characters, only when the turn spans
        // the whole conversation.
        if (debut == System.DateTimeOffset.MinValue)
            dialogue.Append("Demande de l'utilisateur : ").Append(global::App.Planning.TextFormatter.Truncate(global::Domain.TaskSummary.AppendSplitNote(racine.Consigne.Trim()), 3000)).Append('\n');
        // Takes every sent exchange from debut onward, whether user-written or not, plus the
        // instructions of groups launched without a message. These are merged by time and empty
        // texts are dropped.
        var messages = (from m in racine.Echanges
                        where m.EnvoyeLe.HasValue && m.EnvoyeLe >= debut
                        select (le: m.EnvoyeLe.Value, message: global::Domain.TaskSummary.AppendSplitNote(m.Message.Trim())))
                       .Concat(CollectGroupInstructions(racine, groupes, debut))
                       .OrderBy(m => m.le).Select(m => m.message).Where(m => m.Length > 0).ToList();
        if (messages.Count > 0)
        {
            dialogue.Append(debut == System.DateTimeOffset.MinValue ? "Les messages écrits depuis :\n" : "Ceux écrits depuis :\n");
            // 6000 characters are shared among the messages, with at least 400 each. Three
            // messages get 2000 each; twenty get 400 each.
            int budget = Math.Max(400, 6000 / messages.Count);
            for (int i = 0; i < messages.Count; i++)
                dialogue.Append("Message ").Append(i + 1).Append(" : ").Append(global::App.Planning.TextFormatter.Truncate(messages[i], budget)).Append('\n');
        }
        // Each reply gets 40000 characters split by count, clamped to 1200–6000. Four replies get
        // 6000 each, fifteen get 2666 each.
        int meme = Math.Clamp(40000 / tour.Count, 1200, 6000);
        // The last reply is flagged as possibly partial. The other labels end with the resource
        // string GetString138.
        for (int i = 0; i < tour.Count; i++)
            dialogue.Append("« Réponse ").Append(i + 1).Append(i == tour.Count - 1 ? " (la dernière reçue ici, peut-être seulement en partie) »" : global::Resources.StringResources.GetString138()).Append('\n')
                .Append(global::App.Planning.TextFormatter.Truncate(tour[i].texte.Trim(), meme)).Append('\n');
        return dialogue.ToString();
    }
}
