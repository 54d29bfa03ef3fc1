using Resources;

namespace SuiviClaude;

/// <summary>Une étape d'une tâche dressée par Claude : son énoncé et son état,
/// <c>completed</c>, <c>in_progress</c> ou <c>pending</c>.</summary>
internal sealed record EtapeTodo(string Texte, string Statut);
