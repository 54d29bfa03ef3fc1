using System.Collections.Concurrent;
using Resources;

namespace App.Planning;

/// <summary>
/// Les polices de l'interface, créées une fois et partagées : la famille du corps
/// (<c>GetString162</c>) et celle des titres (<c>GetString164</c>). Une police rendue ici
/// n'est jamais libérée par l'appelant.
/// </summary>
static class Fonts
{
    private static readonly ConcurrentDictionary<(string Famille, float Taille, FontStyle Style), Font> Cache = new();

    /// <summary>La police de cette famille, taille et style, tirée du cache.</summary>
    public static Font Get(string famille, float taille, FontStyle style) =>
        Cache.GetOrAdd((famille, taille, style), cle => new Font(cle.Famille, cle.Taille, cle.Style));

    /// <inheritdoc cref="Get(string, float, FontStyle)"/>
    public static Font Create(string famille, float taille, FontStyle style) => Get(famille, taille, style);

    public static Font Petite => Get(StringResources.GetString162(), 8f, FontStyle.Regular);
    public static Font PetiteGras => Get(StringResources.GetString162(), 8f, FontStyle.Bold);
    public static Font Normale => Get(StringResources.GetString162(), 9f, FontStyle.Regular);
    public static Font Gras => Get(StringResources.GetString162(), 9f, FontStyle.Bold);
    public static Font Lien => Get(StringResources.GetString162(), 9f, FontStyle.Underline);
    public static Font Bulle => Get(StringResources.GetString164(), 10f, FontStyle.Regular);
    public static Font Section => Get(StringResources.GetString164(), 10f, FontStyle.Bold);
    public static Font Entete => Get(StringResources.GetString164(), 11f, FontStyle.Bold);
    public static Font Titre => Get(StringResources.GetString164(), 12f, FontStyle.Bold);
    public static Font Geante => Get(StringResources.GetString164(), 20f, FontStyle.Bold);

    /// <summary>Hauteur d'une ligne de texte dans cette police, telle que GDI la dessine.</summary>
    public static int LineHeight(Font police) =>
        TextRenderer.MeasureText("Ag", police, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Height;

    /// <summary>Hauteur de la fente où tient une ligne de cette police (sans marge intérieure).</summary>
    public static float HauteurFente(Font police) => LineHeight(police);
}
