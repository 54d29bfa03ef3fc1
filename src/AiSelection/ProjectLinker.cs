namespace AiSelection;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Animation;
using Domain;
using Resources;

/// <summary>
/// Static state shared by every caller; it stays empty until LoadLinkedCategories runs, so no
/// category counts as linkable before then.
/// </summary>
internal static class ProjectLinker
{
    private static HashSet<string> categoriesLiees =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trailing slashes and backslashes are ignored and case is folded, so "C:\A\" and "c:\a"
    /// compare equal. Both arguments must be non-null.
    /// </summary>
    internal static bool PathsEqual(string premier, string second) =>
        string.Equals(
            premier.TrimEnd('\\', '/'),
            second.TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Retient les catégories que l'utilisateur a marquées comme liables.
    /// </summary>
    public static void LoadLinkedCategories(IEnumerable<ModEntry> categories) =>
        categoriesLiees = new HashSet<string>(
            categories.Where(c => c.LierProjets).Select(c => c.Nom.Trim()),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The group name is trimmed to match how LoadLinkedCategories stores names; a null NomGroupe
    /// would throw here.
    /// </summary>
    public static bool IsCategoryLinked(Project projet) =>
        categoriesLiees.Contains(projet.NomGroupe.Trim());

    /// <summary>
    /// Projets apparentés à <paramref name="projet"/> : liés dans un sens
    /// ou dans l'autre, ou du même groupe quand sa catégorie est liable.
    /// Jamais lui-même ni un projet du même dossier.
    /// </summary>
    public static List<Project> FindRelatedProjects(Project projet, IEnumerable<Project> projets) =>
        [.. projets.Where(e => e != projet &&
                   !PathsEqual(e.Dossier, projet.Dossier) &&
                   (projet.Lies.Any(l => PathsEqual(l, e.Dossier)) ||
                    e.Lies.Any(l => PathsEqual(l, projet.Dossier)) ||
                    (IsCategoryLinked(projet) &&
                     ModListStore.NamesEqual(e.NomGroupe, projet.NomGroupe))))];

    /// <summary>
    /// A link counts from either side, so a link stored only one way is still reported.
    /// </summary>
    public static bool AreLinked(Project premier, Project autre) =>
        premier.Lies.Any(l => PathsEqual(l, autre.Dossier)) ||
        autre.Lies.Any(l => PathsEqual(l, premier.Dossier));

    /// <summary>
    /// Both sides are cleared before adding, so repeated calls never leave duplicate entries, and
    /// lier=false removes the link in both directions.
    /// </summary>
    public static void SetLink(Project premier, Project autre, bool lier)
    {
        premier.Lies.RemoveAll(l => PathsEqual(l, autre.Dossier));
        autre.Lies.RemoveAll(l => PathsEqual(l, premier.Dossier));
        if (!lier) return;
        premier.Lies.Add(autre.Dossier);
        autre.Lies.Add(premier.Dossier);
    }

    /// <summary>
    /// Dossiers des projets apparentés encore ouverts (existants seulement).
    /// </summary>
    public static IEnumerable<string> GetExistingLinkedFolders(Project projet, IEnumerable<Project> projets) =>
        FindRelatedProjects(projet, projets).Where(p => !p.OngletFerme)
            .Select(p => p.Dossier)
            .Where(Directory.Exists);

    /// <summary>
    /// Bloc de texte décrivant les projets apparentés ouverts, ou null
    /// s'il n'y en a aucun.
    /// </summary>
    public static string BuildLinkSummary(Project projet, IEnumerable<Project> projets)
    {
        // Same filter as GetExistingLinkedFolders: projects with a closed tab or a missing folder
        // are left out of the text.
        List<Project> lies = [.. FindRelatedProjects(projet, projets).Where(p => !p.OngletFerme &&
            Directory.Exists(p.Dossier))];
        // Null rather than an empty block when nothing qualifies; callers must check for it.
        return lies.Count == 0
            ? null
            : StringResources.Btf() + string.Join(StringResources.GetString242(),
                  lies.Select(p => StringResources.GetString288() + p.Nom + StringResources.GetString235()
                     + p.Dossier))
              + StringResources.BtG();
    }
}
