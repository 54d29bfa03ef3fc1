/*
 * Paints a clickable square tile: a rounded frame whose fill and border mix the first opaque
 * ancestor's background with Couleur, the Ia provider's icon in the middle, and a dot when
 * Secondaire is set. Each property setter and the hover handlers only invalidate; every draw goes
 * through the static DrawDot, which other code can call on any Graphics.
 */
namespace AiSelection;

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;

/// <summary>
/// Pastille d’IA cliquable : cadre arrondi teinté, icône du
/// fournisseur au centre, point vert quand elle est secondaire.
/// </summary>
internal sealed class ColorIndicator : Control
{
    private bool survol;
    private AiProvider ia;
    private bool secondaire;

    /// <summary>
    /// Hidden keeps the designer from writing this value into generated code. Like Couleur and
    /// Secondaire, the setter repaints only when the value actually changes.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public AiProvider Ia
    {
        get => ia;
        set
        {
            if (ia == value) return;
            ia = value;
            Invalidate();
        }
    }

        /// <summary>
        /// The Claude color is only the initial value; Couleur changes it independently of Ia.
        /// </summary>
        private Color couleur = BenchmarkData.ProviderColor(AiProvider.Claude);

    public ColorIndicator()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor, true);
        // WinForms accepts a Transparent BackColor only because SupportsTransparentBackColor was
        // enabled just above, so these two steps must stay in this order.
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(ZoomState.ScaleValue(32), ZoomState.ScaleValue(32));
        Margin = Padding.Empty;
        AccessibleRole = AccessibleRole.PushButton;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Couleur
    {
        get => couleur;
        set
        {
            if (couleur == value) return;
            couleur = value;
            Invalidate();
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Secondaire
    {
        get => secondaire;
        set
        {
            if (secondaire == value) return;
            secondaire = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Walks up the parents and returns the first fully opaque BackColor, or Palette2.Fond if there
    /// is none. Blend ignores alpha, so a transparent parent's color would give a wrong backdrop
    /// for the tint.
    /// </summary>
    private Color ParentBackColor()
    {
        for (Control p = Parent; p != null; p = p.Parent)
            if (p.BackColor.A == 255) return p.BackColor;
        return Palette2.Fond;
    }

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
        Color fond = ParentBackColor();
        try
        {
            // Secondaire is passed as DrawDot's actif flag. A drawing error of either caught kind
            // leaves this pass unpainted instead of propagating.
            DrawDot(e.Graphics,
                               new RectangleF(0, 0, Width, Height),
                               ia, couleur, secondaire, fond, survol);
        }
        catch (Exception ex) when (ex is ArgumentException
                                       or OutOfMemoryException)
        {
        }
    }

        /// <summary>
        /// Mixes each channel linearly and truncates to int: part 0 gives depart and part 1 gives
        /// arrivee. Alpha is dropped, so the result is opaque. Example: depart (30,30,30), arrivee
        /// (200,100,0) and part 0.12 give (50,38,26).
        /// </summary>
        private static Color Blend(Color depart, Color arrivee, float part) =>
        Color.FromArgb((int)(depart.R + (arrivee.R - depart.R) * part),
                       (int)(depart.G + (arrivee.G - depart.G) * part),
                       (int)(depart.B + (arrivee.B - depart.B) * part));

        public static void DrawDot(Graphics graphics, RectangleF zone,
        AiProvider fournisseur, Color teinte, bool actif,
        Color couleurFond, bool enSurvol = false)
    {
        SmoothingMode f = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        // The tile is a square of the smaller side, centred in zone. The half-pixel shift and
        // one-pixel shrink keep the stroke inside it. Example: a 40×32 zone gives rr 32, mg (4.5,
        // 0.5, 31, 31) and a corner radius of 8.96.
        float rr = Math.Min(zone.Width, zone.Height);

        RectangleF mg = new(
            zone.X + (zone.Width - rr) / 2F + 0.5F,
            zone.Y + (zone.Height - rr) / 2F + 0.5F,
            rr - 1F, rr - 1F);
        using (GraphicsPath p = EffortDialog.RoundedPath(mg, rr * 0.28F))
        {
                        using (SolidBrush fond = new(Blend(couleurFond, teinte, enSurvol ? 0.24F : 0.12F)))
                graphics.FillPath(fond, p);
                        using (Pen pen = new(Blend(couleurFond, teinte, enSurvol ? 0.85F : 0.42F),
                                 Math.Max(1, rr / 32F)))
                graphics.DrawPath(pen, p);
        }

                Color gl = enSurvol ? Blend(teinte, Color.White, 0.18F) : teinte;
        float mi = rr * 0.56F;
        ProviderIcons2.DrawIcon(graphics, fournisseur, new RectangleF(
            mg.X + (mg.Width - mi) / 2F,
            mg.Y + (mg.Height - mi) / 2F,
            mi, mi), gl);

                // Antialiasing is set again after the icon call, so the dot is smoothed whatever
                // mode that call leaves. The caller's mode, saved at the start, is restored at the
                // end.
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (actif)
        {
            // The dot's radius grows with the tile but never goes below 2.5, and the dot sits
            // 0.06×rr in from the top-right corner. A background-colored disc 1.5 wider is painted
            // first to part it from the border. For rr 32: radius 3.84, centre (29.74, 6.26).
            float rp = Math.Max(2.5F, rr * 0.12F);
            float cx = mg.Right - rp - rr * 0.06F;
            float cy = mg.Top + rp + rr * 0.06F;
            using (SolidBrush anneau = new(couleurFond))
                graphics.FillEllipse(anneau,
                    cx - rp - 1.5F, cy - rp - 1.5F,
                    (rp + 1.5F) * 2, (rp + 1.5F) * 2);
            using (SolidBrush active = new(Color.FromArgb(95, 208, 104)))
                graphics.FillEllipse(active,
                    cx - rp, cy - rp, rp * 2, rp * 2);
        }
        graphics.SmoothingMode = f;
    }
}
