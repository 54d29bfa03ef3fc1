/*
 * Draws a clickable rounded frame that holds a project instruction text, preceded by a state badge
 * drawn through BadgeRenderer.DrawBadge. The text and flag setters compare against the stored
 * value and repaint only on a change. Mouse enter and leave toggle a hover flag that changes the
 * border colour. OnPaint lays out from left to right: the frame, then the badge, then the wrapped
 * text in whatever width the badge leaves.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ClaudeRunner;
using IdeaBoard2;
using AiSelection;
using App.Planning;
using Domain;
using Resources;

namespace Animation;

/// <summary>Consigne du projet dans un cadre arrondi, précédée d'une pastille d'état (MaJ ou non).</summary>
internal sealed class InstructionButton : Control
{
    private const TextFormatFlags Fw = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;

    /// <summary>
    /// This field starts from the same resource string that the setter uses in place of null.
    /// </summary>
    private string consigne = StringResources.GetString138();
    private bool miseAJour;
    private bool survol;
    private readonly Font police = new Font(StringResources.GetString162(), 10f);
    private readonly Font policePastille = new Font(StringResources.GetString164(), 7f);

    public InstructionButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        TabStop = false;
        // The control starts hidden, so its owner has to show it.
        Visible = false;
        Disposed += OnDisposed;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Consigne
    {
        get => consigne;
        set
        {
            // Null becomes the default, the resource pattern is replaced, and the result is
            // trimmed. The comparison below uses this normalised value, so input that differs only
            // in replaced parts or edge spaces causes no repaint.
            string aa = Regex.Replace(value ?? StringResources.GetString138(), StringResources.GetString795(), StringResources.GetString197()).Trim();
            if (aa == consigne)
            {
                return;
            }
            consigne = aa;
            Invalidate();
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool MiseAJour
    {
        get => miseAJour;
        set
        {
            if (miseAJour == value)
            {
                return;
            }
            miseAJour = value;
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs aa)
    {
        survol = true;
        Invalidate();
        base.OnMouseEnter(aa);
    }

    protected override void OnMouseLeave(EventArgs aa)
    {
        survol = false;
        Invalidate();
        base.OnMouseLeave(aa);
    }

    /// <summary>
    /// The area outside the rounded corners takes the parent's colour, or Palette2.Fond when there
    /// is no parent.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs aa) => aa.Graphics.Clear(Parent?.BackColor ?? Palette2.Fond);

    protected override void OnPaint(PaintEventArgs aa)
    {
        try
        {
            Graphics ab = aa.Graphics;
            // The frame leaves 10 scaled units unused on the right.
            int ac = Width - ZoomState.ScaleValue(10);
            // Below these unscaled limits, only the background is painted.
            if (ac < 20 || Height < 12)
            {
                return;
            }
            ab.SmoothingMode = SmoothingMode.AntiAlias;

            // The half-pixel inset and the reduced size keep the 1-pixel border stroke inside the
            // control.
            using (GraphicsPath ah = ProviderIcons2.CreateRoundedPath(new RectangleF(0.5f, 0.5f, ac - 1.5f, Height - 1.5f), ZoomState.ScaleValue(8)))
            {
                using (SolidBrush aj = new SolidBrush(Color.FromArgb(28, 40, 30)))
                {
                    ab.FillPath(aj, ah);
                }
                using Pen ai = new Pen(survol ? Color.FromArgb(150, Palette2.Vert) : Color.FromArgb(72, 72, 78));
                ab.DrawPath(ai, ah);
            }
            float ad = ZoomState.ScaleValue(10);
            string ae = miseAJour ? Translator.Translate(StringResources.GetString794()) : Translator.Translate(StringResources.GetString796());
            // The badge may use at most ac - ad - 40 scaled units, which reserves room for the
            // text. When the flag is set, the badge is a blue fill with white text. Otherwise it
            // is a faint green fill with green text.
            float af = BadgeRenderer.DrawBadge(ab, policePastille, ae, ad, Height / 2f, miseAJour ? BadgeRenderer.FondMaj : Color.FromArgb(48, Palette2.Vert), miseAJour ? Color.White : BadgeRenderer.Vert, ac - ad - ZoomState.ScaleValue(40));
            // If the badge did not fit (af is 0), the text starts at the first margin. For
            // example, ad=10 and af=52 give ad=72 at unit scale.
            if (af > 0)
            {
                ad += af + ZoomState.ScaleValue(10);
            }
            // Math.Max keeps the width from going negative when ad has moved near the frame's
            // right edge. The top and bottom margins are 5 scaled units each.
            Rectangle ag = new Rectangle((int)ad, ZoomState.ScaleValue(5), Math.Max(0, ac - (int)ad - ZoomState.ScaleValue(10)), Height - ZoomState.ScaleValue(10));
            // WordBreak lets the instruction wrap over several lines, and EndEllipsis cuts the
            // last visible line.
            TextRenderer.DrawText(ab, Consigne, police, ag, Palette2.Texte, Fw | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
        catch (Exception ak) when (ak is ArgumentException or ExternalException)
        {
        }
    }

    private void OnDisposed(object? aa, EventArgs ab)
    {
        police.Dispose();
        policePastille.Dispose();
    }
}
