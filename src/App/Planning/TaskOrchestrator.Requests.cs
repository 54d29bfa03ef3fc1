/*
 * Asks a model to split a task request into parts and records a project's starting version.
 * RequestAsync builds a prompt from the project name, the optional conversation and the message,
 * runs one or two identical queries in parallel under a shared deadline, and keeps the first
 * answer that arrives, with one retry when that answer cannot be read as a plan. SplitTaskAsync
 * calls it for a waiting task and applies the plan only if the task is still unchanged when the
 * answer comes back. InitializeVersionsAsync commits when Git is managed by the app and stores the
 * head commit as version 0.
 */
using AiSelection;
using Animation;
using App.Drawing;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

#nullable disable
namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    /// <summary>The message answers a task that has already run (a reply within it), rather than
    /// adding to a task that has not started yet.</summary>
    private static bool IsFollowUp(Config2 conversation) => conversation.DebutLe.HasValue;

    /// <summary>
    /// Returns null on timeout or on a caught request error; notices go through avis, and entiere
    /// is handed on to SplitIntoParts.
    /// </summary>
    private async Task<WorkEstimate> RequestAsync(Project projet, string message, Config2 conversation, TimeSpan? limite, Action<string> avis, Action<string> entiere)
    {
        ConsigneQueryRunner query = new ConsigneQueryRunner();
        query.projet = projet;
        query.contenu = StringResources.GetString309() + query.projet.Nom;
        // The latest exchange that matches IsManualPending, trimmed; null when there is no
        // conversation or no such exchange.
        string dernier = conversation?.Echanges.LastOrDefault<Exchange2>(Lookups.Instance.IsManualPending)?.Message.Trim();
        if (conversation != null)
        {
            // A final result wins over the earlier conclusion when both exist.
            string resultat = conversation.Resultat ?? conversation.ConclusionAvant;
            query.contenu = string.Concat(new string[]
            {
                query.contenu,
                StringResources.SplitConversationHeader(),
                IsFollowUp(conversation) ? StringResources.SplitReplyModeLabel() : StringResources.SplitTaskModeLabel(),
                StringResources.SplitInstructionHeader(),
                TextFormatter.Truncate(conversation.Consigne.Trim(), 1000),
                dernier != null && dernier.Length > 0 && dernier != message.Trim()
                    ? string.Concat(StringResources.SplitLastMessagePrefix(), IsFollowUp(conversation) ? StringResources.SplitReplyLabel() : StringResources.SplitMessageLabel(), StringResources.LabelSeparator(), TextFormatter.Truncate(dernier, 600))
                    : StringResources.GetString138(),
                resultat != null && resultat.Length > 0
                    ? string.Concat(StringResources.SplitResultHeader(), TextFormatter.Truncate(resultat.Trim(), 600))
                    : StringResources.GetString138()
            });
        }
        // The request itself is always appended last, at up to 4000 characters, whether or not
        // there is a conversation.
        query.contenu = string.Concat(query.contenu, StringResources.SplitRequestHeader(), TextFormatter.Truncate(message.Trim(), 4000));
        DateTime debut = DateTime.Now;
        // One source is shared by all parallel attempts, so cancelling it once stops the attempts
        // that are still running.
        query.abandon = new CancellationTokenSource();
        try
        {
            query.consigne = string.Concat(StringResources.SplitSystemPrompt(), conversation == null || !IsFollowUp(conversation) ? StringResources.GetString138() : StringResources.SplitReplySystemSuffix());
            query.conf = settingsProvider();
            // An explicit limit wins; otherwise conversations get LimiteDecoupeReponse and plain
            // tasks get LimiteDecoupe.
            query.delai = limite ?? (conversation == null ? LimiteDecoupe : LimiteDecoupeReponse);
            // With two attempts, the same query runs twice and the first usable answer is taken.
            int essais = query.conf.OpenRouter || Autonomy.IsLedgerMode(query.projet, query.conf) ? 1 : 2;
            List<Task<string>> requetes = Enumerable.Range(0, essais).Select<int, Task<string>>(query.RunConsigneQuery).ToList();
            string reponse = null;
            string repli = null;
            WorkEstimate plan = null;
            Exception erreur = null;
            // Ends after the first attempt that returns text, even if that text is not a plan;
            // failed attempts are skipped while others remain.
            while (requetes.Count > 0 && plan == null)
            {
                // The deadline is shared across iterations: with a 60 s limit and 20 s already
                // spent, only 40 s are left for the next wait.
                TimeSpan reste = query.delai - (DateTime.Now - debut);
                if (reste <= TimeSpan.Zero)
                    break;
                Task<Task<string>> premiere = Task.WhenAny<string>(requetes);
                // The wait timed out, so the loop stops even though attempts are still pending.
                if (await Task.WhenAny(premiere, Task.Delay(reste)) != premiere)
                    break;
                Task<string> terminee = await premiere;
                requetes.Remove(terminee);
                string texte;
                try
                {
                    texte = await terminee;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is HttpRequestException || ex is TaskCanceledException || ex is IOException || ex is Win32Exception || ex is JsonException || ex is OperationCanceledException)
                {
                    // Only the last error is kept; it is rethrown later only if no attempt is left
                    // pending.
                    erreur = ex;
                    continue;
                }
                reponse = texte;
                plan = ParsePlan(texte, conversation != null);
                // An answer that is not a plan but passes IsIndependentSplit is kept as input for
                // the retry below.
                if (plan == null && IsIndependentSplit(texte))
                    repli = texte;
                break;
            }
            // Stops the attempts that lost the race; the continuation on each one observes its
            // fault.
            query.abandon.Cancel();
            foreach (Task<string> restante in requetes)
                restante.ContinueWith<AggregateException>(Lookups.Instance.GetTaskError, TaskContinuationOptions.OnlyOnFaulted);
            if (reponse == null)
            {
                // Every attempt failed, so the last error is passed to the outer catch. Otherwise
                // the deadline ran out and a timeout notice is sent.
                if (erreur != null && requetes.Count == 0)
                    throw erreur;
                avis?.Invoke(string.Concat(StringResources.SplitTimeoutPrefix(), query.delai.TotalSeconds.ToString(StringResources.GetString236()), StringResources.SplitTimeoutSuffix()));
                return null;
            }
            TimeSpan restant = query.delai - (DateTime.Now - debut);
            // The retry runs only with more than 8 seconds left, so there is time for a second
            // call.
            if (plan == null && repli != null && restant > TimeSpan.FromSeconds(8.0))
            {
                // Repeats the original prompt, adds the unreadable answer (up to 1500 characters)
                // between the retry markers, and uses the time that remains as its limit.
                Task<string> relance = CallModelWithTimeoutAsync(query.conf, query.projet, query.consigne, query.contenu + StringResources.SplitRetryPrefix() + TextFormatter.Truncate(repli.Trim(), 1500) + StringResources.SplitRetrySuffix(), 1500, restant);
                if (await Task.WhenAny(relance, Task.Delay(restant)) == relance)
                {
                    string texte = await relance;
                    WorkEstimate relu = ParsePlan(texte, conversation != null);
                    if (relu != null)
                    {
                        plan = relu;
                        reponse = texte;
                    }
                }
            }
            // Reports the readable answer line when neither attempt gave a plan.
            if (plan == null)
                avis?.Invoke(StringResources.SplitUnreadablePrefix() + ExtractAnswerLine(reponse));
            // Caps the number of parts at 4 or the project's task limit, whichever is lower.
            return SplitIntoParts(plan, Math.Min(4, GetTaskLimit(query.projet)), new DescendantSource<string>(query.projet.Nom), Autonomy.IsLedgerMode(query.projet, query.conf), entiere);
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is HttpRequestException || ex is TaskCanceledException || ex is IOException || ex is Win32Exception || ex is JsonException || ex is OperationCanceledException)
        {
            ErrorReporter.Report(ex, false);
            return null;
        }
        finally
        {
            // Disposed here whether the method returns, throws or is cancelled.
            query.abandon?.Dispose();
        }
    }

    /// <summary>
    /// Callbacks on capture record the kept answer and the team advice that RequestAsync reports.
    /// </summary>
    private async Task SplitTaskAsync(Project projet, Config2 tache)
    {
        TeamAdviceCapture capture = new TeamAdviceCapture();
        capture.Planner = this;
        capture.tache = tache;
        // The instruction as it was when the request started, compared again below to detect later
        // edits.
        string consigne = capture.tache.Consigne;
        WorkEstimate plan = null;
        capture.gardee = null;
        capture.avisEquipe = null;
        CancellationTokenSource abandon = RunWithCancellation();
        try
        {
            plan = await RequestAsync(projet, consigne, null, null, capture.SetKept, capture.AddTeamAdvice);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, false);
        }
        finally
        {
            // The source from RunWithCancellation lives only for the duration of the request.
            abandon.Cancel();
            abandon.Dispose();
        }
        // A task that is no longer marked as being split is left alone: nothing is applied,
        // flushed or refreshed.
        if (!enDecoupe.Remove(capture.tache))
            return;
        // The plan is applied only if the task is still untouched: it is still in the project, not
        // running, not removed, still waiting, never started, has no exchanges and has the same
        // instruction. Otherwise a plan is dropped without notice.
        if (plan != null && projects.Contains(projet) && projet.Taches.Contains(capture.tache) && !enCours.ContainsKey(capture.tache) && !capture.tache.Retiree && capture.tache.Statut == JobState.EnAttente && !capture.tache.DebutLe.HasValue && capture.tache.Echanges.Count == 0 && capture.tache.Consigne == consigne)
        {
            try
            {
                ApplyPlan(projet, capture.tache, plan);
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, true);
            }
        }
        else if (plan == null && projet.Taches.Contains(capture.tache) && !capture.tache.Retiree)
        {
            // When no plan came back, the kept answer is logged if there is one, and a label is
            // taken from it or, failing that, from the team advice.
            if (capture.gardee != null)
                LogAndNotify(projet, capture.tache, capture.gardee);
            capture.tache.Choix = ExtractLabel(capture.gardee ?? capture.avisEquipe);
            capture.tache.ChoixMultitache = false;
        }
        FlushSplitMessages(capture.tache);
        RefreshAll();
    }

    private async Task InitializeVersionsAsync(Project projet, Improvement history)
    {
        if (projet.GitGereParApp)
            await GitClient.CommitAsync(projet.Dossier, StringResources.InitialCommitMessage());
        string commit = (await GitClient.RunGitAsync(projet.Dossier, StringResources.HeadCommitArgument(), StringResources.HeadCommitTarget())).Trim();
        history.Versions.Add(new Attempt()
        {
            Numero = 0,
            Commit = commit,
            Changements = StringResources.InitialVersionLabel()
        });
        history.Active = new int?(0);
    }
}
