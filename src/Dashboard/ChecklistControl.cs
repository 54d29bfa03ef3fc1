/*
 * Owner-drawn WinForms control that paints a vertical list of rows, each with a checkbox, a
 * provider logo, a name, a detail or issue line and a priority button on the right. ZoneLigne and
 * ZoneEtoile compute every rectangle from the row index, scaled from 96 DPI. Painting and hit
 * testing in Toucher use the same rectangles, so they stay aligned. Mouse moves record the hovered
 * row and whether the pointer is on its button; a left press remembers the row, and only a release
 * on that same row raises Prioriser or Permettre.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>
/// Liste des déclarations à valider. Deux gestes bien distincts sur une ligne
/// qui n'est pas prioritaire :
///   • clic sur le bouton de droite → elle accède à la tête de la file ;
///   • clic sur le reste            → sa case se coche ou se décoche.
/// </summary>
internal sealed class ChecklistControl : Control
{
    /// <summary>
    /// Souci, when not null, replaces Detail and is drawn in orange. Rang above zero is shown on
    /// the button. Absente fades the logo and name and disables the priority button.
    /// </summary>
    public sealed record Ligne(
        AiProvider Id, string Name, string Detail, bool Priorite, bool Cochee,
        int Rang, bool Travaille, string? Souci, bool Absente = false);

    private static readonly Color FondLigne   = Color.FromArgb(36, 37, 42);
    private static readonly Color Bord        = Color.FromArgb(58, 60, 68);
    private static readonly Color Vert        = Color.FromArgb(95, 208, 104);
    private static readonly Color Or          = Color.FromArgb(245, 190, 70);
    private static readonly Font PoliceNom    = new(StringResources.GetString164(), 11f);
    private static readonly Font PoliceDetail = new(StringResources.GetString162(), 9f);
    private static readonly Font PolicePastille = new(StringResources.GetString164(), 8.25f);
    private static readonly Font PoliceEtoile = new(StringResources.GetString164(), 9f);

    public const int HauteurLigne = 56;
    /// <summary>
    /// Index of the hovered row, -1 when none; survolEtoile, declared at the end of the class, says
    /// whether the pointer is on that row's button.
    /// </summary>
    private int survol = -1;

    /// <summary>Ligne sur laquelle on a appuyé, pour ne déclencher l'action qu'au
    /// relâchement.</summary>
    private int appui = -1;

    /// <summary>Déclaration permise (true) / retirée (false).</summary>
    public event Action<AiProvider, bool>? Permettre;
    /// <summary>
    /// Raised with the row Id when the right-hand button is released on a row that is hoverable and
    /// not absent.
    /// </summary>
    public event Action<AiProvider>? Prioriser;

    /// <summary>
    /// The setter stores the list as given and repaints; changing the list in place does not call
    /// Invalidate, so assign a new list to refresh the display.
    /// </summary>
    private List<Ligne> lignes = new();
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public List<Ligne> Lignes { get => lignes; set { lignes = value; Invalidate(); } }

    public ChecklistControl()
    {
        // OnPaint redraws every row, so double buffering avoids flicker. Row widths depend on
        // Width, so ResizeRedraw repaints on every resize.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Palette2.Fond;
    }

    /// <summary>
    /// Les marges et tailles ci-dessous sont posées en pixels *au* 96 DPI.
    /// L'échelle remet tout en proportion sur tout écran.
    /// </summary>
    private float Echelle(float v) => v * this.ScreenDpi / 96f;

    /// <summary>Hauteur nécessaire pour afficher toutes les lignes.</summary>
    public int HauteurContenu => (int)Math.Ceiling(Echelle(4f) + Lignes.Count * Echelle(64f) + Echelle(4f));

    /// <summary>
    /// Rows follow a 64 px pitch: 56 px of box plus an 8 px gap, after a 4 px top margin, with 20
    /// px side margins. At 96 DPI and Width 400, row 2 starts at y = 132 and is 360 wide.
    /// </summary>
    private RectangleF ZoneLigne(int i) => new(Echelle(20f), Echelle(4f) + i * Echelle(64f), Width - Echelle(40f), Echelle(56f));

    /// <summary>
    /// The button is 118×28, 14 px inside the row's right edge and vertically centred. For row 0 at
    /// 96 DPI and Width 400: left = 380 − 14 − 118 = 248, top = 4 + (56 − 28) / 2 = 18.
    /// </summary>
    private RectangleF ZoneEtoile(int i)
    {
        var ligne = ZoneLigne(i);
        return new RectangleF(ligne.Right - Echelle(14f) - Echelle(118f),
            ligne.Top + (ligne.Height - Echelle(28f)) / 2, Echelle(118f), Echelle(28f));
    }

    /// <summary>
    /// Returns the first row containing the point and whether the point is on its button. Points in
    /// margins or gaps yield (-1, false).
    /// </summary>
    private (int rangée, bool étoile) Toucher(Point point)
    {
        for (var i = 0; i < Lignes.Count; i++)
        {
            if (!ZoneLigne(i).Contains(point)) continue;
            return (i, ZoneEtoile(i).Contains(point));
        }
        return (-1, false);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var (index, sur) = Toucher(e.Location);
        // The hand cursor shows only over a hoverable row, and over the button only if the row is
        // not absent.
        Cursor = index >= 0 && survolable(Lignes[index]) && (!sur || !Lignes[index].Absente)
            ? Cursors.Hand : Cursors.Default;
        // Skips the repaint when neither the row nor the on-button state changed, so moving within
        // the same area does not invalidate.
        if (index == survol && sur == survolEtoile) return;
        survol = index;
        survolEtoile = sur;
        Invalidate();
    }

    /// <summary>Le survol doit aussi s'éteindre quand la souris sort de la
    /// boîte — sans quoi la dernière teinte reste figée.</summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        survol = -1;
        survolEtoile = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A non-left press, or a press outside any row, stores -1, so a later left release cannot
        // match a stale row.
        appui = e.Button == MouseButtons.Left ? Toucher(e.Location).rangée : -1;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var (index, sur) = Toucher(e.Location);
        // Only the row is compared, not the part. A press on the button followed by a release
        // elsewhere on the same row toggles the checkbox, and dragging to another row does
        // nothing.
        if (e.Button != MouseButtons.Left || index < 0 || index != appui) return;
        appui = -1;
        var ligne = Lignes[index];
        // appui has already been cleared here, so an ignored click on a priority row, or on an
        // absent unchecked row, leaves no pending press.
        if (!survolable(ligne)) return;
        // The control never changes the row itself. Permettre receives the inverted Cochee, and
        // the display changes only when a new list is assigned to Lignes.
        if (sur) { if (!ligne.Absente) Prioriser?.Invoke(ligne.Id); }
        else Permettre?.Invoke(ligne.Id, !ligne.Cochee);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (var i = 0; i < Lignes.Count; i++)
        {
            var ligne = Lignes[i];
            var zone = ZoneLigne(i);

            // ── boîte de la déclaration ─────────────────────────────────────
            using (var chemin = ProviderIcons2.CreateRoundedPath(zone, Echelle(10f)))
            using (var fond = new SolidBrush(i == survol && survolable(ligne)
                ? Color.FromArgb(42, 43, 49) : FondLigne))
            using (var bord = new Pen(ligne.Priorite ? Vert : Bord, ligne.Priorite ? Echelle(2f) : 1))
            {
                g.FillPath(fond, chemin);
                g.DrawPath(bord, chemin);
            }

            // ── case de permission, à gauche ────────────────────────────────
            var case_ = new RectangleF(zone.Left + Echelle(16f), zone.Top + (zone.Height - Echelle(18f)) / 2, Echelle(18f), Echelle(18f));
            using (var chemin = ProviderIcons2.CreateRoundedPath(case_, Echelle(4f)))
            using (var fond = new SolidBrush(ligne.Cochee
                ? (ligne.Priorite ? Color.FromArgb(60, 110, 64) : TeinteCochee()) : Color.FromArgb(28, 29, 33)))
            using (var bord = new Pen(ligne.Cochee ? Vert : Color.FromArgb(96, 98, 106)))
            {
                g.FillPath(fond, chemin);
                g.DrawPath(bord, chemin);
            }
            // The checkmark is a three-point polyline placed inside the 18 px box.
            if (ligne.Cochee)
                using (var coche = new Pen(Color.White, Echelle(2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(coche,
                    [
                        new PointF(case_.Left + Echelle(4f), case_.Top + Echelle(9.5f)),
                        new PointF(case_.Left + Echelle(7.5f), case_.Top + Echelle(13f)),
                        new PointF(case_.Left + Echelle(14f), case_.Top + Echelle(5f)),
                    ]);

            // ── logo — estompé quand la déclaration est absente ─────────────
            var logo = SetupWizardForm.GetProviderColor(ligne.Id);
            // Each channel mixes one third of the logo colour with two thirds of the row
            // background. A red channel of 255 becomes (255 + 72) / 3 = 109.
            if (ligne.Absente)
                logo = Color.FromArgb((logo.R + 2 * FondLigne.R) / 3, (logo.G + 2 * FondLigne.G) / 3,
                    (logo.B + 2 * FondLigne.B) / 3);
            ProviderIcons2.DrawIcon(g, ligne.Id, new RectangleF(zone.Left + Echelle(46f), zone.Top + (zone.Height - Echelle(24f)) / 2, Echelle(24f), Echelle(24f)), logo);

            // ── libellé, sur la ligne du haut ───────────────────────────────
            var textX = (int)(zone.Left + Echelle(80f));
            var étoile = ZoneEtoile(i);
            // Text stops 10 px before the button; the name and the sub-line are both clipped to
            // this width.
            var finTexte = (int)étoile.Left - (int)Echelle(10f);
            var largeurNom = TextRenderer.MeasureText(g, ligne.Name, PoliceNom,
                Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
            TextRenderer.DrawText(g, ligne.Name, PoliceNom,
                new Rectangle(textX, (int)(zone.Top + Echelle(7f)), Math.Max(0, finTexte - textX), (int)Echelle(22f)),
                ligne.Absente ? Palette2.Gris : ligne.Cochee ? Color.White : Palette2.Texte,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (ligne.Travaille)
            {
                var marque = Translator.Translate(StringResources.aMZ());
                var largeur = TextRenderer.MeasureText(g, marque, PolicePastille,
                    Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
                var pillule = new RectangleF(textX + largeurNom + Echelle(8f), zone.Top + Echelle(8f), largeur + Echelle(14f), Echelle(19f));
                // The pill sits 8 px after the measured name. If its right edge would pass
                // finTexte, it is left out entirely rather than clipped.
                if (pillule.Right < finTexte)
                {
                    using (var chemin = ProviderIcons2.CreateRoundedPath(pillule, Echelle(9f)))
                    using (var fond = new SolidBrush(Color.FromArgb(40, Vert)))
                    {
                        g.FillPath(fond, chemin);
                        TextRenderer.DrawText(g, marque, PolicePastille, Rectangle.Round(pillule), Vert,
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
            }

            // ── sous-ligne : souci bloquant, sinon détail ───────────────────
            TextRenderer.DrawText(g, ligne.Souci ?? ligne.Detail, PoliceDetail,
                new Rectangle(textX, (int)(zone.Top + Echelle(30f)), Math.Max(0, finTexte - textX), (int)Echelle(20f)),
                ligne.Souci == null ? Palette2.TexteDiscret : Palette2.Orange,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // ── bouton de priorité à droite ──────────────────────────────────
            var priorise = ligne.Priorite;
            // The button's hover highlight applies only to the hovered row, and only when that row
            // is neither priority nor absent.
            var survoleEtoile = i == survol && survolEtoile && !priorise && !ligne.Absente;
            using (var chemin = ProviderIcons2.CreateRoundedPath(étoile, Echelle(14f)))
            using (var fond = new SolidBrush(priorise ? Color.FromArgb(46, Or) : survoleEtoile ? Color.FromArgb(52, 54, 62) : Color.FromArgb(28, 29, 33)))
            using (var bord = new Pen(priorise ? Color.FromArgb(150, Or) : survoleEtoile ? Color.FromArgb(110, 112, 120) : Bord))
            {
                g.FillPath(fond, chemin);
                g.DrawPath(bord, chemin);
            }
            // Choice order: priority first, then hover, then a rank above zero, then the default.
            // Hover and default build their text from the same resources, so hovering changes only
            // the colours. For a rank, the number is appended before translation.
            var texte = priorise ? StringResources.aEq() + Translator.Translate(StringResources.amA())
                : survoleEtoile ? StringResources.aMz() + Translator.Translate(StringResources.amA())
                : ligne.Rang > 0 ? Translator.Translate(StringResources.ama() + ligne.Rang)
                : StringResources.aMz() + Translator.Translate(StringResources.amA());
            TextRenderer.DrawText(g, texte, PoliceEtoile, Rectangle.Round(étoile),
                priorise ? Or : survoleEtoile ? Color.White : ligne.Rang > 0 ? Palette2.Texte : Palette2.TexteDiscret,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>Une ligne réagit au survol et au clic tant qu'elle n'est pas
    /// prioritaire et qu'elle est présente ou déjà cochée.</summary>
    private static bool survolable(Ligne ligne) =>
        ligne is { Priorite: false } && (!ligne.Absente || ligne.Cochee);

    private static Color TeinteCochee() => Color.FromArgb(56, 142, 60);
    /// <summary>
    /// Reset together with survol in OnMouseLeave, so the button highlight does not stay lit after
    /// the pointer leaves the control.
    /// </summary>
    private bool survolEtoile;
}
