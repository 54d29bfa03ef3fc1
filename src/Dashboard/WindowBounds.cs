/*
 * Holds one floating window's key, surface and absolute rectangle. Because it is a record,
 * equality compares all six values.
 */
using Resources;

namespace Dashboard;

/// <summary>Fenêtre flottante, coordonnées absolues.</summary>
internal sealed record WindowBounds
{
    public string Cle { get; set; } = StringResources.GetString138();
    public string Surface { get; set; } = StringResources.GetString138();
    public int Left { get; set; }
    public int Top { get; set; }
    public int Largeur { get; set; }
    public int Hauteur { get; set; }
}
