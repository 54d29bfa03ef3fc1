using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;

namespace App.Drawing;

/// <summary>
/// Sélecteur en segments côte à côte : un seul choisi à la fois ; un clic ou les flèches changent
/// le choix et annoncent son rang.
/// </summary>
internal sealed class SegmentedControl : Control
{
    private string[] elements = Array.Empty<string>();
    private int index = -1;
    private int survole = -1;

    /// <summary>Rang du segment choisi, annoncé à chaque changement (clic, flèches ou code).</summary>
    public event Action<int>? Choisi;

    public SegmentedControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Palette2.Fond;
        ForeColor = Palette2.Texte;
        Cursor = Cursors.Hand;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public string[] Elements
    {
        get => elements;
        set
        {
            elements = value ?? Array.Empty<string>();
            // A shorter list pulls the index back to the last segment, or to -1 when the list is
            // empty, without raising Choisi.
            if (index >= elements.Length) index = elements.Length - 1;
            Invalidate();
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public int Index
    {
        get => index;
        set
        {
            // Out-of-range values and the current value are ignored silently, and -1 clears the
            // choice. Choisi is raised only on a real change.
            if (value == index || value < -1 || value >= elements.Length) return;
            index = value;
            Invalidate();
            Choisi?.Invoke(index);
        }
    }

    private RectangleF Segment(int rang)
    {
        // One pixel is taken off so the right border of the last segment falls inside the control.
        // An empty list gives zero width.
        float largeur = elements.Length == 0 ? 0 : (Width - 1f) / elements.Length;
        return new RectangleF(rang * largeur, 0, largeur, Height - 1f);
    }

    private int SegmentAt(Point point)
    {
        for (int i = 0; i < elements.Length; i++)
            if (Segment(i).Contains(point)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int rang = SegmentAt(e.Location);
        if (rang == survole) return;
        survole = rang;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        survole = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The control takes focus so the arrow keys work right after a click.
        Focus();
        if (e.Button == MouseButtons.Left && SegmentAt(e.Location) is var rang and >= 0) Index = rang;
    }

    /// <summary>
    /// Without this, Left and Right would move focus to another control instead of reaching
    /// OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Arrows stop at the ends without wrapping. With nothing chosen, Right picks the first
        // segment and Left does nothing.
        if (e.KeyCode == Keys.Left && index > 0) Index = index - 1;
        else if (e.KeyCode == Keys.Right && index < elements.Length - 1) Index = index + 1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var bord = new Pen(Palette2.Gris);
        using var choisi = new SolidBrush(Palette2.Selection);
        using var survol = new SolidBrush(Color.FromArgb(44, 45, 51));
        for (int i = 0; i < elements.Length; i++)
        {
            var zone = Segment(i);
            // The chosen fill wins over the hover fill.
            if (i == index) g.FillRectangle(choisi, zone);
            else if (i == survole) g.FillRectangle(survol, zone);
            g.DrawRectangle(bord, zone.X, zone.Y, zone.Width, zone.Height);
            TextRenderer.DrawText(g, elements[i], Font, Rectangle.Round(zone), i == index ? ForeColor : Palette2.TexteDiscret,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
