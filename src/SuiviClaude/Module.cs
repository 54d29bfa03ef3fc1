namespace SuiviClaude;

/// <summary>Un module intégré : sa clé, son nom affiché et sa description.</summary>
internal sealed record Module(string Cle, string Nom, string Description);
