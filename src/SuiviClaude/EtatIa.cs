namespace SuiviClaude;

/// <summary>État d'un moteur : installé, connecté, compte et détail.</summary>
internal sealed record EtatIa(bool Installe, bool Connecte, string? Compte = null, string? Detail = null);
