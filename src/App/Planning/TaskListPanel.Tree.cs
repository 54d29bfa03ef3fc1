/*
 * Builds the status text and colour for the project and for each task, sorts tasks into time
 * groups, builds the parent/child tree of visible tasks, reorders tasks by drag, and draws tree
 * connectors. chefsFil (child to chef), equipesFil (chef to team, chef first) and groupesFil (task
 * to group) are shared state. RebuildFilteredTree fills the first two, and ComputeGroups reads
 * equipesFil, so the tree must be rebuilt before the groups are computed. CanMoveTask, MoveTask
 * and DrawConnector read these maps together with filCourant. Every edit to Projet.Taches is
 * followed by orchestrateur.RefreshAll and then RebuildTaskList, so the maps are recomputed from
 * the new order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AiSelection;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskListPanel : Panel
{
    /// <summary>
    /// A retired task never counts as queued, even when its status is still waiting or waiting for
    /// a reset.
    /// </summary>
    private static bool IsQueuedTask(Config2 tache) => !tache.Retiree && tache.Statut is JobState.EnAttente or JobState.AttenteReset;

    private static bool IsImprovingTask(Config2 tache) => tache.EnAmelioration;

    /// <summary>
    /// Needs both an end time and a status outside the three active states, so a task that has
    /// FinLe set but is still EnCours is not finished.
    /// </summary>
    private static bool IsFinishedTask(Config2 tache) => tache.FinLe.HasValue && tache.Statut is not (JobState.EnAttente or JobState.EnCours or JobState.AttenteReset);

    private string GetProjectStatus()
    {
        int queued = Projet.Taches.Count(IsQueuedTask);
        bool running = Projet.Taches.Any(orchestrateur.IsRunning);
        Config2? improving = Projet.Taches.FirstOrDefault(IsImprovingTask);
        // The first improving task that has an Amelioration object replaces the whole queue
        // summary; any other improving tasks are not reported.
        if (improving?.Amelioration is { } improvement)
        {
            string usage = Translator.Translate(StringResources.GetString6962()
                + TaskOrchestrator.GetUsagePercent(improving, config()).ToString(StringResources.GetString236())
                + StringResources.GetString6963());
            // The budget text is added only for a positive budget; zero or a negative value gives
            // the neutral string instead.
            string budget = improvement.Budget > 0d
                ? Translator.Translate(StringResources.GetString6964()
                    + improvement.Budget.ToString(StringResources.GetString236())
                    + StringResources.GetString405())
                : StringResources.GetString138();
            string costs = usage + budget;
            // A paused improvement returns early, so the queue-inactive suffix at the end of the
            // next return is never added to it.
            if (improvement.Pause is { } pause)
                return Translator.Translate(StringResources.GetString6965() + pause + StringResources.GetString6966()) + StringResources.GetString314() + costs;
            return Translator.Translate(StringResources.GetString6967() + improvement.TexteTour
                    + StringResources.GetString6968() + improvement.TexteScore
                    + StringResources.GetString6969() + improvement.Seuil
                    + StringResources.GetString6970() + improvement.TexteEnCours)
                + StringResources.GetString314() + costs
                + (Projet.FileActive ? StringResources.GetString138() : StringResources.GetString979() + Translator.Translate(StringResources.GetString6971()));
        }

        string text;
        // The branch order decides which case wins. For example, queued = 3, nothing running, the
        // queue active and blocage set gives the blocage text, even though the last branch would
        // also match.
        if (!Projet.FileActive)
            text = StringResources.GetString6977() + queued + StringResources.GetString6975();
        else if (!running && queued > 0 && blocage != null)
            text = StringResources.GetString6976() + blocage + StringResources.GetString232();
        else if (running)
            text = StringResources.GetString6974() + queued + StringResources.GetString6975();
        else if (queued <= 0)
            text = StringResources.GetString6972();
        else
            text = queued + StringResources.GetString6973();

        string status = Translator.Translate(text);
        // The pause date is added only while the queue is active; an inactive queue already says
        // so in the text above.
        if (Projet.PauseLe is { } pausedAt && Projet.FileActive)
        {
            status = status + StringResources.GetString197() + Translator.Translate(StringResources.GetString6978())
                + StringResources.GetString197() + TextFormatter.FormatDate(pausedAt) + StringResources.GetString232();
        }
        return status;
    }

    private (Color, string) GetTaskStatusStyle(Config2 task)
    {
        (Color, string)? FinishedImprovement()
        {
            var filter = new ActiveNumberFilter { Owner = task.Amelioration };
            if (filter.Owner == null || filter.Owner.Etape != ReviewStep.Fini)
                return null;
            int? score = filter.Owner.Versions.FirstOrDefault(filter.MatchesActive)?.Score;
            string scoreText = score.HasValue
                ? StringResources.GetString262() + score.Value + StringResources.GetString6606()
                : StringResources.GetString138();
            return (Palette2.Vert, StringResources.GetString6981() + filter.Owner.Active + StringResources.GetString6982() + scoreText);
        }

        switch (task.Statut)
        {
            case JobState.Terminee:
            case JobState.AucunChangement:
            case JobState.Arretee:
            case JobState.Echec:
                // The Finie flag overrides the per-status texts for all four stopped states; only
                // Terminee gets its own wording here.
                if (task.Finie)
                    return (Palette2.Vert, task.Statut == JobState.Terminee ? StringResources.GetString6979() : StringResources.GetString2193());
                switch (task.Statut)
                {
                    case JobState.Terminee:
                        return (Palette2.Vert, (task.FichiersModifies > 0
                                ? StringResources.GetString6994() + TextFormatter.FormatCount(task.FichiersModifies, StringResources.GetString588()) + StringResources.GetString4657()
                                : StringResources.GetString6993())
                            + GetVersionText(task));
                    case JobState.AucunChangement:
                        return FinishedImprovement() ?? (Palette2.Bleu, StringResources.GetString6995());
                    case JobState.Arretee:
                        return (Palette2.Orange, StringResources.GetString6998());
                    default:
                        return (Palette2.Rouge, StringResources.GetString6996());
                }

            case JobState.EnCours:
            case JobState.EnAttente:
                // An improvement shows its round and score both while running and while waiting;
                // only the trailing state word differs.
                if (task.EnAmelioration && task.Amelioration is { } improvement)
                {
                    Color color = task.Statut == JobState.EnCours ? Palette2.Bleu : Palette2.TexteDiscret;
                    string state = task.Statut == JobState.EnCours
                        ? improvement.TexteEnCours
                        : improvement.Pause != null ? StringResources.GetString398() : StringResources.GetString368();
                    return (color, StringResources.GetString6980() + improvement.TexteTour
                        + StringResources.GetString314() + improvement.TexteScore
                        + StringResources.GetString314() + state);
                }

                if (task.Statut == JobState.EnCours)
                {
                    ProgressEstimator2? progress = orchestrateur.GetProgress(task);
                    string elapsed = TextFormatter.FormatDuration(TaskEstimator.GetTotalWorkTime(task));
                    // Valeur is a fraction, so 0.42 is shown as 42 in the numeric format, followed
                    // by the label and the elapsed work time.
                    string progressText = progress == null
                        ? StringResources.GetString6983() + elapsed + StringResources.GetString6984()
                        : (progress.Valeur * 100d).ToString(StringResources.GetString236()) + StringResources.GetString5046()
                            + progress.Libelle + StringResources.GetString314() + elapsed + StringResources.GetString6984();
                    return (Palette2.Bleu, progressText);
                }

                if (task.RaisonPause is { } reason)
                {
                    return (Palette2.Orange, StringResources.GetString6985()
                        + (reason == StringResources.GetString3097() ? StringResources.GetString6986() : StringResources.GetString3116())
                        + StringResources.GetString6987()
                        + (task.PeutReprendre ? StringResources.GetString6989() : StringResources.GetString6988()));
                }

                // A timing description from the orchestrator takes precedence over the blocking
                // reason checked below.
                if (orchestrateur.DescribeTaskTime(task) is { } timing)
                    return (Palette2.Bleu, StringResources.GetString5056() + timing);

                string? blocking = orchestrateur.DescribeBlockingReason(Projet, task);
                return (Palette2.TexteDiscret, blocking != null
                    ? StringResources.GetString6991() + blocking
                    : task.PeutReprendre ? StringResources.GetString6990() : StringResources.GetString368());

            case JobState.Appliquee:
                return FinishedImprovement() ?? (Palette2.Vert, StringResources.GetString6999() + GetVersionText(task));

            case JobState.AValider:
                return (Palette2.Orange, StringResources.GetString6992() + task.Origine);

            case JobState.AttenteReset:
                // When RepriseApres is missing, the current time is shown instead.
                return (Palette2.Orange, StringResources.GetString6997() + TextFormatter.FormatDate(task.RepriseApres ?? DateTimeOffset.Now));

            default:
                return (Palette2.Gris, StringResources.GetString138());
        }
    }

    /// <summary>
    /// Only mod projects with a Version get a suffix; a delivered version, when present, is shown
    /// instead of the planned one.
    /// </summary>
    private string GetVersionText(Config2 task)
    {
        if (Projet.EstMod && task.Version != null)
        {
            if (task.VersionLivree == null)
                return StringResources.GetString314() + task.Version + StringResources.GetString7000();
            return StringResources.GetString314() + task.VersionLivree + StringResources.GetString7001();
        }
        return StringResources.GetString138();
    }

    private bool IsMovable(Config2 task) => !task.EnAmelioration;

    /// <summary>
    /// `to` is an insertion slot in filCourant (0 to Count), not an item index. Slots from and from
    /// + 1 would leave the task where it is; for example, with from = 2, slots 2 and 3 are
    /// rejected.
    /// </summary>
    private bool CanMoveTask(int from, int to)
    {
        List<Config2> order = filCourant;
        if (from < 0 || from >= order.Count || to < 0 || to > order.Count || to == from || to == from + 1 || !IsMovable(order[from]))
            return false;

        // A child may only move inside its own team: the row just above the slot must be its chef
        // or a sibling under the same chef.
        if (chefsFil.TryGetValue(order[from], out Config2? chef))
            return to > 0 && (ReferenceEquals(order[to - 1], chef) || ReferenceEquals(chefsFil.GetValueOrDefault(order[to - 1]), chef));

        // A task outside any team cannot be dropped directly above a child, because that would
        // split the child's team.
        if (to < order.Count && chefsFil.ContainsKey(order[to]))
            return false;

        // A top-level task must stay in its time group: either the row at the slot or the row
        // above it must share that group.
        ThreadGroupKey? group = GetTimePosition(from);
        return GetTimePosition(to) == group || GetTimePosition(to - 1) == group;
    }

    /// <summary>
    /// Reorders the chef's Separees id list, then writes the team back into Projet.Taches. The
    /// positions the members already occupy are sorted and refilled in the new order, so tasks
    /// outside the team never shift. For example, members at indices 4, 7 and 9 stay in those three
    /// slots, only in a different order.
    /// </summary>
    private void MoveChildTask(Config2 task, Config2 chef, Config2? target)
    {
        var filter = new ChildFilter { tache = task, chef = chef, Owner = this };
        List<string> separated = filter.chef.Separees;
        // When the task is not listed in Separees, nothing changes.
        if (!separated.Remove(filter.tache.Id))
            return;

        Config2? lastSibling = equipesFil.GetValueOrDefault(filter.chef)?.LastOrDefault(filter.IsNotTaskOrChef);
        // The task goes before the target, or after the last visible sibling, or at the end.
        // IndexOf returning -1 is turned into 0 by the clamp below.
        int index = target != null
            ? separated.IndexOf(target.Id)
            : lastSibling != null ? separated.IndexOf(lastSibling.Id) + 1 : separated.Count;
        separated.Insert(Math.Clamp(index, 0, separated.Count), filter.tache.Id);

        // Distinct keeps a member that is listed twice from claiming two slots.
        List<Config2> members = TaskOrchestrator.GetSeparatedTasks(Projet, filter.chef).Where(filter.IsNotChef).Distinct().ToList();
        // Members not found in Projet.Taches give a negative index and are dropped. The loop below
        // stops at the shorter list, so any extra members are not written.
        List<int> slots = members.Select(filter.GetTaskIndex).Where(i => i >= 0).Order().ToList();
        for (int i = 0; i < slots.Count && i < members.Count; i++)
            Projet.Taches[slots[i]] = members[i];
    }

    private static bool IsStopped(Config2 task)
        => task.Statut is JobState.Terminee or JobState.AucunChangement or JobState.Echec or JobState.Arretee;

    private IEnumerable<Config2> GetSubtasks(Config2 task)
    {
        var filter = new FailedTaskFilter { t = task, Owner = this };
        return TaskOrchestrator.GetSeparatedTasks(Projet, filter.t).Where(filter.IsRetryable);
    }

    /// <summary>
    /// Only stopped tasks that are not running can be toggled. The refresh must run before the
    /// rebuild so that the rebuilt list reflects the new Finie value.
    /// </summary>
    private void ToggleFinished(Config2 task, bool select = true)
    {
        if (!IsStopped(task) || orchestrateur.IsRunning(task))
            return;
        task.Finie = !task.Finie;
        orchestrateur.RefreshAll();
        RebuildTaskList(blocage);
        if (select)
            liste.SelectedItem = task;
        RefreshActions();
    }

    private void MoveTask(int from, int to)
    {
        var chain = new ChainBuilder { Owner = this };
        if (!CanMoveTask(from, to))
            return;

        // Works on a copy of filCourant, so the indices from and to keep pointing at the same rows
        // while Projet.Taches is edited.
        List<Config2> order = filCourant.ToList();
        chain.tache = order[from];
        if (chefsFil.TryGetValue(chain.tache, out Config2? chef))
        {
            // The task is placed before the row at the slot only when that row is a sibling under
            // the same chef; otherwise it goes after the last sibling.
            MoveChildTask(chain.tache, chef,
                to < order.Count && ReferenceEquals(chefsFil.GetValueOrDefault(order[to]), chef) ? order[to] : null);
        }
        else
        {
            // Collects the chain heads in the dragged task's time group. The task is then put
            // before the first other head at or after the slot, or at the end when there is none.
            var heads = new GroupFilter { Builder = chain, groupe = GetTimePosition(from) };
            heads.tetes = order.Where(heads.IsInGroup).ToList();
            Config2? next = order.Skip(to).FirstOrDefault(heads.IsOtherChainHead);
            heads.tetes.Remove(chain.tache);
            heads.tetes.Insert(next == null ? heads.tetes.Count : heads.tetes.IndexOf(next), chain.tache);
            // For every group except Ensuite the head list is reversed, so Projet.Taches receives
            // these chains in the opposite order to filCourant.
            if (heads.groupe.GetValueOrDefault() != ThreadGroupKey.Ensuite)
                heads.tetes.Reverse();

            // Each head is expanded into its chain, duplicates are removed, and tasks no longer in
            // the project are skipped. The chains are removed and reinserted as one block at the
            // smallest old index. For example, tasks at 5, 8 and 12 out of 20 leave 17 items and
            // are reinserted together at 5. The clamp keeps the start within the shortened list.
            List<Config2> moved = heads.tetes.SelectMany(chain.BuildChain).Distinct().Where(Projet.Taches.Contains).ToList();
            int start = moved.Min(chain.GetChainIndex);
            foreach (Config2 item in moved)
                Projet.Taches.Remove(item);
            Projet.Taches.InsertRange(Math.Clamp(start, 0, Projet.Taches.Count), moved);
        }

        // Refresh, rebuild and reselect must run in this order, because the rebuild recreates the
        // list that the selection refers to.
        orchestrateur.RefreshAll();
        RebuildTaskList(blocage);
        liste.SelectedItem = chain.tache;
    }

    /// <summary>
    /// Sort key for the groups: Maintenant comes first, Ensuite second, and every other group last.
    /// </summary>
    private static int GetGroupOrder(ThreadGroupKey group) => group switch
    {
        ThreadGroupKey.Maintenant => 0,
        ThreadGroupKey.Ensuite => 1,
        _ => 2,
    };

    /// <summary>
    /// A task with no entry in groupesFil falls back to the default ThreadGroupKey value.
    /// </summary>
    private ThreadGroupKey GetGroupAt(IReadOnlyList<Config2> order, int index)
        => groupesFil.GetValueOrDefault(order[index]);

    /// <summary>
    /// First classifies each task on its own, then gives every team a single group so that a team
    /// is never split. A team is Maintenant if any member is current or it mixes next and non-next
    /// members, Ensuite if all members are upcoming, and Avant otherwise.
    /// </summary>
    private Dictionary<Config2, ThreadGroupKey> ComputeGroups(IReadOnlyList<Config2> order)
    {
        var state = new GroupingState { Owner = this };
        state.rienNeTourne = !order.Any(state.IsWaitingOrReset);
        state.derniereFinie = order.LastOrDefault(IsFinishedTask);
        state.groupes = order.ToDictionary(t => t, state.ClassifyTask);

        foreach (List<Config2> team in equipesFil.Values)
        {
            ThreadGroupKey group;
            if (team.Any(state.IsCurrentGroup) || (team.Any(state.IsNext) && team.Any(state.IsNotNext)))
                group = ThreadGroupKey.Maintenant;
            else if (team.All(state.IsUpcoming))
                group = ThreadGroupKey.Ensuite;
            else
                group = ThreadGroupKey.Avant;

            foreach (Config2 member in team)
                state.groupes[member] = group;
        }
        return state.groupes;
    }

    /// <summary>
    /// Rebuilds both tree maps from scratch. Each visible task not yet claimed as a child becomes a
    /// chef when it has visible separated tasks. Because tasks are processed in list order, a task
    /// reached as a chef before another chef claims it stays a chef.
    /// </summary>
    private void RebuildFilteredTree(List<Config2> visible)
    {
        var state = new VisibleTasksState { Owner = this };
        chefsFil = new Dictionary<Config2, Config2>();
        equipesFil = new Dictionary<Config2, List<Config2>>();
        state.visibles = visible.ToHashSet();

        foreach (Config2 task in visible)
        {
            var filter = new VisibilityFilter2 { State = state, ExcludedTask = task };
            if (chefsFil.ContainsKey(filter.ExcludedTask))
                continue;

            List<Config2> members = TaskOrchestrator.GetSeparatedTasks(Projet, filter.ExcludedTask).Where(filter.IsVisibleUnfiltered).ToList();
            if (members.Count == 0)
                continue;

            // The team list starts with the chef, followed by its visible members.
            equipesFil[filter.ExcludedTask] = [filter.ExcludedTask, .. members];
            foreach (Config2 member in members)
                chefsFil[member] = filter.ExcludedTask;
        }
    }

    /// <summary>
    /// Tasks in the Avant group, and children that are settled (not running and not waiting, in
    /// progress, awaiting a reset or awaiting validation), get a compact card; every other task
    /// gets a full card.
    /// </summary>
    private bool IsFullCard(Config2 task)
    {
        if (groupesFil.GetValueOrDefault(task) == ThreadGroupKey.Avant)
            return false;

        bool settledChild = chefsFil.ContainsKey(task) && !orchestrateur.IsRunning(task)
            && task.Statut is not (JobState.EnAttente or JobState.EnCours or JobState.AttenteReset or JobState.AValider);
        return !settledChild;
    }

    private int GetIndentation(Config2 task)
        => chefsFil.ContainsKey(task) ? ZoomState.ScaleValue(18) : 0;

    private int GetIndentX(Rectangle bounds)
        => GetColumnX(bounds, 0) + ZoomState.ScaleValue(18);

    /// <summary>
    /// Returns the x position where the row's card content should start: indentX for children and x
    /// otherwise. A row that is neither a child nor followed by a child of its own chef draws
    /// nothing.
    /// </summary>
    private float DrawConnector(Graphics g, Rectangle bounds, IReadOnlyList<Config2> order, int index, float top, float x)
    {
        Config2 task = order[index];
        Config2 chef = chefsFil.GetValueOrDefault(task) ?? task;
        bool continues = index + 1 < order.Count
            && chefsFil.TryGetValue(order[index + 1], out Config2? nextChef)
            && ReferenceEquals(nextChef, chef);
        if (!continues && !chefsFil.ContainsKey(task))
            return x;

        int indentX = GetIndentX(bounds);
        using var pen = new Pen(Color.FromArgb(150, 110, 150, 220), 2f);
        if (chefsFil.ContainsKey(task))
        {
            // The child's vertical line reaches the bottom of the row only when the next row is a
            // sibling; otherwise it stops at top.
            g.DrawLine(pen, indentX, bounds.Y, indentX, continues ? bounds.Bottom : top);
            return indentX;
        }

        // A chef whose next row is its child draws a curve from x at top, bending at the vertical
        // midpoint, to indentX at the bottom of the row.
        float middle = top + (bounds.Bottom - top) / 2f;
        g.DrawBezier(pen, x, top, x, middle, indentX, middle, indentX, bounds.Bottom);
        return x;
    }
}
