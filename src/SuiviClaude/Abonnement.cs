/*
 * Describes one subscription offer for an AI provider as an immutable record, with an optional
 * preferred model.
 */
using IdeaBoard2;

namespace SuiviClaude;

internal sealed record Abonnement(string Cle, AiProvider Fournisseur, string Nom, string Prix,
    string Modeles, string Description, string ModelePrefere = "");
