/*
 * Draws a two-segment pill that shows the shared QuotaService.Reuni state: the right segment is
 * lit when it is true, the left when false. Clicking a segment sets that state through
 * QuotaService.SetReunified, repaints and raises Change. Calculer sizes both segments from their
 * translated label widths, scaled for DPI, and sizes the control to fit. Painting reads
 * QuotaService.Reuni each time, so the only state the control keeps is which segment is hovered.
 */
using System.Drawing.Drawing2D;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace AiSelection;

/// <summary>
/// Le commutateur à deux positions de la rangée de boutons, avec du texte plutôt que des icônes.
///
/// Ce sont deux interrupteurs exclusifs qui changent un état général de l'application - pas deux
/// commandes - et l'état (<see cref="QuotaService.Reuni"/>) doit se voir d'un coup d'œil.
/// </summary>
internal sealed class SegmentedToggle : Control
{
    public event Action? Change;

    private readonly Font police = new(StringResources.GetString162(), 8.5f);
    private Rectangle gauche, droite;
    /// <summary>
    /// -1 means no segment is hovered, 0 the left one, 1 the right one.
    /// </summary>
    private int survol = -1;

    public SegmentedToggle()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        // The size is computed once here and again when the handle exists and when the DPI
        // changes, since this.ScreenDpi can differ once the control is parented.
        Calculer();
    }

    /// <summary>
    /// Scales a 96-DPI length by ScreenDpi/96 and rounds; at 144, Echelle(10) gives 15.
    /// </summary>
    private int Echelle(int valeur)
    {
        return (int)System.Math.Round((double)(valeur * this.ScreenDpi / 96f));
    }

    /// <summary>
    /// Each segment is its label width plus a scaled 10-pixel margin on both sides. Both sit 2
    /// scaled pixels from the top-left, the right one starting at the left one's right edge, and
    /// the control adds 2 pixels on the right and 4 in height.
    /// </summary>
    private void Calculer()
    {
        int marge = Echelle(10);
        int largeurGauche = System.Windows.Forms.TextRenderer.MeasureText(Translator.Translate(StringResources.GetString7636()), police, System.Drawing.Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + 2 * marge;
        int largeurDroite = System.Windows.Forms.TextRenderer.MeasureText(Translator.Translate(StringResources.GetString7637()), police, System.Drawing.Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + 2 * marge;
        int hauteur = Fonts.LineHeight(police) + Echelle(6);
        gauche = new Rectangle(Echelle(2), Echelle(2), largeurGauche, hauteur);
        droite = new Rectangle(gauche.Right, Echelle(2), largeurDroite, hauteur);
        base.Size = new Size(droite.Right + Echelle(2), hauteur + Echelle(4));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Calculer();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        Calculer();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        try
        {
            Graphics graphics = e.Graphics;
            // Clearing with the parent's colour makes the corners outside the rounded pill match
            // what is behind the control.
            graphics.Clear(base.Parent?.BackColor ?? Palette2.Fond);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF rect = new RectangleF(0.5f, 0.5f, base.Width - 1.5f, base.Height - 1.5f);
            using (SolidBrush solidBrush = new SolidBrush(Color.FromArgb(24, 24, 26)))
            using (GraphicsPath path = PathHelper.CreateRoundedRect(rect, rect.Height / 2f))
                graphics.FillPath(solidBrush, path);

            bool reuni = QuotaService.Reuni;
            for (int index = 0; index < 2; index++)
            {
                Rectangle zone = index == 0 ? gauche : droite;
                // Segment 1 is active when reuni is true and segment 0 when it is false, so
                // exactly one is lit.
                bool actif = (index == 1) == reuni;
                // A hovered inactive segment gets a faint translucent white fill instead of the
                // selection colour.
                if (actif || (survol == index))
                {
                    using (SolidBrush solidBrush2 = new SolidBrush(actif ? Palette2.Selection : Color.FromArgb(40, 255, 255, 255)))
                    using (GraphicsPath path2 = PathHelper.CreateRoundedRect(new RectangleF(zone.X, zone.Y, zone.Width - 0.5f, zone.Height - 0.5f), zone.Height / 2f))
                        graphics.FillPath(solidBrush2, path2);
                }
                System.Windows.Forms.TextRenderer.DrawText(graphics, Translator.Translate((index == 0) ? StringResources.GetString7636() : StringResources.GetString7637()), police, zone, actif ? Palette2.Texte : Palette2.TexteDiscret, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
        }
        catch (Exception ex) when (ex is System.ArgumentException || ex is System.InvalidOperationException || ex is System.Runtime.InteropServices.ExternalException)
        {
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int num = gauche.Contains(e.Location) ? 0 : (droite.Contains(e.Location) ? 1 : (-1));
        // Repainting only when the hovered segment changes avoids a redraw on every mouse move.
        if (num == survol)
            return;

        survol = num;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        survol = -1;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only a left-button release inside a segment acts; releases elsewhere change nothing and
        // raise no event.
        if (e.Button != MouseButtons.Left)
            return;

        // Clicking the already lit segment still calls SetReunified and raises Change.
        if (gauche.Contains(e.Location))
            QuotaService.SetReunified(false);
        else if (droite.Contains(e.Location))
            QuotaService.SetReunified(true);
        else
            return;

        Invalidate();
        Change?.Invoke();
    }

    protected override void Dispose(bool disposing)
    {
        // The font is created by this control, so it is disposed here with it.
        if (disposing)
            police.Dispose();

        base.Dispose(disposing);
    }
}
