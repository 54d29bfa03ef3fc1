namespace SuiviClaude;

/// <summary>
/// Une ligne de la liste à afficher.
/// </summary>
internal sealed record EntreeJournal(string? Heure, string Type, string Texte);
