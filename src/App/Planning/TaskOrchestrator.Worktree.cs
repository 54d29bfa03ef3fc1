/*
 * Manages each task's own git worktree inside the project repository. It creates the worktree on a
 * per-task branch from the current head, rebuilds it after it vanished, tears it down, and resets
 * or retries the task's recorded state. Prepare and Restore store the base commit and branch on
 * the task before adding the worktree, and RemoveWorkspaceAsync clears Espace so a later
 * preparation starts fresh. Every git call goes through GitClient with arguments taken from
 * StringResources. Commits are made only when the project's GitGereParApp flag is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AiSelection;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    /// <summary>
    /// The order of steps matters. LaunchTask and orphan cleanup run first. The optional commit
    /// then runs before HEAD is read, so BaseCommit includes any pending work. The branch and path
    /// are set before the worktree is added.
    /// </summary>
    internal static async Task PrepareWorktreeAsync(Project projet, Config2 tache)
    {
        await LaunchTask(projet, tache);
        await CleanOrphanDirectoriesAsync(projet);
        if (projet.GitGereParApp)
        {
            await GitClient.CommitAsync(projet.Dossier, StringResources.PreparationCommitPrefix() + tache.Id);
        }
        // BaseCommit is the trimmed output of the revision command run on the project folder. It
        // later becomes the start point given to AddWorktreeAsync.
        tache.BaseCommit = (await GitClient.RunGitAsync(projet.Dossier, new[] { StringResources.RevisionCommand(), StringResources.HeadRevision() })).Trim();
        tache.Branche = StringResources.TaskBranchPrefix() + tache.Id;
        tache.Espace = BuildWorktreePath(projet, tache);
        string place = tache.Espace;
        // If the folder exists and cannot be deleted, a numeric suffix is tried instead: the base
        // path plus the separator and 2, then 3, and so on until a name is free. Each try is
        // rebuilt from BuildWorktreePath, so the suffixes never stack up.
        if (Directory.Exists(tache.Espace) && !await Task.Run(() => TryDeleteDirectory(place)))
        {
            int suffix = 2;
            while (Directory.Exists(tache.Espace))
            {
                tache.Espace = BuildWorktreePath(projet, tache) + StringResources.WorkspaceSuffixSeparator() + suffix;
                suffix++;
            }
        }
        // The parent folder must exist before git adds the worktree beneath it.
        Directory.CreateDirectory(Path.GetDirectoryName(tache.Espace));
        await AddWorktreeAsync(projet.Dossier, tache.Espace, tache.Branche, tache.BaseCommit);
        // Hidden is OR-ed onto the folder's existing attributes, so its other flags are kept.
        File.SetAttributes(tache.Espace, File.GetAttributes(tache.Espace) | FileAttributes.Hidden);
    }

    /// <summary>Ajoute la copie de travail : une nouvelle branche depuis la base, ou une branche existante.</summary>
    private static Task AddWorktreeAsync(string depot, string chemin, string? branche, string? depart)
    {
        // The new-branch option and its name go before the path, and the start point goes after
        // it. When branche is null, no branch is created and depart names the existing branch to
        // check out, as RestoreWorktreeAsync uses it.
        List<string> arguments = new() { StringResources.WorktreeCommand(), StringResources.WorktreeAdd() };
        if (branche != null)
        {
            arguments.Add(StringResources.NewBranchOption());
            arguments.Add(branche);
        }
        arguments.Add(chemin);
        if (depart != null)
        {
            arguments.Add(depart);
        }
        return GitClient.RunGitAsync(depot, arguments.ToArray());
    }

    /// <summary>
    /// The worktree is always rebuilt at the unsuffixed path. git force-removes any existing folder
    /// first, and a direct delete clears whatever git left behind. IO and permission errors are
    /// only reported, so the rebuild still goes on. Prune then drops stale worktree records.
    /// </summary>
    internal static async Task RestoreWorktreeAsync(Project projet, Config2 tache)
    {
        string path = BuildWorktreePath(projet, tache);
        if (Directory.Exists(path))
        {
            await GitClient.RunGitSucceedsAsync(projet.Dossier, new[] { StringResources.WorktreeCommand(), StringResources.WorktreeRemove(), StringResources.ForceOption(), path });
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ErrorReporter.Report(ex, true);
            }
        }
        await GitClient.RunGitSucceedsAsync(projet.Dossier, new[] { StringResources.WorktreeCommand(), StringResources.WorktreePrune() });
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string branch = tache.Branche;
        // The task's branch is reused when it has both a branch and a base commit and the branch
        // verifies. Otherwise a fresh branch is made from the current HEAD, after deleting any
        // leftover branch of the same name; the result of that delete is ignored.
        if (branch != null && tache.BaseCommit != null
            && await GitClient.RunGitSucceedsAsync(projet.Dossier, new[] { StringResources.RevisionCommand(), StringResources.VerifyOption(), StringResources.QuietOption(), branch }))
        {
            await AddWorktreeAsync(projet.Dossier, path, null, branch);
        }
        else
        {
            if (projet.GitGereParApp)
            {
                await GitClient.CommitAsync(projet.Dossier, StringResources.RecreationCommitPrefix() + tache.Id);
            }
            tache.BaseCommit = (await GitClient.RunGitAsync(projet.Dossier, new[] { StringResources.RevisionCommand(), StringResources.HeadRevision() })).Trim();
            tache.Branche = StringResources.TaskBranchPrefix() + tache.Id;
            await GitClient.RunGitSucceedsAsync(projet.Dossier, new[] { StringResources.BranchCommand(), StringResources.DeleteBranchOption(), tache.Branche });
            await AddWorktreeAsync(projet.Dossier, path, tache.Branche, tache.BaseCommit);
        }
        // This overwrites any suffixed path that PrepareWorktreeAsync may have chosen.
        tache.Espace = path;
        File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
    }

    /// <summary>
    /// Calls LaunchTask, then clears every field produced by a run. Lists are replaced with new
    /// empty ones rather than null. The log file is deleted if it exists, then the views are
    /// refreshed.
    /// </summary>
    internal async Task ResetTaskAsync(Project projet, Config2 tache)
    {
        await LaunchTask(projet, tache);
        tache.Statut = JobState.EnAttente;
        tache.Bilan = null;
        tache.Resultat = tache.Erreur = tache.BaseCommit = tache.Version = tache.VersionLivree = tache.RaisonPause = null;
        tache.PourToi = new();
        tache.Propositions = new List<string>();
        tache.Boutons = new List<string>();
        tache.Idees = null;
        tache.DebutLe = tache.FinLe = tache.RepriseApres = null;
        tache.MinutesPrevues = null;
        tache.MinutesTravail = 0d;
        tache.Echanges = new List<Exchange2>();
        tache.DerniereSession = null;
        tache.CoutUsd = tache.CoutSessionVu = 0d;
        tache.SessionCoutee = null;
        tache.FichiersModifies = 0;
        if (File.Exists(tache.Journal))
        {
            File.Delete(tache.Journal);
        }
        RefreshAll();
    }

    /// <summary>
    /// Reprend une tâche arrêtée ou finie pour un nouveau passage (menu « relancer » de la page,
    /// arrêt de tâches) : son espace, son résultat, ses échanges et son journal sont effacés et
    /// elle revient en attente.
    /// </summary>
    internal Task ReviewTaskAsync(Project projet, Config2 tache) => ResetTaskAsync(projet, tache);

    /// <summary>
    /// LaunchTask runs only when no files were modified, so a worktree that holds changes is kept.
    /// The status is set to waiting before DispatchReadyTasks so that the dispatcher can pick the
    /// task up.
    /// </summary>
    internal async Task RetryTaskAsync(Project projet, Config2 tache)
    {
        if (tache.FichiersModifies == 0)
        {
            await LaunchTask(projet, tache);
        }
        await GitClient.RunGitSucceedsAsync(projet.Dossier, new[] { StringResources.WorktreeCommand(), StringResources.WorktreePrune() });
        tache.Erreur = tache.RaisonPause = null;
        tache.RepriseApres = null;
        tache.Finie = false;
        tache.Statut = JobState.EnAttente;
        EnableQueue(projet);
        RefreshAll();
        DispatchReadyTasks();
    }

    /// <summary>
    /// Processes running in the folder are killed before git removes it, so that open files cannot
    /// block the removal. A direct delete follows as a fallback. When garderBranche is true the
    /// branch is kept. SessionId moves to DerniereSession only when it is not null, so an earlier
    /// value survives.
    /// </summary>
    internal static async Task RemoveWorkspaceAsync(Project projet, Config2 tache, bool garderBranche)
    {
        if (tache.Espace != null)
        {
            string copie = tache.Espace;
            await Task.Run(() => KillProcessesInDirectory(copie));
            await GitClient.RunGitSucceedsAsync(projet.Dossier, new[] { StringResources.WorktreeCommand(), StringResources.WorktreeRemove(), StringResources.ForceOption(), tache.Espace });
            await Task.Run(() => TryDeleteDirectory(copie));
            await GitClient.RunGitSucceedsAsync(projet.Dossier, new[] { StringResources.WorktreeCommand(), StringResources.WorktreePrune() });
        }
        if (!garderBranche && tache.Branche != null)
        {
            await GitClient.RunGitSucceedsAsync(projet.Dossier, new[] { StringResources.BranchCommand(), StringResources.DeleteBranchOption(), tache.Branche });
            tache.Branche = null;
        }
        tache.Espace = null;
        tache.DerniereSession = tache.SessionId ?? tache.DerniereSession;
        tache.SessionId = null;
    }

    /// <summary>
    /// When git is managed by the app, the current state is committed first. Otherwise the status
    /// output must equal the GetString138 resource, or an InvalidOperationException is thrown.
    /// Active is updated only after CommitChangesAsync succeeds.
    /// </summary>
    internal static async Task RecordVersionAsync(Project projet, Improvement projectState, Attempt version)
    {
        if (projet.GitGereParApp)
        {
            await GitClient.CommitAsync(projet.Dossier, StringResources.VersionCommitPrefix() + version.Numero);
        }
        else if ((await GitClient.RunGitAsync(projet.Dossier, new[] { StringResources.StatusCommand(), StringResources.PorcelainOption() })).Trim() != StringResources.GetString138())
        {
            throw new InvalidOperationException(StringResources.UncommittedChangesMessage());
        }
        string message = StringResources.VersionRestorePrefix() + version.Numero + StringResources.VersionRestoreSeparator() + DescribeVersion(version);
        await GitClient.CommitChangesAsync(projet.Dossier, version.Commit, message);
        projectState.Active = version.Numero;
    }
}
