using System;
using System.Drawing;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using SuiviClaude;

namespace Dashboard;

/// <summary>
/// Ligne d'une IA dans la fenêtre des fournisseurs (<see cref="AiProvidersForm"/>) : nom, offre
/// (abonnement ou jetons), palier et prix, quota, état de la connexion et son bouton d'action ;
/// dépliée, le choix du modèle et la règle de choix. La fenêtre remplit les propriétés et appelle
/// <see cref="SetButtonState"/> ; la ligne se redessine et annonce les demandes de l'utilisateur.
/// </summary>
internal sealed class AiStatusBar : Control
{
    private const int HauteurPliee = 58;
    private const int HauteurDepliee = 104;
    private readonly Label etatTexte;
    private readonly LinkLabel offre;
    private readonly LinkLabel deplier;
    private readonly LinkLabel reglages;
    private bool deplie;
    private bool avance;
    private bool avecReglages;

    public AiProvider Fournisseur { get; }

    /// <summary>Bouton d'action de la ligne (installer, connecter, vérifier…).</summary>
    public Button Bouton { get; }

    /// <summary>Choix du modèle, visible sur une ligne dépliée qui en propose plusieurs.</summary>
    public ModelPicker Modeles { get; }

    public bool Active { get => active; set => Set(ref active, value); }
    private bool active;

    /// <summary>Payée au jeton (OpenRouter) plutôt que par abonnement.</summary>
    public bool Jetons { get => jetons; set => Set(ref jetons, value); }
    private bool jetons;

    public string? Palier { get; set; }
    public string? Abonnement { get => abonnement; set { abonnement = value; Invalidate(); } }
    private string? abonnement;
    public string? Modele { get => modele; set { modele = value; Invalidate(); } }
    private string? modele;
    public string? Type { get => type; set { type = value; Invalidate(); } }
    private string? type;
    public PlanResolver.SubscriptionSource Origine { get; set; }
    /// <summary>L'offre n'est pas sûre : un clic sur elle demande de la préciser.</summary>
    public bool APreciser { get => aPreciser; set => Set(ref aPreciser, value); }
    private bool aPreciser;
    public string? Prix { get => prix; set { prix = value; Invalidate(); } }
    private string? prix;
    public string? Quota { get => quota; set { quota = value; Invalidate(); } }
    private string? quota;
    public Color CouleurQuota { get => couleurQuota; set { couleurQuota = value; Invalidate(); } }
    private Color couleurQuota = Palette2.TexteDiscret;
    /// <summary>IA du projet ouvert.</summary>
    public bool DuProjet { get => duProjet; set => Set(ref duProjet, value); }
    private bool duProjet;
    public bool AvecModeles { get => avecModeles; set { Set(ref avecModeles, value); UpdateLayout2(); } }
    private bool avecModeles;
    /// <summary>Règle qui choisit le modèle, montrée sur la ligne dépliée.</summary>
    public string? Regle { get => regle; set { regle = value; Invalidate(); } }
    private string? regle;

    /// <summary>La ligne propose un lien vers ses réglages (IA « perso »).</summary>
    public bool AvecReglages { get => avecReglages; set { avecReglages = value; reglages.Visible = value; } }

    /// <summary>Les réglages avancés de la fenêtre sont affichés.</summary>
    public bool Avance { get => avance; set { avance = value; Invalidate(); } }

    public bool Deplie
    {
        get => deplie;
        set
        {
            if (deplie == value) return;
            deplie = value;
            UpdateLayout2();
            DeplieChange?.Invoke();
        }
    }

    /// <summary>Dernier état lu de l'outil : installé, connecté, détail.</summary>
    public EtatIa? Etat { get; set; }

    /// <summary>Résultat de la dernière vérification, affiché tant que la ligne est connectée et au repos.</summary>
    public string? Resultat { get; set; }

    /// <summary>Une connexion est attendue (l'utilisateur termine la connexion dans l'outil).</summary>
    public bool Attente { get; set; }

    /// <summary>Une lecture de l'état est en cours.</summary>
    public bool Lecture { get; set; }

    /// <summary>Action en cours (installation, connexion…), affichée à la place de l'état.</summary>
    public string? Action { get; set; }

    /// <summary>Hauteur que la ligne demande, pliée ou dépliée.</summary>
    public int HauteurVoulue => deplie && avecModeles ? HauteurDepliee : HauteurPliee;

    public event Action<bool>? ModeChoisi;
    public event Action? DeplieChange;
    public event Action<Point>? PreciserDemande;
    public event Action? ReglagesDemandes;

    public AiStatusBar(AiProvider fournisseur)
    {
        Fournisseur = fournisseur;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Palette2.FondBloc;
        ForeColor = Palette2.Texte;
        Height = HauteurPliee;

        Bouton = new Button { FlatStyle = FlatStyle.Flat, AutoSize = true, MinimumSize = new Size(110, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = Palette2.Texte };
        etatTexte = new Label { AutoEllipsis = true, ForeColor = Palette2.TexteDiscret, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        offre = new LinkLabel { AutoSize = true, LinkColor = Palette2.TexteDiscret, ActiveLinkColor = Palette2.Texte, LinkBehavior = LinkBehavior.HoverUnderline };
        // A click on the offer switches between subscription and tokens; an uncertain offer asks to be made precise.
        offre.LinkClicked += (_, _) =>
        {
            if (aPreciser) PreciserDemande?.Invoke(offre.PointToScreen(new Point(0, offre.Height)));
            else ModeChoisi?.Invoke(!jetons);
        };
        deplier = new LinkLabel { AutoSize = true, Text = "▾", LinkColor = Palette2.TexteDiscret, LinkBehavior = LinkBehavior.NeverUnderline };
        deplier.LinkClicked += (_, _) => Deplie = !Deplie;
        reglages = new LinkLabel { AutoSize = true, Text = "⚙", Visible = false, LinkColor = Palette2.TexteDiscret, LinkBehavior = LinkBehavior.NeverUnderline };
        reglages.LinkClicked += (_, _) => ReglagesDemandes?.Invoke();
        Modeles = new ModelPicker { Visible = false };
        Controls.AddRange(new Control[] { Bouton, etatTexte, offre, deplier, reglages, Modeles });
        UpdateLayout2();
    }

    private void Set(ref bool champ, bool valeur)
    {
        if (champ == valeur) return;
        champ = valeur;
        Invalidate();
    }

    /// <summary>Texte d'état et bouton d'action : un <paramref name="bouton"/> vide cache le bouton,
    /// <paramref name="alerte"/> le colore en orange.</summary>
    public void SetButtonState(string texte, string? bouton, bool actif, bool alerte)
    {
        etatTexte.Text = texte;
        etatTexte.ForeColor = alerte ? Palette2.Orange : Palette2.TexteDiscret;
        Bouton.Visible = !string.IsNullOrEmpty(bouton);
        Bouton.Text = bouton ?? string.Empty;
        Bouton.Enabled = actif;
        Bouton.FlatAppearance.BorderColor = alerte ? Palette2.Orange : Palette2.TexteDiscret;
        UpdateLayout2();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateLayout2();
    }

    private void UpdateLayout2()
    {
        if (Bouton is null) return;
        Bouton.Location = new Point(Math.Max(0, Width - Bouton.Width - 12), 12);
        deplier.Location = new Point(Math.Max(0, Bouton.Left - 26), 18);
        reglages.Location = new Point(Math.Max(0, deplier.Left - 22), 18);
        etatTexte.SetBounds(16, 32, Math.Max(40, reglages.Left - 24), 20);
        offre.Location = new Point(180, 10);
        Modeles.Visible = deplie && avecModeles;
        Modeles.SetBounds(16, HauteurPliee + 4, Math.Max(120, Width / 2), 28);
        deplier.Text = deplie ? "▴" : "▾";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent?.BackColor ?? BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var cadre = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (var fond = new SolidBrush(BackColor))
            EffortDialog.FillRounded(g, fond, cadre, 10);
        if (active)
            using (var trait = new SolidBrush(Palette2.Vert))
                g.FillRectangle(trait, 0, 10, 3, Height - 20);
        using var titre = new Font(Font.FontFamily, 11f, FontStyle.Bold);
        string nom = ModelRouter.ProviderDisplayName(Fournisseur) + (duProjet ? " ●" : string.Empty);
        TextRenderer.DrawText(g, nom, titre, new Point(14, 8), active ? Palette2.Texte : Palette2.TexteDiscret);
        // The offer line: subscription tier and price, or the token model; the quota on the right.
        offre.Text = jetons
            ? Translator.Translate("Jetons") + (modele is null ? string.Empty : " · " + modele)
            : (type ?? abonnement ?? Translator.Translate("Abonnement")) + (prix is null ? string.Empty : " · " + prix) + (aPreciser ? " ?" : string.Empty);
        if (quota is not null)
            TextRenderer.DrawText(g, quota, Font, new Rectangle(0, 10, Math.Max(0, reglages.Left - 8), 18), couleurQuota, TextFormatFlags.Right);
        if (deplie && avecModeles && regle is not null)
            TextRenderer.DrawText(g, regle, Font, new Rectangle(Modeles.Right + 12, Modeles.Top, Math.Max(0, Width - Modeles.Right - 24), Modeles.Height),
                Palette2.TexteDiscret, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Choix du modèle d'une ligne : la liste des modèles permis (<see cref="Elements"/>), celui choisi
    /// (<see cref="Index"/>, ou <see cref="Autre"/> s'il n'est pas dans la liste) et le modèle qui le
    /// remplace pour l'instant (<see cref="Remplace"/>). Un clic ouvre le menu des modèles.
    /// </summary>
    internal sealed class ModelPicker : Control
    {
        private string[] elements = Array.Empty<string>();
        private int index = -1;
        private string? autre;
        private string? remplace;

        public string[] Elements { get => elements; set { elements = value ?? Array.Empty<string>(); Invalidate(); } }
        public int Index { get => index; set { index = value; Invalidate(); } }
        public string? Autre { get => autre; set { autre = value; Invalidate(); } }
        public string? Remplace { get => remplace; set { remplace = value; Invalidate(); } }

        public event Action<int>? Choisi;
        public event Action? Ouvrir;

        public ModelPicker()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            Cursor = Cursors.Hand;
            BackColor = Palette2.Fond;
            ForeColor = Palette2.Texte;
        }

        /// <summary>Choisit le modèle de ce rang, comme un choix fait dans le menu.</summary>
        public void SelectIndex(int rang)
        {
            if (rang < 0 || rang >= elements.Length) return;
            Index = rang;
            Choisi?.Invoke(rang);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Ouvrir?.Invoke();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent?.BackColor ?? BackColor);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var fond = new SolidBrush(BackColor))
                EffortDialog.FillRounded(e.Graphics, fond, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6);
            string texte = (index >= 0 && index < elements.Length ? elements[index] : autre ?? "—") + "  ▾";
            TextRenderer.DrawText(e.Graphics, texte, Font, new Rectangle(8, 0, Width - 12, Height), ForeColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if (remplace is not null)
                TextRenderer.DrawText(e.Graphics, "→ " + remplace, Font, new Rectangle(8, 0, Width - 12, Height), Palette2.Orange,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
