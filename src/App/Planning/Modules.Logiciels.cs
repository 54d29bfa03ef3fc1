namespace App.Planning;

internal sealed class SoftwareRequirement                      // ce que le module attend de l'ordi de la personne
{
   [System.Text.Json.Serialization.JsonPropertyName("Nom")]
   public string DisplayName { get; set; } = "";
   /// <summary>
   /// Used together with the display name to tell whether a known program is already declared.
   /// </summary>
   public string Exe { get; set; }                             // exemple « ffmpeg » : reconnaît l'existant
   public string Winget { get; set; }                          // ex. Gyan.FFmpeg (pour installer)
   public string Page { get; set; }
   /// <summary>
   /// The JSON key is "Pourquoi".
   /// </summary>
   [System.Text.Json.Serialization.JsonPropertyName("Pourquoi")]
   public string Reason { get; set; }                          // ce que ça sert, dit simplement
}
