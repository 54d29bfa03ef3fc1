using System;
using System.Drawing;
using System.Windows.Forms;
using IdeaBoard2;

namespace App.Planning;

/// <summary>
/// Annonce d'une nouvelle version dans la barre : une pastille « nouveautés » et son numéro, avec
/// une croix pour l'écarter. Un clic sur la pastille lève <see cref="Ouverte"/>, un clic sur la
/// croix lève <see cref="Ecartee"/> ; <see cref="Compacte"/> ne garde que le numéro quand la place
/// manque.
/// </summary>
internal sealed class VersionButton : Control
{
    private const int LargeurCroix = 22;
    private readonly string version;
    private bool compacte;
    private bool survol;

    public event Action? Ouverte;
    public event Action? Ecartee;

    public VersionButton(string version)
    {
        this.version = version;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Palette2.Vert;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 8, 4);
        Font = new Font(Resources.StringResources.GetString162(), 9f);
        UpdateSize();
    }

    public bool Compacte
    {
        get => compacte;
        set
        {
            // An unchanged value skips the re-measure and repaint.
            if (compacte == value) return;
            compacte = value;
            UpdateSize();
        }
    }

    private string Libelle => compacte ? "✦ " + version : "✦ " + Translator.Translate("Nouveautés") + " " + version;

    private void UpdateSize()
    {
        Size texte = TextRenderer.MeasureText(Libelle, Font);
        // The width is the text plus 10 px of padding on each side plus the cross zone, with a
        // height of at least 30. For example, a 80×15 label gives 122×30.
        Size = new Size(texte.Width + 20 + LargeurCroix, Math.Max(30, texte.Height + 10));
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { survol = true; Invalidate(); base.OnMouseEnter(e); }

    protected override void OnMouseLeave(EventArgs e) { survol = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A press that is released outside the control raises nothing.
        if (e.Button != MouseButtons.Left || !ClientRectangle.Contains(e.Location)) return;
        // The last LargeurCroix pixels are the cross.
        if (e.X >= Width - LargeurCroix) Ecartee?.Invoke();
        else Ouverte?.Invoke();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var cadre = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (var fond = new SolidBrush(Color.FromArgb(survol ? 70 : 40, ForeColor)))
            EffortDialog.FillRounded(g, fond, cadre, cadre.Height / 2);
        TextRenderer.DrawText(g, Libelle, Font, new Rectangle(10, 0, Width - 10 - LargeurCroix, Height), ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, "×", Font, new Rectangle(Width - LargeurCroix - 4, 0, LargeurCroix, Height), Palette2.TexteDiscret,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
