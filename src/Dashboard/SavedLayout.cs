namespace Dashboard;

/// <summary>Surface — espaces nommés.</summary>
internal sealed class SavedLayout
{
    /// <summary>Bureau actif.</summary>
    public int Actif { get; set; }

    /// <summary>Révision de la disposition à la dernière sauvegarde.</summary>
    public int Version { get; set; }

    /// <summary>
    /// The saved desktops, in order. Actif indexes into this list.
    /// </summary>
    public List<SavedDesktop> Bureaux { get; set; } = [];

    /// <summary>Capture du perso.</summary>
    public List<SavedDesktop>? Perso { get; set; }

    /// <summary>
    /// Floating windows captured together with Perso. PersoLe records when that capture was taken.
    /// </summary>
    public List<WindowBounds>? PersoFenetres { get; set; }
    public DateTimeOffset? PersoLe { get; set; }
}
