/*
 * Chooses which queued tasks start, in which folder and in what order, and supports that with
 * prompt text, session cost, refusal and quota message checks, and workspace cleanup. StartTask
 * clears a task's reset pause, marks it priority and then calls DispatchReadyTasks.
 * DispatchReadyTasks first launches priority-ready tasks in open tabs, then reserves the folders
 * that each active queue's leading task will modify, then walks projects oldest first and starts
 * tasks while the simultaneous limit allows. The enCours map of running tasks to their
 * cancellation sources is read throughout: SuspendTask cancels through it, and dispatch counts it
 * against the limit. Other helpers read suspensions, iasEnCours and enDepart.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using AiSelection;
using Animation;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace App.Planning;

/// <summary>
/// Le mécanicien. Un seul endroit dans tout le programme qui prend les décisions :
/// quelle tâche part, dans quel dossier, si elle attend des réponses, ce qu'elle a
/// coûté, si le budget est atteint, si elle passe en relecture. Les fenêtres ne font
/// qu'afficher et exécuter ; elles ne décident pas.
/// </summary>
internal sealed partial class TaskOrchestrator
{
    /// <summary>
    /// Lance une tâche tout de suite, en tête de file. Renvoie la raison du refus,
    /// ou null si elle part.
    /// </summary>
    public string? StartTask(Project project, Config2 task)
    {
        // A task that is already running is not a refusal, so the method returns null without
        // doing anything.
        if (enCours.ContainsKey(task))
            return null;
        // Only tasks that are waiting, or waiting for a reset, can be started. Any other status
        // returns a refusal message.
        if (task.Statut is not (JobState.EnAttente or JobState.AttenteReset))
            return StringResources.GetString6518();
        // The global block is checked before the reset pause is cleared. A task refused here keeps
        // its AttenteReset status and its resume time.
        string? globalBlock = globalBlockProvider();
        if (globalBlock != null)
            return globalBlock;
        // Clears the reset pause and reports when the task was due to resume. This happens before
        // the project block check, so a task refused at the next step stays EnAttente with the
        // pause already gone.
        if (task.Statut == JobState.AttenteReset)
        {
            // The resume time is saved before it is cleared so the event message can still show
            // it.
            DateTimeOffset? resume = task.RepriseApres;
            task.Statut = JobState.EnAttente;
            task.RepriseApres = null;
            task.RaisonPause = null;
            Evenement?.Invoke($"{StringResources.GetString6519()}{project.Nom}{StringResources.GetString2969()}{task.Titre}{StringResources.GetString6520()}{(resume is { } when ? StringResources.GetString262() + TextFormatter.FormatDate(when) + StringResources.GetString381() : StringResources.GetString138())}{StringResources.GetString6521()}");
        }
        string? projectBlock = projectBlockProvider?.Invoke(project);
        if (projectBlock != null)
            return projectBlock;
        // Marking the task priority and clearing PasAvant puts it in the first dispatch pass
        // below, which checks no simultaneous limit.
        task.Prioritaire = true;
        task.PasAvant = null;
        // Finds a task of the same project that is already running, so the message can say the new
        // task runs alongside it.
        Config2? running = enCours.Keys.FirstOrDefault(project.Taches.Contains);
        Evenement?.Invoke(running != null
            ? $"{StringResources.GetString6519()}{project.Nom}{StringResources.GetString2969()}{task.Titre}{StringResources.GetString6522()}{running.Titre}{StringResources.GetString6523()}"
            : $"{StringResources.GetString6519()}{project.Nom}{StringResources.GetString2969()}{task.Titre}{StringResources.GetString6524()}");
        RefreshAll();
        DispatchReadyTasks();
        return null;
    }

    /// <summary>
    /// Fait partir ce qui peut partir : d'abord les tâches prioritaires, puis les
    /// autres, projet par projet, dans la limite des tâches simultanées.
    /// </summary>
    public void DispatchReadyTasks()
    {
        // Nothing is dispatched once fermeture is set.
        if (fermeture)
            return;
        UpdateProjects();
        if (globalBlockProvider() != null)
            return;
        // The limit is read here and applies only to the third pass. The first pass can go past
        // it.
        int limit = settingsProvider().TachesSimultanees;
        // Folders already in use. Each task launched below adds its project folder and its
        // modified concerns, so later candidates in this call see them as busy.
        HashSet<string> busy = GetBusyFolders();
        foreach (Project project in projects.Where(Lookups.Instance.IsTabOpen))
        {
            // First pass: priority-ready tasks in open tabs start even when the limit is reached.
            // They are skipped only if already running or if their project is blocked.
            foreach (Config2 task in project.Taches.Where(Lookups.Instance.IsPriorityReady).ToList())
            {
                if (enCours.ContainsKey(task))
                    continue;
                if (projectBlockProvider?.Invoke(project) != null)
                    continue;
                // The task is removed from the split set, and its queued split messages are
                // flushed, before it runs.
                enDecoupe.Remove(task);
                FlushSplitMessages(task);
                busy.Add(project.Dossier);
                busy.UnionWith(GetModifiedConcerns(task));
                _ = RunTaskAsync(project, task);
            }
        }

        // Second pass: for each active queue whose leading task is not yet running, that task's
        // concerns are reserved. Later tasks with no concerns of their own then yield to it.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Project project in projects.Where(Lookups.Instance.IsFileActive))
        {
            Config2? lead = GetLeadingTask(project);
            if (lead != null && !enCours.ContainsKey(lead))
                reserved.UnionWith(GetModifiedConcerns(lead));
        }

        // Third pass: projects are taken oldest first. Both checks against the limit re-read
        // enCours.Count for every project and every candidate.
        foreach (Project project in projects.OrderBy(CreationTimeOf))
        {
            var context = new ContextHolder { Orchestrator = this, projet = project };
            if (enCours.Count >= limit)
                return;
            if (!project.FileActive)
                continue;
            // Inside this loop, break ends this project's queue for the current call, while
            // continue only skips this candidate and tries the next one.
            foreach (Config2 next in GetRunnableTasks(project).ToList())
            {
                var filter = new NextTaskFilter { Context = context, suivante = next };
                if (enCours.Count >= limit)
                    return;
                List<Config2> running = enCours.Keys.Where(project.Taches.Contains).ToList();
                // A running task of this project that is flagged for improvement holds back its
                // whole queue.
                if (running.Any(Lookups.Instance.IsImprovementFlagged))
                    break;
                if (running.Any(filter.IsBlockingNext))
                    continue;
                // Nothing of this project is running, yet its folder is busy (taken by another
                // project or by the priority pass), so the queue stops.
                if (running.Count == 0 && busy.Contains(project.Dossier))
                    break;
                if (projectBlockProvider?.Invoke(project) != null)
                    break;
                if (next.EnAmelioration && running.Count > 0)
                    continue;
                // The per-project task limit is enforced unless the candidate has separated tasks.
                if (!HasSeparatedTasks(project, next) && GetRunningTasks(project).Count >= GetTaskLimit(project))
                    continue;
                if (next.ALaSuite && running.Count > 0)
                    continue;
                // A candidate awaiting review waits while any running task of the project is in
                // the livrent set.
                if (IsAwaitingReview(project, next) && running.Any(livrent.Contains))
                    continue;
                List<string> concerns = GetModifiedConcerns(next);
                // A candidate that modifies other concerns waits if any of them is busy for this
                // project and task.
                if (concerns.Count > 0 && concerns.Any(GetBusyFoldersFor(project, next).Contains))
                    continue;
                // A candidate with no concerns yields to another queue's leading task that has
                // reserved this project's folder.
                if (concerns.Count == 0 && reserved.Contains(project.Dossier))
                    break;
                busy.Add(project.Dossier);
                busy.UnionWith(concerns);
                _ = RunTaskAsync(project, next);
            }
        }
    }

    /// <summary>Tête de la file du projet, dans l'ordre où elle part : sa première tâche en attente
    /// ou en cours, qu'elle soit retenue ou non.</summary>
    private Config2? GetLeadingTask(Project project)
    {
        // Returns null for a project with a closed tab. Among running or waiting tasks, the one
        // that the most project tasks depend on comes first. Ties go to the earliest CreeeLe.
        // Example: if two other tasks depend on B and none depend on A, B leads even if A was
        // created first.
        return project.OngletFerme ? null : project.Taches.Where(t => enCours.ContainsKey(t) || t.Statut is JobState.EnAttente or JobState.AttenteReset)
            .OrderByDescending(t => project.Taches.Count(o => DependsOn(project, o, t))).ThenBy(t => t.CreeeLe).FirstOrDefault();
    }

    /// <summary>
    /// Does nothing unless the task is running and not already suspended. A second suspension never
    /// replaces the first deadline. The reason is stored only when given, and the token is then
    /// cancelled.
    /// </summary>
    public void SuspendTask(Config2 task, DateTimeOffset until, string? raison = null)
    {
        if (!enCours.TryGetValue(task, out CancellationTokenSource? cts) || !suspensions.TryAdd(task, until))
            return;
        if (raison != null)
            raisonsSuspension[task] = raison;
        cts.Cancel();
    }

    /// <summary>
    /// True when no AI is recorded for the task, or when the recorded one is Claude with its second
    /// flag false.
    /// </summary>
    public bool CanRunAi(Config2 task)
    {
        return !iasEnCours.TryGetValue(task, out var ia) || ia.Item1 == AiProvider.Claude && !ia.Item2;
    }

    public bool IsAiRunning(Config2 task, AiProvider provider)
    {
        // True only when the recorded provider matches and its second flag is false. A task with
        // no record returns false.
        return iasEnCours.TryGetValue(task, out var ia) && ia.Item1 == provider && !ia.Item2;
    }

    /// <summary>
    /// The version number is the larger of the next delivered version and one above the highest
    /// version among running tasks of this project. Example: delivered 3 with running 4 and 5 gives
    /// 6. With nothing running the running side is 1, so delivered 3 gives 3.
    /// </summary>
    private string BuildTaskLabel(Project project, Config2 task)
    {
        var filter = new VersionedTaskFilter { tache = task, projet = project };
        int delivered = ParseVersion(ModLocator.GetNextVersionName(filter.projet.DossierLivraison));
        IEnumerable<int> running = enCours.Keys.Where(filter.HasVersionInProject).Select(Lookups.Instance.GetVersionNumber);
        return $"{StringResources.GetString6318()}{Math.Max(delivered, running.DefaultIfEmpty(0).Max() + 1)}";
    }

    private static string BuildDossierMessage(Project project)
    {
        return StringResources.GetString6525() + project.Dossier + StringResources.GetString6526();
    }

    private static string BuildConsigneMessage(Project project)
    {
        return StringResources.GetString6527() + project.Dossier + StringResources.GetString6528() + SuiviClaude.BoutonClaude.Consigne + StringResources.GetString6529();
    }

    private static bool ShouldAutoRun(Project project)
    {
        return project.Automatique && ModuleRegistry.IsModuleAllowed(StringResources.GetString458());
    }

    /// <summary>
    /// Messages longer than 1500 characters, or containing the excluding text, are never treated as
    /// quota messages. Otherwise the lowercased text must contain one of the keywords and also
    /// match the pattern.
    /// </summary>
    internal static bool IsQuotaMessage(string message)
    {
        if (message.Length > 1500 || message.Contains(StringResources.GetString6530(), StringComparison.OrdinalIgnoreCase))
            return false;
        string lower = message.ToLowerInvariant();
        bool hasKeyword = lower.Contains(StringResources.GetString6531()) || lower.Contains(StringResources.GetString6532()) || lower.Contains(StringResources.GetString6533()) || lower.Contains(StringResources.GetString6534()) || lower.Contains(StringResources.GetString6535());
        bool hasPattern = Regex.IsMatch(lower, StringResources.GetString6536());
        return hasKeyword & hasPattern;
    }

    private static string ConsigneAutomatique => StringResources.GetString6537();

    private static string ConsigneBudget => StringResources.GetString6538();

    /// <summary>
    /// A task with no refusals gets the alternative middle text. Otherwise each refusal is prefixed
    /// and the refusals are joined.
    /// </summary>
    public static string BuildRefusalSummary(Config2 task)
    {
        return StringResources.GetString6539()
            + (task.Refus.Count == 0
                ? StringResources.GetString6541()
                : StringResources.GetString6540() + string.Join(StringResources.GetString242(), task.Refus.Select(Lookups.Instance.PrefixWithCommand)))
            + StringResources.GetString6542();
    }

    public static bool IsAutoMessage(Exchange2 exchange)
    {
        return exchange.Auto && exchange.Message.StartsWith(StringResources.GetString6543(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Counts exchanges from the end backwards and stops at the first one that fails the predicate.
    /// A non-matching last exchange therefore gives zero.
    /// </summary>
    private static int CountTrailingExchanges(Config2 task)
    {
        return task.Echanges.AsEnumerable().Reverse().TakeWhile(Lookups.Instance.IsAutoMessageMatch).Count();
    }

    /// <summary>
    /// Returns false for an empty result. Otherwise the result is split into lines, which are
    /// trimmed and filtered, and only the last four kept lines are tested with the final predicate.
    /// </summary>
    public static bool HasFailureTail(Config2 task)
    {
        if (string.IsNullOrWhiteSpace(task.Resultat))
            return false;
        return task.Resultat.Replace(StringResources.GetString324(), StringResources.GetString138())
            .Split('\n')
            .Select(Lookups.Instance.TrimMarkup)
            .Where(Lookups.Instance.IsNotEmptyAndNotPrefixed)
            .TakeLast(4)
            .Any(Lookups.Instance.EndsWithQuestionMark);
    }

    private static int CountTrailingTurns(Config2 task)
    {
        // Counted like CountTrailingExchanges, but with a different predicate on each exchange.
        return task.Echanges.AsEnumerable().Reverse().TakeWhile(Lookups.Instance.IsAutoWithCustomMessage).Count();
    }

    private static string? BuildDescriptionNote(Project project)
    {
        if (!string.IsNullOrWhiteSpace(project.Description))
            return StringResources.GetString4820() + project.Nom + StringResources.GetString6544() + project.Description.Trim();
        return null;
    }

    private string? BuildGroupGuide(Project projet, string? focus)
    {
        // The group is looked up by the project's group name in the mod list. The list is loaded,
        // or created, on every call.
        ModEntry? group = ModListStore.FindByName(ModListStore.LoadOrCreateMods(projects), projet.NomGroupe);
        if (group == null)
            return null;
        var parts = new List<string>();
        string? guide = ResourceLoader.EnsureResourceFile(group.Guide);
        if (guide != null)
        {
            // When a focus is given, a summary of the guide is tried first. If there is no focus
            // or no summary, the guide's name and file path are included instead.
            string? summary = focus != null ? TextSummarizer.SummarizeFile(guide, ResourceLoader.Translate(group.Guide), focus) : null;
            parts.Add(summary ?? $"{StringResources.GetString5144()}{ResourceLoader.Translate(group.Guide)}{StringResources.GetString6545()}{guide}{StringResources.GetString6546()}" + StringResources.GetString6547());
        }
        string? consigne = group.Consigne;
        if (!string.IsNullOrEmpty(consigne))
            parts.Add(StringResources.GetString6548() + group.Nom + StringResources.GetString6549() + consigne.Trim());
        // Returns null when the group has neither a guide file nor a consigne.
        return parts.Count != 0 ? string.Join(StringResources.GetString274(), parts) : null;
    }

    private string? GetGroupGuideText(Project project)
    {
        ModEntry? group = ModListStore.FindByName(ModListStore.LoadOrCreateMods(projects), project.NomGroupe);
        if (group == null)
            return null;
        return ResourceLoader.EnsureResourceFile(group.Guide);
    }

    private IEnumerable<string> GetGroupGuideLines(Project project)
    {
        ModEntry? group = ModListStore.FindByName(ModListStore.LoadOrCreateMods(projects), project.NomGroupe);
        // An empty sequence is returned when there is no group or no guide file.
        if (group == null || ResourceLoader.EnsureResourceFile(group.Guide) == null)
            return Array.Empty<string>();
        return new DescendantSource<string>(ResourceLoader.Dossier);
    }

    private static string? BuildResumeNote(Project project)
    {
        string? instructions = project.BuildInstructions();
        if (instructions != null)
            return StringResources.GetString6550() + instructions;
        return null;
    }

    /// <summary>
    /// Ce que la session a coûté depuis le dernier relevé : une session reprise ne
    /// compte que la différence, une session inconnue ne compte rien.
    /// </summary>
    private static double ComputeSessionCost(Config2 task, string? reprise, SuiviClaude.FinClaude end)
    {
        // Example on the same resumed session: if the earlier reading was 1.20 and the session now
        // reports 1.50, the cost is 0.30. If it reports 0.40, below the earlier reading, the full
        // 0.40 is counted. A new session counts its whole cost, and a resumed session that is not
        // the recorded one counts zero.
        double cost;
        if (reprise == null)
            cost = end.CoutUsd;
        else if (reprise == task.SessionCoutee)
            cost = end.CoutUsd >= task.CoutSessionVu ? end.CoutUsd - task.CoutSessionVu : end.CoutUsd;
        else
            cost = 0d;
        // The reading is recorded after every call, so the next resume of this session counts only
        // what it adds. When the end carries no session id, the resumed id is kept.
        task.SessionCoutee = end.SessionId ?? reprise;
        task.CoutSessionVu = end.CoutUsd;
        return cost;
    }

    private static bool ContainsLimitKeyword(string message)
    {
        return message.Contains(StringResources.GetString2677(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringResources.GetString6551(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringResources.GetString2678(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringResources.GetString6552(), StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildContinuationPrompt(Config2 task, IReadOnlyList<Exchange2> reponses)
    {
        var filter = new ResponseFilter { reponses = reponses };
        // Earlier history leaves out the replies being sent. Only the last twelve earlier
        // exchanges are shown, but the count in the header covers all of them.
        List<Exchange2> earlier = task.Echanges.Where(filter.IsNotContainedAndNotReplaced).ToList();
        IEnumerable<string> history = earlier.TakeLast(12).Select(Lookups.Instance.FormatReportMessage);
        // A report carried by the replies is preferred. Otherwise the latest earlier exchange that
        // has a report supplies it.
        string? report = filter.reponses.FirstOrDefault(Lookups.Instance.HasEarlierReport)?.CompteRenduAvant
            ?? earlier.LastOrDefault(Lookups.Instance.HasPreviousReport)?.CompteRenduAvant;
        // The consigne is capped at 8000 characters and the report at 6000. Each missing part is
        // replaced by the alternative text.
        return string.Concat(
            StringResources.GetString6553(),
            TextFormatter.Truncate(task.Consigne.Trim(), 8000),
            StringResources.GetString274(),
            earlier.Count != 0
                ? $"{StringResources.GetString6554()}{earlier.Count}{StringResources.GetString6555()}{string.Join(StringResources.GetString242(), history)}{StringResources.GetString274()}"
                : StringResources.GetString138(),
            report == null
                ? StringResources.GetString138()
                : StringResources.GetString6556() + TextFormatter.Truncate(report.Trim(), 6000) + StringResources.GetString274(),
            filter.reponses.Count == 0
                ? StringResources.GetString138()
                : StringResources.GetString6044() + string.Join(StringResources.GetString274(), filter.reponses.Select(FormatReply)));
    }

    private static string BuildRetryPrompt(Config2 task, IReadOnlyList<Exchange2> reponses)
    {
        var exclusion = new ResponseExclusion { reponses = reponses };
        // Report lookup works as in BuildContinuationPrompt. The retry prompt adds no exchange
        // history, and the consigne is included in full without a cap.
        string? report = exclusion.reponses.FirstOrDefault(Lookups.Instance.HasAntecedentReport)?.CompteRenduAvant
            ?? task.Echanges.Where(exclusion.IsNotContained).LastOrDefault(Lookups.Instance.HasBeforeReport)?.CompteRenduAvant;
        return StringResources.GetString6557() + task.Consigne.Trim() + StringResources.GetString274()
            + (report == null ? StringResources.GetString138() : StringResources.GetString6556() + TextFormatter.Truncate(report.Trim(), 6000) + StringResources.GetString274())
            + StringResources.GetString6558()
            + string.Join(StringResources.GetString274(), exclusion.reponses.Select(FormatReply));
    }

    private static string FormatReply(Exchange2 reply)
    {
        string? corrige = reply.Corrige;
        // A correction, capped at 400 characters, is placed before the message text.
        return (corrige != null ? StringResources.GetString6559() + TextFormatter.Truncate(corrige.Trim(), 400) + StringResources.GetString6560() : StringResources.GetString138()) + FormatMessageText(reply);
    }

    private static string FormatMessageText(Exchange2 reply)
    {
        if (reply.PendantTravail)
            return StringResources.GetString6561() + reply.Message.Trim();
        return reply.Message.Trim();
    }

    private static string BuildWorktreePath(Project project, Config2 task)
    {
        // The workspace is a sibling of the project folder, named after it with a separator and
        // the task id. A folder with no parent, such as a drive root, uses AppPaths.Espaces with
        // the task id instead.
        string? parent = Path.GetDirectoryName(project.Dossier);
        if (parent != null)
            return Path.Combine(parent, Path.GetFileName(project.Dossier) + StringResources.GetString6386() + task.Id);
        return Path.Combine(AppPaths.Espaces, task.Id);
    }

    private static string NormalizeMessage(string message)
    {
        // The first check, which includes one combined pair of terms, maps to a single replacement
        // text. Limit keywords map to another. Any other message is returned unchanged.
        if (message.Contains(StringResources.GetString2649(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringResources.GetString2651(), StringComparison.OrdinalIgnoreCase)
            || (message.Contains(StringResources.GetString6562(), StringComparison.OrdinalIgnoreCase) && message.Contains(StringResources.GetString6563(), StringComparison.OrdinalIgnoreCase)
                || message.Contains(StringResources.GetString2650(), StringComparison.OrdinalIgnoreCase)))
            return StringResources.GetString6564();
        if (ContainsLimitKeyword(message))
            return StringResources.GetString6565();
        return message;
    }

    /// <summary>
    /// Supprime un dossier de travail, en arrêtant d'abord ce qui tourne dedans.
    /// Trois essais, les fichiers en lecture seule sont libérés.
    /// </summary>
    private static bool TryDeleteDirectory(string path)
    {
        // Processes running from inside the folder are killed first, because their files could
        // otherwise block deletion.
        KillProcessesInDirectory(path);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (!Directory.Exists(path))
                    return true;
                foreach (string file in Directory.EnumerateFiles(path, StringResources.GetString2389(), SearchOption.AllDirectories))
                {
                    // Read-only attributes are cleared because Directory.Delete fails on read-only
                    // files.
                    if (File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly))
                        File.SetAttributes(file, FileAttributes.Normal);
                }
                Directory.Delete(path, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the third failure is reported. The 300 ms pause also runs after that last
                // attempt, and then the folder's existence decides the result.
                if (attempt == 2)
                    ErrorReporter.Report(ex, false);
                Thread.Sleep(300);
            }
        }
        return !Directory.Exists(path);
    }

    private static void KillProcessesInDirectory(string path)
    {
        if (!Directory.Exists(path))
            return;
        // The trailing separator keeps a sibling such as work2 from matching the prefix of work.
        string prefix = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Reading MainModule can throw for protected or already exited processes.
                    // Those exceptions are swallowed and the loop moves on.
                    string? executable = process.MainModule?.FileName;
                    if (executable != null && executable.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole process tree is killed, with up to two seconds of waiting for
                        // the exit. Every Process object is disposed.
                        process.Kill(true);
                        process.WaitForExit(2000);
                    }
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                }
            }
        }
    }

    public static Task LaunchTask(Project project, Config2 task)
    {
        // Delegates to RemoveWorkspaceAsync with false as its third argument.
        return RemoveWorkspaceAsync(project, task, false);
    }

    public Config2 CreateTask(Project project, string consigne, JobState statut = JobState.EnAttente, string? origine = null, IReadOnlyList<string>? pieces = null, string? parent = null, bool aLaSuite = false, DateTimeOffset? pasAvant = null, string? apres = null, Action<Config2>? avantEnregistrer = null)
    {
        var task = new Config2
        {
            Consigne = consigne.Trim(),
            Statut = statut,
            Origine = origine,
            Pieces = pieces?.ToList() ?? new List<string>(),
            Parent = parent,
            ALaSuite = aLaSuite,
            PasAvant = pasAvant,
            Apres = apres,
        };
        // The concerned projects are derived from the trimmed consigne and the currently open
        // projects.
        task.Concernes = ModDependencyHelper.GetRelatedProjects(project, task.Consigne, ouverts);
        // A task with no prerequisites is appended. Any other task is inserted before the first
        // task that matches IsPlaceable, or appended if none matches.
        int index = HasNoPrerequisites(task) ? -1 : project.Taches.FindIndex(Lookups.Instance.IsPlaceable);
        if (index >= 0)
            project.Taches.Insert(index, task);
        else
            project.Taches.Add(task);
        // The callback runs after insertion and before RefreshAll, so changes it makes are
        // included in that refresh.
        avantEnregistrer?.Invoke(task);
        RefreshAll();
        return task;
    }

    public int? GetElapsedSeconds(Config2 task)
    {
        // Returns null for a task that has no start time recorded. Otherwise the elapsed local
        // time is truncated to whole seconds.
        if (!enDepart.TryGetValue(task, out DateTime start))
            return null;
        return (int)(DateTime.Now - start).TotalSeconds;
    }
}
