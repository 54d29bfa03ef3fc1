/*
 * Keeps a capped, newest-first list of recently opened projects in a JSON file under
 * AppPaths.Donnees. RecentProject is a flat snapshot of a Project's settings plus the time it was
 * opened. RecentProjectStore loads the list, rebuilding it from the given projects when the file
 * is missing or unreadable, and rewrites it in Record and PruneOpenProjects. Entries are matched
 * by folder.
 */
using System.Text.Json;
using System.Windows.Forms;
using App.Planning;
using Domain;
using Resources;

namespace AiSelection;

/// <summary>
/// Un projet récemment ouvert, tel qu'on le garde dans la liste des derniers projets.
/// </summary>
internal sealed class RecentProject
{
    public string Nom { get; set; } = StringResources.GetString138();
    public string Dossier { get; set; } = StringResources.GetString138();
    public string? Groupe { get; set; }
    public ChangeKind Categorie { get; set; }
    public string? NomMod { get; set; }
    public string? DossierLivraison { get; set; }
    public string? NexusUrl { get; set; }
    public string? Description { get; set; }
    public string? Consigne { get; set; }
    /// <summary>
    /// The initializer keeps an empty list for JSON entries that lack this property.
    /// </summary>
    public List<string> ConsignesTypes { get; set; } = new();
    public string? ModeleIa { get; set; }
    public string? EffortIa { get; set; }
    public double? LimiteCredit { get; set; }
    public string? LimiteFenetre { get; set; }
    public string? Couleur { get; set; }
    public DateTimeOffset OuvertLe { get; set; }

    /// <summary>
    /// ConsignesTypes is copied with ToList, so later edits to the project's list do not reach the
    /// snapshot.
    /// </summary>
    public static RecentProject FromProject(Project projet, DateTimeOffset ouvertLe)
    {
        return new RecentProject
        {
            Nom = projet.Nom,
            Dossier = projet.Dossier,
            Groupe = projet.NomGroupe,
            Categorie = projet.Categorie,
            NomMod = projet.NomMod,
            DossierLivraison = projet.DossierLivraison,
            NexusUrl = projet.NexusUrl,
            Description = projet.Description,
            Consigne = projet.Consigne,
            ConsignesTypes = projet.ConsignesTypes.ToList(),
            ModeleIa = projet.ModeleIa,
            EffortIa = projet.EffortIa,
            LimiteCredit = projet.LimiteCredit,
            LimiteFenetre = projet.LimiteFenetre,
            Couleur = projet.Couleur,
            OuvertLe = ouvertLe
        };
    }
}

/// <summary>
/// Les derniers projets ouverts, du plus récent au plus ancien, dans un fichier à part.
/// </summary>
internal static class RecentProjectStore
{
    /// <summary>
    /// Ecrire cuts every written list to this many entries, dropping those at the end, which are
    /// the oldest.
    /// </summary>
    private const int Maximum = 30;

    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        WriteIndented = true
    };

    private static string Chemin
    {
        get
        {
            return Path.Combine(AppPaths.Donnees, StringResources.GetString7656());
        }
    }

    public static List<RecentProject> Load(IEnumerable<Project> projets)
    {
        try
        {
            if (File.Exists(Chemin))
            {
                // A file holding the JSON null literal gives an empty list, not a rebuilt one.
                return JsonSerializer.Deserialize<List<RecentProject>>(File.ReadAllText(Chemin), Options) ?? new List<RecentProject>();
            }
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException)
        {
            // After a read or parse failure, control falls through to the rebuild below.
            ErrorReporter.Report(ex, true);
        }
        // Each project is dated by its latest task time, using FinLe, else DebutLe, else CreeeLe.
        // Tasks finished at 10:00 and started at 12:00 give 12:00. A project with no tasks gets
        // MinValue and sorts last.
        return projets
            .Select(p => RecentProject.FromProject(p, p.Taches.Select(t => t.FinLe ?? t.DebutLe ?? t.CreeeLe).DefaultIfEmpty(DateTimeOffset.MinValue).Max()))
            .OrderByDescending(r => r.OuvertLe)
            .ToList();
    }

    /// <summary>Place du projet dans la liste des récents, retrouvé par son dossier ; -1 s'il n'y est pas.</summary>
    public static int IndexOf(this List<RecentProject> liste, Project projet)
        => liste.FindIndex(r => ProjectStore.NormalizePath(r.Dossier) == ProjectStore.NormalizePath(projet.Dossier));

    /// <summary>
    /// Any entry with the same folder (ignoring case) is removed before the fresh one goes on top.
    /// Re-recording a listed project keeps the count, while a new one on a full list makes 31 and
    /// Ecrire drops the oldest.
    /// </summary>
    public static void Record(Project projet, IEnumerable<Project> projets)
    {
        List<RecentProject> list = Load(projets);
        list.RemoveAll(r => string.Equals(r.Dossier, projet.Dossier, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, RecentProject.FromProject(projet, DateTimeOffset.Now));
        Ecrire(list);
    }

    /// <summary>
    /// Only entries whose folder matches one of ouverts are kept; ouverts is enumerated once per
    /// entry and also serves as the fallback source for Load.
    /// </summary>
    public static void PruneOpenProjects(IEnumerable<Project> ouverts)
    {
        Ecrire(Load(ouverts).Where(r => ouverts.Any(p => string.Equals(p.Dossier, r.Dossier, StringComparison.OrdinalIgnoreCase))).ToList());
    }

    /// <summary>
    /// The passed list is trimmed in place; write failures are reported and not thrown, so callers
    /// carry on with the file unchanged.
    /// </summary>
    private static void Ecrire(List<RecentProject> liste)
    {
        if (liste.Count > Maximum)
        {
            liste.RemoveRange(Maximum, liste.Count - Maximum);
        }
        try
        {
            Directory.CreateDirectory(AppPaths.Donnees);
            FileWriter.WriteAtomic(Chemin, JsonSerializer.Serialize(liste, Options));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, true);
        }
    }
}
