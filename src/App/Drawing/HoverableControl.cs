using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;
using Domain;

namespace App.Drawing;

/// <summary>
/// Contrôle dessiné à la main qui suit le survol de la souris : la classe dérivée dessine son
/// contenu à l'échelle du zoom, en tenant compte de <see cref="Survol"/> et de <see cref="Teinte"/>.
/// </summary>
internal abstract class HoverableControl : Control
{
    private bool survol;
    private Color teinte = Palette2.TexteDiscret;

    protected HoverableControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    /// <summary>La souris est sur le contrôle.</summary>
    protected bool Survol => survol;

    /// <summary>Couleur du texte et du pictogramme au repos.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public Color Teinte
    {
        get => teinte;
        set
        {
            if (teinte == value) return;
            teinte = value;
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        survol = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        survol = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        PaintContent(e.Graphics, ZoomState.Facteur);
    }

    /// <summary>Dessine le contenu ; <paramref name="echelle"/> est le facteur du zoom (1 à 100 %).</summary>
    protected abstract void PaintContent(Graphics g, float echelle);
}
