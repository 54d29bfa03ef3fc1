using Domain;

namespace SuiviClaude;

/// <summary>Une remarque datée.</summary>
sealed record Remarque(string Cle, string Texte, Project Projet, string Source, DateTimeOffset Le, Idea Point);
