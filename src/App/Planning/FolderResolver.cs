using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Planning;

/// <summary>Les dossiers existants que cite un texte (les consignes d'un projet), ouverts à l'IA avec le projet.</summary>
internal static class FolderResolver
{
    /// <summary>Le dossier cité par chaque ligne, ou celui du fichier cité ; sans doublon, seulement ceux qui existent.</summary>
    public static IEnumerable<string> ResolveFolders(string? texte)
    {
        if (string.IsNullOrWhiteSpace(texte))
            return Array.Empty<string>();
        return texte!.Split('\n')
            .Select(ProjectScreen.FindPathInText)
            .OfType<string>()
            .Select(chemin => Directory.Exists(chemin) ? chemin : Path.GetDirectoryName(chemin))
            .OfType<string>()
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
