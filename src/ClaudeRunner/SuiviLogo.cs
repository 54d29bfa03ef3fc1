/*
 * Draws vector provider emblems with GDI+ and paints two owner-drawn controls that use them.
 * DrawIcon picks a shape from the provider value and scales it to the largest centred circle in
 * the given zone. CreateRoundedPath builds the rounded outline used both for the paw pad and for
 * the card frame, and DrawBadge draws the check disc on a selected card. ProviderTile paints the
 * emblem, name and tagline, scaled by DPI. SubscriptionCard keeps hover and selection flags,
 * invalidates when they change, and repaints its frame, four text rows and the badge.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace ClaudeRunner;

// Emblemes vectoriels des fournisseurs, dessines en GDI+, et composants d'affichage :
// `ProviderTile` le logo + nom du fournisseur, `SubscriptionCard` la carte d'un abonnement.
internal static class ProviderIcons2
{
    /// Emblème dessiné en GDI+ dans la couleur du fournisseur, centré en (cx, cy), rayon `rayon`.
    public static void DrawIcon(Graphics graphics, AiProvider fournisseur, RectangleF zone, Color couleur)
    {
        // The smoothing mode is set on the caller's Graphics and stays set after the call returns.
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float cx = zone.X + zone.Width / 2f;
        float cy = zone.Y + zone.Height / 2f;
        // The radius comes from the smaller side, so the shape always fits. For example, a 40×24
        // zone gives a radius of 12, centred at x+20, y+12.
        float rayon = Math.Min(zone.Width, zone.Height) / 2f;
        switch (fournisseur)
        {
            case AiProvider.Claude:
                {
                    // Les huit rayons de la flèche (Phosphor « ClaudeLogo »)
                    using Pen pen = new Pen(couleur, rayon * 0.26f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round
                    };
                    // There are eight strokes spaced 45° apart and offset by 22.5°, so none is
                    // horizontal or vertical. Each runs from 0.2 to 0.86 of the radius; with a
                    // radius of 12, that is from 2.4 px to 10.32 px out.
                    for (int i = 0; i < 8; i++)
                    {
                        double angle = i * Math.PI / 4.0 + Math.PI / 8.0;
                        float dx = (float)Math.Cos(angle);
                        float dy = (float)Math.Sin(angle);
                        graphics.DrawLine(pen, cx + dx * rayon * 0.2f, cy + dy * rayon * 0.2f, cx + dx * rayon * 0.86f, cy + dy * rayon * 0.86f);
                    }
                    break;
                }
            // The six vertices sit at 30°, 90°, and so on, at 0.8 of the radius. Because y points
            // down, the 90° and 270° vertices fall straight below and above the centre, giving a
            // pointy-top hexagon. The round join softens its corners, and a central disc 0.4 of
            // the radius wide is filled inside it.
            case AiProvider.ChatGpt:
                {
                    // Le nœud OpenAI : hexagone à coins arrondis (traits épais) + disque central
                    PointF[] sommets = (from i in Enumerable.Range(0, 6)
                        select i * Math.PI / 3.0 + Math.PI / 6.0 into angle
                        select new PointF(cx + (float)Math.Cos(angle) * rayon * 0.8f, cy + (float)Math.Sin(angle) * rayon * 0.8f)).ToArray();
                    using Pen pen = new Pen(couleur, rayon * 0.24f)
                    {
                        LineJoin = LineJoin.Round
                    };
                    graphics.DrawPolygon(pen, sommets);
                    using SolidBrush pinceau = new SolidBrush(couleur);
                    graphics.FillEllipse(pinceau, cx - rayon * 0.2f, cy - rayon * 0.2f, rayon * 0.4f, rayon * 0.4f);
                    break;
                }
            case AiProvider.Glm:
                {
                    // Le « Z » GLM : un trait en zigzag sur quatre points
                    using Pen pen = new Pen(couleur, rayon * 0.26f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round,
                        LineJoin = LineJoin.Round
                    };
                    // Top-left, top-right, bottom-left, bottom-right, drawn in that order, trace a
                    // Z within a square of half-side 0.68 of the radius.
                    float demi = rayon * 0.68f;
                    graphics.DrawLines(pen, new PointF[4]
                    {
                        new PointF(cx - demi, cy - demi),
                        new PointF(cx + demi, cy - demi),
                        new PointF(cx - demi, cy + demi),
                        new PointF(cx + demi, cy + demi)
                    });
                    break;
                }
            case AiProvider.Kimi:
                {
                    // La lune Kimi : disque amputé d'un décroissant
                    using GraphicsPath disque = new GraphicsPath();
                    disque.AddEllipse(cx - rayon * 0.86f, cy - rayon * 0.86f, rayon * 1.72f, rayon * 1.72f);
                    using GraphicsPath decoupe = new GraphicsPath();
                    // The cut-out circle has radius 0.8 of the radius and is centred at (cx+0.38r,
                    // cy−0.26r). Subtracting it from the 0.86r disc leaves a crescent that opens
                    // toward the upper right.
                    decoupe.AddEllipse(cx - rayon * 0.42f, cy - rayon * 1.06f, rayon * 1.6f, rayon * 1.6f);
                    using Region region = new Region(disque);
                    region.Exclude(decoupe);
                    using SolidBrush pinceau = new SolidBrush(couleur);
                    graphics.FillRegion(pinceau, region);
                    break;
                }
            case AiProvider.Perso:
                {
                    // PawPrint : deux traits, le coussinet arrondi et un trait dessous
                    using Pen pen = new Pen(couleur, rayon * 0.2f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round,
                        LineJoin = LineJoin.Round
                    };
                    // The two short strokes at x = ±0.28r end at −0.42r, exactly where the pad's
                    // top edge starts, so they touch it.
                    graphics.DrawLine(pen, cx - rayon * 0.28f, cy - rayon * 0.88f, cx - rayon * 0.28f, cy - rayon * 0.42f);
                    graphics.DrawLine(pen, cx + rayon * 0.28f, cy - rayon * 0.88f, cx + rayon * 0.28f, cy - rayon * 0.42f);
                    // The pad spans from −0.42r to +0.44r vertically. The final stroke starts at
                    // +0.44r, directly under its bottom edge.
                    using (GraphicsPath coussinet = CreateRoundedPath(new RectangleF(cx - rayon * 0.62f, cy - rayon * 0.42f, rayon * 1.24f, rayon * 0.86f), rayon * 0.3f))
                    using (SolidBrush pinceau = new SolidBrush(couleur))
                    {
                        graphics.FillPath(pinceau, coussinet);
                    }
                    graphics.DrawLine(pen, cx, cy + rayon * 0.44f, cx, cy + rayon * 0.9f);
                    break;
                }
            default:
                {
                    // Étoile à quatre branches aux côtés concaves
                    float courbure = rayon * 0.4477f;
                    using GraphicsPath path = new GraphicsPath();
                    path.AddBezier(cx, cy - rayon, cx, cy - courbure, cx + courbure, cy, cx + rayon, cy);
                    path.AddBezier(cx + rayon, cy, cx + courbure, cy, cx, cy + courbure, cx, cy + rayon);
                    path.AddBezier(cx, cy + rayon, cx, cy + courbure, cx - courbure, cy, cx - rayon, cy);
                    path.AddBezier(cx - rayon, cy, cx - courbure, cy, cx, cy - courbure, cx, cy - rayon);
                    // The last curve already ends at the starting tip; CloseFigure marks the
                    // figure as closed for the fill.
                    path.CloseFigure();
                    using SolidBrush pinceau = new SolidBrush(couleur);
                    graphics.FillPath(pinceau, path);
                    break;
                }
        }
    }

    /// Pastille de couleur avec une coche blanche.
    public static void DrawBadge(Graphics graphics, PointF centre, float rayon, Color couleur)
    {
        // The pen width has a floor of 1.5 px so the check stays visible on small discs. A radius
        // of 10 gives 2.2 px, and a radius of 5 would give 1.1 px, raised to 1.5.
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using SolidBrush pinceau = new SolidBrush(couleur);
        graphics.FillEllipse(pinceau, centre.X - rayon, centre.Y - rayon, rayon * 2f, rayon * 2f);
        using Pen pen = new Pen(Color.White, Math.Max(1.5f, rayon * 0.22f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // The check runs from the left-middle down to a low point slightly left of centre, then up
        // to the upper right. All points are fractions of the radius, so it scales with the disc.
        graphics.DrawLines(pen, new PointF[3]
        {
            new PointF(centre.X - rayon * 0.42f, centre.Y + rayon * 0.02f),
            new PointF(centre.X - rayon * 0.12f, centre.Y + rayon * 0.34f),
            new PointF(centre.X + rayon * 0.46f, centre.Y - rayon * 0.32f)
        });
    }

    /// Rectangle arrondi.
    public static GraphicsPath CreateRoundedPath(RectangleF zone, float rayon)
    {
        // The corner diameter is clamped to the smaller side. A 100×20 zone with radius 15 gives a
        // diameter of 20, so each end becomes a semicircle.
        float diametre = Math.Min(rayon * 2f, Math.Min(zone.Width, zone.Height));
        GraphicsPath graphicsPath = new GraphicsPath();
        // Below 1 px, arcs would degenerate, so a plain rectangle is returned instead; a radius
        // under 0.5 gives this result.
        if (diametre < 1f)
        {
            graphicsPath.AddRectangle(zone);
            return graphicsPath;
        }
        // The arcs run clockwise from the top-left corner. GraphicsPath joins consecutive arcs
        // with straight edges, and CloseFigure adds the left edge. The caller owns and must
        // dispose the returned path.
        graphicsPath.AddArc(zone.X, zone.Y, diametre, diametre, 180f, 90f);
        graphicsPath.AddArc(zone.Right - diametre, zone.Y, diametre, diametre, 270f, 90f);
        graphicsPath.AddArc(zone.Right - diametre, zone.Bottom - diametre, diametre, diametre, 0f, 90f);
        graphicsPath.AddArc(zone.X, zone.Bottom - diametre, diametre, diametre, 90f, 90f);
        graphicsPath.CloseFigure();
        return graphicsPath;
    }
}

// Logo + nom du fournisseur, avec sa ligne de presentation en dessous.
internal sealed class ProviderTile : Control
{
    /// <summary>
    /// These fonts are static and shared by every tile.
    /// </summary>
    private static readonly Font PoliceNom = new Font(StringResources.GetString164(), 13f);
    private static readonly Font PoliceOutil = new Font(StringResources.GetString162(), 9f);

    public AiProvider Fournisseur {
        get;
    }

    public ProviderTile(AiProvider fournisseur)
    {
        Fournisseur = fournisseur;
        // The control is fully owner-drawn and double-buffered, and ResizeRedraw repaints it
        // entirely whenever its size changes.
        base.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Palette2.Fond;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        // All layout values are in 96-DPI units multiplied by this factor. At 144 DPI the factor
        // is 1.5, so the 24-unit icon becomes 36 px wide at (3, 12).
        float echelle = this.ScreenDpi / 96f;
        ProviderIcons2.DrawIcon(graphics, Fournisseur, new RectangleF(2f * echelle, 8f * echelle, 24f * echelle, 24f * echelle), SetupWizardForm.GetProviderColor(Fournisseur));
        // The name row and the tagline row both start 36 units in, to the right of the icon, and
        // take the rest of the width.
        TextRenderer.DrawText(graphics, ModelRouter.ProviderDisplayName(Fournisseur), PoliceNom, new Rectangle((int)(36f * echelle), 0, base.Width - (int)(36f * echelle), (int)(26f * echelle)), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        // The prefix and tagline are joined before translation, so the lookup is done on the
        // combined string.
        string outil = StringResources.afv() + ModelRouter.ProviderTagline(Fournisseur);
        TextRenderer.DrawText(graphics, Translator.Translate(outil), PoliceOutil, new Rectangle((int)(36f * echelle), (int)(25f * echelle), base.Width - (int)(36f * echelle), (int)(20f * echelle)), Palette2.TexteDiscret, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}

// Carte d'un abonnement dans la liste de l'etape fournisseur. Selectionnee : liseré vert + disque
// de coche en haut a droite.
internal sealed class SubscriptionCard : Control
{
    /// <summary>
    /// Hover lightens both the fill and the border. Selection overrides the border colour with
    /// green, whatever the hover state.
    /// </summary>
    private static readonly Color Fond = Color.FromArgb(36, 37, 42);
    private static readonly Color FondSurvol = Color.FromArgb(42, 43, 49);
    private static readonly Color Bord = Color.FromArgb(56, 58, 64);
    private static readonly Color BordSurvol = Color.FromArgb(92, 94, 102);
    private static readonly Color Vert = Color.FromArgb(95, 208, 104);
    private static readonly Font PoliceNom = new Font(StringResources.GetString164(), 12.5f);
    private static readonly Font PolicePrix = new Font(StringResources.GetString162(), 10f);
    private static readonly Font PoliceModeles = new Font(StringResources.GetString164(), 9f);
    private static readonly Font PoliceTexte = new Font(StringResources.GetString162(), 9f);

    private bool survol;

    private bool choisie;

    public Abonnement Abonnement {
        get;
    }

    /// <summary>
    /// The property is hidden from the designer and from serialization. The setter repaints only
    /// when the value actually changes.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public bool Choisie {
        get
        {
            return choisie;
        }
        set
        {
            if (choisie != value)
            {
                choisie = value;
                Invalidate();
            }
        }
    }

    public SubscriptionCard(Abonnement abonnement)
    {
        Abonnement = abonnement;
        base.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Palette2.Fond;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// The hover flag is updated before Invalidate so the next paint already sees it; the base call
    /// still raises the usual events.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e)
    {
        survol = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        survol = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        // Clearing with the parent's colour makes the area outside the rounded corners blend with
        // the background. Without a parent, the palette background is used.
        graphics.Clear(base.Parent?.BackColor ?? Palette2.Fond);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float k = this.ScreenDpi / 96f;
        int Px(float valeur) => (int)Math.Round(valeur * k);
        // A selected border is 2 px scaled by DPI, while the normal border stays 1 px at any DPI.
        float epaisseur = (Choisie ? (2f * k) : 1f);
        // The outline is inset by half the pen width plus 0.5 so the stroke stays within the
        // client area. For example, with width 300, k = 1 and a selected card: x = 1.5, w = 296.5,
        // right edge 298, plus half the pen gives 299.
        using (GraphicsPath graphicsPath = ProviderIcons2.CreateRoundedPath(new RectangleF(epaisseur / 2f + 0.5f, epaisseur / 2f + 0.5f, base.Width - epaisseur - 1.5f, base.Height - epaisseur - 1.5f), 10f * k))
        {
            using SolidBrush pinceau = new SolidBrush(survol ? FondSurvol : Fond);
            graphics.FillPath(pinceau, graphicsPath);
            using Pen pen = new Pen(Choisie ? Vert : (survol ? BordSurvol : Bord), epaisseur);
            graphics.DrawPath(pen, graphicsPath);
        }
        int gauche = Px(16f);
        int largeur = base.Width - 2 * gauche;
        // The name row is 26 units narrower than the others to leave room for the badge, which is
        // centred 24 units from the right edge.
        TextRenderer.DrawText(graphics, Abonnement.Nom, PoliceNom, new Rectangle(gauche, Px(13f), largeur - Px(26f), Px(26f)), Color.White, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(graphics, Translator.Translate(Abonnement.Prix), PolicePrix, new Rectangle(gauche, Px(41f), largeur, Px(22f)), Palette2.Texte, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(graphics, Abonnement.Modeles, PoliceModeles, new Rectangle(gauche, Px(70f), largeur, Px(20f)), SetupWizardForm.GetProviderColor(Abonnement.Fournisseur), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // The description is word-wrapped and fills the height left below y = 94, minus a 10-unit
        // bottom margin. Text that does not fit ends with an ellipsis.
        TextRenderer.DrawText(graphics, Translator.Translate(Abonnement.Description), PoliceTexte, new Rectangle(gauche, Px(94f), largeur, base.Height - Px(94f) - Px(10f)), Palette2.TexteDiscret, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        if (Choisie)
        {
            ProviderIcons2.DrawBadge(graphics, new PointF(base.Width - Px(24f), Px(25f)), 10f * k, Color.FromArgb(56, 142, 60));
        }
    }
}
