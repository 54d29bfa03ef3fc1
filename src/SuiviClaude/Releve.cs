using System;
using System.Text.Json.Serialization;

namespace SuiviClaude;

/// <summary>Un relevé d'une session.</summary>
internal sealed record Releve(DateTimeOffset Le, string Projet, string Tache, string Titre, string Modele, double Cout, long Contexte,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Jetons = null);
