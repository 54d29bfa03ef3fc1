using Domain;

namespace App.Planning;

/// <summary>
/// Les couleurs qu'on donne à un projet ou à un groupe : la palette (clé gardée dans les
/// réglages, nom montré, couleur) et la pastille qui la représente dans les menus.
/// </summary>
internal static class LanguageIcons
{
    public static readonly (string Cle, string Libelle, Color Couleur)[] Palette =
    [
        ("rouge", "Rouge", Color.FromArgb(229, 72, 72)),
        ("orange", "Orange", Color.FromArgb(245, 150, 30)),
        ("jaune", "Jaune", Color.FromArgb(240, 200, 60)),
        ("vert", "Vert", Color.FromArgb(67, 160, 71)),
        ("turquoise", "Turquoise", Color.FromArgb(38, 198, 218)),
        ("bleu", "Bleu", Color.FromArgb(66, 133, 244)),
        ("violet", "Violet", Color.FromArgb(171, 120, 232)),
        ("rose", "Rose", Color.FromArgb(236, 110, 170)),
    ];

    /// <summary>La couleur d'une clé de la palette, ou <see langword="null"/> pour une clé absente ou inconnue.</summary>
    public static Color? FindColor(string? cle) =>
        cle is null ? null : Palette.Where(p => string.Equals(p.Cle, cle, StringComparison.OrdinalIgnoreCase)).Select(p => (Color?)p.Couleur).FirstOrDefault();

    /// <summary>La couleur choisie pour un projet, s'il en a une.</summary>
    public static Color? FindColor(Project? projet) => FindColor(projet?.Couleur);

    /// <summary>Une pastille ronde de cette couleur ; sans couleur, un cercle vide.</summary>
    public static Image RenderIcon(Color? couleur, int taille)
    {
        var image = new Bitmap(taille, taille);
        using var g = Graphics.FromImage(image);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var zone = new RectangleF(1.5f, 1.5f, taille - 3f, taille - 3f);
        if (couleur is { } c)
            using (var pinceau = new SolidBrush(c)) g.FillEllipse(pinceau, zone);
        else
            using (var plume = new Pen(Palette2.TexteDiscret, 1.2f)) g.DrawEllipse(plume, zone);
        return image;
    }
}
