/*
 * Small helper classes that each carry captured state (a project, a task, a group or a context) in
 * public fields and expose short tests or actions over that state. Callers must set the fields
 * before calling the methods, since the methods dereference them directly. Most are one-line
 * predicates over tasks and projects that the orchestrator uses to pick ready tasks, find blockers
 * and build labels. StopLoopRunner pauses a task, SessionRunner turns progress updates into saved
 * task state and builds the next prompt, and ChannelOpener flushes pending exchanges once the
 * input channel it opened reports that it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AiSelection;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    private sealed partial class RangeExclusionFilter
    {
        internal bool IsNotExcluded(string rangee)
        {
            // True only when the value is absent from rangees.
            return !rangees.Contains(rangee);
        }
    }

    private sealed class GroupMatchFilter
    {
        /// <summary>
        /// Must be set before MatchesGroup is called, or the Id read throws.
        /// </summary>
        public Meeting groupe;

        internal bool MatchesGroup(Config2 tacheCandidate)
        {
            // Matches on Id string equality only, so a task and a group with the same Id are
            // treated as matching.
            return tacheCandidate.Id == groupe.Id;
        }
    }

    private sealed class TaskMatchFilter
    {
        public Config2 tache;

        internal bool MatchesTargetTask(Meeting groupeCandidat)
        {
            // The same Id test as GroupMatchFilter, but it runs over groups for a fixed task.
            return groupeCandidat.Id == tache.Id;
        }
    }

    private sealed class GroupFilter
    {
        public Meeting groupe;

        internal bool MatchesFilterGroup(Config2 tacheCandidate)
        {
            return tacheCandidate.Id == groupe.Id;
        }

        internal bool IsNotSeparate(string id)
        {
            // True when the id is not listed in the group's Separees collection.
            return !groupe.Separees.Contains(id);
        }
    }

    private sealed class GuardedFlagFilter
    {
        public bool[] gardees;

        internal bool IsGuarded(string ligne, int index)
        {
            // The line text is ignored and only the index decides the result. An index outside
            // gardees throws.
            return gardees[index];
        }
    }

    private sealed class StopLoopRunner
    {
        public TaskOrchestrator Orchestrator;
        public Project projet;
        public Config2 tache;
        public string raison;

        /// <summary>Met la tâche en pause puis la retire des boucles arrêtées, quoi qu'il arrive.</summary>
        internal async Task RunStopLoop()
        {
            // The finally block removes the task from bouclesArretees and refreshes even when
            // PauseTaskAsync throws. The exception still propagates after that.
            try
            {
                await Orchestrator.PauseTaskAsync(projet, tache, raison);
            }
            finally
            {
                Orchestrator.bouclesArretees.Remove(tache);
                Orchestrator.RefreshAll();
            }
        }
    }

    private sealed class ProjectTaskFilter
    {
        public Project projet;

        /// <summary>
        /// Eligible means the task belongs to this project and IsDone(task) is false.
        /// </summary>
        internal bool IsProjectTaskEligible(Config2 tacheCandidate)
        {
            return projet.Taches.Contains(tacheCandidate) && !IsDone(tacheCandidate);
        }
    }

    private sealed class DependencyPicker
    {
        public Project projet;
        public Config2 tache;
        public HashSet<Config2> dependantes;
        public Config2 chef;
        public Func<string, bool> IdMatcher;

        internal Config2 FindTaskById(string id)
        {
            // Returns null when no task has the id, and the first match when ids repeat.
            return projet.Taches.FirstOrDefault(t => t.Id == id);
        }

        internal bool IsPickable(Config2 tacheCandidate)
        {
            // ReferenceEquals excludes only this exact instance, not another task object with the
            // same Id.
            return !ReferenceEquals(tacheCandidate, tache) && !IsDone(tacheCandidate);
        }

        internal bool IsPickableNotBlocked(Config2 tacheCandidate)
        {
            // The same test as IsPickable, but it also rejects tasks in the Arretee or AValider
            // state.
            return !ReferenceEquals(tacheCandidate, tache) && !IsDone(tacheCandidate)
                && tacheCandidate.Statut is not (JobState.Arretee or JobState.AValider);
        }

        internal bool HasDependantWithId(string id)
        {
            // Compares by Id, while IsNotLeadOrDependant tests membership in the same set by the
            // set's own equality.
            return dependantes.Any(t => t.Id == id);
        }

        internal bool IsNotLeadOrDependant(Config2 tacheCandidate)
        {
            return !ReferenceEquals(tacheCandidate, chef) && !dependantes.Contains(tacheCandidate);
        }
    }

    private sealed class TaskLabelBuilder
    {
        public int longueur;
        public TaskOrchestrator Orchestrator;
        public Project projet;

        internal string BuildTaskLabel(Config2 tacheCandidate)
        {
            // Builds a prefix, then the title truncated to longueur, then a separator, then one of
            // two resource strings depending on whether the orchestrator reports the task as
            // running.
            return string.Concat(StringResources.uW(), TextFormatter.Truncate(tacheCandidate.Titre, longueur), StringResources.fV(),
                Orchestrator.IsRunning(tacheCandidate) ? StringResources.bXg() : StringResources.GetString138());
        }

        internal Config2 FindTaskByLabel(string id)
        {
            // Looks the task up by Id, not by label text. It returns null when nothing matches.
            return projet.Taches.FirstOrDefault(t => t.Id == id);
        }
    }

    private sealed class ReferenceIdMatcher
    {
        public string ReferenceId;

        internal bool MatchesReferenceId(Config2 tacheCandidate)
        {
            return tacheCandidate.Id == ReferenceId;
        }
    }

    private sealed class ReadyTaskSelector
    {
        public TaskOrchestrator Orchestrator;
        public Project projet;

        /// <summary>Prête à partir : ni en cours, ni différée, ni bloquée, ni en découpe ; à faire, ou en attente d'un reset échu.</summary>
        internal bool IsReadyToRun(Config2 tacheCandidate)
        {
            // Running or finished tasks are never ready. The checks for deferral, blockers and
            // splitting come next, and only then does the status decide.
            if (Orchestrator.enCours.ContainsKey(tacheCandidate) || IsDone(tacheCandidate))
                return false;
            if (tacheCandidate.PasAvant > DateTimeOffset.Now)
                return false;
            if (GetFirstBlocker(projet, tacheCandidate) != null || Orchestrator.enDecoupe.ContainsKey(tacheCandidate))
                return false;
            // Example: an EnAttente task with no future PasAvant, no blocker and no split in
            // progress returns true. An AttenteReset task returns true only once RepriseApres has
            // passed. Any other status returns false.
            if (tacheCandidate.Statut == JobState.EnAttente)
                return true;
            if (tacheCandidate.Statut == JobState.AttenteReset)
                return tacheCandidate.RepriseApres <= DateTimeOffset.Now;
            return false;
        }

        internal int CountBlockingSiblings(Config2 tacheCandidate)
        {
            // Counts unfinished tasks, other than the candidate, that list the candidate's Id as a
            // prerequisite. For example, if B and C both list A and B is done, A gets 1.
            return projet.Taches.Count(t => !IsDone(t) && !ReferenceEquals(t, tacheCandidate)
                && ParsePrerequisiteIds(t).Contains(tacheCandidate.Id));
        }
    }

    private sealed class ProjectTaskMembership
    {
        public Config2 tache;

        internal bool ContainsTask(Project projetCandidat)
        {
            return projetCandidat.Taches.Contains(tache);
        }
    }

    private sealed class ProjectMatchFilter
    {
        public Config2 tache;
        public TaskOrchestrator Orchestrator;

        internal bool ProjectContainsTask(Project projetCandidat)
        {
            return projetCandidat.Taches.Contains(tache);
        }

        internal bool HasProjectWithFolder(string dossier)
        {
            // Only projects with EstMod set count, and folders are compared case-insensitively.
            return Orchestrator.projects.Any(p => p.EstMod && p.Dossier.Equals(dossier, StringComparison.OrdinalIgnoreCase));
        }
    }

    private sealed class BlockedTaskEvaluator
    {
        public TaskOrchestrator Orchestrator;
        public Project projet;
        public Config2 tache;
        public Config2 lectrice;
        public Config2 attendue;

        internal bool IsBlockedByOthers(Config2 tacheCandidate)
        {
            // A candidate blocks when it reports modified concerns and is not in the same chain as
            // tache.
            return Orchestrator.GetModifiedConcerns(tacheCandidate).Count > 0 && !AreInSameChain(projet, tacheCandidate, tache);
        }

        internal bool IsOutsideProjectInFolder(Config2 tacheCandidate)
        {
            // Selects tasks from other projects whose modified concerns include this project's
            // folder, ignoring case.
            return !projet.Taches.Contains(tacheCandidate)
                && Orchestrator.GetModifiedConcerns(tacheCandidate).Contains(projet.Dossier, StringComparer.OrdinalIgnoreCase);
        }

        internal bool ProjectHasReader(Project projetCandidat)
        {
            return projetCandidat.Taches.Contains(lectrice);
        }

        internal bool IsOtherActiveProject(Project projetCandidat)
        {
            return !ReferenceEquals(projetCandidat, projet) && projetCandidat.FileActive;
        }

        internal bool IsTaskInFolder(Config2 tacheCandidate)
        {
            // The null check comes first, so neither enCours nor GetModifiedConcerns ever sees a
            // null task. Tasks that are already running are excluded.
            return tacheCandidate != null && !Orchestrator.enCours.ContainsKey(tacheCandidate)
                && Orchestrator.GetModifiedConcerns(tacheCandidate).Contains(projet.Dossier, StringComparer.OrdinalIgnoreCase);
        }

        internal bool ProjectHasExpected(Project projetCandidat)
        {
            return projetCandidat.Taches.Contains(attendue);
        }

        internal string BuildBlockedMessage(Config2 bloqueuse)
        {
            // nomProjet is null when no project contains the blocker, and interpolation then
            // writes nothing for it.
            string nomProjet = Orchestrator.projects.FirstOrDefault(p => p.Taches.Contains(bloqueuse))?.Nom;
            return $"{StringResources.uW()}{bloqueuse.Titre}{StringResources.KR()}{nomProjet}{StringResources.di()}";
        }
    }

    /// <summary>
    /// Shared by NextTaskFilter, which reads the project and orchestrator through this holder
    /// rather than its own fields.
    /// </summary>
    private sealed class ContextHolder
    {
        public Project projet;
        public TaskOrchestrator Orchestrator;
    }

    private sealed class NextTaskFilter
    {
        public Config2 suivante;
        public ContextHolder Context;

        internal bool IsBlockingNext(Config2 tacheCandidate)
        {
            // The same blocking rule as IsBlockedByOthers, applied against suivante instead of
            // tache.
            return Context.Orchestrator.GetModifiedConcerns(tacheCandidate).Count > 0
                && !AreInSameChain(Context.projet, tacheCandidate, suivante);
        }
    }

    private sealed class VersionedTaskFilter
    {
        public Config2 tache;
        public Project projet;

        internal bool HasVersionInProject(Config2 tacheCandidate)
        {
            // Keeps only other tasks of this project that have a non-null Version.
            return !ReferenceEquals(tacheCandidate, tache) && projet.Taches.Contains(tacheCandidate) && tacheCandidate.Version != null;
        }
    }

    private sealed partial class StatusReporter
    {
        /// <summary>Relaie l'état, sauf si une découpe en cours en fournit sa propre phrase.</summary>
        internal void ReportStatus(string etat)
        {
            // A null phrase means no split is in progress, so the raw state is forwarded.
            string phrase = Orchestrator.BuildSplitPhrase(projet, tache);
            if (phrase == null)
            {
                Orchestrator.Evenement?.Invoke(etat);
                return;
            }
            // A phrase equal to this resource string raises no event at all.
            if (phrase != StringResources.GetString138())
                Orchestrator.Evenement?.Invoke(phrase);
        }
    }

    private sealed partial class SessionRunner
    {
        internal void ApplyProgress(Avancement avancement)
        {
            // Each part of the progress update is handled independently, and null parts are
            // skipped.
            Mesure mesure = avancement.Mesure;
            if (mesure is not null)
                Reporter.Orchestrator.MesureRecue?.Invoke(mesure);

            string sessionId = avancement.SessionId;
            // A new session id is stored together with the provider key of iaPassage and saved at
            // once, so a later run can resume that session.
            if (sessionId != null && sessionId != Reporter.tache.SessionId)
            {
                Reporter.tache.SessionId = sessionId;
                Reporter.tache.IaSession = ModelRouter.ProviderKey(iaPassage);
                ProjectStore.SaveProjects(Reporter.Orchestrator.projects);
            }

            IReadOnlyList<EtapeTodo> todos = avancement.Todos;
            if (todos != null)
            {
                suivi.SetTodos(todos);
                Reporter.Orchestrator.Change?.Invoke();
            }

            string refus = avancement.Refus;
            // Refusals are deduplicated and capped at 20 entries. A 21st distinct refusal is
            // dropped.
            if (refus != null && !Reporter.tache.Refus.Contains(refus) && Reporter.tache.Refus.Count < 20)
            {
                Reporter.tache.Refus.Add(refus);
                ProjectStore.SaveProjects(Reporter.Orchestrator.projects);
            }

            string action = avancement.Action;
            if (action == null)
                return;

            // Each action is added with a timestamp. Past 1500 entries, one entry is removed: the
            // first line that matches IsLetterHeaderLine, or else the oldest. The journal
            // therefore stays at 1500 once it fills.
            journal.Add(StringResources.QV() + DateTime.Now.ToString(StringResources.aWB()) + StringResources.GetString320() + action);
            if (journal.Count > 1500)
            {
                int index = journal.FindIndex(IsLetterHeaderLine);
                journal.RemoveAt(index >= 0 ? index : 0);
            }

            // The security flag is set and saved only on its first transition.
            if (action.StartsWith(StringResources.bXH(), StringComparison.Ordinal) && !Reporter.tache.RefusSecurite)
            {
                Reporter.tache.RefusSecurite = true;
                ProjectStore.SaveProjects(Reporter.Orchestrator.projects);
            }

            suivi.RecordAction(action);
            Reporter.Orchestrator.Change?.Invoke();
        }

        /// <summary>
        /// With no current step and no replies, an existing session gets a fixed resume text, while
        /// a new one gets the instructions plus an attachment header.
        /// </summary>
        internal string BuildPrompt(string session)
        {
            if (CurrentStep == null)
            {
                if (reponses.Count <= 0)
                {
                    if (session != null)
                        return StringResources.bXh();
                    return Reporter.tache.Consigne + AttachmentHelper.BuildAttachmentHeader(Reporter.tache.Pieces);
                }
                // A new session receives a full retry prompt, while an existing one receives only
                // the formatted replies. Both are followed by the reply attachments and
                // noteParties.
                string corps = session == null
                    ? BuildRetryPrompt(Reporter.tache, reponses)
                    : string.Join(StringResources.GetString274(), reponses.Select(r => FormatReply(r)));
                List<string> pieces = reponses.SelectMany(r => Lookups.Instance.GetReplyPieces(r)).ToList();
                return corps + AttachmentHelper.BuildAttachmentHeader(pieces) + noteParties;
            }
            // With a current step, the project summary is sent when there is no session or the
            // step has not started. Otherwise the RelanceNote flag chooses between the two
            // resource texts.
            if (session == null || !CurrentStep.EtapeCommencee)
                return BuildProjectSummary(CurrentStep);
            if (!CurrentStep.RelanceNote)
                return StringResources.bXh();
            return StringResources.bXI();
        }

        internal InputSession OpenChannel()
        {
            // The opener is created before the step check, but it is wired up only when a channel
            // is actually opened. When a step is active the method returns null.
            var ouvreur = new ChannelOpener { Runner = this };
            if (CurrentStep != null)
                return null;
            var canal = new InputSession
            {
                AccesPieces = dossiers.Contains(AppPaths.Pieces, StringComparer.OrdinalIgnoreCase)
            };
            // Registers the channel under the task, replacing any channel already stored for it.
            Reporter.Orchestrator.canaux[Reporter.tache] = canal;
            ouvreur.canal = canal;
            // Pending exchanges are flushed when the channel raises Ouvert, not at creation time.
            ouvreur.canal.Ouvert += ouvreur.PostToUiContext;
            return ouvreur.canal;
        }
    }

    private sealed class ChannelOpener
    {
        public InputSession canal;
        public SessionRunner Runner;

        /// <summary>Envoie dans la session ouverte les échanges restés en attente, dans l'ordre, jusqu'au premier refus.</summary>
        internal void SendPendingExchanges()
        {
            bool envoye = false;
            // The pending exchanges are copied into a list first, so the filter is evaluated once
            // before any sending begins.
            foreach (Exchange2 echange in Runner.Reporter.tache.Echanges.Where(e => Lookups.Instance.IsPendingManual(e)).ToList())
            {
                // Exchanges with attachments stay pending when the channel lacks attachment
                // access.
                if (echange.Pieces.Count > 0 && !canal.AccesPieces)
                    continue;
                // The flag is set before Send, so it stays set even when Send fails. The first
                // failure stops the loop and leaves later exchanges unsent.
                echange.PendantTravail = true;
                if (!canal.Send(FormatReply(echange) + AttachmentHelper.BuildAttachmentHeader(echange.Pieces), echange.Message))
                    break;
                echange.EnvoyeLe = DateTimeOffset.Now;
                envoye = true;
            }
            // Refreshes only if at least one exchange was sent.
            if (envoye)
            {
                Runner.Reporter.Orchestrator.RefreshAll();
                Runner.Reporter.Orchestrator.Change?.Invoke();
            }
        }

        internal void PostToUiContext()
        {
            // Without a UI context the exchanges are sent right away on the thread that raised
            // Ouvert. Otherwise the send is posted to that context.
            if (Runner.UiContext == null)
            {
                SendPendingExchanges();
                return;
            }
            Runner.UiContext.Post(OnPostedCallback, null);
        }

        internal void OnPostedCallback(object etat)
        {
            // The posted state argument is ignored.
            SendPendingExchanges();
        }
    }
}
