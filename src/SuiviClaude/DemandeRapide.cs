namespace SuiviClaude;

/// <summary>Demande : tous ses paramètres optionnels.</summary>
internal sealed record DemandeRapide(
    string? Modele = null,
    IReadOnlyList<string>? Images = null,
    int? Reflexion = null,
    Action<string>? Partiel = null);
