using System.Text.Json;
using System.Text.Json.Serialization;

namespace SuiviClaude;

/// <summary>
/// Un modèle utilisable avec les moteurs d'IA intégrés.
/// </summary>
internal sealed record ModeleIa(string Id, string Court, string Nom, string Role,
    string IdJetons, double PrixLu, double PrixEcrit);
