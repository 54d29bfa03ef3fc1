/*
 * Custom-drawn button with rounded corners. Mouse events set the hover and press flags. A hover
 * change moves a brightness value, eclat, between 0 and 1, either at once or step by step through
 * one static timer shared by every instance. OnPaint turns those flags and eclat into fill and
 * border colours. GetPreferredSize caches its measurements until any setting that affects size
 * changes.
 */
using System.ComponentModel;
using ClaudeRunner;
using Resources;

namespace App.Planning;

/// <summary>
/// Bouton du logiciel : surligne au survol, s'enfonce à l'appui, bord discret.
/// </summary>
sealed class RoundedButton : Button
{
    /// <summary>
    /// With UserPaint and AllPaintingInWmPaint, OnPaint draws the whole control, double-buffered.
    /// ResizeRedraw is needed because the corner radius depends on the size.
    /// </summary>
    public RoundedButton() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

    private bool survol;
    private bool appui;

    protected override void OnMouseEnter(EventArgs aa)
    {
        survol = true;
        StartHoverFade();
        base.OnMouseEnter(aa);
    }

    protected override void OnMouseLeave(EventArgs aa)
    {
        // Leaving also clears the press, so dragging off and releasing elsewhere doesn't leave the
        // button drawn pressed.
        survol = appui = false;
        StartHoverFade();
        base.OnMouseLeave(aa);
    }

    protected override void OnMouseDown(MouseEventArgs aa)
    {
        if (aa.Button == MouseButtons.Left)
        {
            appui = true;
        }

        Invalidate();
        base.OnMouseDown(aa);
    }

    protected override void OnMouseUp(MouseEventArgs aa) { appui = false; Invalidate(); base.OnMouseUp(aa); }

    private float eclat;

    /// <summary>
    /// Passage progressif du fond au surlignage, ou immédiat quand l'animation est coupée.
    /// </summary>
    private void StartHoverFade()
    {
        // With animation off, eclat jumps straight to its end value.
        if (!EffectCatalog.IsAnimationAllowed(StringResources.HoverAnimationKey()))
        {
            eclat = survol ? 1 : 0;
            Invalidate();
            return;
        }

        // The set is shared by all buttons and ignores duplicates. Starting a timer that is
        // already running changes nothing.
        enFondu.Add(this);
        fondu.Start();
    }

    private static readonly HashSet<RoundedButton> enFondu = [];

    private static readonly System.Windows.Forms.Timer fondu = CreateFadeTimer();

    private static System.Windows.Forms.Timer CreateFadeTimer()
    {
        System.Windows.Forms.Timer minuterie = new() { Interval = 15 };
        minuterie.Tick += (ab, ac) =>
        {
            // The loop walks a copy because finished buttons are removed during it.
            foreach (RoundedButton ad in enFondu.ToList())
            {
                float ae = ad.survol ? 1f : 0f;
                // Each tick moves eclat 0.11 toward its target. Starting from 0, after about 8 or
                // 9 ticks the gap falls under 0.12 and the value snaps to 1. The threshold is
                // larger than the step, so it can't overshoot and swing back and forth.
                ad.eclat += Math.Sign(ae - ad.eclat) * 0.11f;
                if (Math.Abs(ae - ad.eclat) < 0.12f || ad.IsDisposed)
                {
                    ad.eclat = ae;
                    enFondu.Remove(ad);
                }

                if (!ad.IsDisposed)
                {
                    ad.Invalidate();
                }
            }

            // The timer stops once no button is fading.
            if (enFondu.Count == 0)
            {
                minuterie.Stop();
            }
        };
        return minuterie;
    }

    /// <summary>Mélange deux couleurs selon la proportion donnée.</summary>
    private static Color Blend(Color aa, Color ab, float ac) => Color.FromArgb((int)(aa.R + ((ab.R - aa.R) * ac)), (int)(aa.G + ((ab.G - aa.G) * ac)), (int)(aa.B + ((ab.B - aa.B) * ac)));

    protected override void OnPaint(PaintEventArgs aa)
    {
        Graphics ab = aa.Graphics;
        if (!BackdropPainter.PaintIfDecorated(ab, this))
        {
            // The parent colour is only used when it is fully opaque; otherwise Fond is used.
            ab.Clear(Parent?.BackColor is { A: 255 } ? Parent.BackColor : Palette2.Fond);
        }

        ab.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // For example, FondBloc (44) at full hover becomes 44 + 211 × 0.1, which is about 65 on
        // each channel.
        Color ac = !Enabled ? Blend(BackColor, Palette2.Fond, 0.5f) : appui ? Blend(BackColor, Color.Black, 0.2f) : Blend(BackColor, Color.White, 0.1f * eclat);
        // With no border width set, the border takes the fill colour.
        Color ad = FlatAppearance.BorderSize == 0 ? ac : Enabled ? Blend(FlatAppearance.BorderColor, Color.White, 0.25f * eclat) : FlatAppearance.BorderColor;
        // The half-pixel offset puts the 1-pixel pen on pixel centres, so the outline stays sharp
        // and inside the control.
        RectangleF ae = new(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // The corner diameter is at most 16 and never more than the shorter side. Below 1 pixel
        // nothing is drawn.
        float af = Math.Min(Math.Min(ae.Height, ae.Width), 16);
        if (af < 1)
        {
            return;
        }

        using (System.Drawing.Drawing2D.GraphicsPath al = new())
        {
            al.AddArc(ae.X, ae.Y, af, af, 180, 90);
            al.AddArc(ae.Right - af, ae.Y, af, af, 270, 90);
            al.AddArc(ae.Right - af, ae.Bottom - af, af, af, 0, 90);
            al.AddArc(ae.X, ae.Bottom - af, af, af, 90, 90);
            al.CloseFigure();
            using (System.Drawing.SolidBrush am = new(ac))
            {
                ab.FillPath(am, al);
                using System.Drawing.Pen an = new(ad);
                ab.DrawPath(an, al);
            }
        }

        // En retrait des bords arrondis, pour que le texte ne touche pas la courbe.
        Rectangle ag = new(Padding.Left + 2, Padding.Top, Width - Padding.Horizontal - 4, Height - Padding.Vertical);
        TextFormatFlags ah = TextAlign switch
        {
            ContentAlignment.TopLeft or ContentAlignment.MiddleLeft or ContentAlignment.BottomLeft => TextFormatFlags.Left,
            ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight => TextFormatFlags.Right,
            _ => TextFormatFlags.HorizontalCenter
        };

        // Devoile draws a single line at the default left alignment, without ellipsis and ignoring
        // TextAlign.
        if (Devoile)
        {
            TextRenderer.DrawText(ab, Text, Font, ag, Enabled ? ForeColor : Palette2.TexteDiscret, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
        else
        {
            // AutoSize keeps the text on one line; otherwise it wraps, and overflow ends in an
            // ellipsis.
            TextRenderer.DrawText(ab, Text, Font, ag, Enabled ? ForeColor : Palette2.TexteDiscret,
                ah | TextFormatFlags.VerticalCenter | (AutoSize ? TextFormatFlags.SingleLine : TextFormatFlags.WordBreak) | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// This holds the last settings fingerprint that the cached sizes belong to.
    /// </summary>
    private object? empreinte;

    /// <summary>
    /// This maps each proposed size to the size that was computed for it.
    /// </summary>
    private readonly Dictionary<Size, Size> tailles = [];

    private bool devoile;
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Devoile
    {
        get => devoile;
        set
        {
            if (devoile != value)
            {
                devoile = value;
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Mesure du texte mise en cache tant que les réglages qui l'influencent ne changent pas : la
    /// mise en page redemande souvent la taille préférée d'un bouton dont rien n'a bougé.
    /// </summary>
    public override Size GetPreferredSize(Size aa)
    {
        // Changing any item in this tuple makes the cached sizes stale.
        var ab = (Text, Font, Padding, AutoSize, AutoSizeMode, FlatStyle, FlatAppearance.BorderSize, (Image, TextAlign, ImageAlign, TextImageRelation, MinimumSize, MaximumSize, (this.ScreenDpi, UseCompatibleTextRendering, AutoEllipsis)));
        if (!ab.Equals(empreinte))
        {
            tailles.Clear();
            empreinte = ab; // réglage modifié : les mesures d'avant ne valent plus
        }
        else if (tailles.TryGetValue(aa, out Size ac))
        {
            return ac;
        }

        Size ad = base.GetPreferredSize(aa);
        if (AutoSize)
        {
            Size ae = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // The width only ever grows: the text width plus padding plus 14 pixels. The height
            // stays as the base class gives it.
            ad = new Size(Math.Max(ad.Width, ae.Width + Padding.Horizontal + 14), ad.Height);
        }

        // The cache is emptied once it holds 32 entries.
        if (tailles.Count >= 32)
        {
            tailles.Clear(); // aucune clé n'est jamais écartée : on n'accumule pas les oubliées
        }

        tailles[aa] = ad;
        return ad;
    }
}
