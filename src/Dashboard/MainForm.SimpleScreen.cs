/*
 * These MainForm helpers tie the simple screen, the blocks, the chat input and the quota display
 * to the form's shared state, mainly the config, orchestrateur, ecranSimple and the block and
 * window lookups. Most members are one-line accessors, text builders or handlers that refresh
 * status and then let the orchestrator dispatch ready tasks. Refreshes that may be triggered off
 * the message loop go through BeginInvoke so they run later on the form's thread. Four nested
 * message filters inspect mouse messages before dispatch to toggle keyboard-mode flags, close the
 * modules drawer or queue a context menu, and none of them ever consumes a message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Animation;
using ClaudeRunner;
using App.Drawing;
using IdeaBoard2;
using AiSelection;
using App.Planning;
using Domain;
using Patterns;
using Resources;
using SuiviClaude;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Idea = IdeaBoard2.Idea;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Yields one scored tuple per task of the project that the orchestrator reports as running.
    /// The Where/Select chain is deferred, so running state is read when the caller enumerates it,
    /// not when this method returns.
    /// </summary>
    private IEnumerable<(Project Projet, Config2 Tache, double Charge)> GetTaskLoads(Project projet)
    {
        var selecteur = new ScoredTaskSelector();
        selecteur.Projet = projet;
        return selecteur.Projet.Taches.Where(this.orchestrateur.IsRunning).Select(selecteur.ScoreTask);
    }

    /// <summary>
    /// Chooses the handler by which tuple items are null. An idea wins even when a topic is also
    /// set, a topic without an idea goes to HandleSubjectAsync, and with neither set the project's
    /// bubbles are refreshed.
    /// </summary>
    private Task SendTo(System.ValueTuple<Project, Topic, Idea> v)
        => v.Item3 is null ? (v.Item2 is null ? this.ActualiserBullesAsync(v.Item1) : this.HandleSubjectAsync(v.Item1, v.Item2)) : this.ProcessIdeaAsync(v.Item1, v.Item3);

    /// <summary>
    /// Builds name + separator + one of three tails: the formatted percentage with a suffix for an
    /// active window, one fixed text for an inactive window, another for a null window. Unlike
    /// BuildQuotaText, the name is not translated.
    /// </summary>
    internal static string BuildStatusText(string nom, SuiviClaude.Fenetre? fenetre)
    {
        string cc = nom + StringResources.GetString235();
        string ce;
        if (fenetre is not null) {
            ce = fenetre.Active ? fenetre.Pourcentage.ToString(StringResources.GetString236()) + StringResources.GetString383() : StringResources.GetString5040();
        } else { ce = StringResources.GetString941(); }
        return cc + ce;
    }

    private void ApplyImageToBlock(Bitmap image)
    {
        // Takes the first visible block whose key, once its instance suffix is stripped, matches
        // the resource name, and otherwise falls back to blocDessin.
        CollapsiblePanel bloc = blocsGlobaux.FirstOrDefault(this.IsCurrentBlock) ?? blocDessin;
        // A fallback blocDessin that sits neither in a bureau nor in a floating window gets a new
        // bureau; any other block is just shown.
        if (bloc == blocDessin && !this.FindBureauFor(blocDessin).HasValue && !fenetres.ContainsKey(blocDessin))
        {
            this.PlaceBlocInNewBureau(blocDessin, null);
        }
        else
        {
            this.ShowBloc(bloc);
        }
        // The bitmap is disposed once pasted, so callers hand ownership over and must not reuse
        // it. Contenu must be an AnnotationPanel or the cast throws.
        using (image)
        {
            ((AnnotationPanel)bloc.Contenu).Toile.PasteImage(image, Point.Empty);
        }
    }

    private bool IsCurrentBlock(CollapsiblePanel bloc)
        => StripInstanceSuffix(bloc.Key) == StringResources.GetString4451() && this.IsBlocVisible(bloc);

    private AppSettings GetConfig2()
        => config;

    private void RefreshProjects()
    {
        // Projects are saved before the status refresh, so the refresh runs after the store is
        // written.
        ProjectStore.SaveProjects(projets);
        this.RefreshStatus();
    }

    private bool IsChatRunning()
        => chatEnCours;

    private IEnumerable<ProjectRun> GetWatches() => this.veillesEnCours.Values;

    private void ShowMessage(string titre, string texte)
    {
        new TextViewerForm(titre, texte).Show(this);
    }

    private bool IsActiveBlock(CollapsiblePanel bloc)
        => StripInstanceSuffix(bloc.Key) == StringResources.GetString967() && this.IsBlocVisible(bloc);

    private void ResumeBlock(CollapsiblePanel bloc)
    {
        // The undo state is recorded before the block is shown, so it holds the layout as it was
        // before this change.
        this.RecordUndoState(false);
        this.ShowBloc2(bloc);
    }

    private void ShowBlockAt(CollapsiblePanel bloc, Point point)
    {
        this.ShowDropHint(bloc, point, false);
    }

    private void ShowBlockPopup(CollapsiblePanel bloc, Point point)
    {
        this.DropBloc(bloc, point, false);
    }

    private void RefreshModule(WorkbenchView vue)
    {
        this.ShowModuleAsync(vue.Module);
    }

    /// <summary>
    /// Writes the text to a temp file and attaches that file's path, fills the chat box with a
    /// prompt built from translated fragments around the given name, shows the chat block, and puts
    /// the caret at the end of the text before focusing.
    /// </summary>
    private void InsertChatText(string nom, string texte)
    {
        var fichier = AttachmentHelper.SaveTextToTemp(texte, StringResources.GetString5041());
        this.saisieChat.Pieces.AddPaths(new DescendantSource<Func<string>>(() => fichier));
        this.saisieChat.Text = Translator.Translate(StringResources.GetString5042()) + StringResources.GetString5043() + nom + StringResources.GetString4469() + Translator.Translate(StringResources.GetString5044()) + StringResources.GetString197();
        this.ShowBloc(StringResources.GetString4544());
        this.saisieChat.SelectionStart = this.saisieChat.TextLength;
        this.saisieChat.Focus();
    }

    /// <summary>
    /// ToList makes one FileMessageSender per accepting page on each call. Each entry pairs the
    /// page's project name with that sender's SendFileWithNote, which is bound to that page.
    /// </summary>
    private IReadOnlyList<(string Nom, Action<string, string> Demander)> GetPageEntries()
        => this.pagesProjets.Where(AcceptsRequests).Select(this.CreatePageEntry).ToList();

    private (string Nom, Action<string, string> Demander) CreatePageEntry(TaskListPanel page)
    {
        var envoi = new FileMessageSender();
        envoi.Owner = this;
        envoi.Target = page;
        return (envoi.Target.Projet.Nom, envoi.SendFileWithNote);
    }

    private void SelectProjectPage(string texte)
    {
        // The block is shown first, and navigation then goes to whatever page GetActivePage
        // returns at that point.
        this.ShowBloc(StringResources.GetString967());
        this.GetActivePage().NavigateTo(texte);
    }

    private void AttachFile(string chemin)
    {
        var fichier = chemin;
        // The chosen file itself is attached by its path; unlike in InsertChatText, no temp file
        // is written.
        saisieChat.Pieces.AddPaths(new DescendantSource<Func<string>>(() => fichier));
        this.LogEvent(StringResources.GetString2176() + Path.GetFileName(fichier) + StringResources.GetString5045());
    }

    /// <summary>
    /// Returns the translated name + separator + a tail. For an active window the tail is the
    /// percentage, a translated label and the reset time. For an inactive or null window it is a
    /// fixed message.
    /// </summary>
    internal static string BuildQuotaText(string nom, SuiviClaude.Fenetre? f)
    {
        string cd = Translator.Translate(nom);
        var cc = StringResources.GetString235();
        string cj;
        if (f is not null)
        {
            if (f.Active)
            {
                string cf = f.Pourcentage.ToString(StringResources.GetString236()) + StringResources.GetString5046();
                string cg = Translator.Translate(StringResources.GetString5047());
                string ch = StringResources.GetString197();
                // A reset on another local day is shown with the full date format, e.g. a reset
                // tomorrow at 09:00. A reset later today is shown as a time only through
                // FormatTime, which is passed the unconverted Reset value.
                string ci = f.Reset.ToLocalTime().Date != DateTime.Today
                    ? f.Reset.ToLocalTime().ToString(StringResources.GetString5048())
                    : TextFormatter.FormatTime(f.Reset);
                cj = cf + cg + ch + ci;
            }
            else
            {
                cj = StringResources.GetString5049() + Translator.Translate(StringResources.GetString5050()) + StringResources.GetString381();
            }
        }
        else { cj = Translator.Translate(StringResources.GetString4601()); }
        return cd + cc + cj;
    }

    private void OnLayoutTimerTick(object? sender, EventArgs e)
    {
        // Stopping the timer first makes each start give a single deferred layout pass.
        this.miseEnPageDifferee.Stop();
        this.PerformLayout();
    }

    private void ScheduleRefresh()
    {
        // Posts the save to the message loop rather than running it inside the caller.
        this.BeginInvoke(new Action(this.RefreshDisplay));
    }

    private void RefreshDisplay()
    {
        this.SaveStateAsync(false);
    }

    private void ReloadConfig()
    {
        // Order matters: overrides built from the current version are saved before settings are
        // reloaded, so the reloaded config includes them; the notification is hidden last.
        AppSettings.SaveOverrides(UpdateNotifier.BuildVersionOnlyData(UpdateService.Actuelle));
        config = AppSettings.LoadSettings();
        this.HideNotification();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        this.UpdateNotificationCompactness();
    }

    /// <summary>
    /// Matches only visible modal forms other than this one.
    /// </summary>
    private bool IsOtherModalVisible(Form form)
        => form != this && form.Visible && form.Modal;

    private void FocusWorkspacePage()
    {
        this.NavigateToPage(pageWorkspace);
    }

    private Control? GetWorkspaceTabControl() => GetVisibleControlOrNull(ongletWorkspace);

    private Control? GetTabBarControl() => GetVisibleControlOrNull(bandeOnglets);

    private Control? GetSubBarControl() => GetVisibleControlOrNull(bandeSous);

    private Control? GetHomeScreenControl() => this.FindBlockByName(StringResources.GetString802());

    private Control? GetAccountScreenControl() => this.FindBlockByName(StringResources.GetString4450());

    private Control? GetQuotaMiniControl() => GetVisibleControlOrNull(quotaMini);

    private Control? GetModulesButtonControl() => GetVisibleControlOrNull(boutonModules);

    private Control? GetOptionsTabControl() => GetVisibleControlOrNull(ongletOptions);

    private Control? GetDisplayToggleControl()
    {
        var bascule = basculeAffichage;
        // A null or hidden toggle is replaced by null before the visibility helper is called.
        return GetVisibleControlOrNull(bascule is not null && bascule.Visible ? basculeAffichage : null);
    }

    /// <summary>
    /// Returns null when no simple screen exists.
    /// </summary>
    private Control? FindScreenControl(string nom) => ecranSimple?.FindControl(nom);

    private void ResetSimpleScreen()
    {
        ecranSimple?.ResetView();
    }

    private Control? GetGtScreenControl() => this.FindScreenControl(StringResources.GetString663());

    private Control? GetAfaScreenControl() => this.FindScreenControl(StringResources.GetString3224());

    private Control? GetWdScreenControl() => this.FindScreenControl(StringResources.GetString5051());

    private Control? GetEwScreenControl() => this.FindScreenControl(StringResources.GetString5052());

    private Control? GetBlScreenControl() => this.FindScreenControl(StringResources.GetString2831());

    private Control? FindSimpleScreenControl(string nom) => ecranSimple?.FindControl(nom);

    private void ClearSimpleScreen()
    {
        ecranSimple?.ResetView();
    }

    private Control? GetAweScreenControl() => this.FindSimpleScreenControl(StringResources.GetString5053());

    private Control? GetFsScreenControl() => this.FindSimpleScreenControl(StringResources.GetString5054());

    private Control? GetHomeScreenAltControl() => this.FindSimpleScreenControl(StringResources.GetString802());

    private Control? GetWmScreenControl() => this.FindSimpleScreenControl(StringResources.GetString2313());

    private Control? GetFfScreenControl() => this.FindSimpleScreenControl(StringResources.GetString582());

    private Control? GetWfScreenControl() => this.FindSimpleScreenControl(StringResources.GetString5055());

    private Control? GetAfaSecondControl() => this.FindSimpleScreenControl(StringResources.GetString3224());

    private Control? GetYnScreenControl() => this.FindSimpleScreenControl(StringResources.GetString2575());

    /// <summary>
    /// Only a block with an instance suffix that is neither placed in a bureau nor open in its own
    /// window can be opened.
    /// </summary>
    private bool CanOpenBlock(CollapsiblePanel bloc)
        => HasInstanceSuffix(bloc) && !this.FindBureauFor(bloc).HasValue && !this.fenetres.ContainsKey(bloc);

    private void OnChangeApplied(PinnedNote note)
    {
        this.PersistMemos();
    }

    private void LoadConfig()
    {
        config = AppSettings.LoadSettings();
    }

    private void ShowProjectAction(Project projet, bool actif)
    {
        // Runs are refreshed before the log line and the status updates, so the displayed state
        // follows the change.
        orchestrateur.RefreshAll();
        this.LogEvent(actif
            ? StringResources.GetString5056() + projet.Nom + StringResources.GetString5058()
            : StringResources.GetString5056() + projet.Nom + StringResources.GetString5057());
        this.RefreshStatus();
        ecranSimple?.RefreshState();
    }

    /// <summary>
    /// Logs a header with the project name and model label followed by provider details, then runs
    /// the same refresh sequence as RefreshUi, ending with dispatching ready tasks.
    /// </summary>
    private void ShowProjectStatus(Project projet)
    {
        orchestrateur.RefreshAll();
        List<AiProvider> chaine = ModelRouter.ProviderChain(config, projet);
        string entete = StringResources.GetString5059() + projet.Nom + StringResources.GetString5060() + ModelRouter.ModelLabel(config, projet);
        string detail;
        // Without a switchable provider, the detail lists the provider chain joined by a
        // separator, or a fixed text when the chain is empty. Otherwise it names the resolved
        // provider and the switch-limit note, with a fallback text when the note is null.
        if (!ModelRouter.HasSwitchableProvider(projet))
        {
            detail = chaine.Count <= 0
                ? StringResources.GetString138()
                : StringResources.GetString5061() + string.Join(StringResources.GetString366(), chaine.Select(ModelRouter.ProviderDisplayName));
        }
        else
        {
            detail = StringResources.GetString5062() + ModelRouter.ProviderDisplayName(ModelRouter.ResolveProvider(config, projet)) + StringResources.GetString197() + (ModelRouter.SwitchLimitNote(config, projet) ?? StringResources.GetString3988()) + StringResources.GetString381();
        }
        this.LogEvent(entete + detail + StringResources.GetString232());
        this.UpdateAccountTab();
        this.UpdateQuotaBar();
        this.RefreshStatus();
        ecranSimple?.RefreshState();
        orchestrateur.DispatchReadyTasks();
    }

    private void QueueRefresh()
    {
        // BeginInvoke throws when the handle doesn't exist, so the refresh is dropped on a
        // disposed or not yet created form.
        if (this.IsDisposed || !this.IsHandleCreated)
        {
            return;
        }

        this.BeginInvoke(new Action(this.RefreshUi));
    }

    /// <summary>
    /// The displays are updated first, and dispatching ready tasks comes last.
    /// </summary>
    private void RefreshUi()
    {
        this.UpdateAccountTab();
        this.UpdateQuotaBar();
        this.RefreshStatus();
        ecranSimple?.RefreshState();
        orchestrateur.DispatchReadyTasks();
    }

    /// <summary>
    /// True only for an active window at or above the lower of the credit limit and the effective
    /// saving threshold whose reset is still in the future. With a limit of 90 and a threshold of
    /// 80, a window at 85% with a later reset counts as reached, and once the reset time passes it
    /// no longer does.
    /// </summary>
    private bool IsWindowLimitReached(SuiviClaude.Fenetre? fenetre)
        => fenetre is not null
           && fenetre.Active
           && fenetre.Pourcentage >= Math.Min(config.CreditLimitFor(null), config.SeuilEconomieEffectif)
           && fenetre.Reset > DateTimeOffset.Now;

    private AppSettings GetConfigForEditor() => config;

    private void SetUpdateBlocked(bool bloque)
    {
        bloqueParMiseAJour = bloque;
    }

    private void ShowActiveForm()
    {
        this.ShowSupport(Form.ActiveForm, true);
    }

    private AppSettings GetConfigForSave() => config;

    /// <summary>
    /// A task can run if the orchestrator already has it running, or if its status is one of the
    /// two waiting states; any other status gives false.
    /// </summary>
    private bool CanRunTask(Config2 tache)
    {
        bool possible = orchestrateur.IsRunning(tache);
        if (!possible)
        {
            JobState statut = tache.Statut;
            possible = statut == JobState.EnAttente || statut == JobState.AttenteReset;
        }
        return possible;
    }

    private (string, Color) GetQuotaMiniState()
    {
        // The bar is updated first so the text and colour read back are current.
        this.UpdateQuotaBar();
        return (quotaMini.Text, quotaMini.ForeColor);
    }

    private string GetCurrentProjectKey() => this.GetStatusLabel(ecranSimple?.ProjetCourant).Trim();

    private SuiviClaude.Mesure GetLastMeasure() => etat.Derniere;

    private AppSettings GetConfigForDisplay() => config;

    private (AiProvider, Color) GetCurrentProjectStyle() => this.GetProviderColor(ecranSimple?.ProjetCourant);

    private string GetCurrentProjectLabel() => this.BuildTooltipText(ecranSimple?.ProjetCourant);

    private void ClearSelection()
    {
        this.SwitchScreen(false, null);
    }

    private void ResetSelectionAction()
    {
        // Unlike ClearSelection, passes an action to run along with the screen switch.
        this.SwitchScreen(false, this.ResetProjectSelection);
    }

    private void ResetProjectSelection()
    {
        this.ShowUsageBureau(null, null);
    }

    private void ShowProjectMenu(Project projet)
    {
        // The activator carries the form and the project into the action that SwitchScreen
        // receives.
        var activateur = new ProjectPageActivator();
        activateur.mainForm = this;
        activateur.projet = projet;
        this.SwitchScreen(false, activateur.ActivatePage);
    }

    private void ClearSimpleScreenAgain()
    {
        ecranSimple?.RefreshState();
    }

    private void ShowPageMenu(Project projet, Point point)
    {
        var recherche = new ProjectPageMatchInit();
        recherche.projet = projet;
        // Finds the page that belongs to the project. When there is none, no menu is shown.
        TaskListPanel? page = pagesProjets.FirstOrDefault(recherche.IsPageOfProjectInit);
        if (page is not null)
        {
            Placement.ShowDropDownAt(this.BuildPageMenu(page), point);
        }
    }

    private void ShowTabMenu(string nom, Point point)
    {
        Placement.ShowDropDownAt(this.BuildCategoryMenu(nom), point);
    }

    private bool IsSimpleScreenShown()
    {
        var ecr = this.ecranSimple;
        return ecr is not null && ecr.Visible && !ecr.IsDisposed;
    }

    private void ResizeSimpleScreen(object? sender, EventArgs e)
    {
        var ecr = this.ecranSimple;
        // Skipped while minimized, so the simple screen keeps its last bounds until the form is
        // restored.
        if (ecr is not null && ecr.Visible && this.WindowState != FormWindowState.Minimized)
        {
            ecr.Bounds = base.ClientRectangle;
        }
    }

    /// <summary>
    /// Clears bureauxAuClavier when a click lands anywhere other than a bureau pill. It never sets
    /// the flag.
    /// </summary>
    private sealed class BureauKeyboardFilter : IMessageFilter
    {
        private readonly MainForm form;

        public BureauKeyboardFilter(MainForm form)
        {
            this.form = form;
        }

        public bool PreFilterMessage(ref Message message)
        {
            bool clic;
            switch (message.Msg)
            {
                case 513:
                case 516:
                case 519:
                    clic = true;
                    break;
                default:
                    clic = false;
                    break;
            }
            // Only messages 513, 516 and 519 count as clicks here, and nothing happens while the
            // flag is already off.
            if (!clic || !this.form.bureauxAuClavier)
            {
                return false;
            }
            Control? control = Control.FromHandle(message.HWnd);
            // The flag survives only a click on a PillButton inside a SlidingTabPanel whose Tag is
            // not a TaskListPanel. A handle with no managed control gives null, which fails the
            // first test and clears the flag.
            if (control is not PillButton bouton || control.Parent is not SlidingTabPanel || bouton.Tag is TaskListPanel)
            {
                this.form.bureauxAuClavier = false;
            }
            // Returns false so the click still reaches its control.
            return false;
        }
    }

    /// <summary>
    /// Closes the open modules drawer when a click lands in this form outside both the drawer and
    /// its button.
    /// </summary>
    private sealed class DrawerOutsideClickFilter : IMessageFilter
    {
        private readonly MainForm form;

        public DrawerOutsideClickFilter(MainForm form)
        {
            this.form = form;
        }

        public bool PreFilterMessage(ref Message message)
        {
            Control? control;
            Point curseur;
            // Only codes 513 and 516 are checked here, a narrower set than the keyboard filters
            // use.
            bool clic = message.Msg == 513 || message.Msg == 516;
            if (!clic || !this.form.TiroirOuvert)
            {
                return false;
            }
            control = Control.FromHandle(message.HWnd);
            // Clicks in other forms, or on handles with no managed control, leave the drawer open.
            if (control == null || control.FindForm() != this.form)
            {
                return false;
            }
            curseur = Cursor.Position;
            Control[] zones = new Control[]
            {
                this.form.tiroirModules,
                this.form.boutonModules
            };
            foreach (Control zone in zones)
            {
                // The cursor is in screen coordinates, so each zone's client area is converted to
                // screen space before the test.
                if (zone.Visible && zone.RectangleToScreen(zone.ClientRectangle).Contains(curseur))
                {
                    return false;
                }
            }
            // Closing is posted so it runs after the current message, and the click itself is not
            // swallowed.
            this.form.BeginInvoke(new Action(this.form.CloseModulesDrawer));
            return false;
        }
    }

    private sealed record EnteteGroupe(string Nom);

    private sealed record AjoutGroupe(string Nom);

    /// <summary>
    /// Sets projetsAuClavier on a click on a project pill, meaning a PillButton in a
    /// SlidingTabPanel tagged with a TaskListPanel. It clears the flag on any other click except
    /// one on a SlidingTabPanel itself, which leaves the flag as it was.
    /// </summary>
    private sealed class ProjectKeyboardFilter : IMessageFilter
    {
        private readonly MainForm form;

        public ProjectKeyboardFilter(MainForm form)
        {
            this.form = form;
        }

        public bool PreFilterMessage(ref Message message)
        {
            bool clic;
            switch (message.Msg)
            {
                case 513:
                case 516:
                case 519:
                    clic = true;
                    break;
                default:
                    clic = false;
                    break;
            }
            if (!clic)
            {
                return false;
            }
            Control? control = Control.FromHandle(message.HWnd);
            if (control is PillButton && control.Parent is SlidingTabPanel && control.Tag is TaskListPanel)
            {
                this.form.projetsAuClavier = true;
            }
            else if (control is not SlidingTabPanel)
            {
                this.form.projetsAuClavier = false;
            }
            return false;
        }
    }

    private sealed partial class ClickMessageFilter : IMessageFilter
    {
        private readonly MainForm form;

        public ClickMessageFilter(MainForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// Reacts only to message 517 while the form is alive with a handle. It records the target
        /// handle and cursor position at message time, because the menu is shown later, after the
        /// cursor may have moved.
        /// </summary>
        public bool PreFilterMessage(ref Message message)
        {
            var contexte = new ClickContext();
            contexte.Owner = this;
            if (message.Msg != 517 || this.form.IsDisposed || !this.form.IsHandleCreated)
            {
                return false;
            }
            contexte.cible = message.HWnd;
            contexte.ecran = Cursor.Position;
            // Two posts separate the message from the menu: this one, then the one inside
            // ShowContextMenuAtCursor.
            this.form.BeginInvoke(new Action(contexte.ShowContextMenuAtCursor));
            return false;
        }

        private sealed partial class ClickContext
        {
            /// <summary>
            /// Set right after construction in PreFilterMessage, before any method of this context
            /// runs.
            /// </summary>
            public ClickMessageFilter Owner = null!;
            public nint cible;
            public Point ecran;
            public Action? pendingAction;

            internal void ShowContextMenuAtCursor()
            {
                // Caches the Dispatch delegate in pendingAction, so repeated calls reuse one
                // delegate, and posts it again to the message loop.
                this.Owner.form.BeginInvoke(this.pendingAction ??= new Action(this.Dispatch));
            }

            internal void Dispatch()
            {
                // Passes the handle and screen point captured when the message arrived.
                this.Owner.form.ShowContextMenu(this.cible, this.ecran);
            }
        }
    }
}
