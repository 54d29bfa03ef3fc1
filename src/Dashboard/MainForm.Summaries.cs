/*
 * Handles several main-window workflows: checking for a newer publication, running one chat job at
 * a time with the send button locked, regenerating summaries and reports, closing project pages,
 * and opening module pages. The summary and report routines share a pattern: a busy flag makes a
 * second call only set a redo flag, and the running loop repeats its whole pass until no redo was
 * requested, so requests arriving mid-pass are not lost. After each generated item the project
 * list is saved and the status refreshed, so progress persists item by item.
 */
using System.Text.Json;
using AiSelection;
using Animation;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard
{
    internal sealed partial class MainForm : Form
    {
        #region Mise à jour

        /// <summary>
        /// When auDemarrage is true the check stays quiet: failures show no dialog, only
        /// InvalidOperationException and JsonException are logged, and finding nothing shows
        /// nothing. A manual check reports both outcomes and, when an update is found, reloads
        /// state after showing it.
        /// </summary>
        private async Task CheckForUpdateAsync(bool auDemarrage)
        {
            // Stamped before the request, so a failed attempt still counts as a check.
            miseAJourVerifieeLe = DateTimeOffset.Now;
            UpdateService.Publication? publication;
            try
            {
                publication = await UpdateService.FindLatestPublicationAsync(config, CancellationToken.None);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException)
            {
                if (!auDemarrage)
                {
                    MessageDialog.Ask(this, StringResources.UpdateCheckFailedMessage() + ex.Message, StringResources.AppTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (ex is InvalidOperationException or JsonException)
                {
                    ErrorLog.WriteLog(StringResources.UpdateLogCategory(), ex.Message, StringResources.UpdateLogContext());
                }
                return;
            }
            // A null publication means nothing newer was found.
            if (publication == null)
            {
                if (!auDemarrage)
                    MessageDialog.Ask(this, StringResources.NoUpdateMessage() + UpdateService.NomActuel + StringResources.NoUpdateSuffix(), StringResources.AppTitle());
                return;
            }
            ShowUpdateAvailable(publication);
            if (!auDemarrage)
                await LoadStateAsync();
        }

        #endregion

        #region Chat

        /// <summary>
        /// A call made while another job runs returns at once without running travail. The optional
        /// announcement is posted first, then the reply, or an error message if travail throws. The
        /// finally block always clears chatEnCours and restores the button, even on failure.
        /// </summary>
        private async Task RunWithAnnouncementAsync(string? annonce, Func<Task<string>> travail)
        {
            if (chatEnCours) return;
            chatEnCours = true;
            if (annonce != null) AddMessage(StringResources.AssistantName(), annonce, null);
            RefreshHistories();
            boutonEnvoyer.Enabled = false;
            boutonEnvoyer.Text = StringResources.SendingLabel();
            try
            {
                string reponse = await travail();
                AddMessage(StringResources.AssistantName(), reponse, null);
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, true);
                AddMessage(StringResources.AssistantName(), StringResources.ErrorPrefix() + ex.Message, null);
            }
            finally
            {
                chatEnCours = false;
                boutonEnvoyer.Enabled = true;
                boutonEnvoyer.Text = StringResources.SendLabel();
                RefreshStatus();
            }
        }

        #endregion

        #region Résumés

        /// <summary>
        /// If this is called again while a run is in progress, only resumesARefaire is set. For
        /// example, two calls during the first pass still cause just one extra pass.
        /// </summary>
        private async Task GenerateResumesAsync()
        {
            if (resumesEnCours)
            {
                resumesARefaire = true;
                return;
            }
            resumesEnCours = true;
            try
            {
                do
                {
                    resumesARefaire = false;
                    // Within each pass, stale report groups are handled first, then pending
                    // digests.
                    foreach ((Project projet, Config2 tache, List<Config2> cibles) in SessionReport.FindStaleGroups(ouverts, orchestrateur))
                    {
                        // A task may have been removed from its project while an earlier await was
                        // pending, so such entries are skipped.
                        if (!projet.Taches.Contains(tache)) continue;
                        await SessionReport.GenerateResumeAsync(config, orchestrateur, projet, tache, cibles, ModuleRegistry.IsModuleAllowed(StringResources.SummariesModuleName()));
                        ProjectStore.SaveProjects(projets);
                        RefreshStatus();
                        ecranSimple?.RefreshTasks();
                    }
                    foreach ((Project projet, Config2 tache) in SessionDigest.FindPendingTasks(ouverts, orchestrateur))
                    {
                        if (!projet.Taches.Contains(tache)) continue;
                        await SessionDigest.SummarizeAsync(config, orchestrateur, projet, tache);
                        ProjectStore.SaveProjects(projets);
                        RefreshStatus();
                        ecranSimple?.RefreshTasks();
                    }
                }
                while (resumesARefaire);
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, true);
            }
            finally
            {
                // Cleared in finally so an exception does not block every later call.
                resumesEnCours = false;
            }
        }

        #endregion

        #region Bilans

        private async Task GenerateReportsAsync()
        {
            if (bilansEnCours)
            {
                bilansARefaire = true;
                return;
            }
            bilansEnCours = true;
            try
            {
                do
                {
                    bilansARefaire = false;
                    // ToList takes a snapshot of all project and task pairs, so changes made
                    // during the awaits do not disturb the enumeration. Tasks removed meanwhile
                    // are caught by the Contains check.
                    foreach ((Project projet, Config2 tache) in ouverts.SelectMany(p => p.Taches.Select(t => (p, t))).ToList())
                    {
                        if (!projet.Taches.Contains(tache)) continue;
                        if (!TaskSummarizer.NeedsSummary(tache)) continue;
                        // Without the summaries module, TaskSummarizer.Remplir is used instead of
                        // the asynchronous summary.
                        if (ModuleRegistry.IsModuleAllowed(StringResources.SummariesModuleName()))
                            await TaskSummarizer.SummarizeAsync(config, projet, tache);
                        else
                            TaskSummarizer.Remplir(tache);
                        ProjectStore.SaveProjects(projets);
                        RefreshStatus();
                    }
                }
                while (bilansARefaire);
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, true);
            }
            finally
            {
                bilansEnCours = false;
            }
        }

        #endregion

        #region Projets et conversations
        /// <summary>
        /// Awaits LaunchTask for each task on a copy of the task list, then removes the project and
        /// saves. It navigates away before closing and disposing, so the visible page is never a
        /// disposed one. Tabs are rebuilt last.
        /// </summary>
        private async Task ProcessPageKeepRecentAsync(TaskListPanel page, bool garderDansRecents)
        {
            foreach (Config2 tache in page.Projet.Taches.ToList())
                await TaskOrchestrator.LaunchTask(page.Projet, tache);
            if (garderDansRecents)
                RecentProjectStore.Record(page.Projet, projets);
            projets.Remove(page.Projet);
            ProjectStore.SaveProjects(projets);
            pagesProjets.Remove(page);
            if (pageVisible == page)
                NavigateToPage(pageWorkspace);
            CloseProject(page);
            page.Dispose();
            RebuildTabs();
            RefreshStatus();
        }

        #endregion

        #region Fermeture de projet

        private async Task ProcessPageAsync(TaskListPanel page)
        {
            // Closing is refused while any of the project's tasks is running.
            if (page.Projet.Taches.Any(orchestrateur.IsRunning))
            {
                MessageDialog.Ask(this, StringResources.ProjectBusyMessage(), StringResources.AppTitle());
                return;
            }
            string action = StringResources.CloseProjectPrefix() + page.Projet.Nom + StringResources.CloseProjectSuffix();
            if (MessageDialog.Ask(this, action, StringResources.AppTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // A confirmed close keeps the project in the recent list.
            await ProcessPageKeepRecentAsync(page, true);
        }

        #endregion

        #region Modules

        /// <summary>
        /// The stored manifest with the same key is used when one exists, otherwise the one passed
        /// in. A null page ends without navigating.
        /// </summary>
        private async void ShowModuleAsync(ModuleManifest module)
        {
            TaskListPanel? page = await LoadPageAsync(ModuleStore.FindModule(module.Key) ?? module);
            if (page == null) return;
            NavigateToPage(page);
            page.Reload(StringResources.GetString138());
        }

        #endregion
    }
}
