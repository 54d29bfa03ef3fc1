/*
 * Splits a work estimate into location-based parts, and merges or unmerges project tasks into
 * groups. SplitIntoParts clusters non-"Apres" parts whose texts share place names, caps how many
 * parts there are, and hands the result to TrimEnsemble. The task methods all work from FindRoot:
 * a root owns a Separees id list, and each merge adds one Meeting to root.Reunies that keeps the
 * absorbed task's previous Separees. SeparateGroup later uses those Meetings to restore the old
 * lists. Every method that changes a task logs, then calls RefreshAll, then raises Change.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using AiSelection;
using Domain;
using Resources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    public static WorkEstimate SplitIntoParts(WorkEstimate estimate, int maxParts = 4, IEnumerable<string> ignores = null!, bool compact = false, Action<string>? entiere = null)
    {
        if (estimate == null) return null;
        // Splits each ignored text on runs of non-word characters and keeps tokens longer than one
        // character, so "Salle B-12" gives "Salle" and "12".
        List<string> noms = (ignores ?? []).SelectMany(t => Regex.Split(t, @"\W+")).Where(t => t.Length > 1).ToList();
        // Each part is copied with a record `with` expression, so the merging below never touches
        // the estimate's own instances.
        List<TaskPart> parts = estimate.Parties.Select(p => p with { }).ToList();
        List<TaskPart> kept = parts.Where(estimate.Parties.Contains).Where(p => p.Apres)
            .Concat(parts.Where(p => p.Apres && !estimate.Parties.Contains(p))).ToList();
        // Each non-"Apres" part starts as its own group, keyed by the set of place names extracted
        // from its text; "Apres" parts go only into kept.
        List<(List<TaskPart> Parts, HashSet<string> Places)> groups = parts.Where(p => !p.Apres)
            .Select(p => (new List<TaskPart> { p }, ExtractPlaceNames(p.Texte, noms).ToHashSet())).ToList();
        for (int i = 0; i < groups.Count; i++)
        {
            for (int j = i + 1; j < groups.Count; j++)
            {
                if (groups[i].Places.Overlaps(groups[j].Places))
                {
                    groups[i].Parts.AddRange(groups[j].Parts);
                    groups[i].Places.UnionWith(groups[j].Places);
                    groups.RemoveAt(j);
                    // Resetting j to i makes the scan restart at i+1 against the enlarged set.
                    // With A{x}, B{y}, C{x,y}, A first absorbs C, giving {x,y}, and the rescan
                    // then absorbs B.
                    j = i;
                }
            }
        }
        List<TaskPart> merged = groups.Select(g => MergeParties(g.Parts, false)).ToList();
        // No split is offered when fewer than two groups remain or every merged part is flagged
        // Suite.
        if (merged.Count < 2 || merged.All(p => p.Suite))
        {
            if (merged.Count < 2)
                entiere?.Invoke(parts.Count(p => !p.Apres) < 2 ? StringResources.GetString6731() : StringResources.GetString6730());
            return null;
        }
        // The cap never drops below 2. With five groups and maxParts 4 one pair is merged; with
        // maxParts 1 the loop stops at two parts.
        while (merged.Count > Math.Max(2, maxParts))
            MergeSmallestPair(merged, estimate);
        return TrimEnsemble(estimate, merged, kept.Count == 0 ? null : MergeParties(kept, true), compact, entiere);
    }
    /// <summary>Fusionne les deux parties les plus courtes et place le résultat au rang de la première des deux.</summary>
    private static void MergeSmallestPair(List<TaskPart> parts, WorkEstimate estimate)
    {
        // Smallest means fewest Minutes, with a missing value counted as 0; ties go to the shorter
        // text. The caller only calls this with more than two parts, so two are always taken.
        List<TaskPart> pair = parts.OrderBy(p => p.Minutes ?? 0).ThenBy(p => p.Texte.Length).Take(2).ToList();
        int index = Math.Min(parts.IndexOf(pair[0]), parts.IndexOf(pair[1]));
        parts.RemoveAll(pair.Contains);
        // Inside the merged part, the two pieces follow their order in the estimate, while the
        // merged part takes the earlier of their two list positions.
        parts.Insert(index, MergeParties(pair.OrderBy(p => estimate.Parties.IndexOf(p)), false));
    }
    private List<Config2> CollectSeparableTasks(Project project, Config2 root)
    {
        // The root comes first, then its separated tasks, with duplicates removed and only tasks
        // passing NeedsProcessing kept.
        return GetSeparatedTasks(project, root).Prepend(root).Distinct().Where(NeedsProcessing).
          ToList();
    }
    private bool TrySeparateTask(Project project, Config2 task, string message, IReadOnlyList<string> pieces, bool on)
    {
        if (!IsMultitaskActive(project) || task.EnAmelioration || !IsDelivery(message)) return false;
        Config2 root = FindRoot(project, task);
        List<Config2> separable = CollectSeparableTasks(project, root);
        // When `on` is set, a list that holds only the task itself is not worth splitting off.
        if (separable.Count == 0 || (on && separable.All(t => t == task))) return false;
        string title = message.Trim() + StringResources.GetString6732();
        string ids =
          string.Join(StringResources.GetString1580(), separable.Select(t => t.Id));
        // The callback registers the new task's id in root.Separees, which attaches it to the
        // root's group.
        Config2 created = CreateTask(project, title, default(JobState), null, pieces, root.Id, false, null, ids, child => root.Separees.Add(child.Id));
        LogAndNotify(project, root, StringResources.GetString6733() + TextFormatter.Truncate(created.Titre, 60) +
          StringResources.GetString6734() + (separable.Count == 1 ? StringResources.GetString2176() + TextFormatter.Truncate(separable[0].Titre, 50) + StringResources.GetString6736() : StringResources.GetString4931() + separable.Count + StringResources.GetString6735()) + StringResources.GetString6737());
        RefreshAll();
        Change?.Invoke();
        TacheSeparee?.Invoke(project, root, created);
        return true;
    }
    /// <summary>
    /// The creation date is always in the sequence and missing start or end dates fall back to it,
    /// so Max always has a value.
    /// </summary>
    private static DateTimeOffset LatestActivityDate(Config2 task) => task.Echanges.Select(e => e.Timestamp)
        .Append(task.CreeeLe).Append(task.DebutLe ?? task.CreeeLe).Append(task.FinLe ?? task.CreeeLe).Max();
    private static bool IsRootTask(Project project, Config2 task) => !task.Retiree
        && task.Amelioration == null && project.Taches.Contains(task) && FindRoot(project, task) == task;
    /// <summary>
    /// Members are root tasks whose first blocker is the given root, oldest first.
    /// </summary>
    private static List<Config2> GetGroupMembers(Project project, Config2 root) => project.Taches.Where(
        t => !t.Retiree && t.Amelioration == null
        && GetFirstBlocker(project, t) == root && FindRoot(project, t) == t)
      .OrderBy(t => t.CreeeLe).ToList();
    public static Config2 FindGroupRoot(Project projet, Config2 ouverte)
    {
        Config2? b = ouverte != null && projet.Taches.Contains(ouverte)
          ? FindRoot(projet, ouverte) : null;
        // If the opened task gives no usable root, the most recently active root task is used
        // instead.
        if (b == null || b.Retiree || b.Amelioration != null)
            b = projet.Taches.Where(t => IsRootTask(projet, t)).OrderByDescending(LatestActivityDate).FirstOrDefault();
        // A root without any blocked root tasks is not treated as a group root.
        return b != null && GetGroupMembers(projet, b).Count > 0 ? b : null;
    }
    public string GetReunionRefusalReason(Project project, Config2 task)
    {
        Config2 root = FindRoot(project, task);
        if (IsRunning(root)) return StringResources.GetString6738();
        if (GetSeparatedTasks(project, root).Any(IsRunning)) return StringResources.GetString6739();
        return null;
    }
    public ResultatReunion MergeTasks(Project project, IEnumerable<Config2> tasks, Config2 ouverte)
    {
        // Input tasks are mapped to their roots and deduplicated, so two tasks from one group
        // count as one candidate.
        List<Config2> candidates = tasks.Where(project.Taches.Contains).Select(t => FindRoot(project, t)).Distinct().Where(t => IsRootTask(project, t)).ToList();
        List<(Config2, string)> refused = []; List<Config2> accepted = [];
        foreach (Config2 c in candidates)
        {
            if (GetReunionRefusalReason(project, c) is { } s) refused.Add((c, s));
            else accepted.Add(c);
        }
        // With fewer than two accepted roots nothing is linked, but the refusals are still
        // returned.
        if (accepted.Count < 2) return new ResultatReunion(null, 0, refused);
        Config2? opened = ouverte is { } && project.Taches.Contains(ouverte) ? FindRoot(project, ouverte) : null;
        // The opened task's root wins if it was accepted; otherwise a root that already has merged
        // tasks is preferred, then the most recently active.
        Config2 root = opened is { } && accepted.Contains(opened) ? opened : accepted.OrderByDescending(t => t.Reunies is { Count: > 0 }).ThenByDescending(LatestActivityDate).First();
        List<Config2> others = accepted.Where(c => c != root).OrderBy(c => c.CreeeLe).ToList();
        LinkTasksToGroup(project, root, others);
        return new ResultatReunion(root, others.Count, refused);
    }
    public ResultatReunion MergeAllEligibleTasks(Project project, Config2 ouverte) => MergeTasks(project, project.Taches.Where(t => IsRootTask(project, t)), ouverte);
    public int AddMembersToGroup(Project projet, Config2 task)
    {
        if (task.Amelioration != null) return 0;
        task = FindRoot(projet, task);
        // Blocked members that are running, or that have running separated tasks, are left out.
        List<Config2> members = GetGroupMembers(projet, task).Where(t => GetReunionRefusalReason(projet, t) == null).ToList();
        if (members.Count == 0)
            return 0;
        LinkTasksToGroup(projet, task, members);
        return members.Count;
    }
    private void LinkTasksToGroup(Project project, Config2 root, List<Config2> tasks)
    {
        root.Reunies ??= [];
        foreach (Config2 f in tasks)
        {
            List<string> separated = f.Separees.ToList();
            // The Meeting keeps the member's previous Separees, which is what SeparateGroup
            // restores later.
            root.Reunies.Add(new Meeting { Id = f.Id, Separees = separated, LastDate = DateTimeOffset.Now });
            f.Separees.Clear();
            foreach (string id in separated.Prepend(f.Id))
                if (id != root.Id && !root.Separees.Contains(id)) root.Separees.Add(id);
        }
        List<string> ordered = GetSeparatedTasks(project, root).OrderBy(t => t.CreeeLe).Select(t => t.Id).ToList();
        // Ids that GetSeparatedTasks resolves come first, ordered by creation date; any other ids
        // follow in their existing order.
        root.Separees = [.. ordered, .. root.Separees.Where(id => !ordered.Contains(id))];
        LogAndNotify(project, root, tasks.Count == 1 ? StringResources.GetString6741() + tasks[0].Titre + StringResources.GetString6742() : StringResources.GetString4938() + tasks.Count + StringResources.GetString6740());
        RefreshAll();
        Change?.Invoke();
    }
    public static List<Config2> CollectGroupMembers(Project project, Config2 root)
    {
        List<Config2> members = [];
        // A root with a null or empty Reunies has no members.
        if (root.Reunies is not { Count: > 0 }) return members;
        HashSet<string> seen = [root.Id];
        Queue<Config2> queue = new([root]);
        while (queue.Count > 0)
        {
            // Breadth-first walk: members' own Reunies are followed too, and the seen set stops
            // cycles and repeated ids.
            foreach (Meeting group in queue.Dequeue().Reunies ?? [])
            {
                if (!seen.Add(group.Id)) continue;
                Config2? member = project.Taches.FirstOrDefault(t => t.Id == group.Id);
                // A recorded task is counted only while it still resolves to this root.
                if (member != null && FindRoot(project, member) == root)
                {
                    members.Add(member);
                    queue.Enqueue(member);
                }
            }
        }
        return members;
    }
    /// <summary>
    /// Returns null for a root itself or for a task that is not a merged member of its root.
    /// </summary>
    public static Config2? FindGroupOwner(Project project, Config2 task) { Config2 root = FindRoot(project, task); return root == task || !CollectGroupMembers(project, root).Contains(task) ? null : root; }
    /// <summary>
    /// Scans the Meetings of the root and of its separated tasks, and takes the last one that names
    /// the task either directly or among its saved separated ids.
    /// </summary>
    public static DateTimeOffset? GetLastMergeDate(Project project, Config2 task) { Config2 root = FindRoot(project, task); return GetSeparatedTasks(project, root).Prepend(root).SelectMany(t => t.Reunies ?? []).LastOrDefault(g => g.Id == task.Id || g.Separees.Contains(task.Id))?.LastDate; }
    public static bool HasMergedTasks(Project project, Config2 task) => FindRoot(project, task) is { Reunies.Count: > 0 };
    public string GetSeparationRefusalReason(Project project, Config2 task)
    {
        Config2 root = FindRoot(project, task);
        // The same running checks as for merging, reported with a single message.
        return IsRunning(root) || GetSeparatedTasks(project, root).Any(IsRunning) ? StringResources.GetString6743() : null;
    }
    public int SeparateGroup(Project project, Config2 task)
    {   Config2 root = FindRoot(project, task);
       if (root.Reunies is not { Count: > 0 } || GetSeparationRefusalReason(project, root) != null) return 0;
        var ids = project.Taches.Select(t => t.Id).ToHashSet();
        int restored = 0;
        // Meetings are undone newest first. Calling Enumerable.Reverse directly gives a reversed
        // sequence without reordering the stored list.
        foreach (Meeting group in Enumerable.Reverse(root.Reunies))
        {
            var groupIds = group.Separees.Prepend(group.Id).ToHashSet();
            root.Separees.RemoveAll(groupIds.Contains);
            if (project.Taches.FirstOrDefault(t => t.Id == group.Id) is { } member)
            {
                // The saved ids are restored only for tasks that still exist, followed by any ids
                // the member has gained since that are not in the saved list.
                member.Separees = new List<string>(group.Separees.Where(ids.Contains)
                    .Concat(member.Separees.Where(id => !group.Separees.Contains(id))));
                 restored++;
            }
        }
        // All Meetings are dropped, including those whose member task no longer exists, and those
        // are left out of the returned count.
        root.Reunies = null;
        LogAndNotify(project, root, restored != 1 ? StringResources.GetString6744() + restored + StringResources.GetString6745() : StringResources.GetString6746());
        RefreshAll();
        Change?.Invoke();
        return restored;
    }
}
