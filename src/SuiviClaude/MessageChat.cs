namespace SuiviClaude;

/// <summary>Un message de la conversation.</summary>
internal sealed record MessageChat(string Role, string Texte, DateTimeOffset Le, List<string>? Pieces = null);
