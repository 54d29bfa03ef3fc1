using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>
/// Écran simplifié posé par-dessus la fenêtre principale : une barre (vue complète, quota, compte,
/// options), les projets ouverts rangés par catégorie, les tâches du projet choisi et une saisie qui
/// ajoute une tâche au projet choisi, ou crée un projet pour la demande quand aucun n'est choisi.
/// </summary>
internal sealed class SimpleScreen : Panel
{
    private readonly List<Project> projets;
    private readonly TaskOrchestrator orchestrateur;
    private readonly Func<string, Task<Project?>> creerProjet;
    private readonly Func<(string Texte, Color Couleur)> quota;
    private readonly Func<string> libelleCompte;
    private readonly Func<SuiviClaude.Mesure?> mesure;
    private readonly Func<AppSettings> config;

    private readonly FlowLayoutPanel barre;
    private readonly Label etatQuota;
    private readonly Button compte;
    private readonly ListBox listeProjets;
    private readonly ListBox listeTaches;
    private readonly TextBox saisie;
    private readonly Button envoyer;
    private readonly ToolTip bulles = new();
    private bool envoiEnCours;

    /// <summary>Icône et couleur du compte (fournisseur d'IA du projet choisi).</summary>
    public Func<(AiProvider Fournisseur, Color Couleur)>? SigneCompte { get; set; }

    /// <summary>Bulle d'aide du bouton du compte.</summary>
    public Func<string>? BulleCompte { get; set; }

    public event Action? VersionCompleteDemandee;
    public event Action? OptionsDemandees;
    public event Action? CompteDemande;
    public event Action? QuotaDemande;
    public event Action<Project>? ProjetDemande;
    public event Action<Project, Point>? MenuProjetDemande;
    public event Action<string, Point>? MenuCategorieDemande;

    /// <summary>Projet choisi dans la liste, null si aucun.</summary>
    public Project? ProjetCourant => (listeProjets.SelectedItem as Ligne)?.Projet;

    /// <summary>Projet et tâche affichés, repris par la vue complète au retour.</summary>
    public (Project? Projet, Config2? Tache) Affichee => (ProjetCourant, listeTaches.SelectedItem as Config2);

    public SimpleScreen(List<Project> projets, TaskOrchestrator orchestrateur, Func<string, Task<Project?>> creerProjet,
        Func<(string, Color)> quota, Func<string> libelleCompte, Func<SuiviClaude.Mesure?> mesure, Func<AppSettings> config)
    {
        this.projets = projets;
        this.orchestrateur = orchestrateur;
        this.creerProjet = creerProjet;
        this.quota = quota;
        this.libelleCompte = libelleCompte;
        this.mesure = mesure;
        this.config = config;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;

        barre = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 6, 10, 0), BackColor = Palette2.Barre, WrapContents = false };
        var complete = CreateButton(Translator.Translate("Vue complète"), () => VersionCompleteDemandee?.Invoke());
        etatQuota = new Label { AutoSize = true, Margin = new Padding(16, 8, 8, 0), Cursor = Cursors.Hand };
        etatQuota.Click += (_, _) => QuotaDemande?.Invoke();
        compte = CreateButton("", () => CompteDemande?.Invoke());
        var options = CreateButton(StringResources.asq(), () => OptionsDemandees?.Invoke());
        barre.Controls.AddRange(new Control[] { complete, etatQuota, compte, options });

        listeProjets = new ListBox
        {
            Dock = DockStyle.Left, Width = 280, BorderStyle = BorderStyle.None, IntegralHeight = false,
            BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte, ItemHeight = 26, DrawMode = DrawMode.OwnerDrawFixed,
        };
        listeProjets.DrawItem += DrawProjectItem;
        listeProjets.SelectedIndexChanged += (_, _) =>
        {
            // A category header cannot be chosen: the selection moves to nothing.
            if (listeProjets.SelectedItem is Ligne { Projet: null }) listeProjets.ClearSelected();
            RefreshTasks();
            RefreshState();
        };
        listeProjets.DoubleClick += (_, _) => { if (ProjetCourant is { } projet) ProjetDemande?.Invoke(projet); };
        listeProjets.MouseUp += OnProjectMouseUp;

        listeTaches = new ListBox
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false,
            BackColor = Palette2.Fond, ForeColor = Palette2.Texte, Font = new Font(StringResources.GetString162(), 10f),
        };
        listeTaches.Format += (_, e) => { if (e.ListItem is Config2 tache) e.Value = tache.Titre + "  ·  " + tache.Statut; };

        saisie = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Palette2.FondBloc, ForeColor = Palette2.Texte };
        saisie.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || e.Shift) return;
            e.SuppressKeyPress = true;
            await SubmitAsync();
        };
        envoyer = CreateButton(StringResources.SendLabel(), async () => await SubmitAsync());
        envoyer.Dock = DockStyle.Right;
        var bas = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(12, 8, 12, 8) };
        bas.Controls.Add(saisie);
        bas.Controls.Add(envoyer);

        var centre = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 10, 16, 0) };
        centre.Controls.Add(listeTaches);
        Controls.Add(centre);
        Controls.Add(bas);
        Controls.Add(listeProjets);
        Controls.Add(barre);

        orchestrateur.Change += OnOrchestratorChange;
        Disposed += (_, _) => orchestrateur.Change -= OnOrchestratorChange;
        RefreshContent();
    }

    private sealed record Ligne(string Groupe, Project? Projet);

    private Button CreateButton(string texte, Action clic)
    {
        var bouton = new Button
        {
            Text = texte, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 30),
            FlatStyle = FlatStyle.Flat, BackColor = Palette2.Barre, ForeColor = Palette2.Texte, Margin = new Padding(0, 0, 8, 0),
        };
        bouton.FlatAppearance.BorderSize = 0;
        bouton.Click += (_, _) => clic();
        return bouton;
    }

    private void OnOrchestratorChange()
    {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(RefreshTasks));
    }

    /// <summary>Reconstruit la liste des projets ouverts (par catégorie) et rafraîchit le reste.</summary>
    public void RefreshContent()
    {
        Project? choisi = ProjetCourant;
        listeProjets.BeginUpdate();
        listeProjets.Items.Clear();
        foreach (var groupe in projets.Where(p => !p.OngletFerme).GroupBy(p => p.NomGroupe))
        {
            listeProjets.Items.Add(new Ligne(groupe.Key, null));
            foreach (Project projet in groupe)
                listeProjets.Items.Add(new Ligne(groupe.Key, projet));
        }
        listeProjets.EndUpdate();
        if (choisi != null)
            listeProjets.SelectedItem = listeProjets.Items.Cast<Ligne>().FirstOrDefault(l => l.Projet == choisi);
        RefreshTasks();
        RefreshState();
    }

    /// <summary>Tâches du projet choisi, les plus récentes d'abord.</summary>
    public void RefreshTasks()
    {
        Config2? garde = listeTaches.SelectedItem as Config2;
        listeTaches.BeginUpdate();
        listeTaches.Items.Clear();
        if (ProjetCourant is { } projet)
            foreach (Config2 tache in Enumerable.Reverse(projet.Taches))
                listeTaches.Items.Add(tache);
        listeTaches.EndUpdate();
        if (garde != null && listeTaches.Items.Contains(garde)) listeTaches.SelectedItem = garde;
    }

    /// <summary>Quota, compte et état de l'envoi.</summary>
    public void RefreshState()
    {
        (string texte, Color couleur) = quota();
        etatQuota.Text = texte;
        etatQuota.ForeColor = couleur;
        compte.Text = libelleCompte();
        if (SigneCompte?.Invoke() is { } signe) compte.ForeColor = signe.Couleur;
        if (BulleCompte?.Invoke() is { } bulle) bulles.SetToolTip(compte, bulle);
        envoyer.Enabled = !envoiEnCours;
        listeProjets.Invalidate();
    }

    /// <summary>Retour à l'état de départ : aucun projet choisi, saisie vide.</summary>
    public void ResetView()
    {
        listeProjets.ClearSelected();
        saisie.Clear();
        RefreshContent();
    }

    /// <summary>Place une annonce (nouvelle version) dans la barre de l'écran.</summary>
    public void Attach(Control annonce)
    {
        if (annonce.Parent != barre) barre.Controls.Add(annonce);
    }

    /// <summary>Contrôle de l'écran portant ce nom (pour la visite guidée), ou null.</summary>
    public Control? FindControl(string nom) => Controls.Find(nom, true).FirstOrDefault();

    private async Task SubmitAsync()
    {
        string demande = saisie.Text.Trim();
        if (demande.Length == 0 || envoiEnCours) return;
        envoiEnCours = true;
        RefreshState();
        try
        {
            // Without a chosen project the request gets its own new project.
            Project? projet = ProjetCourant ?? await creerProjet(demande);
            if (projet == null) return;
            saisie.Clear();
            orchestrateur.CreateTask(projet, demande);
            orchestrateur.DispatchReadyTasks();
            RefreshContent();
            listeProjets.SelectedItem = listeProjets.Items.Cast<Ligne>().FirstOrDefault(l => l.Projet == projet);
        }
        finally
        {
            envoiEnCours = false;
            RefreshState();
        }
    }

    private void OnProjectMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        int index = listeProjets.IndexFromPoint(e.Location);
        if (index < 0 || listeProjets.Items[index] is not Ligne ligne) return;
        Point ecran = listeProjets.PointToScreen(e.Location);
        if (ligne.Projet is { } projet) MenuProjetDemande?.Invoke(projet, ecran);
        else MenuCategorieDemande?.Invoke(ligne.Groupe, ecran);
    }

    private void DrawProjectItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || listeProjets.Items[e.Index] is not Ligne ligne) return;
        bool choisi = (e.State & DrawItemState.Selected) != 0 && ligne.Projet != null;
        using (var fond = new SolidBrush(choisi ? Palette2.Barre : listeProjets.BackColor))
            e.Graphics.FillRectangle(fond, e.Bounds);
        if (ligne.Projet is not { } projet)
        {
            TextRenderer.DrawText(e.Graphics, ligne.Groupe, new Font(listeProjets.Font, FontStyle.Bold), e.Bounds, Palette2.TexteDiscret,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }
        bool travaille = projet.Taches.Any(orchestrateur.IsRunning);
        var zone = new Rectangle(e.Bounds.X + 18, e.Bounds.Y, e.Bounds.Width - 20, e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, (travaille ? "● " : "") + projet.Nom, listeProjets.Font, zone,
            travaille ? Palette2.Vert : Palette2.Texte, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
