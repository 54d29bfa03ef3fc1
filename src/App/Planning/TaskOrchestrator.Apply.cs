/*
 * Handles a task's work: applying a chosen improvement version, removing a task, running a message
 * through a task and reacting to the outcome, and collecting changed files through git.
 * RunTaskAsync chains runs per task through dernierTri, so each run waits for the previous one
 * before acting on its result. RunAfterAsync starts an estimate request and the execution side by
 * side. Then, only if the message is still queued, it picks one follow-up: separating, scheduling
 * suites, resubmitting, or splitting.
 */
using AiSelection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    public enum ApplyMode { Auto, Suite, APart }

    internal async Task ApplyVersionAsync(
      Project project,
      Config2 task,
      Attempt version) {
        Improvement amelioration = task.Amelioration;
        if (amelioration == null) {
            return;
        }
        if (task.EnAmelioration) {
            throw new InvalidOperationException(StringResources.bZn());
        }
        // Any running or waiting task in the whole project blocks the apply, not only this one.
        if (project.Taches.Any(t => t.Statut == JobState.EnCours || t.Statut == JobState.EnAttente)) {
            throw new InvalidOperationException(StringResources.bZO());
        }
        await RecordVersionAsync(project, amelioration, version);
        // Copied to a local before the null check, so an unsubscribe between the check and the
        // call cannot null it.
        Action<string> evenement = this.Evenement;
        if (evenement != null) {
            evenement($"{project.Nom}{StringResources.bZo()}{version.Numero}{StringResources.bZN()}{DescribeVersion(version)}{StringResources.GetString232()}");
        }
        this.RefreshAll();
    }

    internal async Task RemoveTaskAsync(
      Project project,
      Config2 task) {
        await LaunchTask(project, task);
        project.Taches.Remove(task);
        if (System.IO.File.Exists(task.Journal)) {
            System.IO.File.Delete(task.Journal);
        }
        this.RefreshAll();
    }

    private async Task RunTaskAsync(
      Project project,
      Config2 task,
      string message,
      IReadOnlyList<string> pieces,
      bool aPartDemande,
      Config2 ecritDans) {
        Task precedent = this.dernierTri.GetValueOrDefault(task);
        TaskCompletionSource completionSource = new TaskCompletionSource();
        // Registered before awaiting, so a later run of the same task picks this completion as its
        // predecessor.
        this.dernierTri[task] = completionSource.Task;
        try {
            await this.RunAfterAsync(project, task, message, pieces, aPartDemande, ecritDans, precedent);
        }
        finally {
            // Completed even on failure, so a waiting successor is never stuck. The entry is
            // removed only if no newer run has replaced it.
            completionSource.TrySetResult();
            if (this.dernierTri.TryGetValue(task, out Task courante) && courante == completionSource.Task)
                this.dernierTri.Remove(task);
        }
    }

    private async Task RunAfterAsync(
      Project project,
      Config2 task,
      string message,
      IReadOnlyList<string> pieces,
      bool aPartDemande,
      Config2 ecritDans,
      Task? precedent) {
        bool intactParses = this.ShouldSplitReply(project, message, task);
        // A requested apart run skips execution and gets an already-finished success result with
        // no provoked task.
        Task<(bool, string, Config2)> loadTask = aPartDemande ? Task.FromResult<(bool, string, Config2)>((true, StringResources.BLj(), null)) : this.ExecuteTaskAsync(project, task, message, ecritDans);
        string gardee = null;
        // Streamed text builds up in gardee (null plus text gives the text). The second callback
        // writes it to the journal and clears it, so any leftover is logged later.
        Task<WorkEstimate> demande = intactParses ? this.RequestAsync(project, message, aPartDemande ? null : task, new TimeSpan?(), texte => gardee += texte, texte =>
        {
            if (gardee == null)
                return;
            this.AppendJournal(task, gardee);
            gardee = null;
        }) : Task.FromResult<WorkEstimate>(null);
        CancellationTokenSource cancellationTokenSource = intactParses ? this.RunWithCancellation() : null;
        WorkEstimate respirationEffectuee = null;
        bool chargerEssai;
        string chargerMessage;
        Config2 aProvoque;
        try
        {
            try
            {
                respirationEffectuee = await demande;
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, false);
            }
            // When the estimate arrived for a root task with no separated tasks, the execution
            // result is not awaited. It is replaced by (false, default message, null).
            if (respirationEffectuee != null && !aPartDemande && FindRoot(project, task) == task && GetSeparatedTasks(project, task).Count == 0)
            {
                (chargerEssai, chargerMessage, aProvoque) = (false, StringResources.GetString138(), null);
            }
            else
            {
                try
                {
                    (chargerEssai, chargerMessage, aProvoque) = await loadTask;
                }
                catch (Exception ex)
                {
                    // An execution failure is reported and turned into the same failure tuple.
                    ErrorReporter.Report(ex, false);
                    chargerEssai = false;
                    chargerMessage = StringResources.GetString138();
                    aProvoque = null;
                }
            }
        }
        finally
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
        }
        // The predecessor is awaited only after this run's own work, so runs overlap but apply
        // their outcomes in order.
        if (precedent != null)
            await precedent;
        // Acts only if this message is still queued. Every entry with the same text is removed,
        // and the list is dropped once empty.
        if (this.queuedMessages.TryGetValue(task, out var other) && other.RemoveAll(o => o.Item1 == message) > 0)
        {
            if (other.Count == 0)
                this.queuedMessages.Remove(task);
            this.aPartEnTri.Remove((task, message));
            // Skips all follow-up if the project or the task was removed meanwhile.
            if (this.projects.Contains(project) && project.Taches.Contains(task))
            {
                if (respirationEffectuee == null && gardee != null)
                    this.LogAndNotify(project, task, gardee);
                // The last argument is true only when execution neither succeeded nor named a
                // provoked task.
                if (respirationEffectuee == null && this.TrySeparateTask(project, task, message, pieces, !chargerEssai && aProvoque == null))
                    return;
                if (respirationEffectuee != null && aProvoque == null && !task.EnAmelioration)
                    this.ScheduleSuites(project, task, message, pieces, respirationEffectuee);
                else if (aProvoque != null && project.Taches.Contains(aProvoque) && !aProvoque.EnAmelioration)
                {
                    this.LogAndNotify(project, task, string.Concat(StringResources.bZP(), aProvoque.Titre, StringResources.fV(), chargerMessage == StringResources.GetString138() ? StringResources.GetString138() : string.Concat(StringResources.GetString262(), chargerMessage, StringResources.di())));
                    this.Submit(project, aProvoque, message, pieces, false, null, true);
                    this.Change?.Invoke();
                }
                else if (!chargerEssai)
                {
                    // The default message is not journaled; only other failure messages are.
                    if (chargerMessage != StringResources.GetString138())
                        this.AppendJournal(task, string.Concat(StringResources.bZp(), chargerMessage));
                    this.Submit(project, task, message, pieces, false, null, true);
                    this.Change?.Invoke();
                }
                else
                    this.SplitTaskInto(project, task, message, pieces, chargerMessage);
            }
        }
    }

    public async Task<int> LoadChangedFilesAsync(
      Config2 task,
      Project project)
    {
        await GitClient.CommitAsync(task.Espace, StringResources.bZQ() + task.Id + StringResources.GetString235() + task.Titre);
        // Git output is split on newlines, trimmed and stripped of empty lines, so "a.cs\n b.cs
        // \n\n" gives two entries and a count of 2. The list is also cached by task id.
        List<string> list = (await GitClient.RunGitAsync(project.Dossier, StringResources.bSs(), StringResources.bZq(), task.BaseCommit, task.Branche)).Split('\n').Select(ligne => ligne.Trim()).Where(ligne => ligne.Length > 0).ToList();
        DerniersFichiers[task.Id] = list;
        return list.Count;
    }
}
