using App.Planning;

namespace Domain;

/// <summary>
/// Le texte dessiné dans les vues peintes à la main, par GDI (le même rendu que les contrôles
/// Windows Forms). Un texte vide ou absent ne dessine rien.
/// </summary>
internal static class TextCapture
{
    public static void DrawText(IDeviceContext g, string? texte, Font police, Point point, Color couleur) =>
        DrawText(g, texte, police, point, couleur, TextFormatFlags.Default);

    public static void DrawText(IDeviceContext g, string? texte, Font police, Point point, Color couleur, TextFormatFlags options)
    {
        if (string.IsNullOrEmpty(texte)) return;
        TextRenderer.DrawText(g, texte, police, point, couleur, options);
    }

    public static void DrawText(IDeviceContext g, string? texte, Font police, Point point, Color couleur, Color fond) =>
        DrawText(g, texte, police, point, couleur, fond, TextFormatFlags.Default);

    public static void DrawText(IDeviceContext g, string? texte, Font police, Point point, Color couleur, Color fond, TextFormatFlags options)
    {
        if (string.IsNullOrEmpty(texte)) return;
        TextRenderer.DrawText(g, texte, police, point, couleur, fond, options);
    }

    public static void DrawText(IDeviceContext g, string? texte, Font police, Rectangle zone, Color couleur) =>
        DrawText(g, texte, police, zone, couleur, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

    public static void DrawText(IDeviceContext g, string? texte, Font police, Rectangle zone, Color couleur, TextFormatFlags options)
    {
        if (string.IsNullOrEmpty(texte) || zone.Width <= 0 || zone.Height <= 0) return;
        TextRenderer.DrawText(g, texte, police, zone, couleur, options);
    }

    public static void DrawText(IDeviceContext g, string? texte, Font police, Rectangle zone, Color couleur, Color fond) =>
        DrawText(g, texte, police, zone, couleur, fond, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

    public static void DrawText(IDeviceContext g, string? texte, Font police, Rectangle zone, Color couleur, Color fond, TextFormatFlags options)
    {
        if (string.IsNullOrEmpty(texte) || zone.Width <= 0 || zone.Height <= 0) return;
        TextRenderer.DrawText(g, texte, police, zone, couleur, fond, options);
    }

    // ---- the same under the name most of its callers use ----

    /// <summary>Le même texte tracé par GDI+ avec un pinceau, à un point ou dans une zone.</summary>
    public static void DrawString(Graphics g, string? texte, Font police, Brush pinceau, float x, float y) => g.DrawString(texte, police, pinceau, x, y);

    public static void DrawString(Graphics g, string? texte, Font police, Brush pinceau, RectangleF zone) => g.DrawString(texte, police, pinceau, zone);

}
