namespace SuiviClaude;

/// <summary>
/// A natural voice: its settings key, its shown name, the model's path in the voice catalogue and the
/// speaker number inside that model.
/// </summary>
internal sealed record VoixPiper(string Cle, string Nom, string Chemin, int Locuteur);
