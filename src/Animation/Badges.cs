using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;
using Resources;

namespace App.Badges;

/// <summary>
/// Une pastille ronde qui montre un nombre ; elle se cache d'elle-même à zéro.
/// </summary>
internal sealed class CountBadge : Control
{
    private int nombre;
    private readonly Font police = new(StringResources.GetString164(), 7.5f, FontStyle.Bold);

    public CountBadge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(22, 18);
        Cursor = Cursors.Hand;
        Visible = false;
    }

    /// <summary>Le nombre affiché. À zéro ou moins, la pastille est cachée.</summary>
    public int Nombre
    {
        get => nombre;
        set
        {
            nombre = value;
            // The badge hides at zero or below, yet a repaint is still requested.
            Visible = value > 0;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // A paint can still arrive at zero if the control is shown from outside; nothing is drawn
        // then.
        if (nombre <= 0)
            return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Above 99 the text becomes "99+", so the pill keeps a bounded width.
        string texte = nombre > 99 ? "99+" : nombre.ToString();
        Size mesure = TextRenderer.MeasureText(e.Graphics, texte, police, Size.Empty, TextFormatFlags.NoPadding);
        // Height is the text height plus 4 and width the text width plus 8, never below the
        // height, both capped one pixel short of the control. Example: at the default 22 by 18
        // with text 7 by 12, height is 16 and width is max(16, 15) = 16, which gives a circle.
        float hauteur = Math.Min(Height - 1, mesure.Height + 4);
        float largeur = Math.Min(Width - 1, Math.Max(hauteur, mesure.Width + 8));
        var zone = new RectangleF((Width - largeur) / 2f, (Height - hauteur) / 2f, largeur, hauteur);
        // A corner radius of half the height makes both ends fully round.
        using (GraphicsPath chemin = ClaudeRunner.ProviderIcons2.CreateRoundedPath(zone, hauteur / 2f))
        using (var fond = new SolidBrush(Palette2.Bleu))
            e.Graphics.FillPath(fond, chemin);
        TextRenderer.DrawText(e.Graphics, texte, police, Rectangle.Round(zone), Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            police.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Un petit bouton peint d'une étoile, plus clair au survol.
/// </summary>
internal sealed class StarBadge : Control
{
    private bool survol;

    public StarBadge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(28, 26);
        Cursor = Cursors.Hand;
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
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The outer radius leaves 4 pixels of margin and never drops below 3. At the default 28 by
        // 26 it is 9.
        float rayon = Math.Max(3f, Math.Min(Width, Height) / 2f - 4f);
        var centre = new PointF(Width / 2f, Height / 2f);
        var points = new PointF[10];
        for (int i = 0; i < points.Length; i++)
        {
            // Ten points alternate between the outer tips and the inner corners, starting at the top.
            double angle = -Math.PI / 2 + i * Math.PI / 5;
            // Inner corners sit at 45 percent of the outer radius.
            float r = i % 2 == 0 ? rayon : rayon * 0.45f;
            points[i] = new PointF(centre.X + (float)(Math.Cos(angle) * r), centre.Y + (float)(Math.Sin(angle) * r));
        }
        using var pinceau = new SolidBrush(survol ? Palette2.Texte : Palette2.TexteDiscret);
        e.Graphics.FillPolygon(pinceau, points);
    }
}
