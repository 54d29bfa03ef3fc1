/*
 * Runs actions on a task behind a wait cursor and turns any failure into a report, a log entry and
 * a warning dialog. ForEachTaskAsync and RunImprovementAsync both go through ApplyToTaskAsync,
 * which rebuilds the task list from blocage whether the action succeeds or fails.
 * RunImprovementAsync works on the project's first improvement task: if it is paused, a drop-down
 * offers resume or retry; otherwise it retries it at once.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Domain;
using Resources;

namespace App.Planning
{
    internal sealed partial class TaskListPanel : Panel
    {
        /// <summary>
        /// Applique l'action à la tâche choisie, s'il y en a une.
        /// </summary>
        private async Task ForEachTaskAsync(Func<Config2, Task> action)
        {
            // Choisie is read once into a local, so the null check and the call use the same task.
            Config2? choisie = Choisie;
            if (choisie != null)
            {
                await ApplyToTaskAsync(choisie, action);
            }
        }

        /// <summary>
        /// Exécute l'action sur la tâche sous curseur d'attente ; une erreur est journalisée puis affichée.
        /// </summary>
        private async Task ApplyToTaskAsync(Config2 tache, Func<Config2, Task> action)
        {
            UseWaitCursor = true;
            try
            {
                try
                {
                    // Awaiting inside the inner try also catches exceptions thrown after the
                    // action's first await.
                    await action(tache);
                }
                catch (Exception ex)
                {
                    ErrorReporter.Report(ex, false);
                    // The log category depends on whether the message contains either of two
                    // resource strings, ignoring case.
                    global::IdeaBoard2.ErrorLog.WriteLog(StringResources.CAf() + tache.Titre + StringResources.KR() + Projet.Nom + StringResources.di(), ex.Message,
                        ex.Message.Contains(StringResources.Blv(), StringComparison.OrdinalIgnoreCase) || ex.Message.Contains(StringResources.CAG(), StringComparison.OrdinalIgnoreCase)
                            ? StringResources.CAg() : StringResources.bDv());
                    // The dialog's result is discarded; it only informs the user.
                    _ = global::IdeaBoard2.MessageDialog.Ask(FindForm(), ex.Message, StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // These steps are in finally, so the cursor is reset and the list rebuilt even
                // when the action fails.
                UseWaitCursor = false;
                RebuildTaskList(blocage);
            }
        }

        /// <summary>
        /// Lance la boucle d'amélioration ; si elle est en pause, propose un menu.
        /// Sans boucle, active l'amélioration automatique ou rafraîchit la vue.
        /// </summary>
        private async Task RunImprovementAsync()
        {
            Config2? boucle = Projet.Taches.FirstOrDefault(DelegateCache.Instance.IsImprovement);
            if (boucle != null)
            {
                if (boucle.Amelioration.Pause != null)
                {
                    var menu = new ContextMenuStrip();
                    menu.Items.Add(StringResources.CAH(), null, (s, e) => orchestrateur.ResumeImprovement(Projet, boucle));
                    menu.Items.Add(StringResources.CAh(), null, async (s, e) => await ApplyToTaskAsync(boucle, t => orchestrateur.RetryTaskAsync(Projet, t)));
                    // BeginInvoke defers disposal until the Closed event has finished being
                    // raised.
                    menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
                    global::ClaudeRunner.Placement.ShowDropDownRelative(menu, boutonAmelioration, new Point(0, boutonAmelioration.Height), false, false);
                    return;
                }
                await ApplyToTaskAsync(boucle, t => orchestrateur.RetryTaskAsync(Projet, t));
                return;
            }

            // If automatic improvement is already on, only the list is rebuilt.
            if (!global::Dashboard.AutomationHelper.IsAutoImprovementOn(Projet))
            {
                global::Dashboard.AutomationHelper.EnableAutoImprovement(Projet);
                orchestrateur.RefreshAll();
                RebuildTaskList(blocage);
                return;
            }

            RebuildTaskList(blocage);
        }
    }
}
