/*
 * Immutable record of five optional values, each defaulting to null.
 */
using System.Collections.Generic;

namespace SuiviClaude;

internal sealed record Avancement(string? Action = null, Mesure? Mesure = null, string? SessionId = null, IReadOnlyList<EtapeTodo>? Todos = null, string? Refus = null);
