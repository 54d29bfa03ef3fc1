/*
 * Predicates over project pages and tasks for page switching. They find a project's page, pick
 * other pages in the same folder group that have no running task, and spot tasks that are missing
 * from a project or are marked in progress with nothing running them.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Canvas;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard
{
    internal sealed partial class MainForm : Form
    {
        private sealed class ProjectPageFilter
        {
            public Project projet;

            internal bool IsInProject(TaskListPanel page)
            {
                return page.Projet == projet;
            }
        }

        private sealed class PageSwitchFilter
        {
            public TaskListPanel page;
            public Project projet;
            public MainForm mainForm;
            public Func<Config2, bool> runningFilter;
            public Func<string, bool> folderFilter;
            public Func<Config2, bool> unassignedFilter;

            internal bool IsOtherPageSameFolder(TaskListPanel autre)
            {
                // A page qualifies only if it is another page, its folder is in the same group,
                // and none of its tasks is running in the orchestrator.
                return autre != page
                    && SameGroup(autre.Projet.Dossier, projet.Dossier)
                    && !autre.Projet.Taches.Any(new Func<Config2, bool>(mainForm.orchestrateur.IsRunning));
            }

            internal bool IsTacheUnused(Config2 tache)
            {
                var matcher = new TacheIdMatcher { tache2 = tache };
                // Tasks are compared by Id, not by reference, so a copy of a task already in the
                // project counts as used.
                return !projet.Taches.Any(matcher.HasSameId);
            }

            internal bool IsOtherFolder(string dossier)
            {
                return dossier != StringResources.aql() && SameGroup(dossier, projet.Dossier);
            }

            internal bool IsRunningUnassigned(Config2 tache)
            {
                // Catches tasks whose status says EnCours while the orchestrator is not running
                // them.
                return tache.Statut == JobState.EnCours && !mainForm.orchestrateur.IsRunning(tache);
            }
        }

        private sealed class TacheIdMatcher
        {
            public Config2 tache2;

            internal bool HasSameId(Config2 tache)
            {
                return tache.Id == tache2.Id;
            }
        }
    }
}
