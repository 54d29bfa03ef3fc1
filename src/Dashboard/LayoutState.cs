namespace Dashboard;

/// <summary>État des espaces nommés.</summary>
internal sealed class LayoutState
{
    /// <summary>Surface par signature de frame.</summary>
    public Dictionary<string, SavedLayout> Surfaces { get; set; } = new();

    /// <summary>Fenêtres flottantes.</summary>
    public List<WindowBounds> Fenetres { get; set; } = [];

    /// <summary>Clés déjà vues.</summary>
    public List<string> Connus { get; set; } = [];

    /// <summary>Horodatage d'<b>usage</b> par clé.</summary>
    public Dictionary<string, DateTimeOffset> Utilises { get; set; } = new();
}
