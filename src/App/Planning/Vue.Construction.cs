/*
 * Builds the whole task workspace for an opened project inside one constructor. It first creates
 * every state collection, then a PanelHandlers instance (rappels) and an ItemMenuController (menu)
 * that supply nearly all event handlers and keep the built controls as fields. The header toolbar
 * comes next, then the stacked list, tree and community views, then the detail timeline with its
 * action buttons and input zone, and finally a four-row grid that holds them all. Each container
 * passed to menu.AddToConstruction gets ResumeLayout at the very end, in reverse order of
 * registration, so containers are registered right after they are created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Canvas;
using App.Drawing;
using App.Planning2;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using RemotePhone;
using Resources;
using TransferRows;

namespace App.Planning
{
    internal sealed partial class TaskListPanel : Panel
    {
        /// <summary>À l'ouverture du projet, construit la liste des tâches, l'affiche et ce qui s'en suit.</summary>
        public TaskListPanel(Project projet, TaskOrchestrator orchestrateur, Func<AppSettings> config, Func<Project, ProjectRun> verificationDe)
        {
            // Every shared collection and sentinel field is created before any handler is attached
            // below, so events wired later in this constructor never find these fields null.
            passagesLus = new Dictionary<string, (DateTime, int, List<HistoryBuilder.HistoryLine>)>();
            Centre = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Palette2.Fond };
            etatFile = new Label();
            bulleInfos = new ToolTip { AutoPopDelay = 20000 };
            liste = new AnimatedReorderListBox();
            droiteAvant = -1;
            nouvelle = new SpellCheckTextBox();
            actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 4) };
            bandeau = new Label();
            cumuler = new CheckBox();
            departUnique = new SnoozeInfo();
            sceneVerification = new TransferRow();
            petitesEnRoute = new HashSet<string>();
            // signatureFil takes the same resource string used as the first caption of boutonFile
            // and boutonAuto further down.
            signatureFil = StringResources.GetString138();
            groupesFil = new Dictionary<Config2, ThreadGroupKey>();
            chefsFil = new Dictionary<Config2, Config2>();
            equipesFil = new Dictionary<Config2, List<Config2>>();
            filCourant = new List<Config2>();
            debutsFil = new HashSet<int>();
            nombresFil = new Dictionary<ThreadGroupKey, int>();
            placesFil = new Dictionary<Config2, (int, int?)>();
            traitsFil = new List<(int, double, double)>();
            // Starts at one column, not zero.
            colonnesFil = 1;
            courbesFil = new List<(int, int, int)>();
            origineFil = new Dictionary<Config2, Config2>();
            empreintes = new Dictionary<Config2, string>();
            passageSurvole = -1;

            // rappels carries the project, the settings accessor, the orchestrator and a back
            // reference to this panel. Most delegates wired below are its methods, so they act on
            // the same project and orchestrator this constructor received.
            var rappels = new PanelHandlers
            {
                projet = projet,
                config = config,
                orchestrateur = orchestrateur,
                Panel = this
            };
            // menu is linked to rappels through Owner. Controls built here are stored on menu
            // (titre, outils, entete, pile, zone, droite and others) so that its own handlers can
            // reach them after construction.
            var menu = new ItemMenuController { Owner = rappels };

            // Projet must be set before boutonAmelioration's tooltip and the DancerControl below
            // read it.
            Projet = projet;
            this.orchestrateur = orchestrateur;
            // config is kept as a function rather than a settings snapshot, so each call made
            // later returns the current settings.
            this.config = config;
            this.verificationDe = verificationDe;
            Dock = DockStyle.Fill;
            BackColor = Palette2.Fond;
            Padding = new Padding(14, 10, 14, 10);

            // The list is created before the first AddToConstruction call. The panel itself and
            // actions are registered first, so the reverse loop at the end resumes them last.
            menu.enConstruction = new List<Control>();
            menu.AddToConstruction(this);
            menu.AddToConstruction(actions);
            menu.titre = new Label
            {
                Text = projet.Nom,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font(StringResources.GetString164(), 13f),
                Margin = new Padding(0, 0, 12, 0)
            };
            // The second argument gives boutonFile a width of 200. The white text and zero border
            // are set after creation, on top of the bar-button defaults.
            boutonFile = Palette2.CreateBarButton(StringResources.GetString138(), 200, rappels.OnRefreshRequested);
            boutonFile.ForeColor = Color.White;
            boutonFile.FlatAppearance.BorderSize = 0;
            boutonDossier = CreateButton(StringResources.aXE(), rappels.OnOpenFolder);
            boutonExport = CreateButton(StringResources.BOh(), rappels.OnOpenDeliveryFolder);
            boutonParametres = CreateButton(StringResources.BOI(), rappels.OnSettingsRequested);
            boutonParametres.Margin = Padding.Empty;
            new ToolTip().SetToolTip(boutonParametres, Translator.Translate(StringResources.BOi()));
            menu.outils = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Margin = Padding.Empty
            };
            menu.AddToConstruction(menu.outils);
            // boutonAuto starts with the same resource caption as boutonFile. UpdateAutoButton
            // then sets its final state, once boutonAuto, boutonEconome and boutonIa all exist.
            boutonAuto = CreateButton(StringResources.GetString138(), rappels.OnAutoModeClick);
            // A fixed minimum width of 175 keeps the button from shrinking when its caption
            // changes.
            boutonAuto.MinimumSize = new Size(175, 34);
            new ToolTip { AutoPopDelay = 20000 }.SetToolTip(boutonAuto, Translator.Translate(StringResources.BOJ()));
            boutonEconome = CreateButton(StringResources.vl(), rappels.OnToggleLightMode);
            boutonIa = new ColorIndicator { Size = new Size(34, 34) };
            boutonIa.Click += rappels.OnIaClick;
            // Runs after the three auto-mode controls are created but before they are added to the
            // toolbar.
            UpdateAutoButton();
            menu.outils.Controls.Add(boutonIa);
            menu.outils.Controls.Add(boutonAuto);
            menu.outils.Controls.Add(boutonEconome);
            boutonAmelioration = Palette2.CreateBarButton(StringResources.vP(), 0, rappels.OnDeferredStart);
            boutonAmelioration.AutoSize = true;
            boutonAmelioration.MinimumSize = new Size(175, 34);
            boutonAmelioration.Padding = new Padding(8, 0, 8, 0);
            // The tooltip text is computed once here from the current config() and the provider
            // ModelRouter picks for this project. It is stored as a plain string, so a later
            // settings change does not update it.
            new ToolTip { AutoPopDelay = 20000 }.SetToolTip(boutonAmelioration,
                Translator.Translate(Autonomy.ReplaceModelPlaceholders(StringResources.BOj(), Projet, config(),
                    ModelRouter.ActiveProviderFor(config(), Projet), null, false)));
            menu.outils.Controls.Add(boutonAmelioration);
            menu.outils.Controls.Add(boutonFile);
            // Communauté à droite du bouton de file, collé à la suite.
            boutonCommunaute = Palette2.CreateBarButton(StringResources.BOK(), 0, rappels.OnCommunityRequested);
            boutonCommunaute.AutoSize = true;
            boutonCommunaute.MinimumSize = new Size(0, 34);
            boutonCommunaute.Padding = new Padding(6, 0, 6, 0);
            new ToolTip().SetToolTip(boutonCommunaute, Translator.Translate(StringResources.BOk()));
            menu.outils.Controls.Add(boutonCommunaute);
            // The export button is only placed in the toolbar for mod projects. Otherwise it is
            // created but left without a parent.
            if (projet.EstMod) menu.outils.Controls.Add(boutonExport);
            boutonSkills = CreateButton(StringResources.BOL(), rappels.OnSkillsRequested);
            new ToolTip().SetToolTip(boutonSkills, Translator.Translate(StringResources.BOl()));
            var boutonRecherche = CreateButton(StringResources.asp(), rappels.OnSearchRequested);
            new ToolTip().SetToolTip(boutonRecherche, Translator.Translate(StringResources.BOM()));
            boutonRecherche.Visible = false;
            boutonEspaces = CreateButton(StringResources.BOm(), rappels.OnOpenTaskLauncher);
            // Visibility follows the project's EspacesLiesAutorises flag as read at construction
            // time.
            boutonEspaces.Visible = projet.EspacesLiesAutorises;
            new ToolTip().SetToolTip(boutonEspaces, Translator.Translate(StringResources.BON()));
            menu.outils.Controls.AddRange(new Control[] { boutonSkills, boutonDossier, boutonEspaces, boutonParametres });
            // Skills juste après Améliorer.
            menu.outils.Controls.SetChildIndex(boutonSkills, menu.outils.Controls.GetChildIndex(boutonAmelioration) + 1);

            // Only controls already in the toolbar are touched, so boutonExport is skipped when it
            // was not added. Each child gets an 8-pixel right gap, except boutonParametres, the
            // last one. Height is pinned to 34 by equal minimum and maximum heights. A maximum
            // width of 0 leaves the width unbounded.
            foreach (Control c in menu.outils.Controls)
            {
                c.Margin = c == boutonParametres ? Padding.Empty : new Padding(0, 0, 8, 0);
                // boutonIa is forced to a 34-pixel minimum width. The other buttons keep whatever
                // minimum width they already had, such as the 175 set on boutonAuto and
                // boutonAmelioration.
                c.MinimumSize = new Size(c == boutonIa ? 34 : c.MinimumSize.Width, 34);
                c.MaximumSize = new Size(0, 34);
            }

            // Three columns: the title block sizes to its content, a 100% filler in the middle
            // takes the remaining width, and the toolbar sizes to its content, which pushes it to
            // the right edge.
            menu.entete = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 3,
                Margin = new Padding(0, 0, 0, 6)
            };
            menu.AddToConstruction(menu.entete);
            menu.entete.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            menu.entete.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            menu.entete.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var blocTitre = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Anchor = AnchorStyles.Left,
                Margin = Padding.Empty,
                BackColor = Palette2.Fond
            };
            blocTitre.Controls.Add(menu.titre);
            menu.entete.Controls.Add(blocTitre, 0, 0);
            // A one-pixel empty panel occupies the stretching middle column so that column has a
            // cell.
            menu.entete.Controls.Add(new Panel { Height = 1, Margin = Padding.Empty }, 1, 0);
            menu.entete.Controls.Add(menu.outils, 2, 0);
            // AutoEllipsis lets a long project name end in an ellipsis instead of overflowing when
            // the header narrows.
            menu.titre.AutoEllipsis = true;
            menu.entete.Resize += menu.OnLayoutChanged;

            // The margin set here is replaced further down, once the button is placed under the
            // stack of views.
            boutonNouvelleTache = Palette2.CreateBarButton(StringResources.BOn(), 0, rappels.OnRebuildView);
            boutonNouvelleTache.Dock = DockStyle.Fill;
            boutonNouvelleTache.Height = 36;
            boutonNouvelleTache.Margin = new Padding(0, 0, 0, 6);

            liste.Dock = DockStyle.Fill;
            // With OwnerDrawVariable, each row's height comes from the MeasureItem handler, and
            // each row's painting comes from HandleDrawItem.
            liste.DrawMode = DrawMode.OwnerDrawVariable;
            liste.MeasureItem += rappels.OnMeasureItem;
            liste.Font = Fonts.Get(StringResources.GetString162(), 10f, FontStyle.Regular);
            // The base item height of 60 is scaled through ZoomState at construction time.
            liste.ItemHeight = ZoomState.ScaleValue(60);
            // Hauteur en pixels précis ; IntegralHeight retiré.
            liste.IntegralHeight = false;
            liste.BorderStyle = BorderStyle.None;
            liste.BackColor = Palette2.FondBloc;
            liste.ForeColor = Palette2.Texte;
            liste.Margin = Padding.Empty;
            liste.DrawItem += HandleDrawItem;
            // Animee, PeutGlisser, PeutAller and Molette are delegate properties the list calls
            // back into, not events, so each holds a single callback. Deplacee is an event that
            // reports a finished move to MoveTask.
            liste.Animee = rappels.CanSelectItem;
            // The click point and the item under the click start empty, before any mouse event can
            // reach the list.
            menu.pointListe = Point.Empty;
            menu.sousLeClic = null;

            var menuListe = new ContextMenuStrip();
            menu.retirer = new ToolStripMenuItem(StringResources.BOO(), null, menu.OnShareClick);
            menu.retirer.ToolTipText = Translator.Translate(StringResources.BOo());
            menu.effacer = new ToolStripMenuItem(StringResources.aRQ(), null, rappels.OnRefreshItems);
            menu.reafficher = new ToolStripMenuItem(StringResources.BOP(), null, rappels.OnLayoutChanged);
            menu.avant = new ToolStripMenuItem(StringResources.BOp(), null, menu.OnMoveUpClick);
            menu.apres = new ToolStripMenuItem(StringResources.BOQ(), null, menu.OnMoveDownClick);
            menu.brancheIci = new ToolStripMenuItem(StringResources.BOq(), null, menu.OnDeleteClick);
            menu.brancheIci.ToolTipText = Translator.Translate(StringResources.BOR());
            menu.sansPieces = new ToolStripMenuItem(StringResources.BOr(), null, menu.OnClearPiecesClick);
            menu.sansPieces.ToolTipText = Translator.Translate(StringResources.BOS());
            menu.separateurTache = new ToolStripSeparator();
            menu.finir = new ToolStripMenuItem(StringResources.BOs(), null, menu.OnPinClick);
            menu.finir.ForeColor = Palette2.Vert;
            menu.partirApres = new ToolStripMenuItem(Translator.Translate(StringResources.BGu()), null, menu.OnShowDetailsClick);
            menu.partirApres.ToolTipText = Translator.Translate(StringResources.BOT());
            menu.refaire = new ToolStripMenuItem(Translator.Translate(StringResources.BOt()), null, menu.OnRetryClick);
            menu.refaire.ForeColor = Palette2.Orange;
            menu.regle = new ToolStripMenuItem(Translator.Translate(StringResources.BOU()), null, menu.OnFinishClick);
            menu.regle.ForeColor = Palette2.Vert;
            menu.regle.ToolTipText = Translator.Translate(StringResources.BOu());
            menu.defaire = new ToolStripMenuItem(Translator.Translate(StringResources.BOV()), null, menu.OnPostponeClick);
            menu.defaire.ToolTipText = Translator.Translate(StringResources.BOv());
            // The order in this array is the order shown in the menu. The last entry is built from
            // menu.GetClickPoint, so it can use the position where the menu was opened.
            menuListe.Items.AddRange(new ToolStripItem[]
            {
                menu.regle, menu.refaire, menu.finir, menu.partirApres, menu.defaire, menu.avant, menu.apres,
                menu.brancheIci, menu.sansPieces, menu.retirer, menu.separateurTache, menu.reafficher, menu.effacer,
                new ToolStripSeparator(), MenuItemFactory.CreateMenuItem(menu.GetClickPoint)
            });
            // OnMenuOpening runs each time before the strip is shown, after the click fields above
            // have been recorded by the mouse handlers.
            menuListe.Opening += menu.OnMenuOpening;
            liste.ContextMenuStrip = menuListe;
            liste.PeutGlisser = rappels.IsItemVisible;
            liste.PeutAller = CanMoveTask;
            liste.Deplacee += MoveTask;
            liste.MouseUp += OnListMouseDown;
            liste.MouseMove += OnListMouseMove;
            liste.Molette = ScrollAtPoint;
            bulleInfos.SetToolTip(liste, Translator.Translate(StringResources.BOW()));
            liste.MouseLeave += rappels.OnListLeave;
            liste.MouseDown += rappels.OnListMouseLeave;
            liste.SelectedIndexChanged += rappels.OnSelectionChanged;

            // The waiting figure receives the pending-tasks check as a callback and an integer
            // derived from the project folder's hash code. Because it is anchored on three sides
            // instead of docked, it keeps its own height and follows the bottom edge of its
            // container.
            attente = new DancerControl(rappels.HasPendingTasks, Projet.Dossier.GetHashCode())
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            var colonneTaches = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty
            };
            menu.AddToConstruction(colonneTaches);
            colonneTaches.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The tree view gets project providers and the orchestrator's IsRunning as callbacks,
            // so it queries them when needed instead of holding copies.
            vueArbre = new MindMapView(rappels.GetCurrentProjects, rappels.GetAllProjects, orchestrateur.IsRunning, false)
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            vueArbre.TacheChoisie += rappels.SelectItem;
            vueArbre.ReunieChoisie += rappels.SelectItemPair;
            vueArbre.BrancheDemandee += rappels.OnItemChosen;
            vueArbre.NouvelleTacheDemandee += rappels.OnProjectChanged;
            vueArbre.IdeeSansTache += rappels.ApplyDraftText;
            vueArbre.ProjetDemande += rappels.RequestProject;
            vueArbre.RefaireDemande += rappels.ConfigureProject;
            // Change is reached through the type name, so this subscription does not end with the
            // panel. A Disposed handler is attached on the next line.
            IdeaTreeBuilder.Change += rappels.OnProjectUpdated;
            Disposed += rappels.OnUnsubscribeChanges;

            vueCommunaute = new CommunityPanel(rappels.GetProject)
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            vueCommunaute.LienDemande += PromptCommunityUrl;
            vueCommunaute.Change += orchestrateur.RefreshAll;
            vueCommunaute.ToutVoirDemande += rappels.RequestCommunity;
            vueCommunaute.TacheDemandee += rappels.RequestTaskCommunity;
            vueCommunaute.ArbreDemande += rappels.CreateTaskFromArticle;

            // The tab row splits into three columns of 33.3% each.
            var rangeeOnglets = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 3,
                Margin = new Padding(0, 0, 0, 6)
            };
            for (int n = 0; n < 3; n++)
                rangeeOnglets.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            vueArbre.AgrandirDemande += rappels.ToggleTreeSize;
            vueArbre.ModifieParToi += orchestrateur.RefreshAll;

            // The numeric argument does not match the column each tab goes into: Fil is created
            // with 1 but placed in column 0, Arbre with 0 goes to column 1, and Communaute with 2
            // stays in column 2.
            ongletFil = rappels.CreateButton(StringResources.BOw(), 1);
            ongletArbre = rappels.CreateButton(StringResources.BOX(), 0);
            ongletCommunaute = rappels.CreateButton(StringResources.BOx(), 2);
            bulleInfos.SetToolTip(ongletArbre, Translator.Translate(StringResources.BOY()));
            bulleInfos.SetToolTip(ongletFil, Translator.Translate(StringResources.BOy()));
            bulleInfos.SetToolTip(ongletCommunaute, Translator.Translate(StringResources.BOZ()));
            rangeeOnglets.Controls.Add(ongletFil, 0, 0);
            rangeeOnglets.Controls.Add(ongletArbre, 1, 0);
            rangeeOnglets.Controls.Add(ongletCommunaute, 2, 0);

            // The column is widened from three to four rows: header content-sized, the view stack
            // filling, the new-task button content-sized, and a trailing row with an absolute
            // height of 0 that takes no space.
            colonneTaches.RowCount = 4;
            colonneTaches.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            colonneTaches.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            colonneTaches.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            colonneTaches.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            boutonNouvelleTache.Margin = new Padding(0, 6, 0, 0);

            // Liste, arbre et communauté partagent le même emplacement.
            menu.pile = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // All four children share the same filled panel, so which view shows depends on
            // visibility and z-order. attente is brought to the front so it draws above the list,
            // tree and community views.
            menu.pile.Controls.Add(liste);
            menu.pile.Controls.Add(vueArbre);
            menu.pile.Controls.Add(vueCommunaute);
            menu.pile.Controls.Add(attente);
            attente.BringToFront();

            var enteteListe = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            enteteListe.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            enteteListe.Controls.Add(rangeeOnglets, 0, 0);
            // The tab row is placed above the toolbar returned by BuildToolbar.
            enteteListe.Controls.Add(BuildToolbar(), 0, 1);
            colonneTaches.Controls.Add(enteteListe, 0, 0);
            colonneTaches.Controls.Add(menu.pile, 0, 1);
            colonneTaches.Controls.Add(boutonNouvelleTache, 0, 2);
            // Called only after the three views, the tabs and the stack are in place, so the state
            // it applies has every control to act on.
            RefreshViewState();
            ajusterAttente = menu.UpdateAvatarVisibility;
            menu.pile.SizeChanged += rappels.OnAdjustWaiting;
            menu.finGeste = rappels.AdjustWaitingIfVisible;
            // Reprise is reached through the type name. menu.finGeste holds the exact delegate
            // instance, which a later unsubscription needs because removing a handler requires an
            // equal delegate.
            FreezeMonitor.Reprise += menu.finGeste;
            Disposed += menu.OnHandleDestroyed;

            var menuAttente = new ContextMenuStrip();
            // The single item ignores its sender and event arguments and calls ApplyFigureSetting
            // with false.
            menuAttente.Items.Add(new ToolStripMenuItem(Translator.Translate(StringResources.BOz()), null, (_, _) => ApplyFigureSetting(false)));
            attente.ContextMenuStrip = menuAttente;
            // The same BuildContextMenu step runs on the list's strip, built above, and on the
            // strips the tree and community views supply themselves.
            BuildContextMenu(liste.ContextMenuStrip);
            BuildContextMenu(vueArbre.ContextMenuStrip);
            BuildContextMenu(vueCommunaute.ContextMenuStrip);
            BonhommeChange += rappels.AdjustWaitingAsync;
            Disposed += rappels.OnUnsubscribeBonhomme;
            colonneTaches.SizeChanged += rappels.OnAdjustWaitingTick;

            // The timeline gets GetTaskStatusStyle so it can draw task states in the same style as
            // this panel.
            detail = new TaskTimelinePanel(projet, orchestrateur, GetTaskStatusStyle);
            detail.PointCoche += orchestrateur.RefreshAll;
            detail.Suggestions = rappels.LoadSuggestions;
            detail.SuggestionChoisie += rappels.ApplySuggestion;
            detail.PropositionChoisie += rappels.InsertText;
            detail.RetourVersionDemande += rappels.RunVersionAsync;
            detail.OuvrirDemande += ShowTask;
            detail.ReunieDemandee += rappels.ShowTaskWith;
            detail.FinirDemande += rappels.ShowIfNotFinished;
            detail.IntentionDemandee += rappels.SetIntention;
            // nouvelle.TextChanged gets three subscribers in this constructor: OnIntentionChanged
            // here, then OnTextCleared and menu.OnInputTextChanged further down. They run in that
            // subscription order on each change.
            nouvelle.TextChanged += rappels.OnIntentionChanged;
            detail.ForcageDemande += rappels.ShowErrorDialog;
            detail.FileDemandee += rappels.OnFileInactive;

            boutonArreter = Palette2.CreateBarButton(StringResources.BoA(), 0, rappels.OnStopRequested);
            bulleInfos.SetToolTip(boutonArreter, Translator.Translate(StringResources.Boa()));
            boutonReprendre = Palette2.CreateBarButton(StringResources.BoB(), 0, rappels.OnResumeRequested);
            bulleInfos.SetToolTip(boutonReprendre, Translator.Translate(StringResources.Bob()));
            boutonVoir = Palette2.CreateBarButton(StringResources.BoC(), 0, rappels.OnValidateRequested);
            boutonAppliquer = Palette2.CreateBarButton(StringResources.Boc(), 0, rappels.OnApplyRequested);
            boutonPlus = Palette2.CreateBarButton(StringResources.Yd(), 0, rappels.OnFinishRequested);
            boutonPatch = Palette2.CreateBarButton(StringResources.BoD(), 0, rappels.OnPatchRequested);
            boutonPatch.ForeColor = Palette2.Vert;
            boutonPatch.FlatAppearance.BorderColor = Palette2.Vert;
            new ToolTip().SetToolTip(boutonPatch, Translator.Translate(StringResources.Bod()));
            boutonFinir = Palette2.CreateBarButton(StringResources.BOs(), 0, rappels.OnRetryRequested);
            boutonFinir.ForeColor = Palette2.Vert;
            boutonFinir.FlatAppearance.BorderColor = Palette2.Vert;
            bulleInfos.SetToolTip(boutonFinir, Translator.Translate(StringResources.BoE()));
            boutonLire = Palette2.CreateBarButton(StringResources.Boe(), 0, rappels.OnShowResult);
            bulleInfos.SetToolTip(boutonLire, Translator.Translate(StringResources.BoF()));
            detail.DebloquageDemande += rappels.AuthorizeTask;
            boutonDebloquer = Palette2.CreateBarButton(StringResources.Bof(), 0, rappels.OnAuthorizeClicked);
            boutonDebloquer.ForeColor = Palette2.Orange;
            boutonDebloquer.FlatAppearance.BorderColor = Palette2.Orange;
            bulleInfos.SetToolTip(boutonDebloquer, Translator.Translate(StringResources.BoG()));
            boutonDefaire = Palette2.CreateBarButton(StringResources.BOV(), 0, rappels.OnPreviewClicked);
            boutonDefaire.ForeColor = global::Animation.UndoButtonColors.Accent;
            boutonDefaire.FlatAppearance.BorderColor = global::Animation.UndoButtonColors.Accent;
            bulleInfos.SetToolTip(boutonDefaire, Translator.Translate(StringResources.BOv()));
            // The buttons go into the actions flow panel in this array's order, not the order they
            // were created. For example, boutonDebloquer shows first even though it was created
            // near the end. All of them share the same autosize, a 44 by 32 minimum and the same
            // padding and margins.
            foreach (var bouton in new Button[] { boutonDebloquer, boutonPatch, boutonAppliquer, boutonFinir, boutonDefaire, boutonLire, boutonVoir, boutonArreter, boutonReprendre, boutonPlus })
            {
                bouton.AutoSize = true;
                bouton.MinimumSize = new Size(44, 32);
                bouton.Padding = new Padding(8, 0, 8, 0);
                bouton.Margin = new Padding(0, 0, 8, 4);
                actions.Controls.Add(bouton);
            }
            // This tooltip is set after the loop; the loop does not depend on it.
            new ToolTip().SetToolTip(boutonPlus, Translator.Translate(StringResources.Bog()));

            nouvelle.Dock = DockStyle.Fill;
            // With AcceptsReturn, Enter inserts a line break in the box. The KeyDown handler wired
            // below still sees each key.
            nouvelle.Multiline = true;
            WriteGate.BindTextBox(nouvelle);
            nouvelle.ScrollBars = ScrollBars.Vertical;
            nouvelle.BorderStyle = BorderStyle.FixedSingle;
            nouvelle.BackColor = Palette2.FondBloc;
            nouvelle.ForeColor = Palette2.Texte;
            nouvelle.AcceptsReturn = true;
            nouvelle.Margin = new Padding(0, 0, 8, 0);
            detail.ModificationDemandee += rappels.ApplyExchange;
            nouvelle.TextChanged += rappels.OnTextCleared;
            nouvelle.KeyDown += rappels.OnKeyDown;

            // The send and attach buttons are sized once from ZoomState, at 44 by 44 and 36 by 44.
            boutonEnvoyer = DictationToolbar.CreateSendButton(nouvelle, StringResources.Wu(), rappels.OnSubmitClicked);
            boutonEnvoyer.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            boutonEnvoyer.Size = new Size(ZoomState.ScaleValue(44), ZoomState.ScaleValue(44));
            boutonEnvoyer.Margin = new Padding(8, 0, 0, 0);
            menu.joindre = DictationToolbar.CreateAttachButton(nouvelle);
            menu.joindre.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            menu.joindre.Size = new Size(ZoomState.ScaleValue(36), ZoomState.ScaleValue(44));
            menu.joindre.Margin = new Padding(0, 0, 4, 0);

            bandeau.AutoSize = true;
            bandeau.ForeColor = Palette2.Orange;
            bandeau.Font = new Font(StringResources.GetString162(), 8.5f);
            bandeau.Margin = new Padding(0, 0, 0, 4);
            // The banner starts hidden. Its row is content-sized, so it takes no height until
            // something shows it.
            bandeau.Visible = false;
            nouvelle.Pieces.Dock = DockStyle.Fill;

            // Worked layout: row 0 holds the options and spans all three columns, row 1 the
            // banner, also spanning, row 2 the attach button, the framed text box and the send
            // button, and row 3 the attachment strip, spanning. Only the middle column stretches.
            menu.zone = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 4,
                AutoSize = true,
                Margin = Padding.Empty
            };
            menu.AddToConstruction(menu.zone);
            menu.zone.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            menu.zone.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            menu.zone.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            menu.zone.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            menu.zone.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The input row has a fixed height of 78, scaled at construction. The handler hooked
            // to ZoomState.Change below is where later zoom changes are picked up.
            menu.zone.RowStyles.Add(new RowStyle(SizeType.Absolute, ZoomState.ScaleValue(78)));
            menu.zone.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            cumuler.Text = StringResources.BoH();
            bulleInfos.SetToolTip(cumuler, Translator.Translate(StringResources.Boh()));
            cumuler.AutoSize = true;
            cumuler.Font = new Font(StringResources.GetString162(), 8.5f);
            cumuler.ForeColor = Palette2.TexteDiscret;
            cumuler.Margin = new Padding(0, 0, 0, 4);
            // ??= only fills cumulerSuggestions when it is null. A value already held takes
            // precedence over the SuggestionsCumuler default from settings.
            cumulerSuggestions ??= config().SuggestionsCumuler;
            cumuler.Checked = cumulerSuggestions.Value;
            // The handler is attached after Checked is set, so loading the initial value does not
            // fire OnCumulerChanged.
            cumuler.CheckedChanged += rappels.OnCumulerChanged;

            var optionsSaisie = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = true,
                Margin = Padding.Empty,
                BackColor = Color.Transparent
            };
            optionsSaisie.Controls.Add(cumuler);
            menu.zone.Controls.Add(optionsSaisie, 0, 0);
            menu.zone.SetColumnSpan(optionsSaisie, 3);
            menu.zone.Controls.Add(bandeau, 0, 1);
            menu.zone.SetColumnSpan(bandeau, 3);
            menu.zone.Controls.Add(menu.joindre, 0, 2);
            menu.zone.Controls.Add(DictationToolbar.WrapInTextFrame(nouvelle), 1, 2);
            menu.zone.Controls.Add(boutonEnvoyer, 2, 2);
            menu.zone.Controls.Add(nouvelle.Pieces, 0, 3);
            menu.zone.SetColumnSpan(nouvelle.Pieces, 3);
            menu.zone.SizeChanged += menu.OnParentResized;
            nouvelle.TextChanged += menu.OnInputTextChanged;
            // The delegate is kept in suivreZoom so the exact instance stays reachable for removal
            // from the ZoomState.Change event.
            suivreZoom = menu.InitializeControls;
            ZoomState.Change += suivreZoom;

            // The chained assignment stores one DictationToolbar instance in both this panel's
            // field and menu's field.
            outilsSaisie = menu.outilsSaisie = new DictationToolbar(nouvelle, config, false)
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Margin = new Padding(8, 0, 0, 6)
            };
            menu.outilsSaisie.ALire = rappels.GetChosenResult;
            // The chat panel gets the project-and-choice provider and CreateTask. It is then
            // handed to the dictation toolbar, so both work on the same conversation.
            menu.conversation = new ChatPanel(rappels.GetProjectAndChoice, CreateTask);
            menu.outilsSaisie.Conversation = menu.conversation;

            // actions takes the stretching column and the dictation toolbar sits in the
            // content-sized column on its right.
            menu.ligneActions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Margin = Padding.Empty
            };
            menu.AddToConstruction(menu.ligneActions);
            menu.ligneActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            menu.ligneActions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            menu.ligneActions.Controls.Add(actions, 0, 0);
            menu.ligneActions.Controls.Add(menu.outilsSaisie, 1, 0);
            // outilsDessous and droiteLigne are reset before the layout handlers that read them
            // are attached. droiteLigne is only filled once menu.droite is complete.
            menu.outilsDessous = false;
            menu.droiteLigne = null;
            actions.Layout += menu.OnLayoutLaidOut;
            menu.ligneActions.Resize += menu.OnActionsResized;

            // Created with three rows, then raised to four with these styles: the detail area
            // fills, the drag handle has a fixed 10 scaled pixels, and the action row and input
            // zone size to their content.
            menu.droite = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty
            };
            menu.AddToConstruction(menu.droite);
            menu.droite.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            menu.outilsSaisie.WrapContents = true;
            menu.droite.SizeChanged += menu.OnToolsResized;
            menu.droite.RowCount = 4;
            menu.droite.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            menu.droite.RowStyles.Add(new RowStyle(SizeType.Absolute, ZoomState.ScaleValue(10)));
            menu.droite.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            menu.droite.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var zoneDetail = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            detail.Dock = DockStyle.Fill;
            zoneDetail.Controls.Add(detail);
            zoneDetail.Controls.Add(detail.Entete);
            zoneDetail.Controls.Add(menu.conversation);

            // The drag handle between the detail area and the actions shows a vertical resize
            // cursor.
            menu.poignee = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Cursor = Cursors.SizeNS,
                BackColor = Color.Transparent
            };
            // The hover flag, drag origin and starting height are cleared before the mouse
            // handlers that update them are attached. A double click goes to OnHeightReset.
            menu.survolPoignee = false;
            menu.departPoignee = null;
            menu.hauteurDepart = 0;
            menu.poignee.Paint += menu.OnPaintHandle;
            menu.poignee.MouseEnter += menu.OnHandleHoverEnter;
            menu.poignee.MouseLeave += menu.OnHandleHoverLeave;
            menu.poignee.MouseDown += menu.OnHandleMouseDown;
            menu.poignee.MouseMove += menu.OnHandleMouseMove;
            menu.poignee.MouseUp += menu.OnHandleMouseUp;
            menu.poignee.DoubleClick += menu.OnHeightReset;
            bulleInfos.SetToolTip(menu.poignee, Translator.Translate(StringResources.BoI()));

            menu.droite.Controls.Add(zoneDetail, 0, 0);
            menu.droite.Controls.Add(menu.poignee, 0, 1);
            menu.droite.Controls.Add(menu.ligneActions, 0, 2);
            menu.droite.Controls.Add(menu.zone, 0, 3);
            menu.droiteLigne = menu.droite;
            // The conversation panel receives the input zone and the drag handle, which are
            // controls already placed in the right column.
            menu.conversation.AddReplaced(new Control[] { menu.zone, menu.poignee });

            etatFile.AutoSize = true;
            etatFile.ForeColor = Palette2.TexteDiscret;
            etatFile.Margin = new Padding(0, 6, 0, 0);
            bulleInfos.SetToolTip(etatFile, Translator.Translate(StringResources.Boi()));

            // The verification row is docked at the top with TransferRow's fixed height.
            sceneVerification.Dock = DockStyle.Top;
            sceneVerification.Height = TransferRow.Hauteur;
            sceneVerification.Margin = new Padding(0, 0, 0, 8);

            // The task column and the right column are each wrapped in a collapsible block that
            // carries the project.
            BlocTaches = new CollapsiblePanel(StringResources.GetString329(), StringResources.BoJ(),
                colonneTaches, true, 0.5, null, false)
            {
                Projet = projet
            };
            BlocDialogue = new CollapsiblePanel(StringResources.aqg(), StringResources.Boj(),
                menu.droite, true, 1.0, null, false)
            {
                Projet = projet
            };

            // Final grid: header content-sized, verification row content-sized, Centre taking the
            // remaining height, and the queue status label content-sized at the bottom.
            var grille = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            menu.AddToConstruction(grille);
            grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grille.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grille.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grille.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            grille.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grille.Controls.Add(menu.entete, 0, 0);
            grille.Controls.Add(sceneVerification, 0, 1);
            grille.Controls.Add(Centre, 0, 2);
            grille.Controls.Add(etatFile, 0, 3);
            Controls.Add(grille);

            // The whole panel accepts dropped files for nouvelle. menu.GetActiveInput is passed as
            // the callback that picks the input box the drop goes to.
            AttachmentHelper.EnableDropTarget(this, nouvelle, menu.GetActiveInput);
            // Worked order: nine containers were registered (this, actions, outils, entete,
            // colonneTaches, zone, ligneActions, droite, grille). The loop resumes grille first
            // and the panel itself last, so inner containers lay out before the outer ones.
            for (int i = menu.enConstruction.Count - 1; i >= 0; i--)
                menu.enConstruction[i].ResumeLayout();
            // Decoration comes after layout has resumed, so it runs on the finished control tree.
            BackdropPainter.Decorate(this, null, true);
        }
    }
}
