/*
 * Record with an identifier, an optional last date and a Separees string list.
 */
using Resources;
namespace Domain;

internal sealed class Meeting
{
    public string Id { get; set; } = StringResources.GetString138();
    public DateTimeOffset? LastDate { get; set; }
    public List<string> Separees { get; set; } = [];
}
