using System.IO;
using System.Text.Json;
using App.Planning;

namespace App.Drawing;

/// <summary>Les types de consignes nommés, qu'un projet reprend par leur nom avant sa propre consigne.</summary>
internal static class InstructionStore
{
    private static string Fichier => Path.Combine(AppPaths.Donnees, "consignes.json");

    /// <summary>The saved instruction types; none when the file is missing or unreadable.</summary>
    public static List<InstructionType> Load()
    {
        try
        {
            return File.Exists(Fichier) ? JsonSerializer.Deserialize<List<InstructionType>>(File.ReadAllText(Fichier)) ?? new() : new();
        }
        catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is JsonException) { return new(); }
    }
}

/// <summary>Un type de consigne : son nom et son texte.</summary>
internal sealed class InstructionType
{
    public string Name { get; set; } = "";
    public string Texte { get; set; } = "";
}
