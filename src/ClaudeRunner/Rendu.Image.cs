using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace ClaudeRunner;

/// <summary>Dessins vectoriels des icônes de fournisseurs, rendus directement dans un <see cref="System.Drawing.Graphics"/> GDI+.</summary>
internal static class ProviderIcons
{
    /// <summary>Logo en trois bandes (vert, jaune, bleu) dessiné en GDI+, centré dans le rectangle <paramref name="bornes"/>.</summary>
    public static void DrawDriveLogo(Graphics g, RectangleF bornes)
    {
        float côté = Math.Min(bornes.Width, bornes.Height);
        // The square is centred in the bounds and then moved down by 6% of its side. For a 100×60
        // rectangle at the origin, the side is 60, x is 20 and y is 3.6.
        float x = bornes.X + (bornes.Width - côté) / 2f, y = bornes.Y + (bornes.Height - côté) / 2f + côté * 0.06f;
        PointF Pt(float nx, float ny) => new PointF(x + nx * côté, y + ny * côté);
        using var vert = new SolidBrush(Color.FromArgb(15, 157, 88));
        using var jaune = new SolidBrush(Color.FromArgb(0xFF, 0xC4, 0x00));
        using var bleu = new SolidBrush(Color.FromArgb(0x42, 0x85, 0xF4));
        // The three bands share corner points (0.33,0.03), (0.17,0.88) and (1,0.6), so they join
        // without gaps.
        g.FillPolygon(vert, [Pt(0.33f, 0.03f), Pt(0f, 0.6f), Pt(0.17f, 0.88f), Pt(0.5f, 0.32f)]);
        g.FillPolygon(jaune, [Pt(0.33f, 0.03f), Pt(0.67f, 0.03f), Pt(1f, 0.6f), Pt(0.66f, 0.6f)]);
        g.FillPolygon(bleu, [Pt(0.17f, 0.88f), Pt(0.83f, 0.88f), Pt(1f, 0.6f), Pt(0.34f, 0.6f)]);
    }

    /// <summary>Nuage bleu (silhouette bouclée) centré dans le rectangle <paramref name="bornes"/>.</summary>
    public static void DrawCloudIcon(Graphics g, RectangleF bornes)
    {
        float s = Math.Min(bornes.Width, bornes.Height);
        float x = bornes.X + (bornes.Width - s) / 2f, y = bornes.Y + (bornes.Height - s) / 2f;
        using var bleu = new SolidBrush(Color.FromArgb(40, 140, 225));
        // Three overlapping circles form the bumps. The rectangle fills the bottom between them to
        // give a flat base at 0.78 of the side.
        g.FillEllipse(bleu, x + s * 0.02f, y + s * 0.42f, s * 0.42f, s * 0.36f);
        g.FillEllipse(bleu, x + s * 0.22f, y + s * 0.18f, s * 0.50f, s * 0.50f);
        g.FillEllipse(bleu, x + s * 0.56f, y + s * 0.36f, s * 0.42f, s * 0.42f);
        // The rectangle spans 0.20 to 0.80 horizontally, which stays inside the side circles so no
        // corner shows.
        g.FillRectangle(bleu, x + s * 0.20f, y + s * 0.56f, s * 0.6f, s * 0.22f);
    }

    /// <summary>Cinq losanges bleus disposés en quinconce, centrés dans le rectangle <paramref name="bornes"/>.</summary>
    public static void DrawDotsIcon(Graphics g, RectangleF bornes)
    {
        float s = Math.Min(bornes.Width, bornes.Height);
        float x = bornes.X + (bornes.Width - s) / 2f, y = bornes.Y + (bornes.Height - s) / 2f;
        using var bleu = new SolidBrush(Color.FromArgb(0, 110, 254));
        OeilArrondi(0.27f, 0.22f); OeilArrondi(0.73f, 0.22f);
        OeilArrondi(0.27f, 0.50f); OeilArrondi(0.73f, 0.50f);
        OeilArrondi(0.50f, 0.78f);
        void OeilArrondi(float cx, float cy)
        {
            // Each diamond is 0.44 of the side wide and 0.26 high around its centre. With s = 100,
            // the first one runs from x 5 to 49 and y 9 to 35.
            g.FillPolygon(bleu, [
                new PointF(x + (cx - 0.22f) * s, y + cy * s),
                new PointF(x + cx * s, y + (cy - 0.13f) * s),
                new PointF(x + (cx + 0.22f) * s, y + cy * s),
                new PointF(x + cx * s, y + (cy + 0.13f) * s)
            ]);
        }
    }

    /// <summary>Icône grise : un onglet posé sur un rectangle, centrée dans le rectangle <paramref name="bornes"/>.</summary>
    public static void DrawCardIcon(Graphics g, RectangleF bornes)
    {
        float s = Math.Min(bornes.Width, bornes.Height);
        float x = bornes.X + (bornes.Width - s) / 2f, y = bornes.Y + (bornes.Height - s) / 2f;
        using var gris = new SolidBrush(Color.FromArgb(0xAA, 0xB0, 0xBA));
        // The tab runs from 0.22 to 0.36 vertically and the body starts at 0.30, so the two
        // overlap and form one shape.
        g.FillRectangle(gris, x + s * 0.05f, y + s * 0.22f, s * 0.38f, s * 0.14f);
        g.FillRectangle(gris, x + s * 0.05f, y + s * 0.30f, s * 0.9f, s * 0.52f);
    }
}
