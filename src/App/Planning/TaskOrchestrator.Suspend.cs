using Domain;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    /// <summary>
    /// Whether SuspendTask would act on the task: only a running task can be suspended, and only
    /// once, so a task already suspended is left out.
    /// </summary>
    public bool CanSuspend(Config2 task)
    {
        return enCours.ContainsKey(task) && !suspensions.ContainsKey(task);
    }
}
