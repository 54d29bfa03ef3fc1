/*
 * Draws small rounded text badges and a green status label that can show one after its text.
 * DrawBadge measures the text, builds a pill-shaped rectangle centred vertically on the given y,
 * and draws nothing, returning 0, when the pill would pass the allowed width. StatusLabel paints
 * its text, then places a badge just after the measured end of that text when its flag is set.
 * Both read their sizes through ZoomState.ScaleValue.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using ClaudeRunner;
using IdeaBoard2;
using AiSelection;
using App.Planning;
using Domain;
using Resources;

namespace Animation;

internal static class BadgeRenderer
{
    /// <summary>
    /// NoPadding makes the measured width match the glyphs alone, and NoPrefix keeps '&amp;'
    /// literal instead of turning it into a mnemonic underline.
    /// </summary>
    private const TextFormatFlags Fw = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;

    public static readonly Color Vert = Color.FromArgb(95, 208, 104);

    /// <summary>
    /// This is rebuilt on each read as Palette2.Bleu at alpha 60, a translucent fill.
    /// </summary>
    public static Color FondMaj => Color.FromArgb(60, Palette2.Bleu);

    /// <summary>
    /// Dessine une pastille aux coordonnées demandées et retourne sa largeur, 0 si la largeur
    /// disponible est insuffisante.
    /// </summary>
    public static float DrawBadge(Graphics aa, Font ab, string ac, float ad, float ae, Color af, Color ag, float ah)
    {
        // The 12 scaled units added on the next line become the horizontal margin, split evenly by
        // the centred draw.
        Size ai = TextRenderer.MeasureText(aa, ac, ab, Size.Empty, Fw);
        // For example, with text width 40 at unit scale, the rectangle is x=ad, y=ae-8.5, width
        // 52, height 17, so it is centred on ae.
        RectangleF aj = new RectangleF(ad, ae - ZoomState.ScaleValue(17) / 2f, ai.Width + ZoomState.ScaleValue(12), ZoomState.ScaleValue(17));
        // ah is the width available from ad. With ah=50 and a width of 52, this returns 0 and
        // nothing is drawn, so callers can test the result against 0.
        if (aj.Right > ad + ah)
        {
            return 0;
        }
        // The smoothing mode stays set on the caller's Graphics after this returns.
        aa.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath ak = ProviderIcons2.CreateRoundedPath(aj, ZoomState.ScaleValue(8));
        using SolidBrush al = new SolidBrush(af);
        aa.FillPath(al, ak);
        TextRenderer.DrawText(aa, ac, ab, Rectangle.Round(aj), ag, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        // The badge width is returned so callers can move their x position past it.
        return aj.Width;
    }
}

/// <summary>Libellé d'état, suivi de la pastille MaJ lorsque <see cref="MiseAJour"/> est vrai.</summary>
internal sealed class StatusLabel : Control
{
    private const TextFormatFlags Fw = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;

    private bool miseAJour;
    private readonly Font police = new Font(StringResources.GetString164(), 10f);
    private readonly Font policePastille = new Font(StringResources.GetString164(), 7f);

    public StatusLabel()
    {
        // ResizeRedraw repaints on every resize, so the vertical centring follows the height.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Text = Translator.Translate(StringResources.GetString793());
        TabStop = false;
        Disposed += OnDisposed;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool MiseAJour
    {
        get => miseAJour;
        set
        {
            // Setting the same value returns early and skips a repaint.
            if (miseAJour == value)
            {
                return;
            }
            miseAJour = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs aa)
    {
        try
        {
            Graphics ab = aa.Graphics;
            ab.Clear(BackColor);
            // The text is measured with the same font and flags as the draw below, so that the
            // badge starts where the text ends.
            int ac = TextRenderer.MeasureText(ab, Text, police, Size.Empty, Fw).Width;
            TextRenderer.DrawText(ab, Text, police, new Rectangle(0, 0, Width, Height), BadgeRenderer.Vert, Fw | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (miseAJour)
            {
                int ad = ac + ZoomState.ScaleValue(10);
                // The width left after the gap is the badge's limit. If the badge does not fit,
                // DrawBadge draws nothing, and its result is not used here.
                BadgeRenderer.DrawBadge(ab, policePastille, Translator.Translate(StringResources.GetString794()), ad, Height / 2f, BadgeRenderer.FondMaj, Color.White, Width - ad);
            }
        }
        catch (Exception ae) when (ae is ArgumentException or ExternalException)
        {
        }
    }

    /// <summary>
    /// The two fonts are created per instance, so they are released here when the control is
    /// disposed.
    /// </summary>
    private void OnDisposed(object? aa, EventArgs ab)
    {
        police.Dispose();
        policePastille.Dispose();
    }
}
