using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AiSelection;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
	/// <summary>Ajoute une tâche au projet, selon le réglage de départ et le préfixe éventuel de la consigne.</summary>
	public Config2 AddTask(Project projet, string consigne, IReadOnlyList<string> pieces = null,
		string parent = null, DateTimeOffset? gela = null, string apres = null)
	{
		var departTaches = settingsProvider().DepartTaches;
		var filtre = new ImprovementFilter { Planner = this };
		var modes = IsMultitask(projet);
		// Without mode prefixes, the fZ start setting is not kept and falls back to oq.
		if (!modes && departTaches == StringResources.fZ()) departTaches = StringResources.oq();
		// La consigne peut déclencher le mode par préfixe explicite (Apart:, Suite:).
		ApplyMode mode;
		if (!modes)
		{
			mode = ApplyMode.Auto;
		}
		else
		{
			(mode, consigne) = ParseMode(consigne);
		}
		if (mode == ApplyMode.APart) departTaches = StringResources.oR();
		else if (mode == ApplyMode.Suite) departTaches = StringResources.oq();
		// A request reads as a delivery only when prefixes are in use, nothing schedules or
		// freezes it, the project can split, at least one task is selectable, and it either
		// follows on or would not be split anyway. Such a request is then chained with a fixed
		// "after" value.
		var livraison = modes && apres == null && !gela.HasValue && IsMultitaskActive(projet) && IsDelivery(consigne)
			&& (departTaches == StringResources.oq() || !ShouldSplitReply(projet, consigne, null))
			&& projet.Taches.Any(filtre.IsSelectable);
		if (livraison)
		{
			apres = StringResources.wy();
		}
		var encoursProjet = enCours.Keys.Where(projet.Taches.Contains).ToList();
		// It runs alongside the others only if the project already has running tasks and none of
		// them is being improved. Frozen, chained or mod projects never start this way.
		var aPart = departTaches == StringResources.fZ() && !gela.HasValue && apres == null && !projet.EstMod
			&& encoursProjet.Count > 0 && !encoursProjet.Any(t => t.EnAmelioration);
		// Gelée : la tâche attend le déverrouillage, elle ne démarre pas en même temps.
		var aAttendre = gela.HasValue || apres == null && (departTaches == StringResources.oq() || aPart);
		var decouper = mode != ApplyMode.Suite && departTaches != StringResources.oq() && !gela.HasValue && apres == null && ShouldSplitReply(projet, consigne, null);
		// A block label is only sought when the task is not split. A chained task still gets one
		// if it is a delivery.
		var choix = modes && !decouper && mode != ApplyMode.Suite && departTaches != StringResources.oq() && !gela.HasValue && (apres == null || livraison)
			? GetBlockLabel(projet, consigne, livraison) : null;
		filtre.decouper = decouper;
		filtre.choix = choix;
		var tache = CreateTask(projet, consigne, JobState.EnAttente, null, pieces, parent, aAttendre, gela, apres,
			decouper || choix != null ? new Action<Config2>(filtre.ApplyChoice) : null);
		if (decouper)
		{
			_ = SplitTaskAsync(projet, tache);
		}
		if (livraison)
		{
			Evenement?.Invoke($"{StringResources.BKt()}{projet.Nom}{StringResources.acc()}{TextFormatter.Truncate(tache.Titre, 60)}{StringResources.BLH()}");
		}
		if (aPart)
		{
			// The start time is recorded before siblings run, so observers notified by Change
			// already see it.
			enDepart[tache] = DateTime.Now;
			Change?.Invoke();
			RunSiblingsAsync(projet, tache, encoursProjet);
		}
		return tache;
	}

	/// <summary>Transmet aux autres projets ouverts les demandes que le résultat de la tâche leur adresse, à valider.</summary>
	private void SplitTask(Project projet, Config2 tache)
	{
		foreach (var (autre, demande) in ModDependencyHelper.ParseOtherModRequests(tache.Resultat, projet, ouverts))
		{
			var texte = $"{StringResources.BLh()}{tache.Titre}{StringResources.BLI()}{projet.Nom}{StringResources.GetString262()}{projet.Dossier}{StringResources.aWV()}{demande}{StringResources.GetString274()}{StringResources.BLi()}{TextFormatter.Truncate(tache.Resultat ?? StringResources.GetString138(), 3000)}";
			var creee = CreateTask(autre, texte, JobState.AValider, projet.Nom + StringResources.GetString314() + tache.Id, null, null, false, null, null, null);
			// The source folder is added once, compared case-insensitively.
			if (!creee.Concernes.Contains(projet.Dossier, StringComparer.OrdinalIgnoreCase))
			{
				creee.Concernes.Add(projet.Dossier);
			}
			Evenement?.Invoke($"{projet.Nom}{StringResources.Ll()}{autre.Nom}{StringResources.BLJ()}{TextFormatter.Truncate(demande, 80)}{StringResources.GetString273()}");
		}
	}

	/// <summary>
	/// Retire de la tâche l'échange ciblé (ou le dernier échange non automatique) s'il n'a pas encore été envoyé.
	/// </summary>
	public Exchange2 RemoveLastExchange(Config2 tache, Exchange2 cible = null)
	{
		var echange = cible ?? tache.Echanges.LastOrDefault(x => !x.Auto);
		// Automatic, already sent, or foreign exchanges are refused with null, including an
		// explicit target that is not in this task.
		if (echange == null || echange.Auto || echange.EnvoyeLe.HasValue || !tache.Echanges.Contains(echange)) return null;
		tache.Echanges.Remove(echange);
		RefreshAll();
		Change?.Invoke();
		return echange;
	}

	/// <summary>
	/// Reprend l'échange ciblé (ou le dernier échange manuel) : s'il n'est pas encore envoyé, il est retiré
	/// et son texte revient avec ses pièces encore présentes, et l'échange qu'il corrigeait redevient actif.
	/// </summary>
	public (string, IReadOnlyList<string>, Exchange2, bool) ResolveResume(Config2 tache, Exchange2 echange = null)
	{
		if (echange == null)
		{
			echange = tache.Echanges.LastOrDefault(x => !x.Auto && !x.Remplace);
		}
		if (echange != null && !echange.EnvoyeLe.HasValue)
		{
			var retire = RemoveLastExchange(tache, echange);
			if (retire != null)
			{
				Exchange2 retourne = null;
				var ancien = retire.Corrige;
				if (ancien != null)
				{
					// If no replaced exchange holds the old text, a fresh one is returned that is
					// not added to the task's exchanges.
					retourne = tache.Echanges.LastOrDefault(x => x.Remplace && x.Message == ancien)
						?? new Exchange2 { Message = ancien };
					retourne.Remplace = false;
					RefreshAll();
				}
				var pieces = new List<string>();
				// Attachments whose files were deleted since are dropped silently.
				pieces.AddRange(retire.Pieces.Where(File.Exists));
				return (retire.Message, pieces.AsReadOnly(), retourne, true);
			}
		}
		// Version sans réponse = l'original lui-même.
		var etat = echange ?? new Exchange2 { Message = tache.Consigne };
		// Nothing was withdrawn here: the text comes back trimmed with no attachments, and the
		// flag is false so ResumeTask submits nothing.
		return (etat.Message.Trim(), Array.Empty<string>(), etat, false);
	}

	public void ResumeTask(Project projet, Config2 tache, (string, IReadOnlyList<string>, Exchange2, bool) reprise)
	{
		if (reprise.Item4)
		{
			Submit(projet, tache, reprise.Item1, reprise.Item2, false, reprise.Item3, false);
		}
	}

	/// <summary>Les trois premières lignes non vides du texte, en une seule ligne courte (null si vide).</summary>
	internal static string Summarize(string texte)
	{
		if (texte != null && texte.Length > 0)
		{
			return TextFormatter.Truncate(string.Join(StringResources.GetString197(), texte.Replace(StringResources.GetString324(), StringResources.GetString138())
				.Split('\n')
				.Select(ligne => ligne.Trim().TrimStart('-', '*', '•').Trim())
				.Where(ligne => ligne.Length > 0)
				.Take(3)), 260);
		}
		return null;
	}

	private static void StoreConclusion(Config2 tache, string texte)
	{
		var resume = Summarize(texte);
		if (resume != null)
		{
			tache.ConclusionAvant = resume;
		}
		tache.BoutonsAvant = tache.Boutons.ToList();
	}

	/// <summary>Remplace le texte d'un échange non envoyé et le renvoie ; false si rien n'a changé.</summary>
	public bool TryUpdateMessage(Project projet, Config2 tache, string message, IReadOnlyList<string> pieces, Exchange2 cible)
	{
		// Identical text (ignoring surrounding spaces) with no new attachments is a no-op.
		if ((cible?.Message ?? tache.Consigne).Trim() == message.Trim() && pieces.Count == 0)
		{
			return false;
		}
		var (_, anciennes, retourne, _) = ResolveResume(tache, cible ?? new Exchange2 { Message = tache.Consigne });
		var toutes = new List<string>();
		// Earlier attachments come first, and any also passed again are kept once, in their new
		// position at the end.
		toutes.AddRange(anciennes.Where(p => !pieces.Contains(p)));
		toutes.AddRange(pieces);
		Submit(projet, tache, message, toutes.AsReadOnly(), false, retourne, false);
		return true;
	}

	/// <summary>Les messages mis de côté pour la tâche, suivis de ceux retenus pour le découpage.</summary>
	public IReadOnlyList<string> GetSortedMessages(Config2 tache)
	{
		IEnumerable<string> textes = queuedMessages.TryGetValue(tache, out var triTache)
			? triTache.Select(x => x.Item1)
			: Array.Empty<string>();
		return textes.Concat(GetSplitMessages(tache)).ToList();
	}

	/// <summary>Secondes écoulées depuis le plus ancien message mis de côté (0 sinon).</summary>
	public int GetElapsedSeconds2(Config2 tache)
	{
		return queuedMessages.TryGetValue(tache, out var triTache) && triTache.Count > 0
			? (int)(DateTime.Now - triTache.Min(x => x.Item3)).TotalSeconds
			: 0;
	}

	/// <summary>Envoie les messages mis de côté pour la tâche.</summary>
	public void FlushSortedRuns(Project projet, Config2 tache)
	{
		// Messages held for splitting are flushed even when nothing is queued.
		if (retenusDecoupe.ContainsKey(tache))
		{
			FlushSplitMessages(tache);
			RefreshAll();
		}
		if (!queuedMessages.Remove(tache, out var triTache))
		{
			Change?.Invoke();
			return;
		}
		foreach (var (texte, fichiers, _) in triTache)
		{
			// A message marked to run apart becomes a separate task. Removing the mark here keeps
			// it from applying to a later identical text.
			if (aPartEnTri.Remove((tache, texte)))
				SplitTaskInto(projet, tache, texte, fichiers, StringResources.BLj());
			else
				Submit(projet, tache, texte, fichiers, false, null, true);
		}
		Change?.Invoke();
	}

	public event Action<Project, Config2, Config2> TacheSeparee;

	private bool ShouldSplit(Project projet, Config2 tache, string texte)
	{
		if (IsMultitaskActive(projet) && !tache.EnAmelioration)
		{
			// Only a task that has started or already has exchanges can split, and only for
			// messages of at least 40 characters.
			if (tache.DebutLe.HasValue || tache.Echanges.Count > 0) return texte.Length >= 40;
		}
		return false;
	}

	/// <param name="texte">Le texte saisi par l'utilisateur.</param>
	public bool IsSplitAllowed(Project projet, Config2 tache, string texte)
	{
		texte = texte.Trim();
		var parente = FindRoot(projet, tache);
		// The original task, a root being improved, or text carrying an explicit prefix never
		// allows a split.
		if (parente == tache || parente.EnAmelioration || !IsMultitaskActive(projet) || ParseMode(texte).Item1 != ApplyMode.Auto) return false;
		return ShouldSplit(projet, parente, texte) || !HasFailureTail(tache);
	}

	/// <summary>La tâche dont celle-ci a été séparée, ou elle-même.</summary>
	public static Config2 FindRoot(Project projet, Config2 tache)
	{
		// If several tasks list this id, the first one in project order wins.
		return projet.Taches.FirstOrDefault(t => t.Separees.Contains(tache.Id)) ?? tache;
	}

	/// <summary>Les tâches séparées de la tâche et encore présentes dans le projet.</summary>
	public static List<Config2> GetSeparatedTasks(Project projet, Config2 tache)
	{
		return tache.Separees
			.Select(id => projet.Taches.FirstOrDefault(t => t.Id == id))
			.OfType<Config2>()
			.ToList();
	}

	public bool HasSeparatedMatch(Project projet, Config2 tache)
	{
		var parente = FindRoot(projet, tache);
		var separees = GetSeparatedTasks(projet, parente);
		if (separees.Count == 0) return false;
		var filtre = new ActiveTaskFilter { tache = tache, Planner = this, projet = projet };
		return separees.Prepend(parente).Any(filtre.IsActiveOtherTask);
	}

	/// <summary>Indication de statut des tâches séparées, à afficher pour la tâche. Null s'il n'y a
	/// pas de tâche séparée ou si la tâche est celle d'origine.</summary>
	public string BuildSplitPhrase(Project projet, Config2 tache)
	{
		var propre = FindRoot(projet, tache);
		var separees = GetSeparatedTasks(projet, propre);
		if (separees.Count == 0) return null;
		// An active task among the group suppresses the phrase with the GetString138 text rather
		// than null.
		if (HasSeparatedMatch(projet, tache)) return StringResources.GetString138();
		if (propre == tache) return null;
		var etats = separees.ToDictionary(t => t, t => TaskSummary.BuildTaskState(this, projet, t));
		if (etats.TryGetValue(tache, out var etatActuel))
		{
			// The task being viewed counts as finished unless it failed, whatever state
			// BuildTaskState computed.
			etats[tache] = etatActuel with
			{
				Travaille = false,
				Fini = tache.Statut != JobState.Echec,
				Echec = tache.Statut == JobState.Echec,
			};
		}
		return $"{projet.Nom}{StringResources.acc()}{TextFormatter.Truncate(propre.Titre, 60)}{StringResources.BLK()}{TaskSummary.BuildSummary(separees, etats).Phrase}";
	}

	private void LogAndNotify(Project projet, Config2 tache, string texte)
	{
		AppendJournal(tache, texte);
		Evenement?.Invoke(projet.Nom + StringResources.GetString235() + texte);
	}

	// Journal de la tâche, en mémoire et dans son fichier.
	private void AppendJournal(Config2 tache, string texte)
	{
		// The in-memory journal is appended only when it is loaded. The file line is written
		// regardless.
		if (journaux.TryGetValue(tache, out var journal))
			journal.Add(StringResources.QV() + DateTime.Now.ToString(StringResources.aWB()) + StringResources.GetString320() + texte);
		try
		{
			ClaudeRunner2.WriteJournalLine(tache.Journal, StringResources.QV() + DateTime.Now.ToString(StringResources.aWB()) + StringResources.GetString320() + texte);
		}
		catch (IOException eo)
		{
			// A failed file write is reported but does not stop the caller.
			ErrorReporter.Report(eo, false);
		}
	}

	/// <summary>Crée une tâche séparée de la tâche d'origine et la rattache à celle-ci.</summary>
	private void SplitTaskInto(Project projet, Config2 tache, string message, IReadOnlyList<string> pieces, string raison)
	{
		var propre = FindRoot(projet, tache);
		var separee = CreateTask(projet, message, JobState.EnAttente, null, pieces, propre.Id,
			settingsProvider().DepartTaches == StringResources.oq(), null, null, null);
		// Splits always attach to the root, so the tree stays one level deep.
		propre.Separees.Add(separee.Id);
		LogAndNotify(projet, propre, $"{StringResources.BLk()}{separee.Titre}{StringResources.KR()}{raison}{StringResources.di()}");
		RefreshAll();
		TacheSeparee?.Invoke(projet, propre, separee);
	}

	/// <summary>Lit le préfixe explicite (« APart: », « Suite: ») et renvoie le mode avec le texte restant.</summary>
	public static (ApplyMode, string) ParseMode(string texte)
	{
		var debut = DebutAPart.Match(texte);
		// A prefix with nothing after it is not treated as a mode, and the text stays Auto
		// unchanged.
		if (debut != null && debut.Success && texte.Length > debut.Length)
		{
			return (ApplyMode.APart, texte.Substring(debut.Length).Trim());
		}
		var suite = DebutSuite.Match(texte);
		if (suite != null && suite.Success && texte.Length > suite.Length)
		{
			return (ApplyMode.Suite, texte.Substring(suite.Length).Trim());
		}
		return (ApplyMode.Auto, texte);
	}
}
