using System.Collections.Generic;
using System.Linq;
using Domain;

namespace App.Planning;

/// <summary>La place d'une tâche dans la file de son projet : ce qu'elle attend, et ce qui l'attend.</summary>
internal static class TaskListing
{
    /// <summary>Séparateur des étapes du chemin ; l'accueil le remplace par une barre oblique.</summary>
    private const string Separateur = " › ";

    /// <summary>
    /// Le chemin des tâches qui passent avant celle-ci, de la plus lointaine à elle-même, chaque
    /// titre coupé à <paramref name="longueur"/> caractères.
    /// </summary>
    public static string BuildProjectSummary(Project projet, Config2 tache, int longueur)
    {
        List<Config2> chemin = [tache];
        // The first blocker of each step is followed; the seen set stops a stored cycle.
        HashSet<Config2> vues = [tache];
        for (Config2? avant = TaskOrchestrator.GetFirstBlocker(projet, tache); avant != null && vues.Add(avant); avant = TaskOrchestrator.GetFirstBlocker(projet, avant))
            chemin.Insert(0, avant);
        return string.Join(Separateur, chemin.Select(t => TextFormatter.Truncate(t.Titre, longueur)));
    }

    /// <summary>Les tâches encore ouvertes du projet qui attendent celle-ci, dans l'ordre de la file.</summary>
    public static List<Config2> OrderedVisibleTasks(TaskOrchestrator orchestrateur, Project projet, Config2 tache) =>
        projet.TachesVisibles
            .Where(t => t != tache && !TaskOrchestrator.IsDone(t) && !orchestrateur.IsRunning(t) && TaskOrchestrator.DependsOn(projet, t, tache))
            .ToList();
}
