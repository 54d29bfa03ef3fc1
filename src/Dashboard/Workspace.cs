/*
 * Holds one desktop. It has a short generated id, a name, and its own hidden dock layout panel
 * that fills its parent.
 */
using ClaudeRunner;
using Resources;

namespace Dashboard;

/// <summary>Bureau d'un emplacement — sa disposition de blocs.</summary>
internal sealed class Workspace
{
    /// <summary>
    /// The id is the first ten characters of a new GUID's formatted text.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString(StringResources.GetString2765()).Substring(0, 10);

    public string Nom { get; set; } = StringResources.GetString138();

    public DockLayoutPanel Disposition { get; } = new() { Dock = DockStyle.Fill, Margin = Padding.Empty, Visible = false };
}
