/*
 * Small helper classes hold the state that a MainForm tab, group or menu callback needs, so a
 * delegate bound to one of their methods can be passed to events, LINQ queries or BeginInvoke.
 * Most menu click handlers store a page or group name. On click they post the real work to the
 * form's message queue with BeginInvoke, so it runs after the menu event returns, and they build
 * each Action once and keep it in a field. Predicate and comparer classes each hold the one value
 * they compare against, such as a folder, group name, point or project. The three close handlers
 * dispose their ContextMenuStrip once it has closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Gives each tab page a position taken from the recent-projects list, matching the page to an
    /// entry by its project folder.
    /// </summary>
    private sealed class RecentSorter
    {
        public List<RecentProject> recents;
        /// <summary>
        /// Returns the index of the first recent entry whose folder matches the page's project.
        /// With recents [A, B], B's page gives 1 and C's page gives int.MaxValue, so as an
        /// ascending sort key every unmatched page follows the matched ones. recents must be set
        /// first.
        /// </summary>
        internal int FindRecentIndex(TaskListPanel page)
        {
            // FindIndex takes a one-argument predicate, so the page travels inside a matcher
            // object built for this call.
            ProjectDossierMatcher matcher = new ProjectDossierMatcher();
            matcher.Page = page;
            int index = recents.FindIndex(matcher.MatchesDossier);
            if (index < 0)
            {
                return int.MaxValue;
            }
            return index;
        }
    }

    private sealed class ProjectDossierMatcher
    {
        public TaskListPanel Page;
        internal bool MatchesDossier(RecentProject recent)
        {
            // Folders are compared through SameGroup rather than plain string equality.
            return SameGroup(recent.Dossier, Page.Projet.Dossier);
        }
    }

    private sealed class GroupLayoutHandler
    {
        public MainForm Owner;
        public string groupe;
        /// <summary>
        /// This is async void because it is an event handler; SwitchGroupAsync is awaited, so the
        /// rest of the switch resumes on the UI context.
        /// </summary>
        internal async void OnGroupLayoutRequested(object sender, EventArgs e)
        {
            await Owner.SwitchGroupAsync(groupe);
        }

        /// <summary>
        /// Returns the group tab's screen rectangle, or null when GetTabScreenBounds gives none.
        /// </summary>
        internal Rectangle? GetGroupBounds()
        {
            return Owner.GetTabScreenBounds(groupe);
        }
    }

    private sealed class TabActions
    {
        public TaskListPanel page;
        public GroupLayoutHandler owner;
        public Action refreshCallback;
        internal void RefreshTab(PillButton tab)
        {
            // The Action is created on first use and then reused. BeginInvoke defers closing the
            // page until the current tab event has finished.
            owner.Owner.BeginInvoke(refreshCallback ?? (refreshCallback = ReloadPage));
        }

        internal void ReloadPage()
        {
            owner.Owner.ClosePage(page);
        }

        /// <summary>
        /// The point is copied into a TabPointMenu so the deferred call still has the coordinates
        /// after this method returns.
        /// </summary>
        internal void ShowTabMenuAt(PillButton tab, Point point)
        {
            TabPointMenu menu = new TabPointMenu();
            menu.actions = this;
            menu.point = point;
            owner.Owner.BeginInvoke(new Action(menu.OpenTabMenuAtPoint));
        }
    }

    private sealed class TabMiddleClickHandler
    {
        public PillButton onglet;
        public TabActions actions;
        internal void OnTabMouseUp(object sender, MouseEventArgs e)
        {
            // Only the right button opens the page menu; every other button is ignored.
            if (e.Button == MouseButtons.Right)
            {
                actions.owner.Owner.ShowPageMenu(actions.page, onglet);
            }
        }
    }

    private sealed class TabPointMenu
    {
        public Point point;
        public TabActions actions;
        internal void OpenTabMenuAtPoint()
        {
            // Runs later through BeginInvoke from ShowTabMenuAt and hands the page and the stored
            // point to DropPage.
            actions.owner.Owner.DropPage(actions.page, point);
        }
    }

    private sealed class MenuCloseHandler
    {
        public MainForm owner;
        public ContextMenuStrip menu;
        internal void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            // Disposal is posted rather than done here, so the strip is not disposed while its own
            // Closed event is still running.
            owner.BeginInvoke(new Action(menu.Dispose));
        }
    }

    /// <summary>
    /// Holds the page a tab context menu was opened for. Each On...Clicked method posts its
    /// matching action through BeginInvoke and caches that Action in a field, so repeated clicks
    /// reuse one delegate.
    /// </summary>
    private sealed class TabMenuHandlers
    {
        public MainForm owner;
        public TaskListPanel page;
        public Action refreshAction;
        public Action closeAction;
        public Action saveAction;
        public Action moveAction;
        public Action renameAction;
        public Action reloadAction;
        internal void OnRefreshClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(refreshAction ?? (refreshAction = RefreshPage));
        }

        internal void RefreshPage()
        {
            owner.EditProjectFromPage(page, false);
        }

        internal void OnCloseClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(closeAction ?? (closeAction = ClosePage));
        }

        internal void ClosePage()
        {
            owner.RenamePage(page);
        }

        internal void OnSaveClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(saveAction ?? (saveAction = SaveNote));
        }

        internal void SaveNote()
        {
            string group = InputDialog.ShowInputDialog(owner, Translator.Translate(StringResources.GetString806()), Translator.Translate(StringResources.GetString9735() + page.Projet.Nom + StringResources.GetString9736()), StringResources.GetString138(), false, false);
            // A null or empty reply leaves the page in its current group.
            if (group != null && group.Length > 0)
            {
                // Commas become spaces and the ends are trimmed, so " Web, API " becomes "Web
                // API". A reply of only spaces passes the Length check and reaches MoveToGroup as
                // "".
                owner.MoveToGroup(page, group.Replace(',', ' ').Trim());
            }
        }

        internal void OnMoveClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(moveAction ?? (moveAction = ShowProjectPicker));
        }

        internal void ShowProjectPicker()
        {
            // The dialog works against the whole project list. Only an OK result saves the list
            // and rebuilds the tabs, so a cancel persists nothing.
            if (new LinkSelectionForm(page.Projet, owner.projets, null, true).ShowDialog(owner) == DialogResult.OK)
            {
                ProjectStore.SaveProjects(owner.projets);
                owner.RebuildTabs();
            }
        }

        internal void OnRenameClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(renameAction ?? (renameAction = RenamePage));
        }

        internal void RenamePage()
        {
            owner.MergePage(page);
        }

        internal void OnReloadClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(reloadAction ?? (reloadAction = ReloadPageFromDisk));
        }

        internal void ReloadPageFromDisk()
        {
            owner.ClosePage(page);
        }
    }

    /// <summary>
    /// One instance is made per menu item, and its key goes to SetPageColor together with the
    /// parent's page.
    /// </summary>
    private sealed class TabRenameHandler
    {
        public string key;
        public TabMenuHandlers parent;
        public Action action2;
        internal void OnRenameRequested(object sender, EventArgs e)
        {
            parent.owner.BeginInvoke(action2 ?? (action2 = ApplyRename));
        }

        internal void ApplyRename()
        {
            parent.owner.SetPageColor(parent.page, key);
        }
    }

    /// <summary>
    /// One instance is made per group item; name is the target passed to MoveToGroup, posted the
    /// same way as the parent's actions.
    /// </summary>
    private sealed class TabNameHandler
    {
        public string name;
        public TabMenuHandlers parent;
        public Action action3;
        internal void OnNameRequested(object sender, EventArgs e)
        {
            parent.owner.BeginInvoke(action3 ?? (action3 = ApplyName));
        }

        internal void ApplyName()
        {
            parent.owner.MoveToGroup(parent.page, name);
        }
    }

    private sealed class ProjectFilter
    {
        public Project projet;
        public ModEntry cible;
        public MainForm owner;
        internal bool IsOtherProject(Project project)
        {
            // Excludes the project being acted on.
            return project != projet;
        }

        internal bool IsInTargetGroup(Project project)
        {
            // Group names are compared with ModListStore.NamesEqual, like most group-name tests
            // here.
            return ModListStore.NamesEqual(project.NomGroupe, cible.Nom);
        }

        internal int CompareByProjectOrder(TaskListPanel first, TaskListPanel second)
        {
            // Orders pages by their project's position in owner.projets. Indexes 3 and 1 compare
            // as positive, so the second page comes first. IndexOf gives -1 for a project not in
            // the list, so such a page sorts before all listed ones.
            return owner.projets.IndexOf(first.Projet).CompareTo(owner.projets.IndexOf(second.Projet));
        }
    }

    private sealed class DropTargetFinder
    {
        public Point point;
        internal bool ContainsPoint(PillButton tab)
        {
            // A hidden tab never counts as hit, even when its bounds contain the point.
            if (tab.Visible)
            {
                return tab.Bounds.Contains(point);
            }
            return false;
        }

        internal bool IsInVerticalRange(PillButton tab)
        {
            // The accepted band runs from Top to 4 pixels below Bottom; Top 10 and Bottom 30
            // accept Y from 10 through 33.
            return point.Y >= tab.Top && point.Y < tab.Bottom + 4;
        }

        internal int DistanceToCenterX(PillButton tab)
        {
            // Gives the horizontal distance from the tab's centre, with integer division for Width
            // / 2: Left 100, Width 51 and X 140 give |100 + 25 - 140| = 15.
            return Math.Abs(tab.Left + tab.Width / 2 - point.X);
        }
    }

    private sealed class GroupTagMatcher
    {
        public string name;
        internal bool MatchesGroupTag(PillButton tab)
        {
            // Only tabs tagged with an EnteteGroupe can match; any other or null Tag returns
            // false.
            if (!(tab.Tag is EnteteGroupe enteteGroupe))
            {
                return false;
            }
            // Uses plain string ==, so unlike NamesEqual this test is ordinal and case-sensitive.
            return enteteGroupe.Nom == name;
        }
    }

    /// <summary>
    /// Repeats the bounds lookup of GroupLayoutHandler and the project-order comparison of
    /// ProjectFilter.
    /// </summary>
    private sealed class GroupLayoutProvider
    {
        public MainForm owner;
        public string groupe;
        internal Rectangle? GetGroupBounds()
        {
            return owner.GetTabScreenBounds(groupe);
        }

        internal int CompareByProjectOrder(TaskListPanel first, TaskListPanel second)
        {
            return owner.projets.IndexOf(first.Projet).CompareTo(owner.projets.IndexOf(second.Projet));
        }
    }

    private sealed class ProjectQueue
    {
        public List<Project> dansLeTiroir;
        public Queue<Project> suite;
        /// <summary>
        /// Maps a project to itself unless it is in dansLeTiroir, in which case the next queued
        /// project replaces it. Each replacement uses up one queue entry, and Dequeue throws
        /// InvalidOperationException when suite is empty.
        /// </summary>
        internal Project NextProject(Project project)
        {
            if (!dansLeTiroir.Contains(project))
            {
                return project;
            }
            return suite.Dequeue();
        }
    }

    private sealed class NextGroupMatcher
    {
        public string suivante;
        internal bool MatchesNextName(ModEntry category)
        {
            return ModListStore.NamesEqual(category.Nom, suivante);
        }
    }

    private sealed class ContextMenuCloser
    {
        public MainForm owner;
        public ContextMenuStrip menu;
        internal void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            owner.BeginInvoke(new Action(menu.Dispose));
        }
    }

    /// <summary>
    /// State for a group header's context menu; its actions are posted and cached the same way as
    /// in TabMenuHandlers.
    /// </summary>
    private sealed class CategoryMenuState
    {
        public MainForm owner;
        public string groupe;
        public Action showAction;
        public Action toggleAction;
        public Action renameAction;
        public Action deleteAction;
        internal void OnShowClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(showAction ?? (showAction = ShowGroup));
        }

        internal void ShowGroup()
        {
            owner.EditCategory(groupe);
        }

        internal void OnToggleLinkClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(toggleAction ?? (toggleAction = ToggleGroupLink));
        }

        internal void ToggleGroupLink()
        {
            // Works on the list returned by GetProjects and saves that same list, so the flipped
            // flag is persisted.
            List<ModEntry> categories = owner.GetProjects();
            ModEntry category = ModListStore.FindByName(categories, groupe);
            // An unknown group name changes nothing and logs nothing.
            if (category != null)
            {
                category.LierProjets = !category.LierProjets;
                ModListStore.Save(categories);
                // Tabs are rebuilt after the save, and both parts of the log message are picked
                // from the new value of LierProjets.
                owner.RebuildTabs();
                owner.LogEvent((category.LierProjets ? StringResources.GetString9738() : StringResources.GetString4722()) + groupe + (category.LierProjets ? StringResources.GetString9739() : StringResources.GetString9737()));
            }
        }

        internal void OnRenameClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(renameAction ?? (renameAction = RenameGroup));
        }

        internal void RenameGroup()
        {
            owner.AddCategory(groupe);
        }

        internal void OnDeleteClicked(object sender, EventArgs e)
        {
            owner.BeginInvoke(deleteAction ?? (deleteAction = DeleteGroup));
        }

        internal void DeleteGroup()
        {
            owner.RemoveCategory(groupe);
        }
    }

    private sealed class CategoryItemState
    {
        public string key;
        public CategoryMenuState parent;
        public Action action4;
        internal void OnRenameRequested(object sender, EventArgs e)
        {
            parent.owner.BeginInvoke(action4 ?? (action4 = ApplyRename));
        }

        internal void ApplyRename()
        {
            // Passes key with the group name to SetCategoryColor.
            parent.owner.SetCategoryColor(parent.groupe, key);
        }
    }

    private sealed class AddCategoryState
    {
        public string apres;
        internal bool MatchesAfterName(ModEntry category)
        {
            return ModListStore.NamesEqual(category.Nom, apres);
        }
    }

    private sealed class GroupFilters
    {
        public string groupe;
        /// <summary>
        /// IsNotInGroup and IsOutsideGroup apply the identical test.
        /// </summary>
        internal bool IsNotInGroup(ModEntry category)
        {
            return !ModListStore.NamesEqual(category.Nom, groupe);
        }

        internal bool IsInGroup(Project project)
        {
            return ModListStore.NamesEqual(project.NomGroupe, groupe);
        }

        internal bool IsOutsideGroup(ModEntry category)
        {
            return !ModListStore.NamesEqual(category.Nom, groupe);
        }
    }

    private sealed class EditCategoryState
    {
        public string groupe;
        internal bool IsNotInGroup(string name)
        {
            return !ModListStore.NamesEqual(name, groupe);
        }
    }

    private sealed class CategoryMatcher
    {
        public ModEntry category;
        internal bool IsInCategory(Project project)
        {
            return ModListStore.NamesEqual(project.NomGroupe, category.Nom);
        }
    }

    private sealed class CategoryMenuContext
    {
        public MainForm owner;
        public ContextMenuStrip menu;
        internal void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            owner.BeginInvoke(new Action(menu.Dispose));
        }
    }

    private sealed class CategoryEntryState
    {
        public ModEntry categorie;
        public CategoryMenuContext menu2;
        internal bool IsInCategory(Project project)
        {
            return ModListStore.NamesEqual(project.NomGroupe, categorie.Nom);
        }
    }

    private sealed class CategoryEntryMenuState
    {
        public ToolStripMenuItem article;
        public string name;
        public CategoryEntryState parent;
        /// <summary>
        /// The hidden idea categories are persisted as one joined setting. The set ignores case, so
        /// names that differ only in case count as one and adding a present name changes nothing.
        /// </summary>
        internal void OnToggled(object sender, EventArgs e)
        {
            HashSet<string> hashSet = parent.menu2.owner.config.IdeesCategoriesCachees.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A checked item takes the name out of the hidden set; an unchecked one puts it in.
            if (article.Checked)
            {
                hashSet.Remove(name);
            }
            else
            {
                hashSet.Add(name);
            }
            // Only this one key is overridden. The settings are then reloaded, so config holds the
            // saved value before it is handed to bulles.
            AppSettings.SaveOverrides(new Dictionary<string, string>
            {
                [StringResources.GetString1524()] = string.Join(StringResources.GetString366(), hashSet)
            });
            parent.menu2.owner.config = AppSettings.LoadSettings();
            parent.menu2.owner.bulles.CategoriesCachees = parent.menu2.owner.config.IdeesCategoriesCachees;
            // The bubbles are rebuilt from the new hidden list before the category button is
            // refreshed.
            parent.menu2.owner.bulles.Rebuild();
            parent.menu2.owner.RefreshCategoryButton();
        }
    }

    private sealed class TabCreateState
    {
        public MainForm owner;
        public Control page;
        public PillButton onglet;
        internal void OnScrollRequested(object sender, EventArgs e)
        {
            owner.NavigateToPage(page);
        }

        internal void OnMouseWheel(object sender, MouseEventArgs e)
        {
            // Only a tab still inside barreOnglets scrolls the bar. Delta is negated, so a wheel
            // notch up (Delta 120) scrolls by -120.
            if (onglet.Parent == owner.barreOnglets)
            {
                owner.ScrollTabs(-e.Delta);
            }
        }
    }

    private sealed class PageRefresher
    {
        public MainForm owner;
        public Control page;
        internal void RefreshPageView()
        {
            owner.ActivatePage(page);
        }
    }

    private sealed class PageShowState
    {
        public Control page;
        internal bool MatchesPageTag(PillButton tab)
        {
            // Compares Tag with the page object by reference.
            return tab.Tag == page;
        }
    }

    private sealed class AddChoiceState
    {
        public ChoixProjet choix;
        internal bool IsNotChosenGroup(string name)
        {
            return !ModListStore.NamesEqual(name, choix.Groupe);
        }
    }

    private sealed class OpenProjectFilter
    {
        public Project projet;
        public Func<Project, bool> isClosed;
        internal bool IsOtherOpenProject(Project project)
        {
            // True for every other project whose tab is not closed; the project itself always
            // gives false.
            if (project != projet)
            {
                return !project.OngletFerme;
            }
            return false;
        }
    }

    private sealed class DossierMatcher
    {
        public Project autre;
        internal bool MatchesOtherDossier(string dossier)
        {
            // Folder equality here goes through ProjectLinker.PathsEqual, not SameGroup.
            return ProjectLinker.PathsEqual(dossier, autre.Dossier);
        }
    }

    private sealed class PageActions
    {
        public MainForm owner;
        public TaskListPanel page;
        internal void DeletePage()
        {
            owner.ProcessPageAsync(page);
        }

        internal void ShowPage()
        {
            owner.MergePage(page);
        }
    }

    private sealed class ClosedTabFilter
    {
        public MainForm owner;
        public List<(RecentProject, string)> liste;
        public Func<Project, bool> isClosed;
        /// <summary>
        /// A recent entry qualifies only when no project in owner.ouverts shares its folder.
        /// </summary>
        internal bool HasNoOpenTab(RecentProject recent)
        {
            OpenTabDossierMatcher matcher = new OpenTabDossierMatcher();
            matcher.dossier2 = recent;
            return !owner.ouverts.Any(matcher.MatchesDossier);
        }

        internal (RecentProject, string) MakeClosedEntry(RecentProject recent)
        {
            ClosedProjectMatcher matcher = new ClosedProjectMatcher();
            matcher.dossier3 = recent;
            // The second item is a resource string when some project with a closed tab has this
            // folder, and null otherwise.
            return (matcher.dossier3, owner.projets.Any(matcher.IsClosedInDossier) ? StringResources.GetString4744() : null);
        }

        internal bool IsClosedWithoutMatch(Project project)
        {
            TupleDossierMatcher matcher = new TupleDossierMatcher();
            matcher.Projet = project;
            // Only projects with a closed tab are candidates. They pass only when no tuple in
            // liste already has their folder.
            if (matcher.Projet.OngletFerme)
            {
                return !liste.Any(matcher.MatchesTupleDossier);
            }
            return false;
        }
    }

    private sealed class OpenTabDossierMatcher
    {
        public RecentProject dossier2;
        internal bool MatchesDossier(Project project)
        {
            return SameGroup(project.Dossier, dossier2.Dossier);
        }
    }

    private sealed class ClosedProjectMatcher
    {
        public RecentProject dossier3;
        internal bool IsClosedInDossier(Project project)
        {
            if (project.OngletFerme)
            {
                return SameGroup(project.Dossier, dossier3.Dossier);
            }
            return false;
        }
    }

    private sealed class TupleDossierMatcher
    {
        public Project Projet;
        internal bool MatchesTupleDossier((RecentProject, string) r)
        {
            return SameGroup(r.Item1.Dossier, Projet.Dossier);
        }
    }

    private sealed class DossierFilter
    {
        public string dossier;
        internal bool MatchesDossier(TaskListPanel page)
        {
            return SameGroup(page.Projet.Dossier, dossier);
        }
    }

    private sealed class ToolsBuilder
    {
        public AppSettings conf;
        public IReadOnlyList<Project> pour;
        internal List<Outil> BuildTools()
        {
            // Uses the settings captured in conf; BuildToolsFromConfig reloads them with
            // AppSettings.LoadSettings on every call.
            return ToolInstaller.BuildTools(conf, pour);
        }

        internal List<Outil> BuildToolsFromConfig()
        {
            return ToolInstaller.BuildTools(AppSettings.LoadSettings(), pour);
        }
    }

    private sealed class BlocKeyMatcher
    {
        public string key;
        internal bool MatchesKey(CollapsiblePanel bloc)
        {
            // Matches the exact key, ignoring case, without the instance-suffix stripping that
            // BlocKeyEquality applies.
            return bloc.Key.Equals(key, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TaskFilter
    {
        public MainForm owner;
        public DateTimeOffset depuis;
        public Func<Config2, bool> isRecent;
        internal bool HasRecentTask(Project project)
        {
            return ModelRouter.IsClaudeFallback(owner.config, project);
        }

        internal IEnumerable<(Project, Config2)> SelectTasksWithProject(Project project)
        {
            TaskPairSelector selector = new TaskPairSelector();
            selector.Projet = project;
            Func<Config2, bool> evaluateur;
            if ((evaluateur = isRecent) == null)
            {
                evaluateur = (isRecent = IsRecentTask);
            }
            // The predicate is created on first use and cached in isRecent, and each kept task is
            // paired with its project.
            return selector.Projet.Taches.Where(evaluateur).Select(selector.PairWithProject);
        }

        internal bool IsRecentTask(Config2 task)
        {
            // True only for a task the orchestrator reports running whose start time is set and
            // not later than depuis. With depuis at 10:00, a task started at 09:30 is kept, and
            // one started at 10:15 or with no start time is dropped.
            if (owner.orchestrateur.IsRunning(task))
            {
                DateTimeOffset? debutLe = task.DebutLe;
                if (debutLe.HasValue)
                {
                    DateTimeOffset valueOrDefault = debutLe.GetValueOrDefault();
                    return valueOrDefault <= depuis;
                }
            }
            return false;
        }
    }

    private sealed class TaskPairSelector
    {
        public Project Projet;
        internal (Project, Config2) PairWithProject(Config2 task)
        {
            return (Projet, task);
        }
    }

    private sealed class LayoutApplier
    {
        public AiProvider voulue;
        public Control rangee;
        internal void ApplyLayout()
        {
            QuotaService.ScrollToProvider(rangee, voulue);
        }
    }

    private sealed class DispositionMatcher
    {
        public string name;
        public Workspace disposition;

        internal bool MatchesName(Workspace workspace)
        {
            // The workspace name is trimmed and compared, ignoring case, with name and with its
            // translation; name itself is not trimmed.
            return workspace.Nom.Trim().Equals(name, StringComparison.OrdinalIgnoreCase) || workspace.Nom.Trim().Equals(Translator.Translate(name), StringComparison.OrdinalIgnoreCase);
        }

        internal bool HasNoMatchingBloc(string key)
        {
            BlocKeyEquality equality = new BlocKeyEquality();
            equality.key = key;
            // True when no bloc in the workspace has this key once both keys pass through
            // StripInstanceSuffix.
            return !disposition.Disposition.Blocs.Any(equality.MatchesNormalizedKey);
        }
    }

    private sealed class BlocKeyEquality
    {
        public string key;

        internal bool MatchesNormalizedKey(CollapsiblePanel bloc)
        {
            return StripInstanceSuffix(bloc.Key).Equals(StripInstanceSuffix(key), StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ProjectChoiceFilter
    {
        public Project choisi;
        internal bool IsChosenProject(TaskListPanel page)
        {
            // ProjectChoiceFilter and ProjectChoiceFilter2 apply the same test, as do the two
            // PassageProjectMatcher classes.
            return page.Projet == choisi;
        }
    }

    private sealed class PassageProjectMatcher
    {
        public PassageTrouve passage;
        internal bool IsPassageProject(TaskListPanel page)
        {
            return page.Projet == passage.Projet;
        }
    }

    private sealed class PassageProjectMatcher2
    {
        public PassageTrouve passage;
        internal bool IsPassageProject(TaskListPanel page)
        {
            return page.Projet == passage.Projet;
        }
    }

    private sealed class ProjectChoiceFilter2
    {
        public Project choisi;
        internal bool IsChosenProject(TaskListPanel page)
        {
            return page.Projet == choisi;
        }
    }

    private sealed class PointActions
    {
        public MainForm owner;
        public WindowSlot source;
        public Workspace disposition;
        internal void DropAtPoint(Point point)
        {
            owner.ShowBureauMenu(source, disposition, point);
        }

        internal void ShowFloating()
        {
            owner.RecordUndoState(true);
        }

        internal void ResetLayout()
        {
            // The workspaces are saved before the undo state is pushed.
            owner.SaveBureaux();
            owner.PushUndoState();
        }
    }

    private sealed class ScoredTaskSelector
    {
        public Project Projet;
        internal (Project, Config2, double) ScoreTask(Config2 task)
        {
            // Tags each task with its project and the share returned by
            // UsageTracker.TaskSessionShare.
            return (Projet, task, UsageTracker.TaskSessionShare(task));
        }
    }

    private sealed class ScoredTaskSelector2
    {
        public Project Projet;
        internal (Project, Config2, double) ScoreTask(Config2 task)
        {
            return (Projet, task, UsageTracker.TaskSessionShare(task));
        }
    }

    private sealed class ClaudeAnalysisRunner
    {
        public MainForm owner;
        public bool claude;
        internal async Task<string> RunAnalysis()
        {
            // The analysis and its timestamp are both set before Save, so the saved state holds a
            // matching pair. The returned text is a resource prefix followed by the analysis.
            owner.etat.Analyse = await ClaudeClient.SummarizeUsageAsync(owner.config, owner.etat, claude);
            owner.etat.AnalyseLe = DateTimeOffset.Now;
            owner.etat.Save();
            return StringResources.GetString11591() + owner.etat.Analyse;
        }
    }

    private sealed partial class AnalysisHelper
    {
        public MainForm owner;
        public string texte;
        public List<string> pieces;
        public List<MessageChat> historique;
        public bool analyseDemandee;
    }
}
