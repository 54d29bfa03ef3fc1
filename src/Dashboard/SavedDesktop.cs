/*
 * Holds one saved desktop: an optional id, plus a name and a layout string that both start from
 * one shared resource value.
 */
using Resources;

namespace Dashboard;

/// <summary>Bureau dans l'état.</summary>
internal sealed class SavedDesktop
{
    public string? Id { get; set; }
    public string Nom { get; set; } = StringResources.GetString138();
    public string Disposition { get; set; } = StringResources.GetString138();
}
