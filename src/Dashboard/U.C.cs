/*
 * Helpers for a MindMapView and the project pages. ProjectListController supplies project lists
 * and opens a project's page at a task, a detail or a new task; each time it finds the first page
 * whose Projet is the same object, navigates to it and then calls into that page. LogWriter builds
 * titled text sections and decides which entries and tasks fall inside its time window. The
 * remaining small classes hold a project or folder and serve as page or folder predicates, and
 * some of them cache their delegate in a field on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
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
        private sealed class ProjectListController
        {
            public MainForm mainForm;
            public MindMapView vue;

            internal IReadOnlyList<Project> GetOpenProjects()
            {
                // Keeps, as a new list, the open projects for which HasActivity returns true.
                return mainForm.ouverts.Where(DelegateCache.ino.HasActivity).ToList();
            }

            internal IReadOnlyList<Project> GetProjects()
            {
                return mainForm.projets;
            }

            internal void ShowProjectTache(Project projet, Config2 tache, Config2 suivante, int? index)
            {
                var locator = new ProjectPageLocator { projet = projet };
                var page = mainForm.pagesProjets.FirstOrDefault(locator.IsPageOfProject);
                // When the project has no page, nothing happens; otherwise the page is navigated
                // to before the task is shown in it.
                if (page == null) return;
                mainForm.NavigateToPage(page);
                page.ShowTaskAt(tache, suivante, index);
            }

            internal void ShowTache(Project projet, Config2 tache)
            {
                mainForm.ShowTask(projet, tache, null);
            }

            internal void ShowPageTache(Project projet, Config2 tache)
            {
                var selector = new ProjectPageSelector { projet = projet };
                var page = mainForm.pagesProjets.FirstOrDefault(selector.IsPageOfProjectSelect);
                if (page == null) return;
                mainForm.NavigateToPage(page);
                page.RefreshDetailState(tache);
            }

            internal void ShowProjectPage(Project projet)
            {
                var closer = new ProjectPageCloser { projet = projet };
                var page = mainForm.pagesProjets.FirstOrDefault(closer.IsPageOfProjectClose);
                if (page == null) return;
                mainForm.NavigateToPage(page);
                page.StartNewTask();
            }

            internal void ShowProjectDetails(Project projet)
            {
                // The last argument is true when the project tree is empty or when there are no
                // unseen tasks; for example, a tree of 3 entries with 2 unseen tasks gives false.
                // The orchestrator's RefreshAll is passed as the callback.
                IdeaTreeBuilder.UpdateProjectAsync(projet, mainForm.config, mainForm.orchestrateur.RefreshAll, projet.Arbre.Count == 0 || IdeaTreeBuilder.GetUnseenTasks(projet).Count == 0);
            }

            internal void InvalidateProject(Project projet)
            {
                // BeginInvoke needs a window handle, so the call is skipped before the view's
                // handle exists or after it is disposed; the repaint is otherwise queued onto the
                // view's thread.
                if (!vue.IsHandleCreated || vue.IsDisposed) return;
                vue.BeginInvoke(new Action(vue.Invalidate));
            }

            internal void UnsubscribeProjectChange(object sender, FormClosedEventArgs e)
            {
                // Change is a static event, so this detach on form close is what releases the
                // controller from it.
                IdeaTreeBuilder.Change -= InvalidateProject;
            }
        }

        private sealed class ProjectPageLocator
        {
            public Project projet;

            internal bool IsPageOfProject(TaskListPanel page)
            {
                return page.Projet == projet;
            }
        }

        private sealed class ProjectPageSelector
        {
            public Project projet;

            internal bool IsPageOfProjectSelect(TaskListPanel page)
            {
                return page.Projet == projet;
            }
        }

        private sealed class ProjectPageCloser
        {
            public Project projet;

            internal bool IsPageOfProjectClose(TaskListPanel page)
            {
                return page.Projet == projet;
            }
        }

        private sealed class LogWriter
        {
            public StringBuilder texte;
            public DateTime depuis;
            public MainForm mainForm;
            public Func<Config2, bool> finishedFilter;

            internal void WriteLogBlock(string titre, IEnumerable<string> entrees)
            {
                // Entries are read once into a list, so a lazy sequence is enumerated a single
                // time and its count can be checked.
                var lignes = entrees.ToList();
                texte.AppendLine(StringResources.bpo() + titre + StringResources.bpP());
                // An empty block still gets one translated placeholder line, and every block ends
                // with a blank line.
                if (lignes.Count == 0) texte.AppendLine(Translator.Translate(StringResources.bpp()));
                foreach (var ligne in lignes) texte.AppendLine(ligne);
                texte.AppendLine();
            }

            internal bool IsRecentEntry((DateTime, string) entree)
            {
                // The test is inclusive, so an entry stamped exactly at depuis counts.
                return entree.Item1 >= depuis;
            }

            internal bool IsRecentlyFinished(Config2 tache)
            {
                // A running task always counts. Otherwise its end time, converted to local time,
                // must be at or after depuis, and a task with no end time is left out.
                if (mainForm.orchestrateur.IsRunning(tache)) return true;
                return tache.FinLe.HasValue && tache.FinLe.Value.LocalDateTime >= depuis;
            }
        }

        private sealed class ProjectPageActivator
        {
            public Project projet;
            public MainForm mainForm;
            public Func<TaskListPanel, bool> pageFilter;

            internal void ActivatePage()
            {
                // The predicate is created once and kept in pageFilter for later calls.
                var page = mainForm.pagesProjets.FirstOrDefault(pageFilter ?? (pageFilter = IsPageOfProjectActivate));
                if (page != null) mainForm.NavigateToPage(page);
            }

            internal bool IsPageOfProjectActivate(TaskListPanel page)
            {
                return page.Projet == projet;
            }
        }

        private sealed class ProjectPageMatchInit
        {
            public Project projet;

            internal bool IsPageOfProjectInit(TaskListPanel page)
            {
                return page.Projet == projet;
            }
        }

        private sealed class ProjectDisplayRefresher
        {
            public MainForm mainForm;
            public bool simple;
            public Project projetAffiche;
            public Config2 tacheAffichee;
            public Action ensuite;
            public Func<TaskListPanel, bool> pageFilter;

            internal void RefreshDisplay()
            {
                mainForm.ApplyScreenMode(simple, true);
                // Status is refreshed only outside simple mode.
                if (!simple) mainForm.RefreshStatus();
                if (projetAffiche != null && tacheAffichee != null)
                {
                    var page = mainForm.pagesProjets.FirstOrDefault(pageFilter ?? (pageFilter = IsDisplayedProjectPage));
                    if (page != null)
                    {
                        mainForm.NavigateToPage(page);
                        page.ShowTaskDetail(tacheAffichee, null);
                    }
                }
                // ensuite runs last in every case, even when no page or task was reopened.
                ensuite?.Invoke();
            }

            internal bool IsDisplayedProjectPage(TaskListPanel page)
            {
                return page.Projet == projetAffiche;
            }
        }

        private sealed class FolderProjectMatcher
        {
            public string dossier;
            public Func<Project, bool> folderFilter;

            internal bool IsSameFolder(Project projet)
            {
                // Folders match through SameGroup rather than through plain string equality.
                return SameGroup(projet.Dossier, dossier);
            }
        }
    }
}
