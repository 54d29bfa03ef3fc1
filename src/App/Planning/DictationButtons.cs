using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Planning;

/// <summary>Un bouton de saisie précédé de son pictogramme ; mis en avant (<see cref="Accent"/>) quand il y a de quoi agir.</summary>
internal sealed class IconButton : Button
{
    public enum Glyph { Trombone, Envoi }

    private const int LargeurPicto = 20;
    private readonly Glyph glyphe;
    private bool accent;

    public IconButton(Glyph glyphe)
    {
        this.glyphe = glyphe;
        FlatStyle = FlatStyle.Flat;
        BackColor = Palette2.Barre;
        ForeColor = Palette2.Texte;
        FlatAppearance.BorderColor = Palette2.Piste;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size(0, 28);
        Padding = new Padding(LargeurPicto, 0, 6, 0);
    }

    /// <summary>Vert tant que le bouton a de quoi agir, discret sinon.</summary>
    public bool Accent
    {
        get => accent;
        set
        {
            if (accent == value) return;
            accent = value;
            BackColor = value ? Palette2.Vert : Palette2.Barre;
            FlatAppearance.BorderColor = value ? Palette2.Vert : Palette2.Piste;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        string picto = glyphe == Glyph.Trombone ? "📎" : "➤";
        TextRenderer.DrawText(e.Graphics, picto, Font, new Rectangle(4, 0, LargeurPicto, Height), ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Le bouton « parler » : il s'allume tant que la conversation qu'il ouvre est affichée.</summary>
internal sealed class GlowButton : Button
{
    private bool allume;

    public GlowButton()
    {
        FlatStyle = FlatStyle.Flat;
        BackColor = Palette2.Barre;
        ForeColor = Palette2.Texte;
        FlatAppearance.BorderColor = Palette2.Piste;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size(0, 28);
        Padding = new Padding(6, 0, 6, 0);
    }

    public bool Allume
    {
        get => allume;
        set
        {
            if (allume == value) return;
            allume = value;
            Restore();
        }
    }

    /// <summary>La partie visible du bouton, hors marge, à laquelle s'accroche la conversation.</summary>
    public Rectangle Corps => ClientRectangle;

    /// <summary>Remet l'apparence qui suit l'état allumé.</summary>
    public void Restore()
    {
        FlatAppearance.BorderColor = allume ? Palette2.Bleu : Palette2.Piste;
        ForeColor = allume ? Palette2.Bleu : Palette2.Texte;
        Invalidate();
    }
}

/// <summary>Un bouton d'outil dont l'étiquette complète peut dépasser pendant qu'il se déplie.</summary>
internal sealed class RevealButton : Button
{
    private bool devoile;

    public bool Devoile
    {
        get => devoile;
        set
        {
            devoile = value;
            // Revealed, the label is left-aligned and not ellipsed, so it grows with the width.
            AutoEllipsis = !value;
            TextAlign = value ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
            Invalidate();
        }
    }
}
