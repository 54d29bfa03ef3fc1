/*
 * Helpers that decide whether a task counts as open in a multitask project and that queue a
 * message to a task through TaskOrchestrator.
 */
using System.Collections.Generic;
using Config2 = Domain.Config2;
using Project = Domain.Project;
using TaskOrchestrator = App.Planning.TaskOrchestrator;

namespace AiSelection;

internal static class TaskHelper
{
  /// <summary>
  /// All conditions must hold, including that the task is still in the project's list and has
  /// started or exchanged messages.
  /// </summary>
  public static bool IsCurrentTaskOpen(Project projet, Config2? ouverte) =>
    ouverte != null && TaskOrchestrator.IsMultitask(projet) && !ouverte.EnAmelioration && !ouverte.Retiree && projet.Taches.Contains(ouverte) && HasActivity(ouverte);
  
  
  public static Config2 StartOrResumeTask(TaskOrchestrator orchestrateur, Project projet, Config2 tache, string message, IReadOnlyList<string>? pieces = null)
  {
    orchestrateur.EnableQueue(projet);
    // The target is chosen before Submit: the root when splitting is allowed, otherwise the task
    // itself, while the message is always submitted to the given task.
    var cible = orchestrateur.IsSplitAllowed(projet, tache, message) ? TaskOrchestrator.FindRoot(projet, tache) : tache;
    orchestrateur.Submit(projet, tache, message, pieces ?? [], false, null, false);
    orchestrateur.DispatchReadyTasks();
    return cible;
  }
  
  
  public static bool HasActivity(Config2 tache) => tache.DebutLe.HasValue || tache.Echanges.Count > 0;
}
