using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Planning;
using Domain;
using Resources;

namespace Animation;

/// <summary>
/// Le sujet d'une tâche : les fichiers et dossiers existants que sa consigne cite hors du dossier du
/// projet, donnés à l'IA avec la demande, et le fichier que son résultat désigne, vérifié une fois
/// la tâche finie.
/// </summary>
internal static partial class ContextResolver
{
    /// <summary>Les chemins existants cités par la consigne et ses messages, hors du dossier du projet.</summary>
    private static List<string> SubjectPaths(Project projet, Config2 tache)
    {
        string racine = ProjectStore.NormalizePath(projet.Dossier);
        return new[] { tache.Consigne }.Concat(tache.Echanges.Where(e => !e.Auto).Select(e => e.Message))
            .Select(ProjectScreen.FindPathInText)
            .OfType<string>()
            .Where(chemin => !ProjectStore.NormalizePath(chemin).StartsWith(racine, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>La section de la demande qui nomme le sujet, ou null quand la consigne n'en cite aucun.</summary>
    public static string? BuildSubjectSection(Project projet, Config2 tache)
    {
        List<string> chemins = SubjectPaths(projet, tache);
        return chemins.Count == 0
            ? null
            : StringResources.SubjectSectionHeader() + string.Join(StringResources.GetString242(), chemins);
    }

    /// <summary>Les dossiers du sujet à ouvrir à l'IA : le dossier cité, ou celui qui contient le fichier cité.</summary>
    public static List<string> ListSubjectPaths(Project projet, Config2 tache)
    {
        return SubjectPaths(projet, tache)
            .Select(chemin => Directory.Exists(chemin) ? chemin : Path.GetDirectoryName(chemin))
            .OfType<string>()
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Le fichier que le résultat de la tâche désigne et qui est à vérifier, ou null.</summary>
    public static string? BuildPrompt(Project projet, Config2 tache)
    {
        string? chemin = ProjectScreen.FindPathInText(tache.Resultat);
        return chemin != null && File.Exists(chemin) ? chemin : null;
    }

    /// <summary>Le message qui demande la vérification du fichier <paramref name="sujet"/>, nommé depuis le dossier du projet quand il s'y trouve.</summary>
    public static string FormatPromptHeader(string sujet, string dossier)
    {
        string nom = sujet.StartsWith(dossier, StringComparison.OrdinalIgnoreCase)
            ? sujet.Substring(dossier.Length).TrimStart('\\', '/')
            : sujet;
        return StringResources.SubjectCheckPrompt() + nom;
    }
}
