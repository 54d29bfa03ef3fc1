/*
 * Drives the end of each round of a task's improvement loop, where a round either produces a new
 * version or grades the latest one. HandleImprovementEndAsync reads the round result from fin and
 * checks am.Etape to decide which kind of round it was. After a version is recorded, the step
 * becomes Notation; after a grading that keeps the loop going, it becomes Correction. Each stop
 * goes through ReportFailureAsync, which marks the task finished, saves every project, raises
 * Evenement and refreshes. WhenFirstCompletedAsync is a standalone helper that races several
 * string calls against a shared deadline.
 */
using AiSelection;
using Animation;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    // Renvoie la première réponse obtenue avant l'échéance, ou null si aucune n'aboutit à temps.
    private static async System.Threading.Tasks.Task<string?> WhenFirstCompletedAsync(List<System.Threading.Tasks.Task<string?>> appels, System.TimeSpan delai)
    {
        // The deadline is measured from this moment, so each pass of the loop waits only for what
        // is left. For example, with a 10 s delay and a call that fails after 3 s, the next wait
        // is about 7 s.
        System.DateTime debut = System.DateTime.Now;
        System.Exception? derniereErreur = null;
        var enCours = appels.ToList();

        try
        {
            while (enCours.Count > 0)
            {
                var restant = delai - (System.DateTime.Now - debut);

                if (restant <= System.TimeSpan.Zero)
                {
                    return null;
                }

                System.Threading.Tasks.Task<System.Threading.Tasks.Task<string?>> premiere =
                    System.Threading.Tasks.Task.WhenAny(enCours);

                // A null-returning success also ends the race with null, exactly like a timeout.
                if (await System.Threading.Tasks.Task.WhenAny(premiere, System.Threading.Tasks.Task.Delay(restant)) != premiere)
                {
                    return null;
                }

                System.Threading.Tasks.Task<string?> terminee = await premiere;

                // The finished task is removed so the next WhenAny waits only on calls still
                // running.
                _ = enCours.Remove(terminee);

                try
                {
                    return await terminee;
                }
                catch (System.Exception erreur) when (erreur is System.InvalidOperationException
                    or System.Net.Http.HttpRequestException
                    or System.Threading.Tasks.TaskCanceledException
                    or System.IO.IOException
                    or System.ComponentModel.Win32Exception
                    or System.Text.Json.JsonException
                    or System.OperationCanceledException)
                {
                    // A listed failure does not end the race; the next call still gets its chance,
                    // and only the most recent error is kept.
                    derniereErreur = erreur;
                }
            }

            // A cancellation alone never surfaces to the caller and gives null. Any other kept
            // error is rethrown once every call has failed.
            if (derniereErreur is not null and not System.OperationCanceledException)
            {
                throw derniereErreur;
            }

            return null;
        }
        finally
        {
            // Calls still pending get a continuation that only runs when they fault. Reading their
            // Exception marks the failure as observed, even though nobody awaits them.
            foreach (var appel in enCours)
            {
                _ = appel.ContinueWith(
                    static echec => echec.Exception,
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }

    /// <summary>
    /// Met l'amélioration en pause avec sa raison : la tâche reste dans la file, retenue par
    /// IsImprovementHeld jusqu'à ResumeImprovement.
    /// </summary>
    private Task PauseTaskAsync(Project projet, Config2 tache, string raison)
    {
        Improvement am = tache.Amelioration!;
        // The stored reason is what holds the task until it is resumed.
        am.Pause = raison;
        // The stop request is consumed by the pause, so a resumed loop runs its next round.
        am.Stop = false;
        tache.Statut = JobState.EnAttente;
        ProjectStore.SaveProjects(projects);
        // The message joins project name, task title and reason with the same separator string.
        Evenement?.Invoke(projet.Nom + StringResources.GetString235() + tache.Titre + StringResources.GetString235() + raison);
        RefreshAll();
        return Task.CompletedTask;
    }

    /// <summary>Termine la boucle d'amélioration de la tâche et en donne le motif.</summary>
    private Task ReportFailureAsync(Project projet, Config2 tache, string motif)
    {
        Improvement am = tache.Amelioration!;
        // Used for every end of the loop, not only errors; a reached score threshold also ends
        // here.
        am.Etape = ReviewStep.Fini;
        am.Fin = motif;
        tache.Statut = JobState.Terminee;
        tache.FinLe = System.DateTimeOffset.Now;
        ProjectStore.SaveProjects(projects);
        Evenement?.Invoke(projet.Nom + StringResources.GetString235() + tache.Titre + StringResources.GetString235() + motif);
        RefreshAll();
        return Task.CompletedTask;
    }

    // Traite la fin d'un tour d'amélioration : notation de la version ou enregistrement d'une nouvelle version.
    private async System.Threading.Tasks.Task HandleImprovementEndAsync(Project projet, Config2 tache, Improvement am, SuiviClaude.FinClaude fin)
    {
        // The flag is read before it is cleared, so a failed grading can be retried exactly once.
        bool relanceNote = am.RelanceNote;
        am.EtapeCommencee = am.RelanceNote = false;
        tache.Resultat = fin.Texte;

        // A failed round ends the loop, naming the round and at most 160 characters of the output
        // with line endings replaced.
        if (fin.Erreur)
        {
            await RemoveWorkspaceAsync(projet, tache, false);
            await ReportFailureAsync(projet, tache,
                $"{StringResources.GetString10696()}{am.Tour}{StringResources.GetString262()}{TextFormatter.Truncate(fin.Texte.ReplaceLineEndings(StringResources.GetString197()), 160)}{StringResources.GetString381()}");
            return;
        }

        if (am.Etape == ReviewStep.Notation)
        {
            // Grading always applies to the most recently added version.
            Attempt version = am.Versions[^1];

            if (ParseJsonLimits(fin.Texte) is not { } notes)
            {
                // The first unparsable grading re-queues the same step with the retry flag set.
                // The second ends the loop.
                if (!relanceNote)
                {
                    am.RelanceNote = am.EtapeCommencee = true;
                    tache.Statut = JobState.EnAttente;
                    return;
                }

                await RemoveWorkspaceAsync(projet, tache, false);
                await ReportFailureAsync(projet, tache, StringResources.GetString10697());
                return;
            }

            var (fonctionnalites, design, problemes) = notes;

            // The best score among the other graded versions, or -1 when none has a score yet.
            int meilleurScore = am.Versions
                .Where(autre => autre != version && autre.Score.HasValue)
                .Select(autre => autre.Score.GetValueOrDefault())
                .DefaultIfEmpty(-1)
                .Max();

            version.Fonctionnalites = fonctionnalites;
            version.Design = design;
            version.Score = fonctionnalites + design;
            version.Problemes = problemes;

            tache.Resultat = $"{StringResources.GetString10698()}{version.Numero}{StringResources.GetString235()}{version.Score}{StringResources.GetString10699()}{StringResources.GetString10700()}{fonctionnalites}{StringResources.GetString10701()}{design}{StringResources.GetString10702()}"
                + (problemes.Count == 0
                    ? StringResources.GetString10704()
                    : StringResources.GetString10703() + string.Join(StringResources.GetString242(), problemes.Select(Lookups.Instance.FormatNumberedLine)));

            // The first graded version leaves the counter alone. Later ones reset it only with a
            // gain of at least 3. With a best of 10, a score of 13 resets it to 0, while 12 adds
            // one.
            if (meilleurScore >= 0)
            {
                am.SansProgres = version.Score >= meilleurScore + 3 ? 0 : am.SansProgres + 1;
            }

            Evenement?.Invoke(
                $"{projet.Nom}{StringResources.GetString10705()}{version.Numero}{StringResources.GetString10706()}{version.Score}{StringResources.GetString10707()}{StringResources.GetString10708()}{fonctionnalites}{StringResources.GetString10709()}{design}{StringResources.GetString10710()}{TextFormatter.FormatCount(problemes.Count, StringResources.GetString833())}{StringResources.GetString1096()}");

            string? motif;
            // The checks run in this order and the first match gives the stop reason. A null motif
            // means the loop goes on.
            if (am.Stop)
            {
                motif = am.MotifArret;
            }
            else if (projet.AmeliorationCoupee || (am.Automatique && !projet.AmeliorationAutomatique))
            {
                motif = StringResources.GetString10719();
            }
            else if (version.Score >= am.Seuil)
            {
                motif = $"{StringResources.GetString10716()}{version.Score}{StringResources.GetString10717()}{am.Seuil}{StringResources.GetString10718()}";
            }
            else if (!am.SansLimite && am.Versions.Count - 1 >= am.ToursMax)
            {
                motif = TextFormatter.FormatCount(am.ToursMax, StringResources.GetString3373()) + StringResources.GetString10715();
            }
            else if (am.SansLimite && am.Versions.Count - 1 >= ToursPlafond)
            {
                motif = $"{ToursPlafond}{StringResources.GetString10714()}";
            }
            else if (am.SansProgres >= 2)
            {
                motif = $"{StringResources.GetString10712()}{3}{StringResources.GetString10713()}";
            }
            else if (problemes.Count == 0)
            {
                motif = StringResources.GetString10711();
            }
            else
            {
                // Reached only when problems remain; CheckBudget returns null to let the loop
                // continue.
                motif = CheckBudget(am, tache);
            }

            if (motif != null)
            {
                await RemoveWorkspaceAsync(projet, tache, false);
                await ReportFailureAsync(projet, tache, motif);
                return;
            }

            // Only the first 2 problems (ledger mode) or 3 problems go into the next correction
            // round.
            am.EnCorrection = problemes.Take(Autonomy.IsLedgerMode(projet, settingsProvider()) ? 2 : 3).ToList();
            am.Etape = ReviewStep.Correction;
            tache.Statut = JobState.EnAttente;
            // The estimate is cleared so the next round gets a fresh one.
            tache.MinutesPrevues = null;
            return;
        }

        // The new version's number equals its index in Versions.
        int numero = am.Versions.Count;
        // Changed files are counted before the workspace is removed. The count then decides the
        // flag passed to the removal.
        tache.FichiersModifies = await LoadChangedFilesAsync(tache, projet);

        if (projet.EstMod && tache.Version != null && ModLocator.HasVersion(projet, tache.Version))
        {
            tache.VersionLivree = tache.Version;
        }

        await RemoveWorkspaceAsync(projet, tache, tache.FichiersModifies > 0);

        // A round that changed nothing ends the loop without adding a version.
        if (tache.FichiersModifies == 0)
        {
            await ReportFailureAsync(projet, tache,
                $"{StringResources.GetString10720()}{am.Tour}{StringResources.GetString10721()}");
            return;
        }

        if (tache.FichiersModifies > 0)
        {
            try
            {
                // The merge message carries the version number and up to 200 characters of the
                // corrected problems.
                await MergeTaskBranchAsync(projet, tache,
                    $"{StringResources.GetString10722()}{numero}{StringResources.GetString235()}{TextFormatter.Truncate(string.Join(StringResources.GetString305(), am.EnCorrection), 200)}");
            }
            catch (System.InvalidOperationException erreur)
            {
                // On a merge conflict or refusal, a git command runs on the task branch, the
                // branch is forgotten and the loop ends.
                await GitClient.RunGitSucceedsAsync(projet.Dossier, new string[] { StringResources.GetString10686(), StringResources.GetString10687(), tache.Branche });
                tache.Branche = null;
                await ReportFailureAsync(projet, tache,
                    $"{StringResources.GetString10720()}{am.Tour}{StringResources.GetString10723()}{erreur.Message}{StringResources.GetString381()}");
                return;
            }
        }

        // Its trimmed output is stored as the version's commit.
        string commit = (await GitClient.RunGitAsync(projet.Dossier, new string[] { StringResources.GetString5667(), StringResources.GetString10530() })).Trim();
        string changements = tache.FichiersModifies > 0 ? ExtractSummaryLine(fin.Texte) : StringResources.GetString10724();

        am.Versions.Add(new Attempt
        {
            Numero = numero,
            Commit = commit,
            Changements = changements,
            Corriges = am.EnCorrection.ToList(),
        });
        am.Active = numero;
        am.EnCorrection = new List<string>();
        // The next round grades this new version.
        am.Etape = ReviewStep.Notation;
        tache.Version = null;

        Evenement?.Invoke(
            $"{projet.Nom}{StringResources.GetString10725()}{numero}{StringResources.GetString10726()}{TextFormatter.FormatCount(tache.FichiersModifies, StringResources.GetString588())}{StringResources.GetString2957()}{TextFormatter.Truncate(changements, 140)}");

        // A stop request or an exhausted budget ends the loop right after recording. CheckBudget
        // is called again to build the message.
        if (am.Stop || CheckBudget(am, tache) != null)
        {
            await ReportFailureAsync(projet, tache,
                am.Stop
                    ? am.MotifArret
                    : CheckBudget(am, tache) + $"{StringResources.GetString10727()}{numero}{StringResources.GetString10728()}");
            return;
        }

        // Otherwise the task is re-queued for the grading round.
        tache.Statut = JobState.EnAttente;
        tache.MinutesPrevues = null;
    }
}
