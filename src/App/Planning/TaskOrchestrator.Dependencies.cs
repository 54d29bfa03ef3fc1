/*
 * Decides which tasks of each project may start and explains why the others wait, along with the
 * dependency rules behind that. A task's "Après" field holds either comma-separated task ids or a
 * sentinel that makes it wait on other unfinished tasks of the project. GetDependentTasks turns
 * that field into live blockers, and DependsOn, WouldCreateCycle and SetPrerequisites build on it
 * to walk chains and refuse cycles. GetBlockingReason runs ordered checks against the running set
 * enCours, the settings and the block providers, and GetRunnableTasks keeps the waiting tasks it
 * lets through. UpdateProjects refreshes related projects, stops improvement loops and closes
 * tasks left with only automatic messages, saving and raising Change only when something changed.
 */
using AiSelection;
using Animation;
using App.Drawing;
using Domain;
using IdeaBoard2;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Planning
{
    sealed partial class TaskOrchestrator
    {
        void UpdateProjects ()
        {
            var changed = false;
            foreach (var project in projects)
            {
                // For every project, the set of related open projects is recomputed from each
                // ready task's instruction. Only a change in count is detected, so a swap to a
                // different set of the same size keeps the old list.
                foreach (var task in project.Taches.Where (IsReadyToSend).ToList ())
                {
                    var concernes = ModDependencyHelper.GetRelatedProjects (project, task.Consigne, ouverts);
                    if (concernes.Count != task.Concernes.Count)
                    {
                        task.Concernes = concernes;
                        changed = true;
                    }
                }

                // This is checked inside the project loop, so when the module is disallowed every
                // project's improving tasks are stopped with the same reason; these stops do not
                // set changed.
                if (!ModuleRegistry.IsModuleAllowed (StringResources.GetString3447 ()))
                    foreach (var task in project.Taches.Where (t => t.EnAmelioration).ToList ())
                        StopImprovementLoop (project, task, StringResources.GetString6475 ());

                // When the project does not auto-run, a waiting task whose unsent exchanges are
                // all automatic is closed instead of sent: those exchanges are dropped, and the
                // first one's CompteRenduAvant becomes the result only if none was set.
                if (!ShouldAutoRun (project))
                    foreach (var task in project.Taches.Where (IsWaitingToStart))
                    {
                        var pending = task.Echanges.Where (x => x.EnvoyeLe == null).ToList ();
                        // Without the Count test, All would be true on an empty list and close a
                        // task that has no unsent exchange.
                        if (pending.Count > 0 && pending.All (x => IsAutoMessage (x)))
                        {
                            task.Echanges.RemoveAll (pending.Contains);
                            task.Resultat ??= pending[0].CompteRenduAvant;
                            // AValider when at least one file was modified, AucunChangement
                            // otherwise.
                            task.Statut = task.FichiersModifies > 0 ? JobState.AValider : JobState.AucunChangement;
                            task.FinLe ??= DateTimeOffset.Now;
                            task.MinutesPrevues = null;
                            changed = true;
                            Evenement?.Invoke (project.Nom + StringResources.GetString6476 () + task.Titre + StringResources.GetString6477 ());
                        }
                    }
            }
            // Saving and Change happen at most once per call, and only when a related-project list
            // or a task state was modified above.
            if (!changed)
                return;
            ProjectStore.SaveProjects (projects);
            Change?.Invoke ();
        }

        void StopImprovementLoop (Project projet, Config2 tache, string raison)
        {
            // Each task is stopped at most once: bouclesArretees.Add returns false for a task
            // already recorded, so repeated calls such as every UpdateProjects pass return early.
            if (!tache.EnAmelioration || !bouclesArretees.Add (tache))
                return;

            tache.Amelioration.Stop = true;
            tache.Amelioration.RaisonArret = raison;
            // A running task is stopped directly and then dropped from bouclesArretees so a later
            // call can act on it again; otherwise a StopLoopRunner is started without awaiting,
            // and the task stays recorded.
            if (enCours.ContainsKey (tache))
            {
                StopTask (tache);
                bouclesArretees.Remove (tache);
            }
            else
                _ = new StopLoopRunner { Orchestrator = this, projet = projet, tache = tache, raison = raison }.RunStopLoop ();
        }

        public static double GetUsagePercent (Config2 tache, AppSettings settings)
        {
            // Takes the larger of the recorded consumption (0 when null) and the cost as a
            // percentage of the per-session budget, whose divisor is clamped to at least 1. For
            // example, CoutUsd 2 with DollarsParSession 8 gives 25, so a Consommation of 30 wins.
            return Math.Max (tache.Consommation ?? 0, (tache.CoutUsd * 100) / Math.Max (1, Autonomy.PickFormula (settings).DollarsParSession));
        }

        /// <summary>Nombre maximal de tâches en cours par projet (paramètre : tâches
        /// simultanées par projet)</summary>
        int GetTaskLimit (Project projet)
        {
            // projet is ignored, so the limit comes from the shared settings; a setting of 0 or
            // below still allows one task.
            return Math.Max (1, settingsProvider ().TachesParProjet);
        }

        static bool HasSeparatedTasks (Project projet, Config2 tache)
        {
            // projet is unused; a task with any separated entries is exempt from the per-project
            // limit in GetBlockingReason.
            return tache.Separees.Count > 0;
        }

        static bool IsWaitingForExchange (Config2 tache, IReadOnlyList<Exchange2> echanges)
        {
            // True when the task is not in an improvement loop, HasNoTaskSource holds, and the
            // GetString6478 text is absent. That text is searched with ordinal comparison in the
            // given exchanges when the list is non-empty, otherwise in Consigne.
            return !tache.EnAmelioration && HasNoTaskSource (tache, echanges) && !(echanges.Count > 0 ? echanges.Any (x => x.Message.Contains (StringResources.GetString6478 (), StringComparison.Ordinal)) : tache.Consigne.Contains (StringResources.GetString6478 (), StringComparison.Ordinal));
        }


        static bool IsAwaitingReview (Project projet, Config2 tache)
        {
            // Only mod projects can await review, and only when IsWaitingForExchange is false for
            // the task's unsent exchanges.
            return projet.EstMod && !IsWaitingForExchange (tache, tache.Echanges.Where (x => x.EnvoyeLe == null).ToList ());
        }

        static bool AreInSameChain (Project projet, Config2 first, Config2 second)
        {
            // Both tasks must belong to the project, or they are never treated as chained,
            // whatever FindRoot returns.
            return projet.Taches.Contains (first) && projet.Taches.Contains (second) && FindRoot (projet, first) == FindRoot (projet, second);
        }

        List<Config2> GetRunningTasks (Project projet)
        {
            // Running tasks of this project, in the enumeration order of enCours keys.
            return enCours.Keys.Where (t => projet.Taches.Contains (t)).ToList ();
        }

        /// <summary>La tâche ne relance plus de cycle (terminée, retirée, en attente de
        /// validation, livrée ou appliquée).</summary>
        public static bool IsDone (Config2 tache)
        {
            if (tache.Finie || tache.Retiree)
                return true;

            JobState statut = tache.Statut;
            // and binds tighter than or, so apart from Finie and Retiree only AValider and
            // Appliquee count as done.
            return statut is >= JobState.AValider and <= JobState.AValider or JobState.Appliquee;
        }

        /// <summary>Tâche dont dépend celle-ci ("Après") ; la première tâche amont si "Après"
        /// contient une liste.</summary>
        public static Config2 GetFirstBlocker (Project projet, Config2 tache)
        {
            // For an id list this is the first unfinished task in list order; for the sentinel it
            // is the first blocker in project order.
            return GetDependentTasks (projet, tache).FirstOrDefault ();
        }

        /// <summary>True si "Après" vaut la valeur sentinelle.</summary>
        public static bool HasNoPrerequisites (Config2 tache)
        {
            return tache.Apres?.Trim () == StringResources.GetString2389 ();
        }

        /// <summary>Identifiants référencés par "Après" (vide pour la sentinelle).</summary>
        public static List<string> ParsePrerequisiteIds (Config2 tache)
        {
            // Splits on commas, trims, drops empty entries and keeps duplicates, so "a, ,b,a"
            // gives a, b, a.
            return HasNoPrerequisites (tache) || string.IsNullOrWhiteSpace (tache.Apres) ? [] : [.. tache.Apres.Split (',').Select (id => id.Trim ()).Where (id => id.Length > 0)];
        }

        /// <summary>Tâches dont dépend celle-ci (résolues via les identifiants référencés).</summary>
        public static List<Config2> GetDependentTasks (Project projet, Config2 tache)
        {
            if (string.IsNullOrWhiteSpace (tache.Apres))
                return [];

            // For an id list, ids are resolved within the project; unknown ids, the task itself,
            // finished tasks and duplicates are dropped, so a task whose named tasks are all done
            // has no blocker.
            if (!HasNoPrerequisites (tache))
                return [.. ParsePrerequisiteIds (tache).Select (id => projet.Taches.FirstOrDefault (t => t.Id == id)).OfType<Config2> ().Where (t => t != tache && !IsDone (t)).Distinct ()];

            // Sentinel case: the task waits on every other unfinished task except its chain root
            // and the tasks gathered in dependantes, which are those that wait on it.
            var candidates = projet.Taches.Where (t => t != tache && !IsDone (t)).ToList ();
            if (candidates.Count == 0)
                return [];

            var chef = FindRoot (projet, tache);
            var position = projet.Taches.IndexOf (tache);
            // dependantes grows to a fixed point. A candidate joins when it uses the sentinel and
            // sits later in the project list, or when its Après names a task already in the set.
            // With A, B (sentinel), C (sentinel), D (after C), B gathers C by position and D
            // through C, so only A blocks B unless A is B's root.
            var dependantes = new HashSet<Config2> { tache };
            var added = true;

            // A pass that adds nothing ends the loop; each task joins at most once, so the number
            // of passes is bounded by the number of candidates.
            while (added)
            {
                added = false;
                foreach (var other in candidates)
                    if (!dependantes.Contains (other) && (HasNoPrerequisites (other) ? projet.Taches.IndexOf (other) > position : ParsePrerequisiteIds (other).Any (id => dependantes.Any (d => d.Id == id))))
                    {
                        dependantes.Add (other);
                        added = true;
                    }
            }

            return [.. candidates.Where (t => t != chef && !dependantes.Contains (t))];
        }

        /// <summary>Vrai si cible figure parmi les dépendances (type "Après") de tache, directes
        /// ou non (remontée de la chaîne, bornée aux tâches du même projet).</summary>
        public static bool DependsOn (Project projet, Config2 tache, Config2 cible)
        {
            // Breadth-first walk over blockers as GetDependentTasks resolves them; seen stops a
            // task from being queued twice, so cycles in Après still end.
            var seen = new HashSet<Config2> ();
            var queue = new Queue<Config2> ([tache]);

            while (queue.TryDequeue (out var current))
            {
                foreach (var dependency in GetDependentTasks (projet, current))
                {
                    if (dependency == cible)
                        return true;

                    if (seen.Add (dependency))
                        queue.Enqueue (dependency);
                }
            }
            return false;
        }

        /// <summary>Vrai si définir autre comme dépendance (Après) de tache serait invalide : une
        /// tâche dépend d'elle-même directement ou non (cycle).</summary>
        public static bool WouldCreateCycle (Project projet, Config2 tache, Config2 autre)
        {
            // Making a task follow itself always counts as a cycle.
            if (autre == tache)
                return true;

            // The candidate id is appended to tache.Apres only for the test, and finally restores
            // the old value even if the walk throws. For a sentinel value ParsePrerequisiteIds is
            // empty, so the trial value holds only autre's id.
            var previous = tache.Apres;
            tache.Apres = string.Join (StringResources.GetString1580 (), [.. ParsePrerequisiteIds (tache).Append (autre.Id).Distinct ()]);
            try
            {
                // A cycle exists when autre, walking its own blockers, reaches tache under the
                // trial value.
                return DependsOn (projet, autre, tache);
            }
            finally
            {
                tache.Apres = previous;
            }
        }

        /// <summary>Titre de la dépendance directe courante de la tâche, pour l'édition du
        /// champ "Après" (null si vide).</summary>
        public string? DescribeDependencies (Project projet, Config2 tache, int longueur = 40)
        {
            string Label (Config2 t) => TextFormatter.Truncate (BuildTaskLabel (projet, t), longueur);

            // null means no unfinished blocker, which GetBlockingReason and SetPrerequisites read
            // as no dependency wait.
            List<Config2> pending = GetDependentTasks (projet, tache);
            if (pending.Count == 0)
                return null;

            // For the sentinel, the text names the single blocker, or gives the count when there
            // are several.
            if (HasNoPrerequisites (tache))
                return pending.Count == 1 ? StringResources.GetString6480 () + Label (pending[0]) : $"{StringResources.GetString6479 ()}{pending.Count}{StringResources.GetString381 ()}";

            // list resolves every named task, finished ones included, while pending holds only
            // unfinished ones, so their difference is the number already done. With three named
            // tasks and one pending, the text uses 3 and a done count of 2, which selects the form
            // for more than one, then the first pending label.
            List<Config2> list = [.. ParsePrerequisiteIds (tache).Select (id => projet.Taches.FirstOrDefault (t => t.Id == id)).OfType<Config2> ().Distinct ()];
            if (list.Count > 1)
                return $"{StringResources.GetString6481 ()}{list.Count}{StringResources.GetString6482 ()}{list.Count - pending.Count}{StringResources.GetString846 ()}{list.Count}{StringResources.GetString197 ()}{((list.Count - pending.Count > 1) ? StringResources.GetString848 () : StringResources.GetString847 ())}{StringResources.GetString6483 ()}{Label (pending[0])}";

            return StringResources.GetString6481 () + Label (pending[0]);
        }

        /// <summary>Définit autre comme dépendance ("Après") de la tâche. Retourne un message
        /// expliquant le refus (null si la valeur est retenue).</summary>
        public string? SetPrerequisite (Project projet, Config2 tache, Config2 autre)
        {
            // A null autre passes a null id, which clears the prerequisites.
            return SetPrerequisites (projet, tache, autre?.Id);
        }

        /// <summary>Même vérifications pour une liste d'identifiants ou la sentinelle ; une
        /// valeur vide retire tout précédent. Retourne un message expliquant le refus (null si
        /// la valeur est retenue).</summary>
        public string? SetPrerequisites (Project projet, Config2 tache, string? valeur)
        {
            var trimmed = valeur?.Trim ();
            // Blank or whitespace input becomes null, meaning no prerequisite.
            valeur = trimmed != null && trimmed.Length > 0 ? trimmed : null;
            if (valeur != null && valeur != StringResources.GetString2389 ())
            {
                // Ids are trimmed, empty entries dropped and duplicates removed; naming the task
                // itself is refused before anything changes.
                List<string> list = [.. valeur.Split (',').Select (id => id.Trim ()).Where (id => id.Length > 0).Distinct ()];
                if (list.Contains (tache.Id))
                    return StringResources.GetString6484 ();

                // Input such as ",," leaves no id and clears the field like an empty value.
                valeur = list.Count > 0 ? string.Join (StringResources.GetString1580 (), list) : null;
                // The new value is set only for the cycle test and restored in finally. A
                // referenced task that already depends on tache under it causes a refusal naming
                // both tasks, while ids matching no task are not checked and are kept.
                var previous = tache.Apres;
                tache.Apres = valeur;
                try
                {
                    foreach (var id in list)
                    {
                        var dep = projet.Taches.FirstOrDefault (t => t.Id == id);
                        if (dep != null && DependsOn (projet, dep, tache))
                            return $"{StringResources.GetString2176 ()}{dep.Titre}{StringResources.GetString6485 ()}{tache.Titre}{StringResources.GetString6486 ()}";
                    }
                }
                finally
                {
                    tache.Apres = previous;
                }
            }

            // Reached for accepted values, including the sentinel, which skips the cycle test.
            tache.Apres = valeur;
            var raison = DescribeDependencies (projet, tache, 50);
            // When the task now has unfinished blockers it loses priority, which would otherwise
            // bypass the dependency check in GetBlockingReason. A running task is stopped, and an
            // Arretee task goes back to EnAttente so it is considered again.
            if (raison != null)
            {
                tache.Prioritaire = false;
                var pauser = ShouldPause (tache);
                if (pauser)
                    StopTask (tache);
                else if (tache.Statut == JobState.Arretee)
                    tache.Statut = JobState.EnAttente;

                if (Evenement != null)
                    Evenement ($"{StringResources.GetString6487 ()}{projet.Nom}{StringResources.GetString2969 ()}{tache.Titre}{StringResources.GetString6488 ()}{raison}{(pauser ? StringResources.GetString6489 () : StringResources.GetString138 ())}{StringResources.GetString232 ()}");
            }
            else if (Evenement != null)
                Evenement (valeur != null ? $"{StringResources.GetString6487 ()}{projet.Nom}{StringResources.GetString2969 ()}{tache.Titre}{StringResources.GetString6490 ()}" : $"{StringResources.GetString6487 ()}{projet.Nom}{StringResources.GetString2969 ()}{tache.Titre}{StringResources.GetString6491 ()}");

            // Every accepted change refreshes, raises Change and dispatches ready tasks; refusals
            // return earlier without any of this.
            RefreshAll ();
            Change?.Invoke ();
            DispatchReadyTasks ();
            return null;
        }

        /// <summary>Une tâche qui doit maintenant attendre est mise en pause si elle tourne.</summary>
        bool ShouldPause (Config2 tache)
        {
            return enCours.ContainsKey (tache);
        }

        Config2? GetNextTask (Project projet)
        {
            return GetRunnableTasks (projet).FirstOrDefault ();
        }

        /// <summary>Tâche que la file de ce projet prendrait ensuite, sans qu'elle cède elle-même
        /// le pas aux autres files (ce qui renverrait à celle qui la demande).</summary>
        Config2? SelectTask (Project projet)
        {
            // Passing false keeps GetBlockingReason from yielding to other queues, since that
            // check calls SelectTask on other projects and would otherwise recurse between them.
            return GetRunnableTasks (projet, false).FirstOrDefault ();
        }

        IEnumerable<Config2> GetRunnableTasks (Project projet, bool cede = true)
        {
            // A closed tab yields nothing. Waiting tasks that are not running and have no blocking
            // reason are ordered by how many project tasks depend on them, directly or not, then
            // by creation time. The query is lazy and recomputes on each enumeration.
            return projet.OngletFerme ? Array.Empty<Config2> () : projet.Taches.Where (t => t.Statut is JobState.EnAttente or JobState.AttenteReset && !enCours.ContainsKey (t) && GetBlockingReason (projet, t, cede) == null).OrderByDescending (t => projet.Taches.Count (o => DependsOn (projet, o, t))).ThenBy (t => t.CreeeLe);
        }

        HashSet<string> GetBusyFolders ()
        {
            // Null arguments make every running task count.
            return GetBusyFoldersFor (null, null);
        }

        /// <summary>Dossiers occupés par les tâches en cours (hors celles de la même chaîne que
        /// la tâche donnée) : dossier de leur projet et fichiers techniques concernés.</summary>
        HashSet<string> GetBusyFoldersFor (Project? projet, Config2? tache)
        {
            // Folder names compare case-insensitively. Running tasks in the same chain as tache
            // are skipped; each other one adds its project's folder and any project folders it
            // modifies.
            var folders = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
            foreach (var running in enCours.Keys)
                if (projet == null || tache == null || !AreInSameChain (projet, running, tache))
                {
                    var owner = projects.FirstOrDefault (p => p.Taches.Contains (running));
                    if (owner != null)
                        folders.Add (owner.Dossier);

                    folders.UnionWith (GetModifiedConcerns (running));
                }
            return folders;
        }

        List<string> GetModifiedConcerns (Config2 tache)
        {
            var owner = projects.FirstOrDefault (p => p.Taches.Contains (tache));
            // Only tasks of a mod project report concerns, and only entries matching some
            // project's Dossier case-insensitively; a task with no owner gives an empty list.
            return owner == null || !owner.EstMod ? [] : [.. tache.Concernes.Where (d => projects.Any (p => string.Equals (p.Dossier, d, StringComparison.OrdinalIgnoreCase)))];
        }

        /// <summary>Raison pour laquelle la tâche ne démarre pas encore (null si rien ne la
        /// retient).</summary>
        public string? GetBlockingReason (Project projet, Config2 tache, bool cede = true)
        {
            // A running task, or one that is not waiting, has no reason. The checks below run in
            // order and the first match is returned. Prioritaire skips most of them, but not the
            // closed tab, an improvement pause, the global and project blocks or the reset delay.
            if (enCours.ContainsKey (tache) || tache.Statut is not (JobState.EnAttente or JobState.AttenteReset))
                return null;

            if (!tache.Prioritaire)
            {
                var splitSeconds = GetSplitElapsedSeconds (tache);
                if (splitSeconds != null)
                    return $"{StringResources.GetString6492 ()}{splitSeconds}{StringResources.GetString6493 ()}";
            }
            if (projet.OngletFerme)
                return StringResources.GetString6494 ();
            if (tache.EnAmelioration && tache.Amelioration.Pause is { } pause)
                return StringResources.GetString6495 () + pause + StringResources.GetString6496 ();

            var globalBlock = globalBlockProvider ();
            if (globalBlock != null)
                return globalBlock;

            // AttenteReset waits until RepriseApres; a past or missing time lets the checks
            // continue.
            if (tache.Statut == JobState.AttenteReset && tache.RepriseApres is { } delai && delai > DateTimeOffset.Now)
                return StringResources.GetString6497 () + TextFormatter.FormatDelay (delai - DateTimeOffset.Now) + StringResources.GetString6498 ();

            if (!projet.FileActive && !tache.Prioritaire)
                return StringResources.GetString6499 ();

            var text = projectBlockProvider?.Invoke (projet);
            if (text != null)
                return text;

            var running = enCours.Keys.Where (projet.Taches.Contains).ToList ();
            // A not-before time that falls today uses a fixed text, otherwise the local date
            // formatted with GetString315, followed by the remaining delay.
            if (!tache.Prioritaire && tache.PasAvant is { } notBefore && notBefore > DateTimeOffset.Now)
                return $"{StringResources.GetString6500 ()}{(notBefore.ToLocalTime ().Date == DateTime.Today ? StringResources.GetString1960 () : $"{StringResources.GetString6501 ()}{notBefore.ToLocalTime ().ToString (StringResources.GetString315 ())}{StringResources.GetString6502 ()}")}{StringResources.GetString197 ()}{TextFormatter.FormatDelay (notBefore - DateTimeOffset.Now)}{StringResources.GetString6503 ()}";

            if (!tache.Prioritaire && DescribeDependencies (projet, tache, 40) is { } dependances)
                return StringResources.GetString6504 () + dependances;

            // When GetElapsedSeconds returns a value and the project has a running task, the
            // message names the first running task and that value.
            if (!tache.Prioritaire && GetElapsedSeconds (tache) is { } seconds && running.Count > 0)
                return $"{StringResources.GetString6505 ()}{running[0].Titre}{StringResources.GetString1074 ()}{seconds}{StringResources.GetString6493 ()}";

            // ALaSuite tasks wait while any task of the project runs.
            if (!tache.Prioritaire && tache.ALaSuite && running.Count > 0)
                return StringResources.GetString6506 () + running[0].Titre + StringResources.GetString6507 ();

            // Improvement loops run alone within a project: none starts beside a running task, and
            // nothing starts beside a running loop.
            if (!tache.Prioritaire && running.Count > 0 && (running.Any (t => t.EnAmelioration) || tache.EnAmelioration))
                return StringResources.GetString2176 () + running[0].Titre + StringResources.GetString6508 ();

            var projectTasks = GetRunningTasks (projet);
            // Per-project limit from GetTaskLimit, skipped for tasks with separated entries; the
            // message names the single running task or gives the count.
            if (!tache.Prioritaire && !HasSeparatedTasks (projet, tache) && projectTasks.Count >= GetTaskLimit (projet))
                return projectTasks.Count == 1 ? $"{StringResources.GetString2176 ()}{projectTasks[0].Titre}{StringResources.GetString6508 ()}" : $"{StringResources.GetString6509 ()}{projectTasks.Count}{StringResources.GetString6510 ()}";

            // A mod task awaiting review waits while a running task of the project is in livrent.
            if (!tache.Prioritaire && IsAwaitingReview (projet, tache) && running.FirstOrDefault (livrent.Contains) is { } livree)
                return $"{StringResources.GetString2176 ()}{TextFormatter.Truncate (livree.Titre, 60)}{StringResources.GetString6511 ()}";

            // Conflicts are the folders this task modifies that a running task outside its chain
            // occupies, either as its project's folder or as a folder it modifies itself.
            var busy = tache.Prioritaire ? [] : GetModifiedConcerns (tache).Where (GetBusyFoldersFor (projet, tache).Contains).ToList ();
            if (busy.Count > 0)
                return StringResources.GetString6512 () + ModDependencyHelper.FormatProjectNames (busy, projects) + StringResources.GetString6513 ();

            if (!tache.Prioritaire && running.FirstOrDefault (t => AreInSameChain (projet, t, tache)) is { } chained)
                return StringResources.GetString2176 () + chained.Titre + StringResources.GetString6514 ();

            // With nothing running here, the task still waits while a running task of another
            // project modifies this project's folder.
            if (!tache.Prioritaire && running.Count == 0)
            {
                var lectrice = enCours.Keys.FirstOrDefault (t => !projet.Taches.Contains (t) && GetModifiedConcerns (t).Contains (projet.Dossier, StringComparer.OrdinalIgnoreCase));
                if (lectrice != null)
                    return $"{StringResources.GetString2176 ()}{TextFormatter.Truncate (lectrice.Titre, 60)}{StringResources.GetString1074 ()}{projects.FirstOrDefault (p => p.Taches.Contains (lectrice))?.Nom}{StringResources.GetString6515 ()}";
            }

            // A task that modifies no other project defers to the task another active queue would
            // pick next when that task modifies this project's folder.
            if (!tache.Prioritaire && cede && running.Count == 0 && GetModifiedConcerns (tache).Count == 0)
            {
                var attendue = projects.Where (p => p != projet && p.FileActive).Select (SelectTask).FirstOrDefault (t => t != null && GetModifiedConcerns (t).Contains (projet.Dossier, StringComparer.OrdinalIgnoreCase));
                if (attendue != null)
                    return $"{StringResources.GetString2176 ()}{TextFormatter.Truncate (attendue.Titre, 60)}{StringResources.GetString1074 ()}{projects.FirstOrDefault (p => p.Taches.Contains (attendue))?.Nom}{StringResources.GetString6516 ()}";
            }

            // The global limit is not clamped, so a TachesSimultanees of 0 blocks every
            // non-priority task; the message lists the labels of all running tasks.
            var limit = settingsProvider ().TachesSimultanees;
            return !tache.Prioritaire && enCours.Count >= limit ? $"{StringResources.GetString6509 ()}{TextFormatter.Pluralize (enCours.Count, StringResources.GetString4099 ())}{StringResources.GetString6517 ()}{limit}{StringResources.GetString2957 ()}{string.Join (StringResources.GetString366 (), enCours.Keys.Select (t => BuildTaskLabel (projet, t)))}" : null;
        }

        public string? DescribeBlockingReason (Project projet, Config2 tache)
        {
            // Uses the default cede true, so yielding to other queues is included.
            return GetBlockingReason (projet, tache);
        }

        public bool CanStart (Project projet, Config2 tache)
        {
            // Only checks that the task is not running and that no global or project block
            // applies; dependencies, delays and limits are left to GetBlockingReason.
            return !enCours.ContainsKey (tache) && globalBlockProvider () == null && projectBlockProvider?.Invoke (projet) == null;
        }
    }
}
