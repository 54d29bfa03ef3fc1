using System.Drawing.Drawing2D;
using IdeaBoard2;

namespace App.Planning;

/// <summary>
/// Panneau dessiné à la main. Une sous-classe donne deux choses :
/// <list type="bullet">
/// <item><see cref="LireEmpreinte()"/>, l'empreinte de tout ce que le dessin lit : le panneau se redessine dès
/// qu'elle change (relue chaque seconde, ou tout de suite par <see cref="RefreshContent()"/>) ;</item>
/// <item><see cref="PoserContenu(int)"/>, qui pose le contenu pour une largeur donnée avec les primitives
/// ci-dessous et rend sa hauteur.</item>
/// </list>
/// Les primitives enregistrent leurs ordres de dessin ; <see cref="PositionFond"/> marque une place
/// dans cette liste où un fond peut être glissé après coup (une carte dont on ne connaît la hauteur
/// qu'une fois son contenu posé). Zones cliquables, bulles d'aide, cartes à glisser et sélection du
/// texte à la souris sont gérées ici.
/// </summary>
internal abstract class PanelBase : Panel
{
    /// <summary>Couleur du texte de détail, entre le texte et le texte discret.</summary>
    public static readonly Color TexteDetail = Color.FromArgb(196, 196, 200);

    /// <summary>Hauteur d'une puce (pastille de texte).</summary>
    public static int HauteurPuce => Fonts.LineHeight(Fonts.PetiteGras) + 8;

    /// <summary>Hauteur de la bande animée d'un transfert (une tâche qui travaille).</summary>
    public static int HauteurTransfert => 46;

    /// <summary>Encres des petits personnages, dans l'ordre où on les distribue.</summary>
    public static readonly IReadOnlyList<Color> CouleursBonshommes =
    [
        Color.FromArgb(95, 208, 104), Color.FromArgb(66, 133, 244), Color.FromArgb(245, 150, 30),
        Color.FromArgb(229, 72, 72), Color.FromArgb(171, 120, 232), Color.FromArgb(38, 198, 218),
    ];

    /// <summary>Les encres d'un transfert vert (vérification) et orange (création).</summary>
    public static readonly Color[] EncresVertes = [Color.FromArgb(67, 160, 71), Color.FromArgb(95, 208, 104), Color.FromArgb(160, 230, 165)];
    public static readonly Color[] EncresOranges = [Color.FromArgb(245, 150, 30), Color.FromArgb(255, 190, 90), Color.FromArgb(255, 222, 170)];

    private const TextFormatFlags Enveloppe = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding;
    private const TextFormatFlags UneLigne = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;

    private readonly List<Action<Graphics>> ordres = new();
    private readonly List<Zone> zones = new();
    private readonly List<(Rectangle Zone, string Texte)> textes = new();
    private readonly List<(Rectangle Zone, string Cle)> glissables = new();
    private readonly System.Windows.Forms.Timer veille = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer anime = new() { Interval = 50 };
    private readonly ToolTip bulle = PopupHelpers.CreateTooltip();
    private string? empreinte;
    private int hauteurContenu;
    private int largeurPosee = -1;
    private bool animations;
    private Zone? survolee;
    private Zone? pressee;
    private (string Cle, Point Depart, bool Parti)? glisse;
    private Point? debutSelection;
    private Rectangle selection;

    private sealed record Zone(Rectangle Rect, Action? Action, string? Aide, Action? Droit);

    protected PanelBase()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        AutoScroll = true;
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        veille.Tick += delegate { if (Visible) Relire(); };
        // Animated marks read the clock while painting, so a repaint is enough to move them.
        anime.Tick += delegate { if (Visible && animations) Invalidate(); };
        Disposed += delegate { veille.Dispose(); anime.Dispose(); bulle.Dispose(); };
    }

    /// <summary>L'empreinte de ce que le dessin lit : quand elle change, le panneau se redessine.</summary>
    protected abstract string LireEmpreinte();

    /// <summary>Pose le contenu pour cette largeur (primitives ci-dessous) et rend sa hauteur.</summary>
    protected abstract int PoserContenu(int largeur);

    /// <summary>Le panneau reste en bas quand le contenu grandit (un fil de discussion).</summary>
    public bool SuivreLeBas { get; set; }

    /// <summary>Hauteur du contenu à la dernière pose.</summary>
    public int HauteurContenu => hauteurContenu;

    /// <summary>Les textes posés à la dernière pose, avec leur place dans le contenu (pour y chercher).</summary>
    public IReadOnlyList<(Rectangle Zone, string Texte)> Textes => textes;

    /// <summary>Le texte dessiné que la souris a sélectionné en glissant, ou null.</summary>
    public string? Selection { get; private set; }

    /// <summary>Une place dans la liste des ordres de dessin (voir <see cref="PositionFond"/>).</summary>
    protected readonly record struct Fond(int Rang)
    {
        public static implicit operator int(Fond fond) => fond.Rang;
    }

    /// <summary>La place actuelle dans la liste des ordres : un fond posé plus tard à cette place passe dessous.</summary>
    protected Fond PositionFond => new(ordres.Count);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        veille.Start();
        anime.Start();
        Relire();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible) Relire();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (IsHandleCreated && ClientSize.Width != largeurPosee) Poser();
    }

    // ---- redessin ----

    /// <summary>Relit l'empreinte et repose le contenu si elle a changé.</summary>
    private void Relire()
    {
        if (IsDisposed) return;
        string nouvelle = LireEmpreinte();
        if (nouvelle == empreinte && largeurPosee == ClientSize.Width) return;
        empreinte = nouvelle;
        Poser();
    }

    /// <summary>Pose le contenu maintenant et redessine.</summary>
    private void Poser()
    {
        if (IsDisposed) return;
        int largeur = ClientSize.Width;
        if (largeur <= 0) return;
        bool enBas = SuivreLeBas;
        ordres.Clear();
        zones.Clear();
        textes.Clear();
        glissables.Clear();
        positions.Clear();
        animations = false;
        largeurPosee = largeur;
        hauteurContenu = Math.Max(0, PoserContenu(largeur));
        if (AutoScroll)
        {
            if (AutoScrollMinSize.Height != hauteurContenu) AutoScrollMinSize = new Size(0, hauteurContenu);
            if (enBas) AutoScrollPosition = new Point(0, Math.Max(0, hauteurContenu - ClientSize.Height));
        }
        Invalidate();
    }

    /// <summary>Redessine tout de suite (l'empreinte est relue).</summary>
    public void RefreshContent()
    {
        empreinte = LireEmpreinte();
        Poser();
    }

    /// <summary>Oublie l'empreinte : la prochaine relecture repose le contenu même inchangé.</summary>
    public void RecomputeLayout() => empreinte = null;

    /// <summary>Fait défiler jusqu'à cette hauteur du contenu.</summary>
    public void DefilerVers(int y)
    {
        if (!AutoScroll) return;
        AutoScrollPosition = new Point(0, Math.Max(0, Math.Min(y, hauteurContenu - ClientSize.Height)));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var ordre in ordres.ToArray()) ordre(g);
        if (selection.Width > 0 || selection.Height > 0)
            using (var voile = new SolidBrush(Color.FromArgb(50, Palette2.Bleu))) g.FillRectangle(voile, selection);
    }

    private void Ajouter(Action<Graphics> ordre, int? position = null)
    {
        if (position is int p && p >= 0 && p <= ordres.Count) ordres.Insert(p, ordre);
        else ordres.Add(ordre);
    }

    // ---- mesures ----

    /// <summary>Largeur d'un texte sur une ligne.</summary>
    public static int MeasureWidth(string texte, Font police) =>
        TextRenderer.MeasureText(Translator.Translate(texte), police, Size.Empty, UneLigne).Width;

    /// <summary>Hauteur d'une ligne de cette police.</summary>
    public static int LineHeight(Font police) => Fonts.LineHeight(police);

    /// <summary>Taille d'un texte dans cette largeur, enveloppé ou sur une ligne.</summary>
    public static Size MeasureText(string texte, Font police, int largeur, bool envelopper)
    {
        texte = Translator.Translate(texte);
        if (texte.Length == 0) return new Size(0, Fonts.LineHeight(police));
        return envelopper
            ? TextRenderer.MeasureText(texte, police, new Size(Math.Max(1, largeur), int.MaxValue), Enveloppe)
            : new Size(Math.Min(largeur, MeasureWidth(texte, police)), Fonts.LineHeight(police));
    }

    // ---- texte ----

    /// <summary>Écrit un texte (traduit) à partir de (x, y) dans la largeur donnée ; rend la hauteur occupée.</summary>
    protected int DrawText(string texte, Font police, Color couleur, int x, int y, int largeur, bool envelopper = true)
    {
        texte = Translator.Translate(texte ?? "");
        if (texte.Length == 0 || largeur <= 0) return 0;
        int hauteur = MeasureText(texte, police, largeur, envelopper).Height;
        var zone = new Rectangle(x, y, largeur, hauteur);
        var flags = envelopper ? Enveloppe : UneLigne;
        Ajouter(g => TextRenderer.DrawText(g, texte, police, zone, couleur, flags));
        textes.Add((zone, texte));
        return hauteur;
    }

    // ---- formes ----

    /// <summary>Remplit un rectangle.</summary>
    protected void FillRect(Rectangle zone, Color couleur) =>
        Ajouter(g => { using var pinceau = new SolidBrush(couleur); g.FillRectangle(pinceau, zone); });

    /// <summary>Remplit un rectangle arrondi, glissé sous ce qui a été posé depuis <paramref name="position"/> (voir <see cref="PositionFond"/>).</summary>
    protected void A(Rectangle zone, Color couleur, int rayon, Fond position) => Remplir(zone, couleur, rayon, position.Rang);

    /// <inheritdoc cref="A(Rectangle, Color, int, Fond)"/>
    /// <remarks>The radius is a float here so that a call with two whole numbers, (rectangle,
    /// colour, 1, 14), picks the border below rather than this fill.</remarks>
    protected void A(Rectangle zone, Color couleur, float rayon, int? position) => Remplir(zone, couleur, (int)rayon, position);

    /// <summary>Remplit un rectangle arrondi d'un dégradé du haut vers le bas, glissé à <paramref name="position"/>.</summary>
    protected void FillGradient(Rectangle zone, Color haut, Color bas, int rayon, Fond? position) =>
        Ajouter(g =>
        {
            if (zone.Width <= 0 || zone.Height <= 0) return;
            using var pinceau = new LinearGradientBrush(new Rectangle(zone.X, zone.Y - 1, zone.Width, zone.Height + 2), haut, bas, LinearGradientMode.Vertical);
            using var chemin = ClaudeRunner.ProviderIcons2.CreateRoundedPath(zone, rayon);
            g.FillPath(pinceau, chemin);
        }, position?.Rang);

    protected void Remplir(Rectangle zone, Color couleur, int rayon, int? position) =>
        Ajouter(g =>
        {
            using var pinceau = new SolidBrush(couleur);
            if (rayon <= 0) { g.FillRectangle(pinceau, zone); return; }
            using var chemin = ClaudeRunner.ProviderIcons2.CreateRoundedPath(zone, rayon);
            g.FillPath(pinceau, chemin);
        }, position);

    /// <summary>Trace le bord d'un rectangle arrondi.</summary>
    protected void DrawRoundedBorder(Rectangle zone, Color couleur, float epaisseur, int rayon) =>
        Ajouter(g =>
        {
            using var plume = new Pen(couleur, epaisseur);
            using var chemin = ClaudeRunner.ProviderIcons2.CreateRoundedPath(new RectangleF(zone.X + epaisseur / 2, zone.Y + epaisseur / 2, zone.Width - epaisseur, zone.Height - epaisseur), rayon);
            g.DrawPath(plume, chemin);
        });

    /// <summary>Une pastille ronde, pleine ou seulement cerclée.</summary>
    protected void DessinerBulle(Rectangle zone, Color couleur, bool creuse) =>
        Ajouter(g =>
        {
            if (creuse)
            {
                using var plume = new Pen(couleur, 1.5f);
                g.DrawEllipse(plume, zone.X + 0.75f, zone.Y + 0.75f, zone.Width - 1.5f, zone.Height - 1.5f);
            }
            else
            {
                using var pinceau = new SolidBrush(couleur);
                g.FillEllipse(pinceau, zone);
            }
        });

    /// <summary>Un trait horizontal d'un pixel.</summary>
    protected void TracerLigne(int x, int y, int largeur, Color couleur) => FillRect(new Rectangle(x, y, largeur, 1), couleur);

    /// <summary>Un sablier qui tourne tant que la demande travaille.</summary>
    protected void DrawSpinner(Rectangle zone, Color couleur)
    {
        animations = true;
        Ajouter(g =>
        {
            float angle = Environment.TickCount64 % 1200 / 1200f * 360f;
            using var plume = new Pen(couleur, Math.Max(1.5f, zone.Width / 8f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(plume, zone, angle, 270);
        });
    }

    /// <summary>La vignette d'une image jointe ; faux si l'image ne se lit pas.</summary>
    protected bool DrawThumbnail(Rectangle zone, string chemin)
    {
        Image? image = Vignette(chemin);
        if (image is null) return false;
        Ajouter(g =>
        {
            float k = Math.Min((float)zone.Width / image.Width, (float)zone.Height / image.Height);
            var taille = new SizeF(image.Width * k, image.Height * k);
            g.DrawImage(image, zone.X + (zone.Width - taille.Width) / 2, zone.Y + (zone.Height - taille.Height) / 2, taille.Width, taille.Height);
        });
        return true;
    }

    private static readonly Dictionary<string, Image?> Vignettes = new(StringComparer.OrdinalIgnoreCase);

    private static Image? Vignette(string chemin)
    {
        if (Vignettes.TryGetValue(chemin, out var deja)) return deja;
        Image? image = null;
        try
        {
            using var source = Image.FromFile(chemin);
            image = new Bitmap(source, Math.Max(1, Math.Min(source.Width, 160)), Math.Max(1, source.Height * Math.Min(source.Width, 160) / Math.Max(1, source.Width)));
        }
        catch (Exception ex) when (ex is IOException or OutOfMemoryException or ArgumentException or UnauthorizedAccessException) { }
        Vignettes[chemin] = image;
        return image;
    }

    // ---- puces et liens ----

    /// <summary>Une puce de texte à (x, y) ; rend sa largeur. Avec <paramref name="pleine"/> le fond est la couleur même.</summary>
    protected int DrawBadge(string texte, Color couleur, int x, int y, bool pleine, Color? fond = null)
    {
        texte = Translator.Translate(texte);
        int largeur = MeasureWidth(texte, Fonts.PetiteGras) + 16;
        var zone = new Rectangle(x, y, largeur, HauteurPuce);
        Remplir(zone, fond ?? (pleine ? couleur : Color.FromArgb(40, couleur)), HauteurPuce / 2);
        DrawText(texte, Fonts.PetiteGras, pleine ? Palette2.Fond : couleur, x + 8, y + (HauteurPuce - LineHeight(Fonts.PetiteGras)) / 2, largeur - 14, false);
        return largeur;
    }

    /// <summary>Un lien aligné à droite sur <paramref name="droite"/> ; rend sa largeur.</summary>
    protected int DrawLink(string texte, int droite, int y, Action action, Color? couleur)
    {
        texte = Translator.Translate(texte);
        int largeur = MeasureWidth(texte, Fonts.Lien) + 2;
        var zone = new Rectangle(droite - largeur, y, largeur, LineHeight(Fonts.Lien));
        DrawText(texte, Fonts.Lien, couleur ?? Palette2.Bleu, zone.X, y, largeur + 2, false);
        ZoneClic(zone, action, null, null);
        return largeur;
    }

    /// <inheritdoc cref="DrawLink(string, int, int, Action, Color)"/>
    protected int DrawLink(string texte, int droite, int y, Color couleur, Action action) => DrawLink(texte, droite, y, action, (Color?)couleur);

    /// <summary>Un petit bouton cerclé aligné à droite sur <paramref name="droite"/> ; rend sa largeur.</summary>
    protected int DrawLinkButton(string texte, int droite, int y, Action action) => DrawLinkButton(texte, droite, y, action, Palette2.Texte, true);

    private int DrawLinkButton(string texte, int droite, int y, Action action, Color couleur, bool bouton)
    {
        texte = Translator.Translate(texte);
        int largeur = MeasureWidth(texte, Fonts.PetiteGras) + 20;
        var zone = new Rectangle(droite - largeur, y, largeur, HauteurPuce);
        Remplir(zone, Palette2.FondBloc, HauteurPuce / 2);
        DrawRoundedBorder(zone, Palette2.Gris, 1f, HauteurPuce / 2);
        DrawText(texte, Fonts.PetiteGras, couleur, zone.X + 10, y + (HauteurPuce - LineHeight(Fonts.PetiteGras)) / 2, largeur - 18, false);
        ZoneClic(zone, action, null, null);
        return largeur;
    }

    /// <summary>Une case à cocher ; cliquable quand une action est donnée.</summary>
    protected void DessinerCase(Rectangle zone, bool cochee, Color couleur, Action? action)
    {
        Ajouter(g =>
        {
            using var plume = new Pen(couleur, 1.5f);
            if (cochee)
            {
                using var pinceau = new SolidBrush(couleur);
                g.FillRectangle(pinceau, zone);
                using var coche = new Pen(Palette2.Fond, 2f);
                g.DrawLines(coche, [new PointF(zone.X + zone.Width * 0.2f, zone.Y + zone.Height * 0.5f), new PointF(zone.X + zone.Width * 0.42f, zone.Y + zone.Height * 0.72f), new PointF(zone.X + zone.Width * 0.8f, zone.Y + zone.Height * 0.28f)]);
            }
            else g.DrawRectangle(plume, zone);
        });
        if (action is not null) ZoneClic(Rectangle.Inflate(zone, 3, 3), action, null, null);
    }

    // ---- zones ----

    /// <summary>Une zone cliquable.</summary>
    protected void ZoneClic(Rectangle zone, Action action) => ZoneClic(zone, action, null, null);

    /// <summary>Une zone cliquable avec sa bulle d'aide.</summary>
    protected void ZoneClic(Rectangle zone, Action? action, string? aide) => ZoneClic(zone, action, aide, null);

    /// <summary>Une zone cliquable avec sa bulle d'aide et ce que fait un clic droit.</summary>
    protected void ZoneClic(Rectangle zone, Action? action, string? aide, Action? clicDroit) =>
        zones.Add(new Zone(zone, action, aide is null ? null : Translator.Translate(aide), clicDroit));

    /// <summary>Un menu d'une entrée ouvert par un clic droit sur la zone.</summary>
    private void Menu(Rectangle zone, string entree, Action action) =>
        ZoneClic(zone, null, null, () =>
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add(Translator.Translate(entree), null, delegate { action(); });
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            var ou = PointToClient(Cursor.Position);
            if (!PopupHelpers.TryShowContextMenu(menu, Cursor.Position, true)) menu.Show(this, ou);
        });

    /// <summary>Une carte qu'on peut glisser par sa clé (voir <see cref="OnWindowDrag"/>).</summary>
    protected void AddDraggable(Rectangle zone, string cle) => glissables.Add((zone, cle));

    /// <summary>Une carte est glissée : position de la souris à l'écran.</summary>
    protected virtual void OnWindowDrag(string cle, Point ecran) { }

    /// <summary>Une carte glissée est lâchée : position de la souris à l'écran.</summary>
    protected virtual void OnWindowDrop(string cle, Point ecran) { }

    private Point Contenu(Point client) => new(client.X - AutoScrollPosition.X, client.Y - AutoScrollPosition.Y);

    private Zone? ZoneA(Point client, bool droit = false)
    {
        var p = Contenu(client);
        for (int i = zones.Count - 1; i >= 0; i--)
            if (zones[i].Rect.Contains(p) && (droit ? zones[i].Droit : zones[i].Action) is not null) return zones[i];
        for (int i = zones.Count - 1; i >= 0; i--)
            if (zones[i].Rect.Contains(p)) return zones[i];
        return null;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var p = Contenu(e.Location);
        selection = Rectangle.Empty;
        if (e.Button == MouseButtons.Right && ZoneA(e.Location, true) is { Droit: { } clicDroit })
        {
            clicDroit();
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        pressee = ZoneA(e.Location);
        if (glissables.FindLast(g => g.Zone.Contains(p)) is { Cle: { } cle }) glisse = (cle, e.Location, false);
        else if (pressee is null) { debutSelection = p; Selection = null; }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (glisse is { } g && e.Button == MouseButtons.Left)
        {
            if (g.Parti || Math.Abs(e.X - g.Depart.X) + Math.Abs(e.Y - g.Depart.Y) > SystemInformation.DragSize.Width)
            {
                glisse = (g.Cle, g.Depart, true);
                pressee = null;
                OnWindowDrag(g.Cle, PointToScreen(e.Location));
            }
            return;
        }
        if (debutSelection is { } debut && e.Button == MouseButtons.Left)
        {
            var p = Contenu(e.Location);
            selection = Rectangle.FromLTRB(Math.Min(debut.X, p.X), Math.Min(debut.Y, p.Y), Math.Max(debut.X, p.X), Math.Max(debut.Y, p.Y));
            Invalidate();
            return;
        }
        var zone = ZoneA(e.Location);
        Cursor = zone?.Action is not null ? Cursors.Hand : Cursors.Default;
        if (!ReferenceEquals(zone, survolee))
        {
            survolee = zone;
            bulle.SetToolTip(this, zone?.Aide);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (glisse is { } g)
        {
            glisse = null;
            if (g.Parti) { OnWindowDrop(g.Cle, PointToScreen(e.Location)); return; }
        }
        if (debutSelection is not null)
        {
            debutSelection = null;
            var choisis = textes.Where(t => t.Zone.IntersectsWith(selection)).Select(t => t.Texte).ToList();
            Selection = choisis.Count > 0 && selection.Width + selection.Height > 4 ? string.Join(Environment.NewLine, choisis) : null;
            if (Selection is null) selection = Rectangle.Empty;
            Invalidate();
        }
        var zone = ZoneA(e.Location);
        if (zone is not null && ReferenceEquals(zone, pressee)) zone.Action?.Invoke();
        pressee = null;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        survolee = null;
        Cursor = Cursors.Default;
    }

    // ---- transferts et scènes ----

    /// <summary>
    /// La bande d'un transfert : une piste, la part faite aux encres données et un reflet qui
    /// avance depuis <paramref name="debut"/>. Faux quand la zone est trop petite pour la dessiner.
    /// </summary>
    /// <summary>Vrai quand le contrôle est un panneau dont une scène ou une barre s'anime en ce moment.</summary>
    public static bool IsAnimating(Control page) => page is PanelBase { animations: true };

    public static bool DrawTransferBand(Graphics g, RectangleF zone, double avance, DateTimeOffset debut, Color fond, Color[]? encres)
    {
        if (zone.Width < 24 || zone.Height < 4) return false;
        encres = encres is { Length: > 0 } ? encres : [Palette2.Bleu];
        var etat = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float rayon = Math.Min(zone.Height / 2f, 10f);
        using (var piste = new SolidBrush(fond == Color.Empty ? Palette2.Piste : Color.FromArgb(255, Math.Min(255, fond.R + 22), Math.Min(255, fond.G + 22), Math.Min(255, fond.B + 24))))
        using (var chemin = ClaudeRunner.ProviderIcons2.CreateRoundedPath(zone, rayon))
            g.FillPath(piste, chemin);
        float part = (float)Math.Clamp(avance, 0, 1);
        var faite = new RectangleF(zone.X, zone.Y, Math.Max(zone.Height, zone.Width * part), zone.Height);
        using (var chemin = ClaudeRunner.ProviderIcons2.CreateRoundedPath(faite, rayon))
        {
            using (var pinceau = encres.Length > 1
                ? new LinearGradientBrush(new RectangleF(faite.X - 1, faite.Y, faite.Width + 2, faite.Height), encres[0], encres[1], LinearGradientMode.Horizontal)
                : (Brush)new SolidBrush(encres[0]))
                g.FillPath(pinceau, chemin);
            if (part < 1)
            {
                // The highlight sweeps across the done part every two seconds, shifted by the start
                // time so that neighbouring bands are out of step.
                double temps = (DateTimeOffset.Now - debut).TotalSeconds;
                float x = faite.X + (float)(temps / 2 % 1) * faite.Width;
                g.SetClip(chemin, CombineMode.Intersect);
                using var reflet = new SolidBrush(Color.FromArgb(70, encres.Length > 2 ? encres[2] : Color.White));
                g.FillRectangle(reflet, x - zone.Height, zone.Y, zone.Height, zone.Height);
            }
        }
        g.Restore(etat);
        return true;
    }

    /// <summary>Une fine barre d'avancement.</summary>
    protected void DrawProgress(Rectangle zone, string cle, double avance, Color couleur) => DrawProgress(zone, cle, avance, couleur, null, null, null);

    /// <summary>
    /// La bande d'un transfert en cours depuis <paramref name="debut"/>. Avec une fin passée la bande
    /// est pleine et immobile ; avec une fin à venir (une échéance), elle avance avec le temps.
    /// </summary>
    protected void DrawProgress(Rectangle zone, string cle, double avance, Color couleur, DateTimeOffset? debut, Color[]? encres, DateTimeOffset? fin)
    {
        var depuis = debut ?? DateTimeOffset.Now;
        bool finie = fin is { } f && f <= DateTimeOffset.Now;
        if (!finie) animations = true;
        Ajouter(g =>
        {
            double part = finie ? 1 : fin is { } echeance && echeance > depuis
                ? Math.Max(avance < 1 ? 0 : avance, (DateTimeOffset.Now - depuis).TotalSeconds / (echeance - depuis).TotalSeconds)
                : avance;
            DrawTransferBand(g, zone, part, depuis, BackColor, encres ?? [couleur]);
        });
    }

    /// <summary>La scène de l'équipe qui travaille sur la tâche <paramref name="cle"/>.</summary>
    protected void DrawScene(Rectangle zone, string cle, double avance, DateTimeOffset? debut, bool briques)
    {
        animations = true;
        var depuis = debut ?? DateTimeOffset.Now;
        Ajouter(g =>
        {
            var etat = g.Save();
            g.SetClip(zone);
            if (briques || zone.Width >= 180 && zone.Height >= 50) App.Drawing.SceneRenderer2.DrawTimelineLabeled(g, zone, avance, depuis, cle);
            else DrawTransferBand(g, zone, avance, depuis, BackColor, null);
            g.Restore(etat);
        });
    }

    /// <summary>La marque d'un départ terminé, au bout droit de la bande.</summary>
    protected void DrawSceneMark(Rectangle zone, string cle, int decalage)
    {
        float rayon = Math.Min(10, zone.Height / 3f);
        Ajouter(g => ClaudeRunner.ProviderIcons2.DrawBadge(g, new PointF(zone.Right - rayon - 4 - decalage, zone.Y + zone.Height / 2f), rayon, Palette2.Vert));
    }

    // ---- positions repérées ----

    private readonly Dictionary<object, Rectangle> positions = new();

    /// <summary>Note où une carte a été posée, pour y revenir en faisant défiler.</summary>
    protected void MarquerPosition(Rectangle zone, object cle, int marge)
    {
        positions[cle] = Rectangle.Inflate(zone, 0, marge);
    }

    /// <summary>Où la carte de cette clé a été posée à la dernière pose, s'il y en a une.</summary>
    protected Rectangle? PositionDe(object cle) => positions.TryGetValue(cle, out var zone) ? zone : null;

    // ---- texte coupé en lignes ----

    /// <summary>
    /// Coupe un texte en lignes qui tiennent dans la largeur, aux espaces quand c'est possible.
    /// Chaque ligne garde ses espaces de fin, de sorte que leur suite redonne le texte.
    /// </summary>
    public static List<(string Ligne, int Largeur)> WrapLines(string texte, Font police, int largeur)
    {
        var lignes = new List<(string, int)>();
        int debut = 0;
        while (debut < texte.Length)
        {
            int fin = debut, coupe = -1;
            while (fin < texte.Length && texte[fin] != '\n')
            {
                if (MeasureWidth(texte[debut..(fin + 1)].TrimEnd(), police) > largeur && fin > debut) break;
                if (char.IsWhiteSpace(texte[fin])) coupe = fin + 1;
                fin++;
            }
            if (fin < texte.Length && texte[fin] == '\n') fin++;
            else if (fin < texte.Length && coupe > debut) fin = coupe;
            lignes.Add((texte[debut..fin], MeasureWidth(texte[debut..fin].TrimEnd(), police)));
            debut = fin;
        }
        return lignes;
    }

    // ---- les mêmes primitives sous les noms de leurs appelants ----

    public static int TextWidth(string texte, Font police) => MeasureWidth(texte, police);
    public static int LargeurTexte(string texte, Font police) => MeasureWidth(texte, police);
    public static int Largeur(string texte, Font police) => MeasureWidth(texte, police);
    public static int HauteurLigne(Font police) => LineHeight(police);
    public static int Hauteur(Font police) => LineHeight(police);

    protected int DessinerTexte(string texte, Font police, Color couleur, int x, int y, int largeur, bool envelopper = true) => DrawText(texte, police, couleur, x, y, largeur, envelopper);
    protected int Dessiner(string texte, Font police, Color couleur, int x, int y, int largeur, bool envelopper = true) => DrawText(texte, police, couleur, x, y, largeur, envelopper);
    protected int TexteLigne(string texte, Font police, Color couleur, int x, int y, int largeur, bool envelopper = true) => DrawText(texte, police, couleur, x, y, largeur, envelopper);
    protected int Ecrire(string texte, Font police, Color couleur, int x, int y, int largeur, bool envelopper = true) => DrawText(texte, police, couleur, x, y, largeur, envelopper);

    protected void Remplir(Rectangle zone, Color couleur) => FillRect(zone, couleur);
    protected void Remplir(Rectangle zone, Color couleur, int rayon) => Remplir(zone, couleur, rayon, null);
    protected void FillRounded(Rectangle zone, Color couleur, int rayon) => Remplir(zone, couleur, rayon, null);
    protected void Teindre(Rectangle zone, Color couleur, int rayon, int? position) => Remplir(zone, couleur, rayon, position);
    protected void RoundRect(Rectangle zone, Color couleur, int rayon, int? position) => Remplir(zone, couleur, rayon, position);
    protected void Tracer(Rectangle zone, Color couleur, float epaisseur, int rayon) => DrawRoundedBorder(zone, couleur, epaisseur, rayon);
    protected void Bord(Rectangle zone, Color couleur, float epaisseur, int rayon) => DrawRoundedBorder(zone, couleur, epaisseur, rayon);
    protected void Teindre(Rectangle zone, Color couleur, bool creuse) => DessinerBulle(zone, couleur, creuse);
    protected void Teindre(int x, int y, int largeur, Color couleur) => TracerLigne(x, y, largeur, couleur);
    protected void Cadre(int x, int y, int largeur, Color couleur) => TracerLigne(x, y, largeur, couleur);
    protected void Cadre(Rectangle zone, Color couleur, float epaisseur, int rayon) => DrawRoundedBorder(zone, couleur, epaisseur, rayon);

    protected void AddClickZone(Rectangle zone, Action action) => ZoneClic(zone, action, null, null);
    protected void ZoneCliquable(Rectangle zone, Action action) => ZoneClic(zone, action, null, null);
    protected void Cliquable(Rectangle zone, Action action, string? aide = null, Action? clicDroit = null) => ZoneClic(zone, action, aide, clicDroit);
    protected void Infobulle(Rectangle zone, string aide, Action? action) => ZoneClic(zone, action, aide, null);
    protected void ZoneMenu(Rectangle zone, string entree, Action action) => Menu(zone, entree, action);

    protected int Hyperlien(string texte, int droite, int y, Action action, Color? couleur) => DrawLink(texte, droite, y, action, couleur);
    protected int Lien(string texte, int droite, int y, Action action, Color? couleur) => DrawLink(texte, droite, y, action, couleur);
    protected int TexteIcone(string texte, int droite, int y, Action action, Color? couleur) => DrawLink(texte, droite, y, action, couleur);
    protected int DrawLinkButton(string texte, int droite, int y, Action action, Color couleur) => DrawLinkButton(texte, droite, y, action, couleur, true);
    protected int Puce(string texte, Color couleur, int x, int y, bool pleine, Color? fond) => DrawBadge(texte, couleur, x, y, pleine, fond);
    protected int DessinerPuce(string texte, Color couleur, int x, int y, bool pleine, Color? fond) => DrawBadge(texte, couleur, x, y, pleine, fond);

    protected void DrawScene(Rectangle zone, string cle, double avance, Color couleur, DateTimeOffset? debut, Color[]? encres, DateTimeOffset? fin) => DrawProgress(zone, cle, avance, couleur, debut, encres, fin);

    protected void Invalider() => RefreshContent();
    protected void Redessiner() => RefreshContent();
    protected void RequestRedraw() => RefreshContent();
    protected void Repaint() => RefreshContent();
    protected void RefreshLayout() => RefreshContent();
    protected void RefreshView() => RefreshContent();
    protected void RebuildContent() => RecomputeLayout();
    protected void ScrollToBottom() => DefilerVers(int.MaxValue);

    // ---- recherche ----

    /// <summary>
    /// Le texte en minuscules et sans accents, caractère pour caractère : il garde sa longueur, de
    /// sorte qu'une position trouvée dedans vaut dans le texte d'origine.
    /// </summary>
    public static string Sans(string texte)
    {
        var sortie = new char[texte.Length];
        for (int i = 0; i < texte.Length; i++)
        {
            string decompose = texte[i].ToString().Normalize(System.Text.NormalizationForm.FormD);
            sortie[i] = char.ToLowerInvariant(decompose.Length > 0 ? decompose[0] : texte[i]);
        }
        return new string(sortie);
    }

    /// <summary>Forme de comparaison d'une saisie de filtre : sans espaces autour, minuscules, sans accents.</summary>
    public static string NormalizeFilter(string? texte) => Sans((texte ?? "").Trim());

    /// <summary>Le temps qui reste au départ animé de la tâche racine <paramref name="id"/>, s'il y en a un.</summary>
    public static TimeSpan? GetRemainingSoloTime(string id) =>
        App.Drawing.SceneRenderer2.GetRemainingSoloTime(id) is double secondes ? TimeSpan.FromSeconds(Math.Max(0, secondes)) : null;

    // ---- tâches ----

    /// <summary>La tâche peut être libérée : elle appartient au projet et n'est pas finie.</summary>
    public static bool PeutLiberer(Domain.Project projet, Domain.Config2 tache) => !tache.Finie && projet.Taches.Contains(tache);

    /// <summary>
    /// L'alignement d'une tâche sur son référentiel se montre tant qu'elle est dans une boucle
    /// d'amélioration : chaque version y reçoit une note sur 100.
    /// </summary>
    public static bool ShowsAlignment(Domain.Project projet, Domain.Config2 tache) => tache.Amelioration is not null;

    /// <summary>La tâche est alignée (certifiée) quand sa meilleure note atteint le seuil de sa boucle.</summary>
    public static bool AlignmentState(TaskOrchestrator orchestrateur, Domain.Config2 tache) =>
        tache.Amelioration is { } boucle && boucle.Meilleure?.Score is int note && note >= boucle.Seuil;

    /// <summary>Le bilan d'équipe se montre au-dessus des cartes quand l'une d'elles, ou la tâche, travaille.</summary>
    public static bool AfficheBilan(TaskOrchestrator orchestrateur, Domain.Project projet, Domain.Config2 tache, IReadOnlyCollection<Domain.Config2> cartes) =>
        cartes.Count > 0 && (orchestrateur.IsRunning(tache) || cartes.Any(orchestrateur.IsRunning));
}
