using System.Drawing;
using System.Text.RegularExpressions;
using AiSelection;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Domain;

/// <summary>Le socle immuable de l'écran « Mes projets » : tout ce qui entoure une tâche — son état (en cours, qui attend, bloquée en clair, refusée), l'histoire de tous les passages d'un brief, les sujets des batches, ce que disent l'échanges et ce dont elle doit encore se souvenir. Pur calcul : aucune image.</summary>
internal static partial class TaskSummary
{
    /// <summary>Le début de la note qu'ajoute l'orchestrateur quand il découpe un brief en sous-tâches.</summary>
    private const string DebutNote = "\n\n⇉ L'orchestrateur a découpé ";

    /// <summary>Le préfixe du corps des tâches qu'il écrit ainsi (« Le message complet de l'utilisateur, pour le contexte seulement : »).</summary>
    private const string DebutMessage = "Le message complet de l'utilisateur, pour le contexte seulement :";

    /// <summary>Le nombre de tâches annoncé dans la note de découpage.</summary>
    private static Regex SplitCountRegex() => splitCountRegexCache ??= new Regex(@"en (\d+) tâches");
    private static Regex? splitCountRegexCache;

    /// <summary>La consigne personnelle donnée dans la note de découpage.</summary>
    private static Regex PersonalInstructionRegex() => personalInstructionRegexCache ??= new Regex(@"Ici, fais seulement : (.+)");
    private static Regex? personalInstructionRegexCache;

    /// <summary>Remplace la note de découpage de l'orchestrateur par un rappel court (nombre de tâches et consigne personnelle) ; sans note, le texte revient tel quel.</summary>
    public static string AppendSplitNote(string text)
    {
        string resultat;
        // Line endings are normalized before searching, so the index is valid in this string. The
        // rewritten result is built from it, not from the raw text.
        string normalized = text.ReplaceLineEndings(StringResources.GetString242());
        int noteIndex = normalized.IndexOf(StringResources.bcY(), StringComparison.Ordinal);
        // When there is no split note, the original text comes back unchanged, original line
        // endings included.
        if (noteIndex < 0)
        {
            resultat = text;
        }
        else
        {
            // The regexes only look at the text from two characters past the start of the note,
            // never at the brief before it.
            string note = normalized.Substring(noteIndex + 2);
            Match countMatch = SplitCountRegex().Match(note);
            // When the note gives no task count, the count falls back to a resource string instead
            // of failing. When it gives one, only the captured digits are kept, followed by a
            // separator.
            string count = countMatch is null || !countMatch.Success ? StringResources.GetString138() : countMatch.Groups[1].Value + StringResources.GetString197();
            Match instructionMatch = PersonalInstructionRegex().Match(note);
            // There are two reminder forms. Only when a personal instruction is found does it get
            // a different lead-in, with the captured instruction appended and trimmed.
            string value = ((instructionMatch is null || !instructionMatch.Success) ? $"{StringResources.awG()}{Translator.Translate(StringResources.bcy())}{StringResources.GetString197()}{count}{Translator.Translate(StringResources.bcZ())}" : $"{StringResources.awG()}{Translator.Translate(StringResources.bcz())}{StringResources.GetString197()}{count}{Translator.Translate(StringResources.bcZ())}{StringResources.GetString314()}{Translator.Translate(StringResources.BcW())}{StringResources.GetString235()}{instructionMatch.Groups[1].Value.Trim()}");
            // Everything before the note is kept with its trailing whitespace trimmed. The whole
            // note, including anything after it, is replaced by the short reminder.
            resultat = normalized.Substring(0, noteIndex).TrimEnd() + StringResources.GetString274() + value;
        }

        return resultat;
    }

    /// <summary>La demande d'une tâche : le message de l'utilisateur quand la consigne le cite, sinon la consigne sans la note de découpage.</summary>
    public static string ExtractInstruction(Config2 task)
    {
        // A quoted user message takes priority over the instruction text whenever the marker is
        // present and non-empty.
        string message = LastMarkerText(task);
        if (message != null)
        {
            return message;
        }

        string consigne = task.Consigne.ReplaceLineEndings(StringResources.GetString242());
        int noteIndex = consigne.IndexOf(StringResources.bcY(), StringComparison.Ordinal);
        // The split note and everything after it are dropped. A consigne that starts with the note
        // yields an empty string, not null.
        return (((noteIndex < 0) ? consigne : consigne.Substring(0, noteIndex)).Trim());
    }

    /// <summary>La consigne sans la note de découpage, ramenée sur une ligne et raccourcie.</summary>
    public static string ShortTitle(Config2 task)
    {
        string consigne = task.Consigne.ReplaceLineEndings(StringResources.GetString242());
        int noteIndex = consigne.IndexOf(StringResources.bcY(), StringComparison.Ordinal);
        // The pattern replacement flattens the text onto one line before it is capped at 260
        // characters.
        return TextFormatter.Truncate(Regex.Replace((((noteIndex < 0) ? consigne : consigne.Substring(0, noteIndex)).Trim()), StringResources.hh(), StringResources.GetString197()), 260);
    }

    /// <summary>Un titre court : la première ligne qui suit le marqueur de corps quand elle est assez longue, sinon la consigne raccourcie.</summary>
    public static string TaskTitle(Config2 task)
    {
        // The body marker is searched in the raw consigne, not the normalized one, so the index
        // and the substring below come from the same string.
        int bodyIndex = task.Consigne.IndexOf(StringResources.GetString129(), StringComparison.Ordinal);
        if (bodyIndex >= 0)
        {
            string firstLine = task.Consigne.Substring(bodyIndex + StringResources.GetString129().Length).ReplaceLineEndings(StringResources.GetString242()).Split('\n')[0];
            // A first line with fewer than 8 non-blank characters is too thin for a title, so it
            // falls back to the short title.
            if (firstLine.Trim().Length >= 8)
            {
                return TextFormatter.Truncate(firstLine, 30);
            }
        }

        // Both title paths are capped at the same 30-character width.
        return TextFormatter.Truncate(ShortTitle(task), 30);
    }

    /// <summary>Le texte qui suit le dernier marqueur de message dans la consigne, sans ses guillemets. Null quand la consigne n'a pas ce marqueur ou que le texte est vide.</summary>
    public static string LastMarkerText(Config2 task)
    {
        string consigne = task.Consigne.ReplaceLineEndings(StringResources.GetString242());
        // LastIndexOf means the last marker wins when a consigne cites several messages.
        int markerIndex = consigne.LastIndexOf(StringResources.bDA(), StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return null;
        }

        string text = consigne.Substring(markerIndex + StringResources.bDA().Length).Trim();
        // At most one opening and one closing guillemet are removed. Guillemets inside the text
        // are kept.
        if (text.StartsWith('«'))
        {
            text = text.Substring(1);
        }

        if (text.EndsWith('»'))
        {
            string quoted = text;
            text = quoted.Substring(0, quoted.Length - 1);
        }

        string trimmed = text.Trim();
        // Text that is empty after trimming becomes null, so callers treat it exactly like a
        // missing marker.
        return ((trimmed is null || trimmed.Length <= 0) ? null : trimmed);
    }

    /// <summary>Regroupe les tâches consécutives qui citent le même message, dans l'ordre d'enregistrement.</summary>
    public static List<(string batch, List<Config2> taches)> GroupByMarker(IEnumerable<Config2> tasks)
    {
        List<(string batch, List<Config2> taches)> groups = new List<(string batch, List<Config2> taches)>();
        foreach (Config2 task in tasks)
        {
            string marker = LastMarkerText(task);
            // Only neighbours merge. A null marker never merges, so each unmarked task is its own
            // group. For tasks cited A, A, B, A, the result is three groups: [A, A], [B], [A].
            if (marker != null && groups.Count > 0 && groups[groups.Count - 1].batch == marker)
            {
                groups[groups.Count - 1].taches.Add(task);
            }
            else
            {
                groups.Add((marker, new List<Config2> { task }));
            }
        }

        return groups;
    }

    /// <summary>Réunit les groupes de tâches qui ont commencé avant la fin du groupe précédent, à deux minutes près. La fin d'une tâche est sa date de fin ; sans elle, une tâche en file, en cours ou en attente de réinitialisation prolonge le groupe sans limite, les autres comptent leur date de création.</summary>
    public static List<List<Config2>> GroupByTimeWindow(IEnumerable<Config2> tasks)
    {
        List<List<Config2>> windows = new List<List<Config2>>();
        // MinValue guarantees the first group always opens a new window.
        DateTimeOffset windowEnd = DateTimeOffset.MinValue;
        foreach (var group in GroupByMarker(tasks))
        {
            List<Config2> groupTasks = group.taches;
            // There is a two-minute slack. A group whose earliest task was created at 10:03 joins
            // a window ending at 10:01:30, because 10:03 minus 2 minutes is 10:01.
            if (windows.Count > 0 && windowEnd >= groupTasks.Min((Config2 x) => x.CreeeLe).AddMinutes(-2.0))
            {
                windows[windows.Count - 1].AddRange(groupTasks);
            }
            else
            {
                windows.Add(groupTasks.ToList());
                // The end is reset for the new window and recomputed just below from this group's
                // tasks only.
                windowEnd = DateTimeOffset.MinValue;
            }

            foreach (Config2 task in groupTasks)
            {
                // A queued, running or reset-waiting task with no end date counts as MaxValue.
                // Every later group then merges into its window until it gets an end date.
                DateTimeOffset taskEnd = task.FinLe ?? (((task.Statut is JobState.EnAttente or JobState.EnCours or JobState.AttenteReset) ? DateTimeOffset.MaxValue : task.CreeeLe));
                if (taskEnd > windowEnd)
                {
                    windowEnd = taskEnd;
                }
            }
        }

        return windows;
    }

    /// <summary>Vrai quand la dernière activité connue de chaque tâche (fin, sinon début, sinon création) précède l'instant.</summary>
    public static bool AllEndedBefore(List<Config2> tasks, DateTimeOffset instant)
    {
        // Max throws on an empty list, so callers must pass at least one task.
        return tasks.Max((Config2 x) => x.FinLe ?? x.DebutLe ?? x.CreeeLe) < instant;
    }

    /// <summary>Vrai quand l'orchestrateur tient la tâche pour active, ou qu'elle est en file, en cours ou en attente de réinitialisation.</summary>
    public static bool IsAwaitingRun(TaskOrchestrator orchestrator, Config2 task)
    {
        if (!orchestrator.IsRunning(task))
        {
            // Status is only consulted when the orchestrator does not already hold the task as
            // active.
            return task.Statut is JobState.EnAttente or JobState.EnCours or JobState.AttenteReset;
        }
        return true;
    }

    /// <summary>Sépare un historique de tâches en deux listes : les groupes dont une tâche attend encore vont dans la première, avec le dernier groupe sauf s'il n'attend plus et qu'un échange manuel ou un temps décrit est venu après lui ; le reste va dans la seconde.</summary>
    public static (List<Config2> courants, List<Config2> anciens) SplitByDependencies(TaskOrchestrator orchestrator, Project project, Config2 task, List<Config2> history)
    {
        // An empty history is returned early because the code below indexes the last window.
        if (history.Count == 0)
        {
            return (new List<Config2>(), new List<Config2>());
        }

        List<List<Config2>> windows = GroupByTimeWindow(history);
        List<Config2> lastWindow = windows[windows.Count - 1];
        // There is a five-second margin. An exchange timestamped within 5 s of the newest creation
        // in the last window does not count as a reply to it.
        DateTimeOffset since = lastWindow.Max((Config2 t) => t.CreeeLe).AddSeconds(5.0);
        // Automatic exchanges never count as an answer. A time described by the orchestrator
        // counts as one even without any exchange.
        bool answeredSince = task.Echanges.Any((Exchange2 e) => !e.Auto && e.Timestamp > since) || orchestrator.DescribeTaskTime(task) != null;
        // The last window stays current while any of its tasks still awaits a run, or while
        // nothing has answered it yet.
        bool keepLast = lastWindow.Any((Config2 t) => IsAwaitingRun(orchestrator, t)) || !answeredSince;
        List<Config2> courants = new List<Config2>();
        List<Config2> anciens = new List<Config2>();
        for (int i = 0; i < windows.Count; i++)
        {
            // Any window with a task awaiting a run is current, whatever its position. Windows are
            // kept whole and in order.
            List<Config2> target = ((i == windows.Count - 1) && keepLast) || windows[i].Any((Config2 t) => IsAwaitingRun(orchestrator, t)) ? courants : anciens;
            target.AddRange(windows[i]);
        }

        return (courants, anciens);
    }

    /// <summary>Vrai quand la consigne de la tâche, ou le message d'un de ses échanges, a la même clé que le texte donné.</summary>
    public static bool MatchesKey(Config2 task, string key)
    {
        // Both sides go through the same normalization, so a split note, the separator suffix or
        // line breaks never break an otherwise equal match.
        string cle = StripMarkerSuffix(key);
        return StripMarkerSuffix(task.Consigne) == cle || task.Echanges.Any((Exchange2 e) => StripMarkerSuffix(e.Message) == cle);
    }

    /// <summary>L'état affiché d'une tâche : en cours, en échec, finie, arrêtée ou en attente, avec sa couleur et son libellé. Pour une tâche en cours, le libellé montre l'avancement publié quand il y en a un.</summary>
    public static TaskState BuildTaskState(TaskOrchestrator orchestrator, Project project, Config2 task)
    {
        // Working takes precedence. The flags below are exclusive in the order working, failed,
        // finished, paused, so at most one is true.
        bool working = orchestrator.IsRunning(task) || task.Statut == JobState.EnCours;
        // A task marked finished is never shown as failed, even when its status says failure.
        bool failed = task.Statut == JobState.Echec && !working && !task.Finie;
        bool finished = !working && !failed && (!string.IsNullOrEmpty(task.Resultat) || task.Finie);
        bool paused = !working && !failed && !finished && task.Statut == JobState.Arretee;
        // The colour follows the same precedence: red, green, blue, orange, then the muted text
        // colour for waiting.
        Color color = (failed ? Palette2.Rouge : (finished ? Palette2.Vert : (working ? Palette2.Bleu : (paused ? Palette2.Orange : Palette2.TexteDiscret))));
        // Minutes are truncated toward zero. Under one minute, no duration is shown in the label.
        int minutes = (int)TaskEstimator.GetTotalWorkTime(task).TotalMinutes;
        string label;
        ProgressEstimator2 progress;
        // Progress is only requested for a working task. Without it, the label falls back to
        // elapsed minutes.
        if (working && (progress = orchestrator.GetProgress(task)) != null)
        {
            // Valeur is a fraction scaled to a percentage. For example, 0.42 becomes 42 in the
            // resource format.
            label = $"{Translator.Translate(StringResources.VX())}{StringResources.GetString314()}{(progress.Valeur * 100.0).ToString(StringResources.GetString236())}{StringResources.awB()}{progress.PasseEtReste}" + (string.IsNullOrEmpty(progress.Libelle) ? StringResources.GetString138() : (StringResources.GetString314() + Translator.Translate(progress.Libelle)));
        }
        else if (working)
        {
            label = Translator.Translate(StringResources.VX()) + ((minutes >= 1) ? $"{StringResources.GetString314()}{minutes}{StringResources.Wc()}" : StringResources.GetString138());
        }
        else if (failed)
        {
            label = Translator.Translate(StringResources.BDj());
        }
        else if (finished)
        {
            label = Translator.Translate(StringResources.bDa()) + ((minutes >= 1) ? $"{StringResources.GetString314()}{minutes}{StringResources.Wc()}" : StringResources.GetString138());
        }
        else if (task.Statut == JobState.Arretee)
        {
            label = Translator.Translate(StringResources.dR());
        }
        else
        {
            label = DescribeWaitingState(orchestrator, project, task);
        }

        return new TaskState(working, finished, failed, color, label, paused);
    }

    /// <summary>Le libellé d'une tâche qui ne travaille pas : les tâches qu'elle débloque, les prérequis qu'elle attend, ou la raison qui la retient.</summary>
    private static string DescribeWaitingState(TaskOrchestrator orchestrator, Project project, Config2 task)
    {
        // A task with no prerequisites that other tasks depend on shows how many it unblocks
        // instead of a waiting reason.
        if (TaskOrchestrator.HasNoPrerequisites(task))
        {
            List<Config2> dependents = TaskOrchestrator.GetDependentTasks(project, task);
            if (dependents != null && dependents.Count > 0)
            {
                return $"{Translator.Translate(StringResources.bDB())}{StringResources.GetString314()}{Translator.Translate(StringResources.SL())}{StringResources.GetString197()}{dependents.Count}";
            }
        }

        if (!string.IsNullOrEmpty(task.Apres) && TaskOrchestrator.GetFirstBlocker(project, task) != null)
        {
            // Ids that match no task in the project resolve to null and are dropped by OfType, so
            // the count covers known prerequisites only.
            List<Config2> prerequisites = TaskOrchestrator.ParsePrerequisiteIds(task).Select((string id) => project.Taches.FirstOrDefault((Config2 t) => t.Id == id)).OfType<Config2>().ToList();
            int doneCount = prerequisites.Count(TaskOrchestrator.IsDone);
            // With zero or one known prerequisite, a generic label is used without an x of y
            // count.
            if (prerequisites.Count <= 1)
            {
                return Translator.Translate(StringResources.bDb());
            }

            return $"{Translator.Translate(StringResources.bDC())}{StringResources.GetString197()}{prerequisites.Count}{StringResources.GetString197()}{Translator.Translate(StringResources.bDc())}{StringResources.GetString314()}{doneCount}{StringResources.IH()}{prerequisites.Count}";
        }

        string reason = orchestrator.GetBlockingReason(project, task);
        if (reason == null)
        {
            // No blocking reason from the orchestrator gives a generic waiting label.
            return Translator.Translate(StringResources.bDD());
        }

        // Reasons matching these prefix or suffix resources collapse into one fixed label instead
        // of being shown verbatim.
        if (reason.StartsWith(StringResources.Bke(), StringComparison.Ordinal) || reason.EndsWith(StringResources.bDd(), StringComparison.Ordinal))
        {
            return Translator.Translate(StringResources.bDE());
        }

        // The reason is translated first, then capped at 110 characters.
        return TextFormatter.Truncate(Translator.Translate(reason), 110);
    }

    /// <summary>La phrase de tête du résumé : le décompte des tâches, le temps travaillé, et jusqu'à cinq points encore à traiter par l'utilisateur parmi les tâches finies.</summary>
    public static Point BuildSummary(IReadOnlyList<Config2> tasks, IReadOnlyDictionary<Config2, TaskState> states)
    {
        // The states dictionary must hold every task in the list, or the indexer throws.
        int finishedCount = tasks.Count((Config2 t) => states[t].Fini);
        int workingCount = tasks.Count((Config2 t) => states[t].Travaille);
        int failedCount = tasks.Count((Config2 t) => states[t].Echec);
        int pausedCount = tasks.Count((Config2 t) => states[t].Pause);
        // Waiting and working tasks prevent allDone. An empty list counts as all done because 0
        // equals 0.
        bool allDone = finishedCount + failedCount + pausedCount == tasks.Count;
        double workedMinutes = ComputeWorkedMinutes(tasks, states);
        double totalMinutes = tasks.Sum((Config2 t) => TaskEstimator.GetTotalWorkTime(t).TotalMinutes);
        string phrase;
        if (allDone)
        {
            string counts;
            if (failedCount != 0 || pausedCount != 0)
            {
                counts = $"{finishedCount}{StringResources.IH()}{tasks.Count}{StringResources.GetString197()}{Translator.Translate((finishedCount > 1) ? StringResources.II() : StringResources.Ih())}" + ((pausedCount <= 0) ? StringResources.GetString138() : $"{StringResources.GetString314()}{pausedCount}{StringResources.GetString197()}{Translator.Translate(StringResources.dR())}") + ((failedCount <= 0) ? StringResources.GetString138() : $"{StringResources.GetString314()}{failedCount}{StringResources.GetString197()}{Translator.Translate((failedCount > 1) ? StringResources.IJ() : StringResources.Ia())}");
            }
            else if (tasks.Count <= 1)
            {
                counts = Translator.Translate(StringResources.bDe());
            }
            else
            {
                counts = $"{StringResources.gU()}{Translator.Translate(StringResources.bDF())}{StringResources.GetString197()}{tasks.Count}{StringResources.GetString197()}{Translator.Translate(StringResources.bDf())}";
            }

            // Under one minute of worked time, the phrase is just the counts, with no duration.
            if (workedMinutes >= 1.0)
            {
                // The total-time ratio is added only when summed task time exceeds worked time by
                // more than 15%. Worked 60 and total 90 shows 1.5. Total 65 shows nothing.
                phrase = counts + StringResources.GetString197() + Translator.Translate(StringResources.GetString339()) + StringResources.GetString197() + TaskEstimator.FormatMinutes(workedMinutes) + ((totalMinutes > workedMinutes * 1.15) ? $"{StringResources.GetString262()}{TaskEstimator.FormatMinutes(totalMinutes)}{StringResources.GetString197()}{Translator.Translate(StringResources.bDG())}{StringResources.GetString197()}{(totalMinutes / workedMinutes).ToString(StringResources.pl())}{StringResources.bDg()}{Translator.Translate(StringResources.bDH())}{StringResources.di()}" : StringResources.GetString138());
            }
            else
            {
                phrase = counts;
            }
        }
        else
        {
            // While something is unfinished, the lead depends on whether a task is working and on
            // at least one worked minute. Failures are appended in both cases.
            phrase = (((workingCount > 0 && workedMinutes >= 1.0) ? ((Translator.Translate(StringResources.bDi()) + StringResources.GetString197()) + TaskEstimator.FormatMinutes(workedMinutes)) : ((workingCount > 0) ? Translator.Translate(StringResources.bDI()) : Translator.Translate(StringResources.bDh()))) + ((failedCount <= 0) ? StringResources.GetString138() : $"{StringResources.GetString314()}{failedCount}{StringResources.GetString197()}{Translator.Translate(failedCount > 1 ? StringResources.IJ() : StringResources.Ia())}") + StringResources.GetString314() + Translator.Translate(StringResources.bDJ()));
        }

        // Open items come only from finished tasks. Blank lines are dropped, duplicates are
        // removed ignoring case, and the first five in task order are kept.
        List<string> pourToi = tasks.Where((Config2 t) => states[t].Fini)
            .SelectMany((Config2 t) => t.PourToi)
            .Where((Idea d) => !d.Fait)
            .Select((Idea d) => d.Texte.Trim())
            .Where((string line) => line != StringResources.GetString138())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();
        return new Point(phrase, allDone, pourToi);
    }

    /// <summary>Comme <see cref="BuildSummary"/> ; quand tout est fini et que <paramref name="dayScale"/> est vrai, la phrase devient le décompte suivi d'un complément, et le résumé n'est plus marqué comme fini.</summary>
    public static Point BuildSummaryWithReply(IReadOnlyList<Config2> tasks, IReadOnlyDictionary<Config2, TaskState> states, bool dayScale)
    {
        Point result = BuildSummary(tasks, states);
        // Without dayScale or when not all done, the plain summary is returned unchanged.
        if (!dayScale || !result.ToutFini)
        {
            return result;
        }

        // The record copy keeps PourToi but is no longer marked finished, so it is shown as a
        // recap rather than as done.
        return result with
        {
            ToutFini = false,
            Phrase = BuildCountPhrase(tasks.Select((Config2 t) => states[t]).ToList()) + StringResources.GetString314() + Translator.Translate(StringResources.bDj())
        };
    }

    /// <summary>Vrai quand la tâche attend encore, a des messages, un temps décrit par l'orchestrateur, ou un échange pas encore envoyé.</summary>
    public static bool HasPendingWork(TaskOrchestrator orchestrator, Config2 task)
    {
        // Only a task that is not awaiting a run, has no sorted messages and has no described time
        // is judged by its unsent exchanges.
        if (!IsAwaitingRun(orchestrator, task) && orchestrator.GetSortedMessages(task).Count <= 0 && orchestrator.DescribeTaskTime(task) is null)
        {
            return task.Echanges.Any((Exchange2 e) => !e.EnvoyeLe.HasValue);
        }
        return true;
    }

    /// <summary>Les minutes couvertes par l'union des intervalles de travail des tâches commencées ; une tâche en cours compte jusqu'à maintenant, les chevauchements ne comptent qu'une fois.</summary>
    private static double ComputeWorkedMinutes(IReadOnlyList<Config2> tasks, IReadOnlyDictionary<Config2, TaskState> states)
    {
        // Tasks never started are left out. A working task extends to now. Tasks with no end or
        // zero length are dropped. Sorting by start is required for the merge below.
        List<(DateTimeOffset debut, DateTimeOffset fin)> intervals = tasks.Where((Config2 x) => x.DebutLe.HasValue)
            .Select((Config2 t) => (debut: t.DebutLe.Value, fin: states[t].Travaille ? DateTimeOffset.Now : (t.FinLe ?? t.DebutLe.Value)))
            .Where(interval => interval.fin > interval.debut)
            .OrderBy(interval => interval.debut)
            .ToList();
        double total = 0.0;
        DateTimeOffset? start = null;
        DateTimeOffset? end = null;
        foreach (var (debut, fin) in intervals)
        {
            // An interval starting inside the current span only extends it. For 10:00–10:30 and
            // 10:20–10:50, the total is 50 minutes, not 60.
            if (end.HasValue && debut <= end.Value)
            {
                if (fin > end.Value)
                {
                    end = fin;
                }
                continue;
            }

            // A gap closes the previous span, which is added before the new one starts.
            if (start.HasValue && end.HasValue)
            {
                total += (end.Value - start.Value).TotalMinutes;
            }

            start = debut;
            end = fin;
        }

        // The last open span is never flushed inside the loop, so it is added here.
        if (start.HasValue && end.HasValue)
        {
            total += (end.Value - start.Value).TotalMinutes;
        }

        return total;
    }

    /// <summary>Le bilan de la tâche ; à défaut, la première ligne utile de son résultat (ni titre ni tableau), nettoyée et raccourcie.</summary>
    public static string ResultSummary(Config2 task)
    {
        string bilan = task.Bilan;
        // An empty bilan falls through to the result text, the same as a null one.
        if (bilan != null && bilan.Length > 0)
        {
            return bilan.Trim();
        }

        // The first line that is non-blank, not a heading and not a table row is used. A null
        // result or no such line yields an empty string.
        string input = (task.Resultat ?? StringResources.GetString138()).ReplaceLineEndings(StringResources.GetString242()).Split('\n').FirstOrDefault((string line) => line.Trim() != StringResources.GetString138() && !line.TrimStart().StartsWith('#') && !line.TrimStart().StartsWith('|')) ?? StringResources.GetString138();
        // The resource pattern strips characters before the line is trimmed and capped at 280.
        return TextFormatter.Truncate(Regex.Replace(input, StringResources.bDK(), StringResources.GetString138()).Trim(), 280);
    }

    /// <summary>Les dix dernières tâches liées à celle-ci, une ligne chacune avec son titre et son état.</summary>
    public static string BuildRecentHistory(TaskOrchestrator orchestrator, Project project, Config2 task)
    {
        // Only the last ten separated tasks are kept, in their original order.
        List<Config2> recent = TaskOrchestrator.GetSeparatedTasks(project, task).TakeLast(10).ToList();
        if (recent.Count == 0)
        {
            return StringResources.GetString138();
        }

        IEnumerable<string> lines = recent.Select((Config2 t) =>
        {
            TaskState state = BuildTaskState(orchestrator, project, t);
            // A task's state is recomputed per line. Error text is put onto one line and capped at
            // 200.
            string outcome = state.Fini ? StringResources.Ced() + ResultSummary(t) : state.Echec ? StringResources.CeD() + TextFormatter.Truncate((t.Erreur ?? StringResources.GetString138()).ReplaceLineEndings(StringResources.GetString197()), 200) : state.Travaille ? StringResources.dc() : t.Statut == JobState.Arretee ? StringResources.dR() : StringResources.Cec();
            return $"{StringResources.pH()}{TextFormatter.Truncate(ShortTitle(t), 160)}{StringResources.KR()}{outcome}{StringResources.di()}";
        });
        return StringResources.bDk() + string.Join(StringResources.GetString242(), lines);
    }

    /// <summary>Le décompte : finies, en cours, en attente, arrêtées, en échec.</summary>
    public static string BuildCountPhrase(IReadOnlyCollection<TaskState> states)
    {
        int finished = states.Count((TaskState s) => s.Fini);
        int working = states.Count((TaskState s) => s.Travaille);
        int paused = states.Count((TaskState s) => s.Pause);
        // Waiting is whatever is not finished, working, paused or failed, since the four flags are
        // exclusive.
        int waiting = states.Count - finished - working - paused - states.Count((TaskState s) => s.Echec);
        int failed = states.Count((TaskState s) => s.Echec);
        return $"{finished}{StringResources.IH()}{states.Count}{StringResources.GetString197()}{Translator.Translate((finished > 1) ? StringResources.II() : StringResources.Ih())}" + ((working <= 0) ? StringResources.GetString138() : $"{StringResources.GetString314()}{working}{StringResources.GetString197()}{Translator.Translate(StringResources.dc())}") + ((waiting <= 0) ? StringResources.GetString138() : $"{StringResources.GetString314()}{waiting}{StringResources.GetString197()}{Translator.Translate(StringResources.dC())}") + ((paused <= 0) ? StringResources.GetString138() : $"{StringResources.GetString314()}{paused}{StringResources.GetString197()}{Translator.Translate(StringResources.dR())}") + ((failed <= 0) ? StringResources.GetString138() : $"{StringResources.GetString314()}{failed}{StringResources.GetString197()}{Translator.Translate((failed > 1) ? StringResources.IJ() : StringResources.Ia())}");
    }
}
