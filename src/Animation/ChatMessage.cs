/*
 * Data record for one transcript entry, serialized with System.Text.Json; Pieces holds the
 * attachment paths ChatPanel records for a message.
 */
using System.Text.Json.Serialization;
namespace Animation;

sealed class ChatMessage
{
    public string Qui { get; set; } = Resources.StringResources.GetString138();
    public string Texte { get; set; } = Resources.StringResources.GetString138();
    public string? Consigne { get; set; }
    public string? Nom { get; set; }
    public string? Ia { get; set; }
    public List<string>? Pieces { get; set; }
    public DateTime Le { get; set; }
    /// <summary>
    /// A false Fin is left out of the JSON when writing.
    /// </summary>
    [JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingDefault )]
    public bool Fin { get; set; }
}
