using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App.Planning;

namespace Dashboard;

/// <summary>
/// The guided path of the remote-control window: one dot per step. Steps before
/// <see cref="EnCours"/> are done, the current one is highlighted, and the steps after it up to
/// <see cref="Jusqua"/> are the ones the current action will cover.
/// </summary>
internal sealed class StepProgressView : Control
{
    private const int Etapes = 6;
    private int jusqua, enCours;

    public StepProgressView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 28;
        BackColor = Palette2.Fond;
    }

    public int Jusqua
    {
        get => jusqua;
        set { if (jusqua != value) { jusqua = value; Invalidate(); } }
    }

    public int EnCours
    {
        get => enCours;
        set { if (enCours != value) { enCours = value; Invalidate(); } }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int rayon = Math.Max(4, Height / 4);
        int y = Height / 2;
        float pas = (Width - 2f * rayon - 2) / (Etapes - 1);
        using (Pen trait = new(Palette2.Piste, 2f))
            g.DrawLine(trait, rayon + 1, y, Width - rayon - 1, y);
        for (int i = 0; i < Etapes; i++)
        {
            float x = rayon + 1 + i * pas;
            Color couleur = i < enCours ? Palette2.Vert : i == enCours ? Palette2.Bleu : Palette2.Gris;
            RectangleF zone = new(x - rayon, y - rayon, 2 * rayon, 2 * rayon);
            using (SolidBrush pinceau = new(couleur)) g.FillEllipse(pinceau, zone);
            if (i > enCours && i <= jusqua)
                using (Pen contour = new(Palette2.Bleu, 1.5f)) g.DrawEllipse(contour, zone);
        }
    }
}

/// <summary>The picture at the top of the remote-control window: the phone, the link, this computer.</summary>
internal sealed class ConnectionDiagram : Control
{
    public ConnectionDiagram()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Palette2.Fond;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int h = Height - 8;
        // The phone: a tall rounded frame on the left.
        Rectangle telephone = new(8, 4, Math.Max(20, h / 2), h);
        // The computer: a wide screen with its stand on the right.
        Rectangle ecran = new(Width - 8 - h * 3 / 2, 4, h * 3 / 2, h * 3 / 4);
        using (Pen plume = new(Palette2.Texte, 2f))
        {
            g.DrawRectangle(plume, telephone);
            g.DrawRectangle(plume, ecran);
            g.DrawLine(plume, ecran.Left + ecran.Width / 2, ecran.Bottom, ecran.Left + ecran.Width / 2, Height - 6);
            g.DrawLine(plume, ecran.Left + ecran.Width / 3, Height - 6, ecran.Right - ecran.Width / 3, Height - 6);
        }
        // The link between them, dashed.
        using (Pen lien = new(Palette2.Bleu, 3f) { DashStyle = DashStyle.Dash })
            g.DrawLine(lien, telephone.Right + 10, Height / 2, ecran.Left - 10, Height / 2);
    }
}

/// <summary>A small three-by-three dot grid, the mark shown beside the network-tool reminder.</summary>
internal sealed class DotGridIcon : Control
{
    public DotGridIcon()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float cellule = Math.Min(Width, Height) / 3f;
        float point = cellule * 0.6f;
        using SolidBrush pinceau = new(Palette2.Texte);
        for (int ligne = 0; ligne < 3; ligne++)
            for (int colonne = 0; colonne < 3; colonne++)
                g.FillEllipse(pinceau, colonne * cellule + (cellule - point) / 2, ligne * cellule + (cellule - point) / 2, point, point);
    }
}
