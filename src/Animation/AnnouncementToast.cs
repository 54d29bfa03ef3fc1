/*
 * Draws a rounded, DPI-scaled announcement banner for one benchmark report, with a title row, a
 * link, a close glyph and a short summary of the report's lines. StartFade runs a timer that moves
 * a 0-to-1 fraction toward 1 over 0.6 seconds, and every colour is blended from the background by
 * that fraction. OnPaint lays out the link and close rectangles, and the mouse handlers hit-test
 * against them. Clicks raise VoirDemande and Ferme.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Animation;

// Bandeau d’appel — fondu léger, clic seulement si l’on
// survole le lien ou la fermeture - jamais le texte.
internal sealed class AnnouncementToast : Control
{
    private static readonly Color VertClair = Color.FromArgb(95, 208, 104);
    private static readonly Color Bord = Color.FromArgb(48, 50, 56);

    private static readonly Font PoliceTitre =
        new(StringResources.GetString164(), 9.75f);
    private static readonly Font PoliceTexte =
        new(StringResources.GetString162(), 9.25f);
    private static readonly Font PoliceLien =
        new(StringResources.GetString162(), 9.25f);
    private static readonly Font PoliceLienSurvol =
        new(StringResources.GetString162(), 9.25f, FontStyle.Underline);

    /// <summary>
    /// Used for the summary block, which wraps across lines inside the width it is given.
    /// </summary>
    private const TextFormatFlags Bloc =
        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix
        | TextFormatFlags.NoPadding;

    /// <summary>
    /// Used for one-line cells: text that is too long is cut with an ellipsis instead of wrapping.
    /// </summary>
    private const TextFormatFlags Ligne =
        TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
        | TextFormatFlags.NoPadding;

    public event Action? Ferme;
    public event Action? VoirDemande;

    /// <summary>
    /// Ticks every 40 ms, so a full 0.6 s fade gives about 15 repaints.
    /// </summary>
    private readonly System.Windows.Forms.Timer fondu = new() { Interval = 40 };
    private DateTime debut;
    /// <summary>
    /// Fade fraction, from 0 (invisible) to 1 (fully shown). It starts at 1, so a toast whose fade
    /// is never started, or is refused by the module check, draws at full colour straight away.
    /// </summary>
    private float part = 1f;

    private Rectangle zoneVoir, zoneFermer;
    /// <summary>
    /// Hover state: 0 is nothing, 1 is the link and 2 is the close zone. The values match the
    /// checks in OnPaint and OnMouseMove.
    /// </summary>
    private int survol;

    [DesignerSerializationVisibility(
        DesignerSerializationVisibility.Hidden)]
    public AiBenchmarkSync.BenchmarkReport Annonce { get; }

    public AnnouncementToast(AiBenchmarkSync.BenchmarkReport annonce)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
        Annonce = annonce;
        BackColor = Palette2.Barre;
        fondu.Tick += AvancerFondu;
    }

    public void StartFade()
    {
        if (!ModuleRegistry.IsModuleAllowed(StringResources.GetAnnouncementModuleKey()))
        {
            return;
        }
        // Reset to 0 before the timer starts, so the first tick after 40 ms paints at about 0.07
        // of full colour.
        part = 0f;
        debut = DateTime.Now;
        fondu.Start();
    }

    private void AvancerFondu(object? sender, EventArgs e)
    {
        // Works from elapsed wall-clock time, not a tick count, so late ticks do not slow the
        // fade. At 0.3 s the fraction is 0.5, and anything past 0.6 s is capped at 1.
        part = (float)Math.Min(1d, (DateTime.Now - debut).TotalSeconds / 0.6);
        if (part >= 1f)
        {
            fondu.Stop();
        }
        Invalidate();
    }

    /// <summary>
    /// Scales a 96-DPI design value to the screen; at 144 DPI, 16 becomes 24.
    /// </summary>
    private float Echelle(float valeur) => valeur * this.ScreenDpi / 96f;

    public string Titre => StringResources.GetTitlePrefix()
        + Translator.Translate(StringResources.GetTitleKey())
        + StringResources.GetString314()
        + Annonce.Date.ToString(
            StringResources.GetDateFormat(), Translator.Culture);

    // Aperçu des quatre premières lignes ; le reste n’est que
    // compté.
    public string Resume
    {
        get
        {
            // Keeps at most four lines and counts the rest. With six lines, four are kept and
            // reste is 2, which picks the plural suffix in the extra line.
            var lignes = Annonce.Lignes.Take(4).ToList();
            int reste = Annonce.Lignes.Count - lignes.Count;
            if (reste > 0)
            {
                lignes.Add(Translator.Anglais
                    ? $"{StringResources.GetEnglishMorePrefix()}{reste}{StringResources.GetEnglishMoreMiddle()}{(reste > 1 ? StringResources.GetPluralSuffix() : StringResources.GetString138())}"
                    : $"{StringResources.GetFrenchMorePrefix()}{reste}{StringResources.GetFrenchMoreMiddle()}{(reste > 1 ? StringResources.GetPluralSuffix() : StringResources.GetString138())}{StringResources.GetFrenchMoreTail()}{(reste > 1 ? StringResources.GetPluralSuffix() : StringResources.GetString138())}");
            }
            string joint = string.Join(StringResources.GetString314(), lignes);
            // Capitalises only the first character, using the translator's culture, then adds a
            // closing suffix. An empty report gives the fallback string instead of indexing an
            // empty string.
            return joint.Length > 0
                ? char.ToUpper(joint[0], Translator.Culture) + joint[1..] + StringResources.GetString232()
                : StringResources.GetString138();
        }
    }

    private static string Voir => Translator.Translate(StringResources.GetSeeLinkKey());

    private int Marge => (int)Echelle(16);

    /// <summary>
    /// Mirrors the vertical layout in OnPaint: top offset 12, title row 20, gap 5, wrapped summary
    /// height, bottom 12. The text width never goes below 40 px, so the measurement cannot be done
    /// against a zero or negative width.
    /// </summary>
    public int MeasureHeight(int largeur)
    {
        var reste = TextRenderer.MeasureText(
            Resume, PoliceTexte,
            new Size(Math.Max(40, largeur - 2 * Marge), 0),
            Bloc);
        return (int)Echelle(12) + (int)Echelle(20) + (int)Echelle(5)
            + reste.Height + (int)Echelle(12);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Skips tiny sizes, where a rounded path with a 10 px radius would not fit.
        if (Width < 4 || Height < 4)
        {
            return;
        }
        using var path = ProviderIcons2.CreateRoundedPath(
            new RectangleF(0, 0, Width, Height), Echelle(10));
        // Clips the control to the rounded shape, so the corners outside the path are neither
        // painted nor clickable.
        Region = new Region(path);
    }

    /// <summary>
    /// Linear blend between two colours with alpha dropped. At t = 0.5, blending from (0,0,0) to
    /// VertClair gives (47,104,52), because the int casts truncate.
    /// </summary>
    private static Color Melange(Color de, Color vers, float t) =>
        Color.FromArgb(
            (int)(de.R + (vers.R - de.R) * t),
            (int)(de.G + (vers.G - de.G) * t),
            (int)(de.B + (vers.B - de.B) * t));

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The border is inset by half a pixel, so the 1-pixel pen falls on whole pixels inside
            // the clipped region.
            using (var path = ProviderIcons2.CreateRoundedPath(
                new RectangleF(
                    0.5f, 0.5f, Width - 1.5f, Height - 1.5f),
                Echelle(10)))
            using (var pen = new Pen(Melange(BackColor, Bord, part)))
            {
                g.DrawPath(pen, path);
            }
            int haut = (int)Echelle(12);
            int hauteurLigne = (int)Echelle(20);
            int largeurFermer = (int)Echelle(26);
            // The layout runs from right to left: the close zone sits half a margin from the right
            // edge, and the link sits 10 px to its left.
            zoneFermer = new Rectangle(
                Width - Marge / 2 - largeurFermer,
                haut - (int)Echelle(3), largeurFermer, hauteurLigne + (int)Echelle(6));
            Size taille = TextRenderer.MeasureText(
                g, Voir, PoliceLien, Size.Empty,
                TextFormatFlags.NoPadding
                | TextFormatFlags.NoPrefix);
            int largeurVoir = taille.Width;
            // These rectangles are kept for hit-testing. Until the first paint they are empty, so
            // hovers and clicks do nothing.
            zoneVoir = new Rectangle(
                zoneFermer.Left - (int)Echelle(10) - largeurVoir,
                haut, largeurVoir, hauteurLigne);
            // The title takes whatever width is left of the link, minus a 12 px gap, and is
            // clamped at 0 so a narrow toast gets no negative width.
            TextRenderer.DrawText(
                g, Titre, PoliceTitre,
                new Rectangle(
                    Marge, haut,
                    Math.Max(
                        0, zoneVoir.Left - Marge - (int)Echelle(12)),
                    hauteurLigne),
                Melange(BackColor, VertClair, part), Ligne);
            TextRenderer.DrawText(
                g, Voir,
                survol == 1 ? PoliceLienSurvol : PoliceLien,
                zoneVoir,
                Melange(BackColor,
                    survol == 1 ? Color.White : VertClair, part),
                Ligne);
            TextRenderer.DrawText(
                g, StringResources.GetString250(), PoliceLien, zoneFermer,
                Melange(BackColor,
                    survol == 2 ? Color.White : Palette2.TexteDiscret,
                    part),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix);
            // The summary starts below the title row plus the same 5 px gap that MeasureHeight
            // counts.
            int yTexte = haut + hauteurLigne + (int)Echelle(5);
            TextRenderer.DrawText(
                g, Resume, PoliceTexte,
                new Rectangle(
                    Marge, yTexte,
                    Width - 2 * Marge,
                    Math.Max(0, Height - yTexte - (int)Echelle(8))),
                Melange(BackColor, Palette2.Texte, part), Bloc);
        }
        catch (Exception err) when (err is ArgumentException
            or InvalidOperationException)
        {
            // Erreur de rendu GDI+ : on la signale sans la
            // propager.
            ErrorReporter.Report(err, false);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Link takes precedence if the zones ever overlap; repaints only when the hover state
        // changes.
        int zone = zoneVoir.Contains(e.Location) ? 1
            : zoneFermer.Contains(e.Location) ? 2 : 0;
        Cursor = zone == 0 ? Cursors.Default : Cursors.Hand;
        if (zone != survol)
        {
            survol = zone;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Clears the hover highlight when the pointer leaves, since no further move events arrive.
        if (survol != 0)
        {
            survol = 0;
            Invalidate();
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        // Le lien sert aussi de fermeture.
        if (zoneVoir.Contains(e.Location))
        {
            VoirDemande?.Invoke();
        }
        // VoirDemande is raised before Ferme, so its handlers run while the toast is still open;
        // the close zone raises only Ferme.
        if (zoneVoir.Contains(e.Location)
            || zoneFermer.Contains(e.Location))
        {
            Ferme?.Invoke();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the timer stops further ticks from invalidating a disposed control.
            fondu.Dispose();
        }
        base.Dispose(disposing);
    }
}
