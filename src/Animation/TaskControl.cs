/*
 * Pauses, resumes and stops tasks held by a TaskOrchestrator, either one at a time or as a group
 * made of a root and its parts. Before acting, each operation marks the affected tasks in
 * ActionThrottle and releases them afterwards or on failure. Resuming resets stopped tasks,
 * re-enables the project queue and dispatches ready tasks. Stopping asks for confirmation where a
 * window is involved, calls StopTask, polls up to 50 × 200 ms = 10 s for the run to end, then
 * reviews or finalises the tasks. The static set chefsEnPause is shared between the group
 * operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using App.Planning;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;

namespace Animation;

internal static class TaskControl
{
    /// <summary>
    /// Ids of group roots stopped by PauseTaskGroup. ResumeTaskGroup restarts a root only if its id
    /// is still here, so a root stopped some other way stays stopped.
    /// </summary>
    private static readonly HashSet<string> chefsEnPause = [];

    public static bool EnPause(Config2 tache) => chefsEnPause.Contains(tache.Id);

    /// <summary>
    /// Pending means not finished and in one of five statuses. A finished task never qualifies,
    /// whatever its status.
    /// </summary>
    public static bool IsPending(Config2 tache) => !tache.Finie && tache.Statut is JobState.EnAttente or JobState.EnCours or JobState.AttenteReset or JobState.Arretee or JobState.AValider;

    public static void IsPaused(TaskOrchestrator orch, Config2 tache)
    {
        // The task and its descendants are marked only when there is something to pause: a running
        // task, or an unfinished one that is waiting or awaiting reset.
        if (orch.IsRunning(tache) || tache.Finie is false && tache.Statut is JobState.EnAttente or JobState.AttenteReset)
        {
            ActionThrottle.Combine(new DescendantSource<Config2>(tache));
        }

        if (orch.IsRunning(tache))
        {
            orch.StopTask(tache);
        }
        else if (tache.Finie is false && tache.Statut is JobState.EnAttente or JobState.AttenteReset)
        {
            tache.Statut = JobState.Arretee;
            tache.RepriseApres = null;
            orch.RefreshAll();
        }
    }

    public static void StopTaskInProject(TaskOrchestrator orch, Project projet, Config2 tache)
    {
        // Running or finished tasks are skipped. Otherwise the marks are released, the task is
        // reset and the queue is dispatched again.
        if (orch.IsRunning(tache) || tache.Finie)
        {
            return;
        }

        ActionThrottle.Release(new DescendantSource<Config2>(tache));
        orch.ResetTask(tache);
        orch.EnableQueue(projet);
        orch.DispatchReadyTasks();
    }

    public static void PauseTaskGroup(TaskOrchestrator orch, Config2 racine, IEnumerable<Config2> parties)
    {
        // Parts are paused before the root. The root is recorded in chefsEnPause only if it was
        // actually running.
        foreach (Config2 partie in parties)
        {
            IsPaused(orch, partie);
        }

        if (orch.IsRunning(racine))
        {
            ActionThrottle.Combine(new DescendantSource<Config2>(racine));
            chefsEnPause.Add(racine.Id);
            orch.StopTask(racine);
        }
    }

    public static void ResumeTaskGroup(TaskOrchestrator orch, Project projet, Config2 racine, IEnumerable<Config2> parties)
    {
        ActionThrottle.Release(parties.Append(racine));
        // Only parts that are unfinished, stopped and idle are reset. Parts stopped for other
        // reasons are reset too.
        foreach (Config2 partie in parties.Where(t => !t.Finie && t.Statut == JobState.Arretee && !orch.IsRunning(t)))
        {
            orch.ResetTask(partie);
        }

        // The removal runs first, so the pause record is cleared even when the root is not reset.
        if (chefsEnPause.Remove(racine.Id) && racine.Statut == JobState.Arretee && !orch.IsRunning(racine))
        {
            orch.ResetTask(racine);
        }

        orch.EnableQueue(projet);
        orch.DispatchReadyTasks();
    }

    public static async Task PromptTaskAsync(IWin32Window? fenetre, TaskOrchestrator orch, Project projet, Config2 tache)
    {
        string question = (orch.IsRunning(tache) ? StringResources.ConfirmStopActiveTask() : StringResources.ConfirmStopTask()) + StringResources.StopTaskFilesNotice();
        if (MessageDialog.Ask(fenetre, question, StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // ConfigureAwait(true) keeps the continuation on the UI context, which the dialogs and
        // orchestrator calls run on.
        await StopTasksAsync(fenetre, orch, projet, [tache]).ConfigureAwait(true);
    }

    public static async Task PromptResumeGroupAsync(IWin32Window? fenetre, TaskOrchestrator orch, Project projet, Config2 racine, IEnumerable<Config2> parties)
    {
        List<Config2> tachesEligibles = [.. parties.Where(IsPending)];
        // Without pending parts or a running or paused root there is nothing to stop, and no
        // dialog is shown.
        bool racineEligible = orch.IsRunning(racine) || EnPause(racine);
        if (tachesEligibles.Count == 0 && !racineEligible)
        {
            return;
        }

        string question = tachesEligibles.Count > 0 ? StringResources.ConfirmStopGroupWithPending() : StringResources.ConfirmStopGroupRootOnly();
        if (MessageDialog.Ask(fenetre, question, StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // The root is marked and stopped here but is not passed to StopTasksAsync, so it is not
        // reviewed.
        ActionThrottle.StopEntries(tachesEligibles.Append(racine));
        chefsEnPause.Remove(racine.Id);
        if (orch.IsRunning(racine))
        {
            orch.StopTask(racine);
        }

        await StopTasksAsync(fenetre, orch, projet, tachesEligibles).ConfigureAwait(true);
    }

    public static async Task ResumeGroupAsync(TaskOrchestrator orch, Project projet, Config2 racine, IEnumerable<Config2> parties)
    {
        List<Config2> tachesEligibles = [.. parties.Where(IsPending)];
        ActionThrottle.StopEntries(tachesEligibles.Append(racine));
        chefsEnPause.Remove(racine.Id);
        if (orch.IsRunning(racine))
        {
            orch.StopTask(racine);
        }

        // Same as PromptResumeGroupAsync without the confirmation. A null window is passed for any
        // error message.
        await StopTasksAsync(null, orch, projet, tachesEligibles).ConfigureAwait(true);
    }

    public static async Task StopTaskAsync(IWin32Window? fenetre, TaskOrchestrator orch, Config2 tache)
    {
        if (tache.Finie)
        {
            return;
        }

        if (MessageDialog.Ask(fenetre, StringResources.ConfirmEndTask(), StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        ActionThrottle.StopEntries(new DescendantSource<Config2>(tache));
        orch.StopTask(tache);
        // Polls up to 50 times at 200 ms, that is 10 s at most.
        for (int tentatives = 0; tentatives < 50 && orch.IsRunning(tache); tentatives++)
        {
            await Task.Delay(200).ConfigureAwait(true);
        }

        // On timeout the marks are released and a warning is shown. The task is left unfinished
        // with its status unchanged.
        if (orch.IsRunning(tache))
        {
            ActionThrottle.Release(new DescendantSource<Config2>(tache));
            MessageDialog.Ask(fenetre, StringResources.TaskStillRunning(), StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Only active or waiting statuses become stopped. Other statuses are kept when the task is
        // marked finished.
        if (tache.Statut is JobState.EnAttente or JobState.EnCours or JobState.AttenteReset)
        {
            tache.Statut = JobState.Arretee;
            tache.RepriseApres = null;
        }

        tache.Finie = true;
        orch.RefreshAll();
        ActionThrottle.Release(new DescendantSource<Config2>(tache));
    }

    private static async Task StopTasksAsync(IWin32Window? fenetre, TaskOrchestrator orch, Project projet, List<Config2> taches)
    {
        ActionThrottle.StopEntries(taches);
        try
        {
            foreach (Config2 tache in taches)
            {
                orch.StopTask(tache);
            }

            // The wait ends as soon as no task is running or after 10 s. Review happens
            // regardless, one task at a time. With an empty list nothing waits or is reviewed.
            for (int tentatives = 0; tentatives < 50 && taches.Any(orch.IsRunning); tentatives++)
            {
                await Task.Delay(200).ConfigureAwait(true);
            }

            foreach (Config2 tache in taches)
            {
                await orch.ReviewTaskAsync(projet, tache).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // On any failure every task's marks are released, and the error is reported, logged
            // with the project name and shown as a warning.
            ActionThrottle.Release(taches);
            ErrorReporter.Report(ex, false);
            ErrorLog.WriteLog(StringResources.StopFailedPrefix() + projet.Nom + StringResources.StopFailedSuffix(), ex.Message, StringResources.StopFailedCategory());
            MessageDialog.Ask(fenetre, StringResources.StopFailedMessage(), StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
