using System;
using System.Collections.Generic;
using System.Linq;

namespace AiSelection;

/// <summary>
/// Le compte rendu d'une demande traitée en plusieurs parts : soit rédigé par un second modèle à partir des
/// demandes et des comptes rendus des parts, soit composé sans IA à partir de l'état de chaque part.
/// </summary>
internal static class SessionReport
{
    private const string Consigne = "Plusieurs Claude Code ont fait en même temps, chacun une partie, une demande de l'utilisateur sur un de ses projets.\r\nTu reçois sa demande (parfois plusieurs messages : ce qu'il a ajouté pendant le travail fait partie de la même demande) et le compte rendu de chaque partie.\r\nÉcris UN SEUL compte rendu, ajouts compris, à la première personne (« j'ai … »), comme si un seul Claude avait tout fait (jamais un compte rendu par message). Il raconte ce qui a été demandé, ce qui s'est passé et ce qui a été fait ; ce n'est jamais un résumé global :\r\n- commence par 1 ou 2 phrases courtes : ce que l'utilisateur a demandé (avec ses mots), puis ce qui en est sorti ; pas de récapitulatif en « d'abord… puis… enfin… », les étapes racontent le détail ;\r\n- puis une partie « ## Étape N · titre court » par grand morceau du travail, dans l'ordre (regroupe ce qui va ensemble, 6 étapes au plus) : une phrase qui dit à quoi il a servi, puis une puce courte (20 mots au plus) par chose faite ;\r\n- puis, seulement s'il y en a, « ## Ce qui n'a pas marché » : une partie en échec, un test raté, ce qui reste bloqué ;\r\n- puis, seulement s'il y en a, « ## À vérifier de ton côté » : ce que l'utilisateur doit essayer ou faire lui-même, 4 puces au plus ;\r\n- puis « ## Vérification » : relis la demande de l'utilisateur (tous ses messages) et écris une ligne par chose qu'il a demandée (toutes, même les petites, avec ses mots) : « - ✓ ce qui était demandé → où c'est fait (étape N) », « - ◐ … → ce qui manque » ou « - ✗ … → pourquoi ce n'est pas fait », y compris ce dont aucune partie ne s'est occupée ;\r\n- finis par les lignes « Résultat : … » des comptes rendus, recopiées telles quelles, sans doublon.\r\nTutoie l'utilisateur, en phrases simples et courtes. Ne parle jamais de parties, de sous-tâches, de petites tâches, d'agents, de wagons ni d'orchestrateur, et ne renvoie jamais vers un autre compte rendu : tout ce qui compte est ici.\r\nLaisse de côté les phrases sur les skills utilisés, les marques entre << >>, les tableaux et les détails techniques inutiles (hash, noms de classes). N'invente rien.\r\nRéponds seulement par le compte rendu, en Markdown simple.";

    /// <summary>Le nom du rédacteur lancé pour chaque groupe, montré tant que son compte rendu n'est pas arrivé.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> redacteurs = new();

    /// <summary>La clé d'un groupe : sa première part, le nombre de parts et la longueur de leurs résultats et erreurs.</summary>
    private static string Cle(System.Collections.Generic.List<global::Domain.Config2> groupe)
    {
        var separateur = global::Resources.StringResources.GetString297();
        // The key changes as soon as any part's result or error grows or shrinks, so a report
        // stored under an older key stops matching. For example, a first part with a given Id,
        // three parts, and results plus errors totalling 100 + 0 + 50 characters give that Id, 3
        // and 150, joined by the separator.
        return $"{groupe[0].Id}{separateur}{groupe.Count}{separateur}{groupe.Sum(t => (t.Resultat?.Length ?? 0) + (t.Erreur?.Length ?? 0))}";
    }

    /// <summary>Vrai quand aucune part n'attend encore de tourner et que chacune a un résultat, a échoué, a été arrêtée ou est finie.</summary>
    private static bool ToutesReglees(global::App.Planning.TaskOrchestrator orchestrateur, System.Collections.Generic.List<global::Domain.Config2> parentes)
    {
        return parentes.All(t =>
            !global::Domain.TaskSummary.IsAwaitingRun(orchestrateur, t)
            && (!string.IsNullOrEmpty(t.Resultat) || t.Statut is JobState.Echec or JobState.Arretee || t.Finie));
    }

    /// <summary>
    /// Le résumé d'une mission composée : le compte rendu rédigé s'il existe, le détail des parts inséré avant
    /// sa première section ; sinon un message d'attente si la rédaction est sans doute en cours, ou le résumé sans IA.
    /// </summary>
    public static string BuildResumeText(global::Domain.Config2 racine, System.Collections.Generic.List<global::Domain.Config2> groupe, System.Collections.Generic.IReadOnlyDictionary<global::Domain.Config2, global::Domain.TaskSummary.TaskState> etats)
    {
        // A group with a single part that has a result simply shows that result. An empty result
        // falls through to the other cases.
        if (groupe.Count == 1 && groupe[0].Resultat is { Length: > 0 } seul)
            return seul;
        // The lookup uses the current key, so a report written for an earlier state of the group
        // is not found here. The code then falls back to the waiting message or the plain summary.
        if (racine.ResumesEquipe.TryGetValue(Cle(groupe), out var redige))
        {
            // A written report that matches this pattern is returned as it stands, without the
            // part-by-part detail inserted.
            if (System.Text.RegularExpressions.Regex.IsMatch(redige, global::Resources.StringResources.EchoedInstructionPattern(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
                return redige;
            var finLigne = global::Resources.StringResources.GetString242();
            var blanc = global::Resources.StringResources.GetString274();
            var lignes = redige.ReplaceLineEndings(finLigne).Split('\n').ToList();
            // The index of the first line that starts a section. The detail block goes just before
            // it, so the opening sentences stay on top. With -1, the detail is appended at the
            // end.
            var noms = lignes.FindIndex(l => System.Text.RegularExpressions.Regex.IsMatch(l.Trim(), global::Resources.StringResources.SectionStartPattern(), System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            var detail = Detaille(groupe, etats);
            if (noms >= 0)
                return string.Join(finLigne, lignes.Take(noms)).TrimEnd() + blanc + detail + blanc + string.Join(finLigne, lignes.Skip(noms));
            return redige.TrimEnd() + blanc + detail;
        }
        // A group that did not just finish gets the plain summary right away. Only a group that
        // recently settled shows the waiting message.
        if (!EnSerie(etats, groupe))
            return Platte(groupe, etats);
        // The name shown is the one stored when the writer was launched. Without one, the default
        // name is used.
        return string.Format(
            global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.PendingRedactorFormat()),
            redacteurs.TryGetValue(Cle(groupe), out var dernierNom) ? dernierNom : global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.DefaultRedactorName()));
    }

    /// <summary>Vrai quand le texte affiché n'a pas à attendre de compte rendu : part unique, compte rendu déjà là, ou groupe qui n'est pas tout juste terminé.</summary>
    public static bool ShouldSkipResume(
        global::Domain.Config2 racine,
        System.Collections.Generic.List<global::Domain.Config2> groupe,
        System.Collections.Generic.IReadOnlyDictionary<global::Domain.Config2, global::Domain.TaskSummary.TaskState> etats)
    {
        // This must stay in step with the branches of BuildResumeText. Each condition here is one
        // of the cases where that method does not show the waiting message.
        return groupe.Count == 1 || racine.ResumesEquipe.ContainsKey(Cle(groupe)) || !EnSerie(etats, groupe);
    }

    /// <summary>Vrai quand le module est actif et que toutes les parts, finies, en échec ou en pause, se sont arrêtées il y a moins de cinq minutes : le compte rendu est sans doute en cours de rédaction.</summary>
    private static bool EnSerie(
        System.Collections.Generic.IReadOnlyDictionary<global::Domain.Config2, global::Domain.TaskSummary.TaskState> etats,
        System.Collections.Generic.List<global::Domain.Config2> groupe)
    {
        // Every part must have an entry in etats, or the indexer throws. A group of one part never
        // counts as in progress.
        if (!global::App.Planning.ModuleRegistry.IsModuleAllowed(global::Resources.StringResources.TeamResumeModuleKey()) || groupe.Count <= 1 || !groupe.All(t => etats[t].Fini || etats[t].Echec || etats[t].Pause))
            return false;
        // The latest end time in the group decides, and a part with no end time falls back to its
        // creation time. The group counts only within five minutes of that moment.
        return groupe.Max(e => e.FinLe ?? e.CreeeLe) > System.DateTimeOffset.Now.AddMinutes(-5);
    }

    /// <summary>Le détail du travail, une ligne par part avec son état ; pour une part finie, le numéro d'étape donné suit l'état.</summary>
    private static string Detaille(System.Collections.Generic.List<global::Domain.Config2> groupe, System.Collections.Generic.IReadOnlyDictionary<global::Domain.Config2, global::Domain.TaskSummary.TaskState> etats, System.Collections.Generic.IReadOnlyDictionary<global::Domain.Config2, int> etapes = null)
    {
        var espace = global::Resources.StringResources.GetString197();
        var finLigne = global::Resources.StringResources.GetString242();
        var separateur = global::Resources.StringResources.TitleStatusSeparator();
        var sb = new System.Text.StringBuilder(global::Resources.StringResources.DetailHeader());
        foreach (var tache in groupe)
        {
            // Line breaks in the title become spaces, so each part takes exactly one line.
            var sousDemande = global::App.Planning.TextFormatter.Truncate(global::Domain.TaskSummary.ShortTitle(tache).ReplaceLineEndings(espace), 140);
            // Only a strictly positive step number produces a marker. With no etapes dictionary,
            // as when BuildResumeText calls this, no part gets one.
            var marque = etapes?.GetValueOrDefault(tache) is > 0 and var numero
                ? $"{(global::Resources.StringResources.GetString262())}{(global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.StepWord()))}{espace}{numero}{(global::Resources.StringResources.StepMarkerEnd())}"
                : global::Resources.StringResources.GetString138();
            // The checks run in order: finished, then failed, then paused. A state that is none of
            // these is shown as running.
            sb.Append(etats[tache].Fini
                ? $"{(global::Resources.StringResources.DoneLinePrefix())}{sousDemande}{separateur}{(global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.GetString295()))}{marque}{finLigne}"
                : etats[tache].Echec
                ? $"{(global::Resources.StringResources.FailedLinePrefix())}{sousDemande}{separateur}{(global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.FailedWord()))}{(global::Resources.StringResources.GetString235())}{(global::App.Planning.TextFormatter.Truncate((tache.Erreur ?? global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.UnknownErrorText())).ReplaceLineEndings(espace), 120))}{finLigne}"
                : etats[tache].Pause
                ? $"{(global::Resources.StringResources.OtherLinePrefix())}{sousDemande}{separateur}{(global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.PausedWord()))}{finLigne}"
                : $"{(global::Resources.StringResources.OtherLinePrefix())}{sousDemande}{separateur}{(global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.RunningWord()))}{finLigne}");
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>Les groupes de moins de quatorze jours, tous réglés, qui n'ont pas encore de compte rendu.</summary>
    public static System.Collections.Generic.List<(global::Domain.Project, global::Domain.Config2, System.Collections.Generic.List<global::Domain.Config2>)> FindStaleGroups(
        System.Collections.Generic.IEnumerable<global::Domain.Project> projets,
        global::App.Planning.TaskOrchestrator orchestrateur)
    {
        // Groups whose latest end, or creation time, is older than fourteen days are never
        // reported as missing a report.
        var limite = System.DateTimeOffset.Now.AddDays(-14);
        var trouves = new System.Collections.Generic.List<(global::Domain.Project, global::Domain.Config2, System.Collections.Generic.List<global::Domain.Config2>)>();
        foreach (var projet in projets)
        {
            // Only roots that were split into more than one part can have a group report.
            foreach (var racine in projet.Taches.Where(t => t.Separees.Count > 1))
            {
                foreach (var groupe in global::Domain.TaskSummary.GroupByTimeWindow(global::App.Planning.TaskOrchestrator.GetSeparatedTasks(projet, racine)))
                {
                    // A group qualifies only if it has several parts, every part is settled, no
                    // report exists for its current key, and it ended inside the window.
                    if (groupe.Count > 1 && ToutesReglees(orchestrateur, groupe) && !racine.ResumesEquipe.ContainsKey(Cle(groupe))
                        && groupe.Max(t => t.FinLe ?? t.CreeeLe) > limite)
                        trouves.Add((projet, racine, groupe));
                }
            }
        }

        return trouves;
    }

    /// <summary>
    /// Lance le rédacteur une fois pour une mission en plusieurs parts et met son compte rendu en cache sur la
    /// racine (<c>ResumesEquipe</c>) ; sans IA, ou si l'appel échoue, c'est le résumé sans IA qui est posé.
    /// </summary>
    public static async System.Threading.Tasks.Task GenerateResumeAsync(global::App.Drawing.AppSettings config, global::App.Planning.TaskOrchestrator orchestrateur, global::Domain.Project projet, global::Domain.Config2 racine, System.Collections.Generic.List<global::Domain.Config2> groupe, bool ia)
    {
        var cle = Cle(groupe);
        // The states are captured before the possibly long call. The plain summary used on failure
        // therefore reflects the group as it was at the start.
        var etats = groupe.ToDictionary(t => t, t => global::Domain.TaskSummary.BuildTaskState(orchestrateur, projet, t));
        string redige;
        if (!ia)
            redige = Platte(groupe, etats);
        else
        {
            try
            {
                // The writer's name is recorded before the call, so the waiting message can show
                // it while the report is being written.
                redacteurs[cle] = global::Animation.ContextResolver.GetLabel(config, projet);
                var sortie = await global::Animation.ContextResolver.GenerateAsync(config, Consigne, Contexte(projet, groupe), 3000, projet, global::Resources.StringResources.RedactorProfileName(), false, 0, null, true);
                redige = Extrait(sortie);
                // A reply under 20 characters is treated as a failure. The catch below turns it
                // into the plain summary.
                if (redige.Length < 20) throw new System.InvalidOperationException(global::Resources.StringResources.TooShortMessage());
            }
            catch (Exception e) when (e is System.Net.Http.HttpRequestException or System.Threading.Tasks.TaskCanceledException or System.InvalidOperationException or System.Text.Json.JsonException or System.IO.IOException or System.ComponentModel.Win32Exception)
            {
                // Only the listed exception types fall back to the plain summary. Any other
                // exception leaves the cache untouched and propagates to the caller.
                global::App.Planning.ErrorReporter.Report(e, true);
                redige = Platte(groupe, etats);
            }
        }
        // Si le groupe a changé pendant la rédaction, ce compte rendu ne lui correspond plus.
        if (Cle(groupe) == cle)
        {
            // Les comptes rendus des états antérieurs du même groupe sont retirés.
            foreach (var obsolete in racine.ResumesEquipe.Keys.Where(k => k.StartsWith(groupe[0].Id + global::Resources.StringResources.GetString297(), System.StringComparison.Ordinal)).ToList())
                racine.ResumesEquipe.Remove(obsolete);
            // The report is stored only when the key still matches, after older entries for the
            // same first part have been removed.
            racine.ResumesEquipe[cle] = redige;
        }
    }

    /// <summary>Ce que l'IA reçoit : le projet, la ou les demandes, puis chaque part avec son titre, son échec éventuel et son compte rendu.</summary>
    private static string Contexte(global::Domain.Project projet, System.Collections.Generic.List<global::Domain.Config2> groupe)
    {
        const int plafond = 30_000;
        // Each part's report gets an equal share of 30,000 characters, held between 1,500 and
        // 6,000. With 3 parts, 10,000 is capped at 6,000. With 40 parts, 750 is raised to 1,500,
        // so the total can exceed the ceiling once there are more than 20 parts.
        var partPar = Math.Clamp(plafond / groupe.Count, 1_500, 6_000);
        // Identical instructions across parts are sent only once, and empty ones are dropped.
        var demandes = groupe.Select(global::Domain.TaskSummary.ExtractInstruction).Distinct().Where(d => d != global::Resources.StringResources.GetString138()).ToList();
        var finLigne = global::Resources.StringResources.GetString242();

        var sb = new System.Text.StringBuilder(global::Resources.StringResources.GetString309() + projet.Nom + global::Resources.StringResources.GetString274());
        // With zero or one distinct instruction, a single message of up to 3,000 characters is
        // sent. With none, that message is empty.
        if (demandes.Count <= 1)
            sb.Append($"{(global::Resources.StringResources.SingleMessageIntro())}{(global::App.Planning.TextFormatter.Truncate(demandes.FirstOrDefault() ?? global::Resources.StringResources.GetString138(), 3000))}{finLigne}");
        else
        {
            sb.Append(global::Resources.StringResources.MultipleMessagesIntro());
            // The messages share 4,000 characters, with at least 800 each. Two messages get 2,000
            // each. Ten messages get 800 each, which brings the total to 8,000.
            var partDemande = Math.Max(800, 4000 / demandes.Count);
            for (var i = 0; i < demandes.Count; i++) sb.Append($"{(global::Resources.StringResources.RequestItemPrefix())}{i + 1}{(global::Resources.StringResources.GetString235())}{(global::App.Planning.TextFormatter.Truncate(demandes[i], partDemande))}{finLigne}");
        }

        for (var i = 0; i < groupe.Count; i++)
        {
            var tache = groupe[i];
            sb.Append($"{(global::Resources.StringResources.PartHeaderPrefix())}{i + 1}{(global::Resources.StringResources.GetString235())}{(global::Domain.TaskSummary.ShortTitle(tache))}{finLigne}");
            // Failure here is read from the part's own status, not from the computed state used
            // elsewhere in this class.
            if (tache.Statut == JobState.Echec) sb.Append($"{(global::Resources.StringResources.PartFailedIntro())}{(global::App.Planning.TextFormatter.Truncate((tache.Erreur ?? global::Resources.StringResources.GetString138()).Trim(), 600))}{(global::Resources.StringResources.PartFailedEnd())}");
            if (tache.Resultat is { Length: > 0 } compte_rendu)
                sb.Append(global::App.Planning.TextFormatter.Truncate(compte_rendu.Trim(), partPar)).Append('\n');
        }

        return sb.ToString();
    }

    private static string Extrait(string brut)
    {
        var texte = brut.Trim();
        // On retire une clôture de formatage éventuelle autour de la réponse.
        var bloc = System.Text.RegularExpressions.Regex.Match(texte, global::Resources.StringResources.CodeFencePattern(), System.Text.RegularExpressions.RegexOptions.Singleline);
        // Only the content of the first capture group is kept. A reply with no matching fence is
        // used whole.
        if (bloc.Success) texte = bloc.Groups[1].Value.Trim();
        return texte;
    }

    /// <summary>
    /// Le résumé posé à la place d'une synthèse IA : la phrase de synthèse, les parts finies numérotées avec leur
    /// résultat, les échecs, ce qui attend l'utilisateur, le détail des parts et les fichiers touchés.
    /// </summary>
    private static string Platte(System.Collections.Generic.List<global::Domain.Config2> groupe, System.Collections.Generic.IReadOnlyDictionary<global::Domain.Config2, global::Domain.TaskSummary.TaskState> etats)
    {
        var points = global::Domain.TaskSummary.BuildSummary(groupe, etats);
        var espace = global::Resources.StringResources.GetString197();
        var finLigne = global::Resources.StringResources.GetString242();
        var puce = global::Resources.StringResources.GetString288();
        var entete = global::Resources.StringResources.SectionHeaderPrefix();
        // Leading check marks and spaces are stripped from the summary sentence before the closing
        // text is added.
        var sb = new System.Text.StringBuilder(points.Phrase.TrimStart('✓', ' ') + global::Resources.StringResources.PhraseEnd());
        var etapes = new Dictionary<global::Domain.Config2, int>();
        foreach (var tache in groupe.Where(t => etats[t].Fini))
        {
            // Steps are numbered 1, 2, 3 and so on, in group order, among finished parts only.
            // Detaille reuses these numbers, so its markers match the step headers above.
            etapes[tache] = etapes.Count + 1;
            sb.Append($"{entete}{(global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.StepHeaderWord()))}{espace}{etapes[tache]}{(global::Resources.StringResources.GetString314())}{(global::App.Planning.TextFormatter.Truncate(global::Domain.TaskSummary.ShortTitle(tache).ReplaceLineEndings(espace), 70))}{finLigne}");
            // A finished part with an empty result summary gets its header with no bullet under
            // it.
            var sousDemande = global::Domain.TaskSummary.ResultSummary(tache);
            if (sousDemande is { Length: > 0 }) sb.Append($"{puce}{sousDemande}{finLigne}");
        }

        var echecs = groupe.Where(t => etats[t].Echec).ToList();
        if (echecs.Count > 0)
            sb.Append($"{entete}{(global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.FailuresHeader()))}{finLigne}")
              .Append(string.Concat(echecs.Select(t => $"{puce}{(global::App.Planning.TextFormatter.Truncate(global::Domain.TaskSummary.ShortTitle(t), 120))}{(global::Resources.StringResources.GetString235())}{(global::App.Planning.TextFormatter.Truncate((t.Erreur ?? global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.UnknownErrorText())).ReplaceLineEndings(espace), 160))}{finLigne}")));

        if (points.PourToi.Count > 0)
            sb.Append($"{entete}{(global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.ForYouHeader()))}{finLigne}")
              .Append(string.Concat(points.PourToi.Select(p => puce + p + finLigne)));

        // Unlike in BuildResumeText, the step numbers are passed in here, so finished parts in the
        // detail block point to their step.
        sb.Append('\n').Append(Detaille(groupe, etats, etapes)).Append('\n');
        // File lines are gathered from every part's result, trimmed, matched by ordinal prefix and
        // deduplicated. A file that several parts touched therefore appears once.
        var fichiers = groupe
            .SelectMany(t => (t.Resultat ?? global::Resources.StringResources.GetString138()).ReplaceLineEndings(finLigne).Split('\n'))
            .Select(f => f.Trim())
            .Where(f => f.StartsWith(global::Resources.StringResources.ModifiedFilePrefix(), System.StringComparison.Ordinal) || f.StartsWith(global::Resources.StringResources.ExtraFilesPrefix(), System.StringComparison.Ordinal))
            .Distinct()
            .ToList();
        if (fichiers.Count > 0) sb.Append('\n').Append(string.Join(finLigne, fichiers));
        return sb.ToString().Trim();
    }
}
