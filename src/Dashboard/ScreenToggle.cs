using System;
using System.Drawing;
using System.Windows.Forms;
using App.Planning;

namespace Dashboard;

/// <summary>
/// Bascule de la barre du haut entre l'écran simplifié et la vue complète : les deux libellés côte à
/// côte dans une même pastille, et une bulle d'aide (<see cref="Bulle"/>).
/// </summary>
internal sealed class ScreenToggle : Button
{
    private readonly string gauche;
    private readonly string droite;
    private readonly ToolTip bulle = new();

    public ScreenToggle(string gauche, string droite)
    {
        this.gauche = gauche;
        this.droite = droite;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Palette2.Barre;
        ForeColor = Palette2.Texte;
        Cursor = Cursors.Hand;
        TabStop = false;
        Font = new Font(Resources.StringResources.GetString162(), 9f);
        AutoSize = true;
    }

    public string Bulle
    {
        get => bulle.GetToolTip(this);
        set => bulle.SetToolTip(this, value);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        Size a = TextRenderer.MeasureText(gauche, Font), b = TextRenderer.MeasureText(droite, Font);
        return new Size(a.Width + b.Width + 36, Math.Max(30, Math.Max(a.Height, b.Height) + 10));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? BackColor);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var cadre = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (var bord = new Pen(Palette2.TexteDiscret))
        using (var chemin = EffortDialog.RoundedPath(cadre, cadre.Height / 2))
            e.Graphics.DrawPath(bord, chemin);
        int milieu = TextRenderer.MeasureText(gauche, Font).Width + 18;
        TextRenderer.DrawText(e.Graphics, gauche, Font, new Rectangle(0, 0, milieu, Height), ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        using (var trait = new Pen(Palette2.TexteDiscret))
            e.Graphics.DrawLine(trait, milieu, 6, milieu, Height - 6);
        TextRenderer.DrawText(e.Graphics, droite, Font, new Rectangle(milieu, 0, Width - milieu, Height), Palette2.TexteDiscret, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
