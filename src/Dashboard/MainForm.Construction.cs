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
using Dashboard2;
using Domain;
using IdeaBoard;
using IdeaBoard2;
using Resources;
using SuiviClaude;
using TaskDashboard;
using Workbench.Ui;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>La fenêtre principale : état et projets lus sur disque, barre du haut, bande des
    /// bureaux, tiroir des modules, blocs, memos, écran simplifié, icône de la zone de notification
    /// et minuteries. <paramref name="reduit"/> : démarrage caché dans la zone de notification.</summary>
    public MainForm(bool reduit)
    {
        demarrerReduit = reduit;
        config = AppSettings.LoadSettings();
        ModuleRegistry.ApplyConfig(config);
        etat = MonitorState.Load();
        projets = ProjectStore.LoadProjects();
        ouverts = new VisibleProjects(projets);
        messages = AssistantService.LoadHistory();
        historiques = [];
        annulations = [];
        retablissements = [];
        memos = [];
        orchestrateur = new TaskOrchestrator(projets, GetConfig, GetStatusText2, GetProjectStatus);
        // Shared hooks: the latest quota measure, and a settings reload after a save made elsewhere.
        EffortDialog.Mesure = GetLatestMeasure;
        EffortDialog.Recharger = ReloadConfig;
        // The usage report and the folder service read and save the window's own project list.
        ProjectFolderService.Projets = () => projets;
        ProjectFolderService.Enregistrer = () => ProjectStore.SaveProjects(projets);

        Text = UpdateService.NomActuel;
        Icon = Palette2.Icone;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1500, 920);
        MinimumSize = new Size(900, 560);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        KeyPreview = true;

        // ----- Barre du haut -----
        bandeau = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 5, RowCount = 1, BackColor = Palette2.Barre, Margin = Padding.Empty };
        bandeOnglets = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Palette2.Barre };
        barreOnglets = new FlowLayoutPanel();
        droiteBandeau = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, BackColor = Palette2.Barre };
        quotaMini = new PartStrip { Margin = new Padding(0, 0, 8, 4) };
        boutonConnexion = new StatusBadge { Margin = new Padding(6, 0, 0, 4) };
        boutonMiseAJour = new StatusBadge { Margin = new Padding(6, 0, 0, 4), Visible = false };
        reperePlace = new Panel { Width = 3, Height = 30, BackColor = Palette2.Vert, Margin = new Padding(0, 0, 2, 4) };
        consommation = new Label { AutoSize = true, Visible = false, Cursor = Cursors.Hand, Margin = new Padding(0, 8, 10, 0), ForeColor = Palette2.TexteDiscret };

        // ----- Pages : l'espace de travail et les pages de projets partagent le même conteneur -----
        pages = new Panel { Dock = DockStyle.Fill, BackColor = Palette2.Fond };
        centreWorkspace = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Palette2.Fond };
        pageWorkspace = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        pageWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        pageWorkspace.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        pageWorkspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // The strip of desks and project tabs stays above the pages: every page but the shown one is hidden.
        bandeSous.Dock = DockStyle.Top;
        pageWorkspace.Controls.Add(centreWorkspace, 0, 1);
        pages.Controls.Add(pageWorkspace);
        pageVisible = pageWorkspace;

        // ----- Tiroir des modules, glissé par-dessus les pages depuis le bord droit -----
        tiroirModules = new Panel { Visible = false, BackColor = Palette2.FondBloc };
        tiroirModules.Paint += OnDrawerPaint;
        animationTiroir = new System.Windows.Forms.Timer { Interval = 15 };
        var corps = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        corps.Controls.Add(tiroirModules);
        corps.Controls.Add(pages);
        corps.Resize += OnDrawerResize;

        // ----- Chat principal : saisie, envoi, sujet et vue claude.ai -----
        saisieChat = new SpellCheckTextBox { Multiline = true, AcceptsReturn = true };
        boutonEnvoyer = new Button { Text = StringResources.SendLabel() };
        boutonEnvoyer.Click += async (_, _) => await SubmitChatAsync();
        barreSujet = new TextBox();
        // Enter adds the bar's subject ("project: text") and has the AI study it.
        barreSujet.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await SubmitSubjectAsync();
        };
        pageClaudeAi = new ChatView();
        statut = new Label { AutoSize = true };
        resumeTaches = new Label { AutoSize = true };
        blocCinqHeures = new UsageCard(StringResources.arA(), UsageWindows.CinqHeures, 380);
        blocSeptJours = new UsageCard(StringResources.aIm(), UsageWindows.SeptJours, 380);
        // A click on any usage card opens the usage desk, as the toolbar's quota gauge does.
        UsageCard.ConsommationDemandee = OpenProviderDefault;

        // ----- Panneaux principaux -----
        workspace = CreateProjectsPanel();
        historique = CreateHistoryPanel();
        bulles = new IdeaBoardPanel(ouverts) { CategoriesCachees = config.IdeesCategoriesCachees };
        bulles.TriDemande += projet => _ = ActualiserBullesAsync(projet);
        bulles.PrecisionDemandee += OnIdeaChosen;
        bulles.ConsigneChoisie += SendToProjectPage;
        bulles.EtudeDemandee += OnTopicChosen;
        // The idea zone is the boards placed on the desks (CreateBloc adds each copy shown).
        zoneIdees = [];
        // The categories button, beside the modules button of the bottom strip: which categories
        // the idea board shows (RefreshCategoryButton gives its text after each tab rebuild).
        boutonCategories = CreateTabButton(StringResources.ata(), OnCategoryMenuClick);
        bandeSous.Droite.Controls.Add(boutonCategories);
        tremblement = new WindowShaker(this);

        // ----- Zone de notification -----
        icone = new NotifyIcon { Icon = Palette2.Icone, Text = UpdateService.NomActuel, Visible = true };
        var menuIcone = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
        menuIcone.Items.Add(StringResources.aqF(), null, OnTrayOpenClick);
        menuIcone.Items.Add(Translator.Translate(StringResources.GetString5318()), null, OnMonitorClick);
        menuIcone.Items.Add(new ToolStripSeparator());
        menuIcone.Items.Add(StringResources.GetString161(), null, OnQuitClick);
        icone.ContextMenuStrip = menuIcone;
        icone.DoubleClick += OnTrayDoubleClick;

        // ----- Minuteries -----
        minuterie = new System.Windows.Forms.Timer { Interval = 1000 };
        minuterie.Tick += async (_, _) =>
        {
            try { await Rythme(); await Nexus(); await CheckLicenceAsync(); }
            catch (Exception ex) { ErrorReporter.Report(ex, false); }
        };
        minuterieReset = new System.Windows.Forms.Timer();
        // At a window reset (or a pending retry) the usage is read again and queued tasks resume.
        minuterieReset.Tick += async (_, _) =>
        {
            minuterieReset.Stop();
            controlePrevu = null;
            try { await RefreshUsageAsync(); }
            catch (Exception ex) { ErrorReporter.Report(ex, false); }
            ScheduleReset();
        };
        minuterieIdees.Tick += async (_, _) =>
        {
            try { await SurveillerReservesAsync(); }
            catch (Exception ex) { ErrorReporter.Report(ex, false); }
        };
        veilleConnexions = new System.Windows.Forms.Timer();

        Controls.Add(corps);
        Controls.Add(bandeSous);
        Controls.Add(bandeau);

        // ----- Surface de l'espace de travail, tiroir des modules et blocs -----
        surfaceWorkspace = new WindowSlot { Cle = StringResources.aql(), Hote = centreWorkspace };
        surfaces[surfaceWorkspace.Cle] = surfaceWorkspace;
        pageModules = new DeskPresetPanel(BuildModulesPanelHost()) { Dock = DockStyle.Fill };
        tiroirModules.Controls.Add(pageModules);

        BuildToolbar();
        SetupModulesButton();
        InitializeChat();
        BindControlEvents();
        InitializeComparatif();

        blocQuota = CreateBloc(StringResources.aFA());
        blocChat = CreateBloc(StringResources.aqP());
        blocCredits = CreateBloc(StringResources.aqQ());
        blocDessin = CreateBloc(StringResources.aqp());
        if (blocChat != null)
        {
            blocChat.Layout += OnChatLayoutChanged;
            blocChat.SizeChanged += OnChatSizeChanged;
        }

        // Every project gets its page, closed tabs included: their pages stay listed in the page menu.
        foreach (Project projet in projets.ToList())
            AddProjectPage(projet);
        LoadBureaux();
        HookFormEvents();
        InitSimpleScreen();
        RebuildTabs();
        RebuildBureauButtons();
        NavigateToPage(pageWorkspace);

        // ----- Suivi des changements -----
        orchestrateur.Change += ScheduleTrayIconUpdate;
        orchestrateur.TacheFinie += OnTaskFinished;
        orchestrateur.Evenement += OnEngineEvent;
        orchestrateur.Coupure += OnEngineCut;
        BeatDetector.Change += UpdateActivityIndicator;
        QuotaService.Change += ScheduleUsageRefresh;

        UpdateTrayIcon();
        RefreshStatus();
        minuterie.Start();
        minuterieIdees.Start();
        ScheduleReset();
    }

    /// <summary>Analyse globale de l'usage (menu Options, ou demandée par le chat) : un seul passage à
    /// la fois, par Claude Code ou par OpenRouter selon le réglage <c>ia_analyse</c>, et le résultat
    /// arrive dans le chat.</summary>
    private async Task ExecuteMaintenanceAsync()
    {
        if (analyseEnCours) return;
        analyseEnCours = true;
        try
        {
            config = AppSettings.LoadSettings();
            var analyse = new ClaudeAnalysisRunner { owner = this, claude = config.IaAnalyse == StringResources.GetString1209() };
            await RunWithAnnouncementAsync(null, analyse.RunAnalysis);
            await RunWithAnnouncementAsync(null, () => AssistantService.RunAnalysisAsync(config, ouverts, etat));
        }
        finally { analyseEnCours = false; }
    }
}
