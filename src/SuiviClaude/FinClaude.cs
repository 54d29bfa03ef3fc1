/*
 * Immutable record of text, flags, reset time, cost and session id; trailing fields default.
 */
using System;

namespace SuiviClaude;

internal sealed record FinClaude(string Texte, bool Erreur, bool Limite, DateTimeOffset? Reset, double CoutUsd, string SessionId, string? Coupure = null, bool BudgetAtteint = false, long Contexte = 0L, bool AuJeton = false);
