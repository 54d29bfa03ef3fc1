/*
 * Asks a language model two routing questions about a project's tasks and turns the first line of
 * each reply into a decision. ExecuteTaskAsync builds a prompt from the task's instruction, recent
 * manual messages, result and a numbered candidate list. It races one or two requests against a
 * time limit and reads the reply as new task, named candidate or keep. RunSiblingsAsync asks
 * whether a task should be delegated given its siblings, weighs estimated minutes of continuing
 * against waiting, then logs and refreshes.
 */
using AiSelection;
using Animation;
using Domain;
using Resources;
using System.ComponentModel;
using System.Net.Http;

namespace App.Planning;
internal sealed partial class TaskOrchestrator
{
	/// <summary>
	/// Returns (true, reason, null) for a new task, (false, reason, candidate) when the reply names
	/// a valid candidate, otherwise (false, reason, null); failures yield (false, "", null).
	/// </summary>
	private async Task<(bool, string, Config2?)> ExecuteTaskAsync(Project projet, Config2 tache, string message, Config2? ecritDans)
	{
		Config2 racine = FindRoot(projet, tache);
		var constructeur = new TaskPromptBuilder { tache = tache, Planner = this, projet = projet };
		// At most nine filtered tasks; prepending the root and appending ecritDans can bring the
		// list to eleven.
		List<Config2> candidates = GetSeparatedTasks(projet, racine).Where(constructeur.IsNotTask).TakeLast(9).ToList();
		if (racine != tache)
		{
			candidates.Insert(0, racine);
		}
		if (ecritDans != null && !candidates.Contains(ecritDans))
		{
			candidates.Add(ecritDans);
		}
		// The 1-based position matches how replies are read back at candidates[numero - 1], e.g.
		// ecritDans at index 2 is announced as 3.
		string consigneCible = (ecritDans != null)
			? StringResources.TargetTaskIntro() + (candidates.IndexOf(ecritDans) + 1) + StringResources.TargetTaskMiddle() + (candidates.IndexOf(ecritDans) + 1) + StringResources.GetString232()
			: "";
		List<string> derniers = tache.Echanges.Where(Lookups.Instance.IsManualMessage2).TakeLast(2).Select(Lookups.Instance.FormatQuotedMessage).ToList();
		// For a running task the newer of the last two manual messages is labelled latest and the
		// older earlier; otherwise both are joined in their original order.
		string historique = (IsRunning(tache) && derniers.Count > 0)
			? (StringResources.LatestRequestLabel() + derniers[derniers.Count - 1] + ((derniers.Count > 1) ? (StringResources.EarlierRequestLabel() + derniers[0]) : ""))
			: ((derniers.Count > 0) ? (StringResources.RecentExchangesLabel() + string.Join(StringResources.GetString242(), derniers)) : "");
		// Resultat wins; ConclusionAvant is the fallback.
		string? resultat = tache.Resultat ?? tache.ConclusionAvant;
		string contenu = string.Concat(
			StringResources.GetString309() + projet.Nom + StringResources.ProjectTaskSeparator() + (IsRunning(tache) ? StringResources.RunningTaskLabel() : StringResources.IdleTaskLabel()) + StringResources.ConsigneLabel() + TextFormatter.Truncate(tache.Consigne.Trim(), 1200),
			historique,
			(resultat != null && resultat.Length > 0) ? (StringResources.ResultLabel() + TextFormatter.Truncate(resultat.Trim(), 800)) : "",
			(candidates.Count > 0) ? (StringResources.CandidateTasksLabel() + string.Join(StringResources.GetString242(), candidates.Select(constructeur.FormatTaskPrompt))) : StringResources.NoCandidateTasksLabel(),
			StringResources.NewMessageLabel(),
			TextFormatter.Truncate(message, 2000),
			consigneCible);
		try
		{
			TimeSpan delai = LimiteDecoupeReponse;
			var conf = settingsProvider();
			using CancellationTokenSource abandon = new CancellationTokenSource();
			// One request in OpenRouter or ledger mode, else two in parallel where the first to
			// finish wins.
			int nombre = (conf.OpenRouter || Autonomy.IsLedgerMode(projet, conf)) ? 1 : 2;
			constructeur.contenu = contenu;
			var demandeur = new ConsigneRequester { conf = conf, delai = delai, abandon = abandon, PromptBuilder = constructeur };
			string? reponse = await WhenFirstCompletedAsync(Enumerable.Range(0, nombre).Select(demandeur.RequestConsigne).ToList()!, delai);
			// Stops whichever request is still pending once a reply arrived or the limit passed.
			abandon.Cancel();
			if (reponse != null)
			{
				// Only the first reply line counts, stripped of markdown asterisks, backticks and
				// spaces.
				string ligne = reponse.Trim().Split('\n')[0].Trim().Trim('*', '`', ' ');
				int deuxPoints = ligne.IndexOf(':');
				// The verdict is the text before the first colon (a colon at position 0 is not a
				// split), lowercased, with resource noise removed and two variants unified.
				string verdict = ((deuxPoints > 0) ? ligne.Substring(0, deuxPoints) : ligne).Trim().ToLowerInvariant()
					.Replace(StringResources.GetString197(), "")
					.Replace(StringResources.VerdictNoise(), "")
					.Replace(StringResources.VerdictVariant1(), StringResources.GetString351())
					.Replace(StringResources.VerdictVariant2(), StringResources.GetString351());
				string raison = (deuxPoints > 0) ? ligne.Substring(deuxPoints + 1).Trim().TrimEnd('.') : "";
				if (verdict.StartsWith(StringResources.NewTaskVerdict(), StringComparison.Ordinal))
				{
					string reste = ligne;
					// Only the returned minutes are used here; the ref argument is a copy of
					// ligne.
					int? minutes = ExtractDuration(ref reste);
					if (minutes.HasValue)
					{
						int duree = minutes.GetValueOrDefault();
						if (IsRunning(tache))
						{
							double restant = GetRemainingMinutes(tache);
							double continu = restant + duree;
							// Example: 4 minutes remaining and a 10 minute estimate give continu
							// 14 and attente max(4, 13) + 1 = 14.
							double attente = Math.Max(restant, 3.0 + duree) + 1.0;
							if (!IsBelow(continu, attente))
							{
								return (false, $"la délégation serait immédiate ({continu:0.0} min contre {attente:0.0} min en patientant); elle reste locale", null);
							}
						}
					}
					return (true, (raison == "") ? StringResources.DefaultNewTaskReason() : raison, null);
				}
				// Digits after the first five characters are the 1-based candidate number,
				// accepted only within 1..candidates.Count.
				if (verdict.StartsWith(StringResources.TaskVerdict(), StringComparison.Ordinal) && int.TryParse(verdict.Substring(5), out int numero) && numero >= 1 && numero <= candidates.Count)
				{
					return (false, raison, candidates[numero - 1]);
				}
				return (false, (raison == "") ? StringResources.DefaultKeepReason() : raison, null);
			}
			// A null reply means no request answered within delai.
			return (false, StringResources.TimeoutIntro() + delai.TotalSeconds.ToString(StringResources.GetString236()) + StringResources.RoutingTimeoutEnd(), null);
		}
		catch (Exception ex) when (ex is InvalidOperationException || ex is HttpRequestException || ex is TaskCanceledException || ex is IOException || ex is Win32Exception)
		{
			ErrorReporter.Report(ex, false);
		}
		// Reached only after a reported exception.
		return (false, "", null);
	}

	public async Task RunSiblingsAsync(Project projet, Config2 tache, IReadOnlyList<Config2> voisines)
	{
		// Delegation is assumed unless the reply starts with LocalVerdict, so flag stays true on
		// timeout or a caught exception.
		bool flag = true;
		string text = "";
		int? bonus = null;
		TimeSpan delai = TimeSpan.FromSeconds(30);
		try
		{
			string prompt = StringResources.GetString309() + projet.Nom + StringResources.SiblingTasksLabel() + string.Join(StringResources.GetString242(), voisines.Select(Lookups.Instance.FormatTaskItem)) + StringResources.NewConsigneLabel() + TextFormatter.Truncate(tache.Consigne.Trim(), 2000);
			Task<string> reponse = CallModelWithTimeoutAsync(settingsProvider(), projet, StringResources.DelegationInstructions(), prompt, 60, delai);
			// The model call may keep running after the delay wins.
			if (await Task.WhenAny(reponse, Task.Delay(delai)) == reponse)
			{
				string ligne = (await reponse).Trim().Split('\n')[0].Trim().Trim('*', '`', ' ');
				// The duration is read before splitting on the colon and may change ligne.
				bonus = ExtractDuration(ref ligne);
				int deuxPoints = ligne.IndexOf(':');
				string verdict = (deuxPoints > 0) ? ligne.Substring(0, deuxPoints) : ligne;
				flag = !verdict.Trim().StartsWith(StringResources.LocalVerdict(), StringComparison.OrdinalIgnoreCase);
				text = (deuxPoints > 0) ? ligne.Substring(deuxPoints + 1).Trim().TrimEnd('.') : "";
			}
			else
			{
				text = StringResources.TimeoutIntro() + delai.TotalSeconds.ToString(StringResources.GetString236()) + StringResources.DelegationTimeoutEnd();
			}
		}
		catch (Exception ex) when (ex is InvalidOperationException || ex is HttpRequestException || ex is TaskCanceledException || ex is IOException || ex is Win32Exception)
		{
			ErrorReporter.Report(ex, false);
		}
		// Stops when the task was not pending in enDepart or has left the project.
		if (!enDepart.Remove(tache) || !projet.Taches.Contains(tache))
		{
			return;
		}
		string detail = "";
		// Remaining minutes of running siblings; DefaultIfEmpty keeps Max and Min valid with none
		// running.
		List<double> lst = (from t in voisines
			where enCours.ContainsKey(t)
			select GetRemainingMinutes(t)).DefaultIfEmpty(0.0).ToList();
		if (flag)
		{
			// Example: no bonus gives 8; remaining [2, 6] gives num2 14, and num3 10 at the task
			// limit or 8 below it.
			double num = 3.0 + (bonus ?? 5);
			double num2 = lst.Max() + num;
			double num3 = ((GetRunningTasks(projet).Count >= GetTaskLimit(projet)) ? lst.Min() : 0.0) + num;
			if (IsBelow(num2, num3))
			{
				detail = $"l'effort local dépasse le critère de productivité actuel ({num3:0.0} min contre {num2:0.0} min en continu); elle attend le renfort optionnel selon le budget";
			}
			else
			{
				text = $"la délégation serait immédiate ({num2:0.0} min contre {num3:0.0} min en patientant); elle reste locale";
				flag = false;
			}
		}
		// Delegation is logged only for a task still waiting and not running.
		if (flag && tache.Statut == JobState.EnAttente && !enCours.ContainsKey(tache))
		{
			tache.ALaSuite = false;
			LogAndNotify(projet, tache, "Après l'échec de " + voisines[0].Titre + ". Délégation OpenRouter déclenchée : " + ((text == "") ? "" : ("«" + text + "».")) + detail);
		}
		else if (!enCours.ContainsKey(tache))
		{
			LogAndNotify(projet, tache, "Renfort ponctuel OpenRouter en cours" + ((text == "") ? "" : ("«" + text + "».")));
		}
		// Refreshes views, then raises Change for subscribers.
		RefreshAll();
		this.Change?.Invoke();
	}
}
