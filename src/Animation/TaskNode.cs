/*
 * A node in a task tree holds short and full titles, a summary, a state that starts from a
 * resource string, lists of tasks and messages, and child nodes.
 */
using System.Collections.Generic;
using Resources;

namespace Animation;

internal sealed class TaskNode
{
    public string Court { get; set; } = StringResources.GetString138();

    public string Titre { get; set; } = StringResources.GetString138();

    public string Resume { get; set; } = StringResources.GetString138();

    public string Etat { get; set; } = StringResources.GetString295();

    public List<string> Taches { get; set; } = new List<string>();

    public List<string> Messages { get; set; } = new List<string>();

    public List<TaskNode> Enfants { get; set; } = new List<TaskNode>();
}
