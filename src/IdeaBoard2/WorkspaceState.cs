/*
 * Pairs a required, init-only Dossier with three nullable strings that stay settable later.
 */
namespace IdeaBoard2;

internal sealed class WorkspaceState
{
    public required string Dossier { get; init; }
    public string? Session { get; set; }
    public string? Message { get; set; }
    public string? Ia { get; set; }
}
