/*
 * Draws a one-line link made of a grey leading part followed by a coloured word, and sets its own
 * width from the two parts combined. Mouse enter and leave toggle hover, which lightens and
 * underlines the word. The Eteint flag greys the word, restores the default cursor and suppresses
 * the underline. The control starts hidden, so its owner has to show it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using IdeaBoard2;
using AiSelection;
using App.Planning;
using Domain;
using Resources;

namespace Animation;

/// <summary>Lien cliquable en deux morceaux, grisé lorsque <see cref="Eteint"/> est vrai.</summary>
internal sealed class TextLink : Control
{
    /// <summary>
    /// SingleLine is added here because the link never wraps.
    /// </summary>
    private const TextFormatFlags Fw = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

    private bool survol;
    private bool eteint;
    private readonly Font police = new Font(StringResources.GetString162(), 8.5f);

    // Le texte est exposé en deux morceaux pour souligner le second au survol.
    private static string Avant => Translator.Translate(StringResources.GetString797()) + StringResources.GetString314();

    private static string Mot => Translator.Translate(StringResources.GetString210());

    /// <summary>
    /// The width is the combined text width plus 14 scaled units. It is set here and not remeasured
    /// when the text is painted.
    /// </summary>
    private void UpdateWidth() => Width = TextRenderer.MeasureText(Avant + Mot, police, Size.Empty, Fw).Width + ZoomState.ScaleValue(14);

    public TextLink()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        TabStop = false;
        Visible = false;
        // The font field is already initialised here, because field initialisers run before the
        // constructor body.
        UpdateWidth();
        Disposed += OnDisposed;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Eteint
    {
        get => eteint;
        set
        {
            if (eteint == value)
            {
                return;
            }
            eteint = value;
            // The cursor follows the state, so a greyed link no longer shows the hand.
            Cursor = value ? Cursors.Default : Cursors.Hand;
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

    protected override void OnPaint(PaintEventArgs aa)
    {
        try
        {
            Graphics ab = aa.Graphics;
            ab.Clear(BackColor);
            Size ac = TextRenderer.MeasureText(ab, Avant, police, Size.Empty, Fw);
            Size ad = TextRenderer.MeasureText(ab, Mot, police, Size.Empty, Fw);
            // Both parts use the same font, so centring on the leading part's height puts the two
            // parts on one line.
            int ae = (Height - ac.Height) / 2;
            TextRenderer.DrawText(ab, Avant, police, new Point(0, ae), Palette2.TexteDiscret, Fw);
            // Eteint takes precedence over hover. When neither is set, the word is drawn in
            // Palette2.Bleu.
            Color af = eteint ? Palette2.TexteDiscret : survol ? Color.FromArgb(140, 180, 255) : Palette2.Bleu;
            // The word starts exactly at the leading part's measured width, which NoPadding keeps
            // tight.
            TextRenderer.DrawText(ab, Mot, police, new Point(ac.Width, ae), af, Fw);

            if (survol && !eteint)
            {
                using Pen ag = new Pen(Color.FromArgb(160, af));
                // The underline sits at the bottom of the word's measured height, 1 pixel inside
                // each end.
                ab.DrawLine(ag, ac.Width + 1, ae + ad.Height, ac.Width + ad.Width - 1, ae + ad.Height);
            }
        }
        catch (Exception ah) when (ah is ArgumentException or ExternalException)
        {
        }
    }

    private void OnDisposed(object? aa, EventArgs ab) => police.Dispose();
}
