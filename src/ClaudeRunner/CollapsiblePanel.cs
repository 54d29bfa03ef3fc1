/*
 * Builds a dashboard card: a four-column title bar docked above a content control that fills the
 * rest, with a rounded border painted by the card itself. Mouse handlers on the title, the bar and
 * a label neighbour turn a left press into either a click or a drag past an 8-pixel threshold. The
 * card does not move or collapse itself; it raises BasculeDemandee, Glisse, Lache, MenuDemande or
 * MasquageDemande and leaves the action to the host. Hover is tracked on every child, recursively,
 * so the border can fade toward green, stepped by a timer unless animation is disallowed. The size
 * properties let a host layout measure title height, preferred height and column widths.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using App.Planning;
using Dashboard;
using Domain;
using IdeaBoard2;
using static Resources.StringResources;

namespace ClaudeRunner;

/// <summary>Carte de panneau : barre de titre (titre, contrôle voisin, boutons menu et masquer).
/// Cliquer le titre replie/déplie le panneau ; glisser le titre ou la barre déplace le panneau.
/// La bordure est surlignée en vert au survol.</summary>
internal sealed class CollapsiblePanel : Panel
{
    /// <summary>
    /// Also used as the button background in BoutonBarre, so the buttons blend into the card.
    /// </summary>
    public static readonly Color FondCarte = Color.FromArgb(24, 24, 24);   // #181818
    private static readonly Color BordCarte = Color.FromArgb(60, 60, 60);
    /// <summary>
    /// OnPaint only moves 60% of the way from BordCarte toward this colour, so this exact green is
    /// never drawn.
    /// </summary>
    private static readonly Color BordSurvol = Color.FromArgb(67, 160, 71);

    /// <summary>
    /// Manhattan distance, in screen pixels, that a press must travel before it counts as a drag; a
    /// shorter press is treated as a click.
    /// </summary>
    private const int Seuil = 8;
    private readonly Control? aCote; // à droite du titre dans la barre

    /// <summary>
    /// When true, the Replie setter never changes the neighbour's visibility.
    /// </summary>
    private readonly bool aCoteReplie; // reste visible titre replié

    private bool replie;
    /// <summary>
    /// Press state shared by every handle: appuye is set by a left press, and glisse is set once
    /// the threshold is crossed.
    /// </summary>
    private bool appuye;
    private bool glisse;
    /// <summary>
    /// Screen coordinates, so presses on handles with different client origins compare alike.
    /// </summary>
    private Point depart;
    /// <summary>
    /// Cursor of the handle saved on the first drag move and restored on release.
    /// </summary>
    private Cursor? curseurAvant;
    private bool survol;
    /// <summary>
    /// Hover intensity from 0 to 1, read by OnPaint to blend the border colour.
    /// </summary>
    private float eclat;

    private readonly Label titre = new()
    {
        AutoSize = true,
        ForeColor = Palette2.TexteDiscret,
        Font = new Font(GetString164(), 9.5f),
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 4, 0, 4),
        Cursor = Cursors.Hand
    };

    /// <summary>
    /// AutoSize lets the bar's height follow its tallest cell, which HauteurTitre measures.
    /// </summary>
    private readonly TableLayoutPanel barre = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        ColumnCount = 4,
        RowCount = 1,
        Margin = Padding.Empty,
        Padding = new Padding(0, 0, 0, 2)
    };

    /// <summary>
    /// Each tick moves eclat by 0.12. From 0 it reaches 0.84 after 7 ticks, then 0.96, which is
    /// within 0.13 of 1 and snaps, so a full fade takes 8 ticks, about 120 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer animationSurvol = new() { Interval = 15 };

    public CollapsiblePanel(string cle, string nom, Control contenu, bool remplit, double poids, Control? aCote = null,
        bool aCoteReplie = false)
    {
        Key = cle;
        DisplayName = nom;
        Contenu = contenu;
        Remplit = remplit;
        Poids = poids;
        this.aCote = aCote;
        this.aCoteReplie = aCoteReplie;
        Margin = Padding.Empty;
        BoutonMenu = BoutonBarre(Yd(), YE());
        BoutonMasquer = BoutonBarre(Ye(), YF());
        BoutonMenu.Click += (_, _) => MenuDemande?.Invoke(this);
        BoutonMasquer.Click += (_, _) => MasquageDemande?.Invoke(this);

        barre.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));                // titre
        barre.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));           // contrôle voisin
        barre.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));                // menu
        barre.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));                // masquer
        barre.Controls.Add(titre, 0, 0);
        // Without a neighbour, a 1-pixel empty panel still fills the 100% column, which keeps both
        // buttons pushed to the right edge.
        barre.Controls.Add(aCote ?? new Panel { Height = 1, Margin = Padding.Empty }, 1, 0);
        barre.Controls.Add(BoutonMenu, 2, 0);
        barre.Controls.Add(BoutonMasquer, 3, 0);

        // poignées de glissement : titre, barre, et le contrôle voisin s'il est un label
        foreach (var poignee in new Control?[] { titre, barre, aCote is Label ? aCote : null }.OfType<Control>())
        {
            BrancherPoignee(poignee);
        }

        new ToolTip().SetToolTip(titre, Translator.Translate(Yf()));

        contenu.Dock = DockStyle.Fill;
        Controls.Add(contenu);
        Controls.Add(barre); // ajoutée après le contenu : docké en haut
        RefreshTitle();

        // Double buffering avoids flicker when the timer repaints every 15 ms, and ResizeRedraw
        // repaints the whole rounded border on any resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = FondCarte;
        Padding = new Padding(10, 3, 10, 8);
        titre.ForeColor = Palette2.Texte;
        titre.Font = new Font(GetString164(), 10);
        SuivreSurvol(this); // survol sur toute la carte
        animationSurvol.Tick += (_, _) =>
        {
            var cible = survol ? 1f : 0f;
            eclat += Math.Sign(cible - eclat) * 0.12f;
            // Snapping to the target stops the 0.12 steps from overshooting and oscillating around
            // it.
            if (Math.Abs(cible - eclat) < 0.13f)
            {
                eclat = cible;
                animationSurvol.Stop();
            }

            // false repaints only the card's own surface and does not invalidate the child
            // controls.
            Invalidate(false);
        };
    }

    private void SuivreSurvol(Control controle)
    {
        controle.MouseEnter += (_, _) => DefinirSurvol(true);
        // Moving from one child to another fires MouseLeave while the cursor is still over the
        // card, so hover stays on unless the cursor has actually left the card's client area.
        controle.MouseLeave += (_, _) => DefinirSurvol(ClientRectangle.Contains(PointToClient(Cursor.Position)));
        // Hooks children added after construction, so they also keep hover on.
        controle.ControlAdded += (_, e) => SuivreSurvol(e.Control!); // sous-contrôles ajoutés plus tard (checkboxes, boutons)
        foreach (Control enfant in controle.Controls)
        {
            SuivreSurvol(enfant);
        }
    }

    private void DefinirSurvol(bool actif)
    {
        // Skips repeated enter events, so the animation is only restarted on a real change.
        if (survol == actif)
        {
            return;
        }

        survol = actif;
        // When animation is not allowed, eclat jumps straight to its end value and a single
        // repaint is issued.
        if (!EffectCatalog.IsAnimationAllowed(YG()))
        {
            eclat = actif ? 1 : 0;
            Invalidate(false);
            return;
        }

        animationSurvol.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphique = e.Graphics;
        if (!BackdropPainter.PaintIfDecorated(graphique, this))
        {
            // Clearing with the parent's colour makes the corners outside the rounded path match
            // the surface behind the card.
            graphique.Clear(Parent?.BackColor ?? Palette2.Fond);
        }

        graphique.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset puts the 1-pixel pen on pixel centres and keeps the right and
        // bottom edges inside the control.
        var cadre = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // Below 4 pixels in either dimension, only the background is drawn.
        if (cadre.Width < 4 || cadre.Height < 4)
        {
            return;
        }

        // bordure standard, surlignée en vert au survol
        using var chemin = EffortDialog.RoundedPath(cadre, 14);
        using var fond = new SolidBrush(FondCarte);
        graphique.FillPath(fond, chemin);
        // At eclat = 1 the channels are 60 + (int)(7 × 0.6) = 64, 60 + (int)(100 × 0.6) = 120 and
        // 60 + (int)(11 × 0.6) = 66.
        using var bord = new Pen(Color.FromArgb(
            BordCarte.R + (int)((BordSurvol.R - BordCarte.R) * eclat * 0.6f),
            BordCarte.G + (int)((BordSurvol.G - BordCarte.G) * eclat * 0.6f),
            BordCarte.B + (int)((BordSurvol.B - BordCarte.B) * eclat * 0.6f)));
        graphique.DrawPath(bord, chemin);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the timer with the card stops ticks that would otherwise invalidate a
            // disposed control.
            animationSurvol.Dispose();
        }

        base.Dispose(disposing);
    }

    private void BrancherPoignee(Control poignee)
    {
        poignee.MouseDown += (_, e) =>
        {
            // Only the left button starts a press; other buttons leave the shared state untouched.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            appuye = true;
            glisse = false;
            depart = poignee.PointToScreen(e.Location);
        };
        poignee.MouseMove += (_, e) =>
        {
            if (!appuye)
            {
                return;
            }

            var point = poignee.PointToScreen(e.Location);
            // For example, moving 5 right and 2 down totals 7 and is still a click, while 5 and 3
            // totals 8 and starts a drag. Once glisse is set, the threshold is no longer checked,
            // and every later move raises Glisse.
            if (!glisse && Math.Abs(point.X - depart.X) + Math.Abs(point.Y - depart.Y) < Seuil)
            {
                return;
            }

            if (!glisse)
            {
                // Saved only on the first drag move, so the SizeAll cursor set below is never
                // stored as the cursor to restore.
                curseurAvant = poignee.Cursor;
            }

            glisse = true;
            poignee.Cursor = Cursors.SizeAll;
            Glisse?.Invoke(this, point);
        };
        poignee.MouseUp += (_, e) =>
        {
            // A release with no matching left press on a handle is ignored.
            if (!appuye || e.Button != MouseButtons.Left)
            {
                return;
            }

            appuye = false;
            if (glisse)
            {
                poignee.Cursor = curseurAvant ?? Cursors.Default;
                Lache?.Invoke(this, poignee.PointToScreen(e.Location));
            }
            else if (poignee == titre)
            {
                BasculeDemandee?.Invoke(this);
            }

            glisse = false;
        };
    }

    /// <summary>
    /// Flat, borderless 26×24 button that is kept out of the tab order; the tooltip text goes
    /// through Translator.
    /// </summary>
    private static Button BoutonBarre(string texte, string infobulle)
    {
        var bouton = new Button
        {
            Text = texte,
            Size = new Size(26, 24),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Palette2.TexteDiscret,
            BackColor = FondCarte,
            Font = new Font(GetString162(), 10),
            Margin = new Padding(2, 1, 0, 1),
            Anchor = AnchorStyles.Right,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        bouton.FlatAppearance.BorderSize = 0;
        bouton.FlatAppearance.MouseOverBackColor = Palette2.Selection;
        bouton.FlatAppearance.MouseDownBackColor = Palette2.Piste;
        new ToolTip().SetToolTip(bouton, Translator.Translate(infobulle));
        return bouton;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Project? Projet { get; init; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool HauteurReglable { get; init; }

    /// <summary>
    /// Appends a separator and the project name only when Projet is set.
    /// </summary>
    public string TitreFenetre => Projet is null ? Translator.Translate(DisplayName) : Translator.Translate(DisplayName) + GetString314() + Projet.Nom;

    /// <summary>Panneau replié : titre dynamique.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string>? TitreReplie { get; init; }

    public string Key { get; }
    /// <summary>Le module dont le bloc montre la vue ; null pour les blocs du programme.</summary>
    public string? Module { get; init; }
    public string DisplayName { get; }
    public Control Contenu { get; }
    public bool Remplit { get; }
    public double Poids { get; }

    /// <summary>
    /// Bouton de menu de la barre de titre.
    /// </summary>
    public Button BoutonMenu { get; }

    /// <summary>
    /// Bouton de masquage de la barre de titre.
    /// </summary>
    public Button BoutonMasquer { get; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Replie
    {
        get => replie;
        set
        {
            // Content is always hidden when collapsed. The setter raises no event and does not
            // resize the card, so the host has to lay it out again.
            replie = value;
            Contenu.Visible = !value;
            if (aCote is not null && !aCoteReplie)
            {
                aCote.Visible = !value;
            }

            RefreshTitle();
        }
    }

    public void RefreshTitle()
    {
        // When collapsed, the dynamic TitreReplie text is used if given, otherwise DisplayName;
        // each state has its own prefix.
        var texte = replie ? YH() + (TitreReplie?.Invoke() ?? DisplayName) : Yg() + DisplayName;
        // Assigning only on change avoids needless relayout of the auto-sized label.
        if (titre.Text != texte)
        {
            titre.Text = texte;
        }
    }

    /// <summary>Hauteur de la barre de titre.</summary>
    public int HauteurTitre => barre.GetPreferredSize(new Size(Math.Max(Width, 200), 0)).Height;

    public int PreferredHeight(int largeur)
    {
        // With the padding of 3 top, 8 bottom and 10 on each side, a card 300 pixels wide asks its
        // content for its height at 280 and adds 11 plus the title height. Math.Max keeps that
        // width at least 1.
        return HauteurTitre + Padding.Vertical
            + (replie ? 0 : Contenu.GetPreferredSize(new Size(Math.Max(1, largeur - Padding.Horizontal), 0)).Height + Contenu.Margin.Vertical);
    }

    /// <summary>Largeur du titre et des boutons.</summary>
    public int LargeurEtroite => titre.PreferredWidth + BoutonMenu.Width + BoutonMasquer.Width + 24 + Padding.Horizontal;

    /// <summary>Largeur du contenu étalé sur une ligne (au moins la largeur étroite).</summary>
    public int LargeurNaturelle
    {
        get
        {
            var etroite = LargeurEtroite;
            // For a flow, the children sit side by side. Three 50-pixel children with margins of 6
            // give 168 + flow padding + 4 + 20 = 192 when the flow has no padding, and the result
            // is never below LargeurEtroite.
            return Math.Max(etroite, Contenu is FlowLayoutPanel flux
                ? flux.Controls.Cast<Control>().Sum(c => c.Width + c.Margin.Horizontal) + flux.Padding.Horizontal + 4 + Padding.Horizontal
                : Contenu.GetPreferredSize(Size.Empty).Width + 4 + Padding.Horizontal);
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool LargeurAuContenu { get; init; }

    public event Action<CollapsiblePanel>? BasculeDemandee;

    // événements de la barre de titre
    public event Action<CollapsiblePanel>? MenuDemande;

    public event Action<CollapsiblePanel>? MasquageDemande;

    public event Action<CollapsiblePanel, Point>? Glisse;

    public event Action<CollapsiblePanel, Point>? Lache;

    /// <summary>Largeur de colonne : le plus large élément d'un flow non vide, sinon la largeur
    /// naturelle ; jamais moins que la largeur étroite.</summary>
    public int LargeurColonne
    {
        get
        {
            var naturelle = LargeurEtroite;
            // Uses the widest single child instead of the sum, so the column only has to fit one
            // item per row. An empty flow or any other content falls back to LargeurNaturelle.
            var largeur = Contenu is FlowLayoutPanel flux && flux.Controls.Count > 0
                ? flux.Controls.Cast<Control>().Max(c => c.Width + c.Margin.Horizontal) + flux.Padding.Horizontal + 4 + Padding.Horizontal
                : LargeurNaturelle;
            return Math.Max(naturelle, largeur);
        }
    }
}
