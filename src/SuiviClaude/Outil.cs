/*
 * Record describing a tool: its purpose, presence, page, installation and launch flags.
 */
namespace SuiviClaude;

internal sealed record Outil(string Nom, string Pourquoi, bool Present, string Page, string Installation, bool Indispensable, bool AuLancement = true);
