/*
 * Draws a panel that shows one agent's scores across a fixed list of domains, and turns mouse
 * input into choosing an agent, collapsing or expanding the panel, or opening the chart. OnPaint
 * both draws and records the hit rectangles (the chips, header, help icon and footer link).
 * ZoneSous tests the mouse against those rectangles, so hit testing always matches the last paint.
 * OnMouseMove keeps the hovered zone code in `sous`, and OnPaint reads it to choose hover styles.
 * OnMouseClick acts on the code that ZoneSous returns. A change event from BenchmarkData triggers
 * a repaint, and Dispose removes that subscription.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace App.Drawing;
/// <summary>Les agents sous forme de puces. La puce choisie alimente la phrase de comparaison et
/// la note de l'agent dans chaque domaine. Replié, le panneau se réduit à sa barre d'entête.</summary>
internal sealed class ChoiceBar : Control
{
    /// <summary>
    /// Every DrawText call that uses these flags draws single-line, vertically centred text inside
    /// its row rectangle, with no padding and no '&amp;' mnemonic handling.
    /// </summary>
    private const TextFormatFlags Ligne = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    // Les domaines affichés, dans l'ordre des lignes.
    private static readonly string[] Choisis = [StringResources.GetString110(), StringResources.GetString1184(), StringResources.GetString1186(), StringResources.GetString1189(), StringResources.GetString1185(), StringResources.GetString1190()];

    /// <summary>
    /// These fonts are static, so every instance shares one set, and this control's Dispose does
    /// not touch them.
    /// </summary>
    private static readonly Font PoliceTitre = new(StringResources.GetString164(), 10f);
    private static readonly Font PoliceTexte = new(StringResources.GetString162(), 9f);
    private static readonly Font PoliceDomaine = new(StringResources.GetString162(), 9f);
    private static readonly Font PoliceChiffre = new(StringResources.GetString164(), 9f);
    private static readonly Font PolicePuce = new(StringResources.GetString162(), 8.75f);
    private static readonly Font PoliceLien = new(StringResources.GetString162(), 9f);
    private static readonly Font PoliceLienSurvol = new(StringResources.GetString162(), 9f, FontStyle.Underline);
    /// <summary>
    /// The default card border, and the lighter border drawn while the mouse is over the control.
    /// </summary>
    private static readonly Color Bord = Color.FromArgb(58, 60, 68);
    private static readonly Color BordSurvol = Color.FromArgb(96, 98, 106);
    private static readonly Color VertClair = Color.FromArgb(95, 208, 104);

    /// <summary>
    /// Heights in 96-DPI units, scaled through Echelle. HauteurReplie is both the collapsed height
    /// and the height of the header bar when expanded.
    /// </summary>
    private const int HauteurReplie = 44, HauteurPuces = 34, HauteurPhrase = 24, HauteurDomaine = 24, HauteurPied = 32;

    /// <summary>
    /// OnPaint rebuilds this list on every paint. A chip's position in the list is its hit code
    /// minus 10.
    /// </summary>
    private readonly List<(AiProvider agent, Rectangle zone)> puces = [];
    private bool replie = true, survol;
    /// <summary>
    /// The code comes from ZoneSous. OnPaint compares it with 1, 2, 3 and 10 + chip index to draw
    /// hover styles.
    /// </summary>
    private int sous;   // 0 rien, 1 barre, 2 icône ?, 3 lien du pied, 10+ puce
    /// <summary>
    /// OnPaint sets these rectangles. zoneTout is reset on every paint and stays empty when the
    /// panel is collapsed or there is no data, so the footer link cannot be clicked then.
    /// </summary>
    private Rectangle tete, zoneAide, zoneTout;
    private AiProvider choisi;

    /// <summary>L'agent choisi, celui dont les notes sont tracées.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public AiProvider SelectedItem { get => choisi; set { if (choisi != value) { choisi = value; Invalidate(); } } }

    /// <summary>Le dernier agent choisi d'un clic sur une puce.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public AiProvider? Epinglee { get; private set; }

    /// <summary>
    /// The setter only repaints. It does not change Height and does not raise Bascule;
    /// HauteurVoulue already reflects the new state.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Replie { get => replie; set { if (replie != value) { replie = value; Invalidate(); } } }

    /// <summary>
    /// Raised only after a header click has flipped Replie, not when Replie is set from code.
    /// </summary>
    public event Action? Bascule;

    public ChoiceBar()
    {
        // Double buffering and user paint avoid flicker. ResizeRedraw is needed because the whole
        // layout depends on Width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Palette2.Fond;
        Cursor = Cursors.Hand;
        // A static event holds a reference to this control until Dispose removes the handler.
        BenchmarkData.Change += Invalidate;
    }

    protected override void Dispose(bool disposing)
    {
        // The handler is removed only on an explicit dispose, not from a finalizer.
        if (disposing) BenchmarkData.Change -= Invalidate;
        base.Dispose(disposing);
    }

    // Les marges et les hauteurs de ligne suivent le DPI du contrôle, pour que le clic reste
    // aligné sur ce que l'on voit.
    private float Echelle(float valeur) => valeur * this.ScreenDpi / 96f;

    public int HauteurVoulue
    {
        get
        {
            // Collapsed: 44 at 96 DPI, or 66 at 144 DPI.
            if (Replie) return (int)Math.Round(Echelle(HauteurReplie));
            // The literals repeat the height constants. With six domains at 96 DPI: 44 + 34 + 24 +
            // 144 + 32 = 278, or 417 at 144 DPI.
            return (int)Math.Round(Echelle(44 + 34 + 24 + Choisis.Length * 24 + 32));
        }
    }

    /// <summary>
    /// Opens the chart for SelectedItem, which may differ from Epinglee if SelectedItem was set
    /// from code.
    /// </summary>
    internal void PublishSelection() => ChartForm.Open(SelectedItem);

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); survol = true; Invalidate(); }
    /// <summary>
    /// Clearing sous means no hover highlight stays drawn after the mouse leaves.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); survol = false; sous = 0; Invalidate(); }

    /// <summary>
    /// The help icon lies inside the header, so it is tested before tete. The chips and footer lie
    /// below the header. Returns 0 when the point hits nothing.
    /// </summary>
    private int ZoneSous(Point point)
    {
        if (zoneAide.Contains(point)) return 2;
        if (zoneTout.Contains(point)) return 3;
        for (var index = 0; index < puces.Count; index++)
        {
            var puce = puces[index];
            if (puce.zone.Contains(point)) return 10 + index;
        }

        return tete.Contains(point) ? 1 : 0;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var zone = ZoneSous(e.Location);
        // The constructor sets the hand cursor, but it is shown only over an active zone.
        Cursor = zone == 0 ? Cursors.Default : Cursors.Hand;
        // The control repaints only when the hovered zone changes, not on every mouse move.
        if (zone == sous) return;
        sous = zone;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;

        var zone = ZoneSous(e.Location);
        if (zone is >= 10)
        {
            // The chip index is checked against the current chip list before it is used.
            if (zone - 10 < puces.Count)
            {
                // Epinglee records the click even when the agent is already selected; the
                // SelectedItem setter repaints only on a change.
                Epinglee = puces[zone - 10].agent;
                SelectedItem = puces[zone - 10].agent;
            }

            return;
        }

        switch (zone)
        {
            // Any header click outside the help icon toggles the panel, not just a click on the
            // toggle label.
            case 1:
                Replie = !Replie;
                Bascule?.Invoke();
                break;
            // The help icon and the footer link both open the chart.
            case 2:
            case 3:
                PublishSelection();
                break;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var gfx = e.Graphics;
        gfx.Clear(BackColor);
        // Clearing the hit areas first means a paint that returns early leaves no stale chips or
        // footer link.
        puces.Clear();
        zoneTout = Rectangle.Empty;
        // Only argument and invalid-operation errors are caught and reported. Whatever was drawn
        // before the error stays on screen.
        try
        {
            gfx.SmoothingMode = SmoothingMode.AntiAlias;

            // Le panneau entier est la carte : fond et bord uniques.
            using (var chemin = ProviderIcons2.CreateRoundedPath(new RectangleF(Echelle(1), Echelle(1), Width - Echelle(2) - 1, Height - Echelle(2) - 1), Echelle(10)))
            {
                // The card path is inset by one scaled pixel so the border is not clipped at the
                // control's edge.
                using var fond = new SolidBrush(BenchmarkData.FondCarte);
                gfx.FillPath(fond, chemin);
                using var bord = new Pen(survol ? BordSurvol : Bord);
                gfx.DrawPath(bord, chemin);
            }

            // Content sits between 16-pixel scaled margins on the left and right.
            var gauche = (int)Echelle(16);
            var droite = Width - (int)Echelle(16);
            // In both states the header hit area spans the full width.
            tete = new Rectangle(0, 0, Width, (int)Echelle(HauteurReplie));
            var hauteurTete = (int)Echelle(HauteurReplie);

            // La barre d'entête : le titre, l'icône d'aide et le lien qui replie ou déplie.
            var titre = Translator.Translate(StringResources.GetString1252());
            var tailleTitre = TextRenderer.MeasureText(gfx, titre, PoliceTitre, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(gfx, titre, PoliceTitre, new Rectangle(gauche, 0, tailleTitre.Width + 2, hauteurTete), Color.White, Ligne);

            // An 18-pixel square, vertically centred, 8 pixels after the title. Its hit area grows
            // by 3 pixels on each side, so it is 24 pixels square at 96 DPI.
            var aide = new RectangleF(gauche + tailleTitre.Width + Echelle(8), hauteurTete / 2f - Echelle(9f), Echelle(18), Echelle(18));
            zoneAide = Rectangle.Round(RectangleF.Inflate(aide, Echelle(3), Echelle(3)));
            BenchmarkData.DrawStatusDot(gfx, aide, sous == 2, this.ScreenDpi / 96f);

            // The label depends on the state: translated text followed by an untranslated suffix.
            var bascule = Translator.Translate(replie ? StringResources.GetString1255() : StringResources.GetString1254()) + (replie ? StringResources.GetString1257() : StringResources.GetString1256());
            var largeurBascule = TextRenderer.MeasureText(gfx, bascule, PoliceLien, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            // Right-aligned so the label ends exactly at the right margin.
            var zoneBascule = new Rectangle(droite - largeurBascule, 0, largeurBascule, hauteurTete);
            TextRenderer.DrawText(gfx, bascule, sous == 1 ? PoliceLienSurvol : PoliceLien, zoneBascule, sous == 1 ? Color.White : VertClair, Ligne);

            var donnees = BenchmarkData.GetData();
            // Without data, only the header is drawn. The chip list and footer link stay empty.
            if (donnees == null) return;

            var nom = ModelRouter.ProviderDisplayName(SelectedItem);
            // Falls back to a resource string when the data has no entry for the selected agent.
            var fort = Translator.Translate(donnees.FindProvider(SelectedItem)?.Fort ?? StringResources.GetString138());

            // Replié, la ligne d'entête porte l'icône de l'agent choisi et son point fort.
            if (replie)
            {
                // The collapsed row places a 14-pixel icon 14 pixels after the help icon. The text
                // width leaves 32 pixels before the toggle label and is clamped at 0.
                var x = (int)(aide.Right + Echelle(14));
                ProviderIcons2.DrawIcon(gfx, SelectedItem, new RectangleF(x, hauteurTete / 2f - Echelle(7f), Echelle(14), Echelle(14)), BenchmarkData.ProviderColor(SelectedItem));
                TextRenderer.DrawText(gfx, nom + StringResources.GetString314() + fort, PoliceTexte,
                    new Rectangle(x + (int)Echelle(20), 0, Math.Max(0, zoneBascule.Left - x - (int)Echelle(32)), hauteurTete), Palette2.TexteDiscret,
                    Ligne | TextFormatFlags.EndEllipsis);
                // Returning here keeps puces empty, so in the collapsed state a click anywhere on
                // the bar toggles it.
                return;
            }

            var haut = hauteurTete;
            using (var filet = new Pen(Bord))
                gfx.DrawLine(filet, gauche, haut, droite, haut);

            // Une rangée de puces, une par agent, à sa couleur. Celle de l'agent choisi est
            // remplie d'un voile de sa couleur et bordée d'elle.
            float xPuce = gauche;
            var hauteurPuce = Echelle(24);
            // Chips run left to right with an 8-pixel gap. The loop stops at the first chip that
            // would pass the right margin, so later agents get no chip and cannot be clicked.
            foreach (var agent in BenchmarkData.Toutes)
            {
                var libelle = ModelRouter.ProviderDisplayName(agent);
                var taille = TextRenderer.MeasureText(gfx, libelle, PolicePuce, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // At 96 DPI, a 60-pixel label gives a 90-pixel chip. The extra 30 pixels hold the
                // colour dot (11 to 18) and the text offset of 22.
                var largeur = taille.Width + Echelle(30);
                var zone = new RectangleF(xPuce, haut + (Echelle(HauteurPuces) - hauteurPuce) / 2f, largeur, hauteurPuce);
                if (zone.Right > droite) break;

                var actif = agent == SelectedItem;
                var couleur = BenchmarkData.ProviderColor(agent);
                using (var chemin = ProviderIcons2.CreateRoundedPath(zone, hauteurPuce / 2f))
                {
                    // puces.Count before the Add equals this chip's index, which matches the 10 +
                    // index code that ZoneSous returns.
                    using var fond = new SolidBrush(actif ? Color.FromArgb(48, couleur) : sous == 10 + puces.Count ? Color.FromArgb(44, 46, 52) : BenchmarkData.FondCarte);
                    gfx.FillPath(fond, chemin);
                    using var bord = new Pen(actif ? couleur : Bord);
                    gfx.DrawPath(bord, chemin);
                }
                using (var pastille = new SolidBrush(couleur))
                    gfx.FillEllipse(pastille, zone.Left + Echelle(11), zone.Top + hauteurPuce / 2f - Echelle(3.5f), Echelle(7), Echelle(7));

                TextRenderer.DrawText(gfx, libelle, PolicePuce, new Rectangle((int)(zone.Left + Echelle(22)), (int)zone.Top, (int)(zone.Width - Echelle(24)), (int)zone.Height),
                    actif ? Color.White : Palette2.TexteDiscret, Ligne);

                // Rounded to integer pixels for hit testing with Rectangle.Contains.
                puces.Add((agent, Rectangle.Round(zone)));
                xPuce = zone.Right + Echelle(8);
            }

            haut += (int)Echelle(HauteurPuces);
            TextRenderer.DrawText(gfx, Translator.Translate(nom + StringResources.GetString235() + fort), PoliceTexte, new Rectangle(gauche, haut, droite - gauche, (int)Echelle(24)), Palette2.Texte,
                Ligne | TextFormatFlags.EndEllipsis);
            haut += (int)Echelle(24);

            // Une ligne par domaine : le nom, la barre de la note de l'agent choisi sur 100, la
            // note en chiffres et le verdict face au meilleur du domaine. Un id de domaine absent
            // des données est ignoré.
            var domaines = Choisis.Select(id => donnees.Domaines.FirstOrDefault(d => d.Id == id)).OfType<BenchmarkData.Domain2>().ToList();
            // At 96 DPI and width 600: gauche 16, droite 584, bar starts at 128, the note sits at
            // 396, and the bar ends at 386.
            var colonneBarre = gauche + (int)Echelle(112); // début de la barre, après le nom du domaine
            var largeurVerdict = (int)Echelle(150); // largeur de la colonne du verdict
            var colonneNote = droite - largeurVerdict - (int)Echelle(38); // la note, avant le verdict
            var finBarre = colonneNote - (int)Echelle(10); // fin de la barre, juste avant la note
            var couleurChoisi = BenchmarkData.ProviderColor(SelectedItem);
            foreach (var domaine in domaines)
            {
                var hauteurLigne = (int)Echelle(HauteurDomaine);
                // Picks the highest-rated agent that has a rating, and ties go to the earlier
                // agent in Toutes. The cast to a nullable type makes FirstOrDefault return null
                // when no agent is rated.
                var meilleur = BenchmarkData.Toutes.Where(a => domaine.ComputeRating(a) != null).OrderByDescending(a => domaine.ComputeRating(a)).Cast<AiProvider?>().FirstOrDefault();
                var note = domaine.ComputeRating(SelectedItem);
                TextRenderer.DrawText(gfx, BenchmarkData.DomainLabel(domaine), PoliceDomaine, new Rectangle(gauche, haut, colonneBarre - gauche - (int)Echelle(8), hauteurLigne),
                    meilleur == SelectedItem ? Palette2.Texte : Palette2.TexteDiscret, Ligne | TextFormatFlags.EndEllipsis);

                // Une piste de 8 px, puis la part remplie à la note de l'agent choisi.
                var epaisseur = Echelle(8);
                // The track is at least 10 pixels wide, so it stays visible in a very narrow
                // control.
                var piste = new RectangleF(colonneBarre, haut + hauteurLigne / 2f - epaisseur / 2f, Math.Max(Echelle(10), finBarre - colonneBarre), epaisseur);
                using (var chemin = ProviderIcons2.CreateRoundedPath(piste, epaisseur / 2f))
                {
                    using var fond = new SolidBrush(Color.FromArgb(44, 46, 52));
                    gfx.FillPath(fond, chemin);
                }
                if (note is { } valeur)
                {
                    var rempli = piste;
                    // The score is clamped to 0..100. For example, 75 on a 258-pixel track fills
                    // 193.5 pixels. The minimum width of one thickness keeps a score of 0 visible
                    // as a round dot.
                    rempli.Width = Math.Max(epaisseur, piste.Width * (float)Math.Clamp(valeur, 0d, 100d) / 100f);
                    using var chemin = ProviderIcons2.CreateRoundedPath(rempli, epaisseur / 2f);
                    using var pinceau = new SolidBrush(couleurChoisi);
                    gfx.FillPath(pinceau, chemin);
                }

                // Formatted with a resource format string in the translator's culture, and
                // right-aligned in a 30-pixel box.
                TextRenderer.DrawText(gfx, note is { } chiffre ? chiffre.ToString(StringResources.GetString236(), Translator.Culture) : StringResources.GetString941(), PoliceChiffre,
                    new Rectangle(colonneNote, haut, (int)Echelle(30), hauteurLigne), note == null ? Palette2.TexteDiscret : Palette2.Texte,
                    Ligne | TextFormatFlags.Right);

                // Le verdict : sans note, le domaine n'est pas mesuré ; sinon l'agent choisi est
                // le meilleur, ou la phrase nomme celui qui le devance.
                var verdict = note == null
                    ? Translator.Translate(StringResources.GetString1260())
                    : meilleur == SelectedItem
                        ? Translator.Translate(StringResources.GetString1259())
                        : meilleur is { } autre
                            ? Translator.Translate(StringResources.GetString1258() + ModelRouter.ProviderDisplayName(autre))
                            : StringResources.GetString138();
                // The verdict is drawn in the agent's colour only when the selected agent has a
                // score and is the best in the domain.
                TextRenderer.DrawText(gfx, verdict, PoliceTexte,
                    new Rectangle(droite - largeurVerdict, haut, largeurVerdict, hauteurLigne), meilleur == SelectedItem && note != null ? couleurChoisi : Palette2.TexteDiscret,
                    Ligne | TextFormatFlags.EndEllipsis);
                haut += hauteurLigne;
            }

            // Le pied : un lien qui ouvre le graphique, et une légende à sa gauche.
            var lien = Translator.Translate(StringResources.GetString1261());
            var largeurLien = TextRenderer.MeasureText(gfx, lien, PoliceLien, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            var hauteurPied = (int)Echelle(HauteurPied);
            // The link's hit area starts 4 pixels below the row and is 22 pixels tall at 96 DPI,
            // so it is shorter than the drawn row.
            zoneTout = new Rectangle(droite - largeurLien, haut + (int)Echelle(4), largeurLien, hauteurPied - (int)Echelle(10));
            TextRenderer.DrawText(gfx, lien, sous == 3 ? PoliceLienSurvol : PoliceLien, new Rectangle(zoneTout.Left, haut, largeurLien + 2, hauteurPied),
                sous == 3 ? Color.White : VertClair, Ligne);
            // The legend leaves 12 pixels before the link, and its width is clamped at 0 when the
            // link fills the row.
            TextRenderer.DrawText(gfx, Translator.Translate(StringResources.GetString1262()), PoliceTexte,
                new Rectangle(gauche, haut, Math.Max(0, zoneTout.Left - gauche - (int)Echelle(12)), hauteurPied), Palette2.TexteDiscret,
                Ligne | TextFormatFlags.EndEllipsis);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Drawing stops at the error instead of letting the exception escape the paint
            // handler.
            ErrorReporter.Report(ex, false);
        }
    }
}
