using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>
/// L'écran simplifié : une barre (onglets des tâches ouvertes, quota, compte, options, vue complète),
/// puis l'accueil (projets par catégorie, tâches en cours, saisie d'une idée) ou la tâche de l'onglet actif,
/// l'arbre d'un projet, la consommation ou claude.ai.
/// </summary>
internal sealed partial class ProjectScreen : UserControl
{
    // ---- couleurs de l'écran ----
    internal static readonly Color VertFonce = Color.FromArgb(30, 52, 34);
    internal static readonly Color VertClair = Color.FromArgb(95, 208, 104);
    internal static readonly Color Contour = Color.FromArgb(64, 64, 64);
    internal static readonly Color FondCarte = Color.FromArgb(36, 38, 42);
    internal static readonly Color CouleurArbre = Color.FromArgb(120, 200, 255);
    internal static readonly Color CouleurDossier = Color.FromArgb(230, 190, 80);
    internal static readonly Color CouleurSkills = Color.FromArgb(229, 72, 72);
    internal static readonly Color CouleurDiagnostic = Color.FromArgb(160, 160, 170);
    internal static readonly Color CouleurLire = Color.FromArgb(180, 140, 240);

    // ---- ce que la fenêtre principale donne ----
    private readonly List<Project> projets;
    private readonly TaskOrchestrator orchestrateur;
    private readonly Func<string, Task<Project?>> creerProjet;
    private readonly Func<SuiviClaude.Mesure?> mesure;
    private readonly Func<AppSettings> config;

    /// <summary>Les réglages d'un projet pas encore créé : repris par le projet que crée la première idée.</summary>
    private readonly Project brouillon = new();

    // ---- les onglets ----
    private readonly List<WorkTab> onglets;
    private int actif;
    private readonly HashSet<string> finisNonVus = new();
    private readonly FlowLayoutPanel barreOnglets;

    // ---- ce qui est affiché ----
    private readonly Panel contenu;
    private ProjectBar? accueil;
    private Project? arbreDe;
    private bool consommation;
    private bool claudeAi;
    private AiProvider? iaConsommation;
    private AssistantPanel? vueConsommation;
    private Project? choixRetour;
    private string ideeEnAttente = StringResources.GetString138();

    // ---- la barre du haut ----
    private readonly ToolTip bulles = PopupHelpers.CreateTooltip();
    private readonly PartStrip quotaEnBref;
    private bool compteCourt;
    private readonly Label astuce;
    private readonly System.Windows.Forms.Timer fonduAstuce = new() { Interval = 40 };
    private readonly System.Windows.Forms.Timer minuterie = new() { Interval = 1000 };
    private int secondesAstuce;
    private int rangAstuce;

    /// <summary>Les contrôles que la visite guidée montre, par nom.</summary>
    private readonly Dictionary<string, Control> cibles = new();

    public Func<(AiProvider, Color)>? SigneCompte { get; set; }

    public Func<string>? BulleCompte { get; set; }

    public event Action? VersionCompleteDemandee;
    public event Action? OptionsDemandees;
    public event Action? CompteDemande;
    public event Action? QuotaDemande;
    public event Action<Project>? ProjetDemande;
    public event Action<Project, Point>? MenuProjetDemande;
    public event Action<string, Point>? MenuCategorieDemande;

    public ProjectScreen(List<Project> projets, TaskOrchestrator orchestrateur, Func<string, Task<Project?>> creerProjet,
        Func<(string, Color)> quota, Func<string> texteCompte, Func<SuiviClaude.Mesure?> mesure, Func<AppSettings> config)
    {
        this.projets = projets;
        this.orchestrateur = orchestrateur;
        this.creerProjet = creerProjet;
        this.mesure = mesure;
        this.config = config;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        DoubleBuffered = true;

        onglets = WorkTab.Load();
        if (onglets.Count == 0)
            onglets.Add(new WorkTab());
        actif = Math.Clamp(WorkTab.ActifEnregistre, 0, onglets.Count - 1);

        var gestion = new WorkspaceEventHandlers { Bar = this, quota = quota, texteCompte = texteCompte, orchestrateur = orchestrateur };

        // La barre du haut : logo, onglets, puis quota, compte, connexion, options et vue complète.
        var haut = new TableLayoutPanel { Dock = DockStyle.Top, Height = 48, ColumnCount = 3, RowCount = 1, BackColor = Palette2.Barre, Padding = new Padding(10, 6, 10, 4) };
        haut.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        haut.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        haut.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var logo = new Label { Text = Translator.Translate(StringResources.GetString4997()), AutoSize = true, ForeColor = VertClair, Font = new Font(StringResources.GetString164(), 12f), Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 12, 0) };
        barreOnglets = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Palette2.Barre, Margin = Padding.Empty };
        var droite = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Palette2.Barre, Anchor = AnchorStyles.Right, Margin = Padding.Empty };
        quotaEnBref = new PartStrip { Margin = new Padding(0, 8, 10, 0), Cursor = Cursors.Hand };
        quotaEnBref.Click += gestion.OnIaToggle;
        var compte = new PillButton { AutoSize = true, Margin = new Padding(0, 2, 8, 0) };
        compte.Click += gestion.OnCompteClick;
        var connexion = new global::Animation.StatusBadge { Margin = new Padding(0, 4, 8, 0), Visible = false };
        connexion.Click += gestion.OnCompteRequested;
        Button options = CreateTextButton(StringResources.asq(), gestion.OnOptionsRequested);
        var complete = new ExpandButton(StringResources.BIL(), StringResources.FullViewButtonText()) { Margin = new Padding(0, 2, 0, 0) };
        complete.Click += gestion.OnVersionRequested;
        droite.Controls.AddRange(new Control[] { quotaEnBref, compte, connexion, options, complete });
        haut.Controls.Add(logo, 0, 0);
        haut.Controls.Add(barreOnglets, 1, 0);
        haut.Controls.Add(droite, 2, 0);

        var compteur = new AccountLayoutUpdater { compte = compte, connexion = connexion, droite = droite, haut = haut, logo = logo, Owner = gestion };
        QuotaService.Change += compteur.ScheduleQuotaRefresh;
        Disposed += compteur.OnDetachQuota;
        WriteGate.Change += compteur.ScheduleConnectionRefresh;
        Disposed += compteur.OnAccountSettingsChanged;
        haut.Resize += compteur.OnResize;
        droite.Layout += compteur.OnLayoutEvent;
        compteur.OnQuotaChanged(this, EventArgs.Empty);
        compteur.OnConnectionChanged();

        // L'astuce glisse sous la barre ; elle change toutes les trente secondes.
        astuce = new Label { Dock = DockStyle.Top, Height = 22, ForeColor = Palette2.TexteDiscret, BackColor = Palette2.Fond, Font = new Font(StringResources.GetString162(), 9f), TextAlign = ContentAlignment.MiddleCenter, Visible = false, Cursor = Cursors.Hand };
        astuce.Click += gestion.OnTipHidden;
        fonduAstuce.Tick += OnTipFade;

        contenu = new Panel { Dock = DockStyle.Fill, BackColor = Palette2.Fond };
        Controls.Add(contenu);
        Controls.Add(astuce);
        Controls.Add(haut);

        orchestrateur.TacheFinie += gestion.OnTaskFinished;
        Disposed += gestion.OnUnsubscribeTaskFinished;
        ProjectFolderService.DossierChange += gestion.OnDossierChanged;
        Disposed += gestion.OnDetachDossierChange;
        minuterie.Tick += gestion.OnTick;
        minuterie.Start();
        VisibleChanged += gestion.OnShown;
        Disposed += OnScreenDisposed;

        ApplyActiveTab();
        ShowContent(DrawerCommand.Aucun);
    }

    private void OnScreenDisposed(object? sender, EventArgs e)
    {
        minuterie.Dispose();
        fonduAstuce.Dispose();
        bulles.Dispose();
        vueConsommation?.Dispose();
    }

    // ---- ce que montre l'écran ----

    /// <summary>La tâche ouverte dans l'onglet actif, quand c'est elle qui est affichée.</summary>
    private MessagePanel? CurrentView => contenu.Controls.OfType<MessagePanel>().FirstOrDefault();

    /// <summary>Le projet et la tâche d'un onglet, s'ils existent encore.</summary>
    private (Project?, Config2?) ResolveTab(WorkTab onglet)
    {
        if (onglet.Dossier == null)
            return (null, null);
        var recherche = new TabMatcher { onglet = onglet };
        Project? projet = projets.FirstOrDefault(recherche.MatchesProjectFolder);
        return (projet, projet?.Taches.FirstOrDefault(recherche.MatchesTaskId));
    }

    /// <summary>Garde l'onglet actif dans les bornes, marque sa tâche comme vue et enregistre les onglets.</summary>
    private void ApplyActiveTab()
    {
        if (onglets.Count == 0)
            onglets.Add(new WorkTab());
        actif = Math.Clamp(actif, 0, onglets.Count - 1);
        if (onglets[actif].TacheId is string id)
            finisNonVus.Remove(id);
        WorkTab.Save(onglets, actif);
        RebuildTabBar();
    }

    /// <summary>Remplace le contenu par la vue qui correspond à l'état : consommation, claude.ai, arbre, tâche ou accueil.</summary>
    private void ShowContent(DrawerCommand sens)
    {
        Control vue;
        if (consommation)
        {
            vueConsommation ??= new AssistantPanel(this);
            vueConsommation.RefreshCards();
            vue = vueConsommation;
        }
        else if (claudeAi)
            vue = new QuotaSummaryPanel(this);
        else if (arbreDe != null)
            vue = new ProjectPanel(this, arbreDe);
        else if (ResolveTab(onglets[actif]) is (Project projet, Config2 tache))
            vue = new MessagePanel(this, projet, tache);
        else
        {
            accueil = new ProjectBar(this, choixRetour);
            vue = accueil;
        }

        SuspendLayout();
        foreach (Control ancien in contenu.Controls.Cast<Control>().ToList())
        {
            contenu.Controls.Remove(ancien);
            // The usage view is kept and reused; every other view is rebuilt on the next show.
            if (ancien != vueConsommation)
                ancien.Dispose();
        }
        vue.Dock = DockStyle.Fill;
        contenu.Controls.Add(vue);
        ResumeLayout();
        if (sens is DrawerCommand.Ouvrir or DrawerCommand.Monter)
            vue.Focus();
    }

    private void RebuildTabBar()
    {
        barreOnglets.SuspendLayout();
        foreach (Control ancien in barreOnglets.Controls.Cast<Control>().ToList())
            ancien.Dispose();
        for (int i = 0; i < onglets.Count; i++)
        {
            (Project? projet, Config2? tache) = ResolveTab(onglets[i]);
            string titre = tache != null ? TextFormatter.Truncate(tache.Titre, 28)
                : projet != null ? projet.Nom
                : Translator.Translate(StringResources.jG());
            bool nonVu = onglets[i].TacheId is string id && finisNonVus.Contains(id);
            var selection = new ProjectTabSelector { index = i, Owner = this, projet = projet! };
            var onglet = new PillButton
            {
                Text = (nonVu ? StringResources.aEq() : StringResources.GetString138()) + titre,
                AutoSize = true,
                Margin = new Padding(0, 2, 4, 0),
                BackColor = i == actif ? VertFonce : Palette2.Barre,
                ForeColor = i == actif ? Color.White : nonVu ? VertClair : Palette2.Texte,
            };
            onglet.Click += selection.OnSelect;
            onglet.MouseUp += (_, e) => { if (e.Button == MouseButtons.Middle) selection.OnSelectDeferred(); };
            barreOnglets.Controls.Add(onglet);
        }
        Button nouveau = CreateIconButton(OpenNewTab);
        nouveau.Margin = new Padding(0, 2, 4, 0);
        barreOnglets.Controls.Add(nouveau);
        barreOnglets.ResumeLayout();
        BalanceTabWidths();
    }

    /// <summary>Partage la largeur de la barre entre les onglets quand ils ne tiennent plus côte à côte.</summary>
    private void BalanceTabWidths()
    {
        List<Control> boutons = barreOnglets.Controls.Cast<Control>().ToList();
        if (boutons.Count < 2)
            return;
        int total = boutons.Sum(b => b.PreferredSize.Width + b.Margin.Horizontal);
        bool serre = total > barreOnglets.ClientSize.Width;
        int part = Math.Max(60, (barreOnglets.ClientSize.Width - boutons[^1].PreferredSize.Width - 8) / (boutons.Count - 1) - 4);
        foreach (Control bouton in boutons.Take(boutons.Count - 1))
        {
            bouton.AutoSize = !serre;
            if (serre)
                bouton.Width = part;
        }
    }

    private void ActivateTab(int index)
    {
        if (index < 0 || index >= onglets.Count)
            return;
        consommation = claudeAi = false;
        arbreDe = null;
        actif = index;
        ApplyActiveTab();
        ShowContent(DrawerCommand.VersLaDroite);
    }

    private void CloseTab(int index)
    {
        if (index < 0 || index >= onglets.Count)
            return;
        onglets.RemoveAt(index);
        // Closing a tab left of the active one keeps the same tab active.
        if (index < actif || actif >= onglets.Count)
            actif = Math.Max(0, actif - 1);
        ApplyActiveTab();
        ShowContent(DrawerCommand.Fermer);
    }

    /// <summary>Un onglet vide, sur l'accueil, avec le projet de retour choisi.</summary>
    private void OpenNewTab()
    {
        consommation = claudeAi = false;
        arbreDe = null;
        onglets.Add(new WorkTab());
        actif = onglets.Count - 1;
        ApplyActiveTab();
        ShowContent(DrawerCommand.Ouvrir);
    }

    /// <summary>Revient à l'accueil ; avec <paramref name="chercher"/>, la saisie y prend le focus.</summary>
    private void OpenProjectPicker(bool chercher, Project? projet)
    {
        consommation = claudeAi = false;
        arbreDe = null;
        choixRetour = projet ?? choixRetour;
        if (onglets[actif].TacheId != null)
        {
            onglets.Add(new WorkTab());
            actif = onglets.Count - 1;
            ApplyActiveTab();
        }
        ShowContent(DrawerCommand.Aucun);
        if (chercher)
            accueil?.FocusInput();
    }

    private void SetUsageMode(bool actifConsommation)
    {
        consommation = actifConsommation;
        if (actifConsommation)
            claudeAi = false;
        ShowContent(actifConsommation ? DrawerCommand.TiroirOuvre : DrawerCommand.TiroirFerme);
    }

    private void SetAssistantMode(bool actifAssistant)
    {
        claudeAi = actifAssistant;
        if (actifAssistant)
            consommation = false;
        ShowContent(actifAssistant ? DrawerCommand.TiroirOuvre : DrawerCommand.TiroirFerme);
    }

    // ---- l'astuce ----

    private void ShowTip()
    {
        string[] astuces = StringResources.SimpleScreenTips().Split('\n');
        rangAstuce = (rangAstuce + 1) % astuces.Length;
        string texte = Translator.Translate(astuces[rangAstuce]);
        var place = new TabFitChecker { droite = Width, finOnglets = 0, Owner = this };
        if (!place.FitsText(texte))
            return;
        astuce.Text = texte;
        astuce.ForeColor = Palette2.Fond;
        astuce.Visible = true;
        FadeTip();
    }

    private void FadeTip()
    {
        if (astuce.Visible)
            fonduAstuce.Start();
    }

    private void OnTipFade(object? sender, EventArgs e)
    {
        // The tip fades from the background colour to the muted text colour, then stops.
        Color cible = Palette2.TexteDiscret;
        Color c = astuce.ForeColor;
        int pas(int de, int vers) => de + Math.Sign(vers - de) * Math.Min(Math.Abs(vers - de), 12);
        astuce.ForeColor = Color.FromArgb(pas(c.R, cible.R), pas(c.G, cible.G), pas(c.B, cible.B));
        if (astuce.ForeColor.ToArgb() == cible.ToArgb())
            fonduAstuce.Stop();
    }

    // ---- ce que la fenêtre principale appelle ----

    /// <summary>Retour à l'accueil, sans projet choisi ni vue superposée.</summary>
    public void ResetView()
    {
        consommation = claudeAi = false;
        arbreDe = null;
        choixRetour = null;
        if (onglets[actif].TacheId != null)
        {
            onglets.Add(new WorkTab());
            actif = onglets.Count - 1;
        }
        ApplyActiveTab();
        ShowContent(DrawerCommand.Aucun);
    }

    /// <summary>Quota, compte et état des vues ouvertes.</summary>
    public void RefreshState()
    {
        quotaEnBref.Invalidate();
        if (accueil is { IsDisposed: false } vueAccueil)
            vueAccueil.RefreshContent();
        CurrentView?.UpdateStatusText();
        vueConsommation?.InvalidateCanvas();
    }

    /// <summary>Les tâches affichées : l'accueil et la tâche ouverte.</summary>
    public void RefreshTasks()
    {
        if (IsDisposed)
            return;
        if (accueil is { IsDisposed: false } vueAccueil)
            vueAccueil.RefreshContent();
        CurrentView?.RefreshCard();
        RebuildTabBar();
    }

    /// <summary>Tout l'écran : onglets, accueil et tâche ouverte (la liste des projets a pu changer).</summary>
    public void RefreshContent()
    {
        ApplyActiveTab();
        RefreshTasks();
    }

    /// <summary>Place une annonce (nouvelle version) sous la barre du haut.</summary>
    public void Attach(Control annonce)
    {
        if (annonce.Parent == this)
            return;
        annonce.Dock = DockStyle.Top;
        Controls.Add(annonce);
        Controls.SetChildIndex(annonce, Controls.GetChildIndex(contenu));
    }

    /// <summary>Le contrôle de l'écran que la visite guidée désigne par ce nom, ou null.</summary>
    public Control? FindControl(string nom) =>
        cibles.TryGetValue(nom, out Control? cible) && !cible.IsDisposed ? cible : Controls.Find(nom, true).FirstOrDefault();

    /// <summary>Ouvre la réunion de tâches qui vient de démarrer, sur sa racine.</summary>
    public void MontrerReunion(Project projet, Config2 racine) => OpenTask(projet, racine);

    // ---- petits éléments partagés ----

    private static Button CreateLinkButton(string texte, EventHandler clic)
    {
        Button bouton = CreateTextButton(texte, clic);
        bouton.BackColor = Palette2.Fond;
        bouton.FlatAppearance.BorderSize = 0;
        return bouton;
    }

    private static Button CreateSecondaryButton(string texte, EventHandler clic) => CreateStyledButton(texte, StartupMode.Secondaire, clic);

    /// <summary>Lance l'action rangée dans le Tag d'un contrôle, avec la largeur qu'il peut prendre.</summary>
    private static void InvokeTag(Control controle, int largeur)
    {
        (controle.Tag as Action<int>)?.Invoke(largeur);
    }

    /// <summary>
    /// La rangée du mode multitâche : l'interrupteur, le départ des tâches en parallèle et « réunir ».
    /// Sa largeur donnée par <see cref="InvokeTag"/> raccourcit le libellé de « réunir ».
    /// </summary>
    private FlowLayoutPanel CreateActionRow(bool avecReunir, Func<Project> projetVu)
    {
        var rangee = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Palette2.Fond, Margin = Padding.Empty };
        var suivi = new MergeButtonController { Owner = this, projetVu = projetVu, interrupteur = new MultitaskToggle { ProjetVu = projetVu } };
        suivi.depart = new OptionPicker(config) { Margin = new Padding(4, 0, 0, 0) };
        suivi.depart.Click += suivi.OnStartClick;
        rangee.Controls.Add(suivi.interrupteur);
        rangee.Controls.Add(suivi.depart);
        if (avecReunir)
        {
            suivi.reunir = new ActionChip(StringResources.Bia(), StringResources.aYF(), Palette2.Bleu, MultitaskToggle.RequestMerge, false) { BackColor = Palette2.Fond };
            suivi.largeurReunir = suivi.reunir.Width;
            rangee.Controls.Add(suivi.reunir);
        }
        suivi.entiere = rangee.PreferredSize.Width;
        rangee.Tag = new Action<int>(suivi.OnWidthChanged);
        MultitaskToggle.Change += suivi.OnReadinessChanged;
        rangee.Disposed += suivi.OnDetach;
        suivi.Refresh();
        return rangee;
    }
}
