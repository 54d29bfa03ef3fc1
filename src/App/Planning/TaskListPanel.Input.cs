using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>Liste des tâches du projet affiché.</summary>
internal sealed partial class TaskListPanel : Panel
{
	/// <summary>Envoie la correction saisie pour <paramref name="suivante"/>. Si le message est celui déjà reçu,
	/// sans pièce jointe, la reprise demandée est appliquée telle quelle.</summary>
	private void SubmitCorrection(Config2 suivante)
	{
		if (suivante.EnAmelioration)
		{
			IdeaBoard2.MessageDialog.Ask(FindForm()!, StringResources.BpI(), StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}
		var pieces = nouvelle.Pieces.Chemins.ToList();
		if (string.IsNullOrWhiteSpace(nouvelle.Text) && pieces.Count == 0)
			return;
		var texte = string.IsNullOrWhiteSpace(nouvelle.Text) ? StringResources.Bpi() : nouvelle.Text;
		// The reply target is kept only when the pending correction was aimed at this same task.
		var receveur = correctionDe is { } suite && correctionPour == suivante ? suite : null;
		var reprise = repriseDe == suivante ? repris : null;
		// The pending resume and correction state is cleared before any branch, so it never
		// carries over to a later submit.
		repris = default;
		repriseDe = null;
		correctionDe = null;
		correctionPour = null;
		bandeau.Visible = false;
		// Resending the received message unchanged, with no attachment, only applies the pending
		// resume instead of making a new submission.
		if (receveur is not null && receveur.Message.Trim() == texte.Trim() && pieces.Count == 0)
		{
			if (reprise is { } sens)
				orchestrateur.ResumeTask(Projet, suivante, sens);
			nouvelle.Clear();
			return;
		}
		orchestrateur.EnableQueue(Projet);
		// The split check is made before Submit, so the selection can move to the root task when
		// the message may be split off.
		var escaladee = receveur is null && orchestrateur.IsSplitAllowed(Projet, suivante, texte) ? TaskOrchestrator.FindRoot(Projet, suivante) : suivante;
		orchestrateur.Submit(Projet, suivante, texte, pieces, false, receveur, false);
		nouvelle.Clear();
		nouvelle.Pieces.ClearPaths();
		RebuildTaskList(blocage);
		liste.SelectedItem = escaladee;
		detail.ScrollToEnd();
	}

	/// <summary>Ajoute un élément cliqué dans les rapports à la consigne du nouveau bloc.</summary>
	public void AppendToInput(string texte)
	{
		// Avec une tâche choisie ou en modification, la saisie repasse à une nouvelle tâche.
		if (Choisie != null || enModification != null)
			PrepareNewTask();
		else
			BlocDemande?.Invoke(BlocDialogue);
		var t = texte.Trim().ReplaceLineEndings(StringResources.Fp());
		nouvelle.Text = nouvelle.Text.Trim() == StringResources.GetString138() ? t : nouvelle.Text.TrimEnd() + StringResources.SQ() + t;
		nouvelle.Focus();
		nouvelle.SelectionStart = nouvelle.TextLength;
		nouvelle.ScrollToCaret();
	}

	// ---- Saisie ------------------------------------------------------------

	private void SaveTask()
	{
		var pieces = nouvelle.Pieces.Chemins.ToList();
		if (string.IsNullOrWhiteSpace(nouvelle.Text) && pieces.Count == 0)
			return;
		var texte = string.IsNullOrWhiteSpace(nouvelle.Text) ? StringResources.BpJ() : nouvelle.Text;

		if (enModification is { } modifiee)
		{
			if (!IsEditable(modifiee) || orchestrateur.IsRunning(modifiee))
			{
				IdeaBoard2.MessageDialog.Ask(FindForm()!, StringResources.Bpj(), StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Information);
				EndEditing(false);
				return;
			}
			modifiee.Consigne = texte.Trim();
			modifiee.Concernes = ModDependencyHelper.GetRelatedProjects(Projet, modifiee.Consigne, orchestrateur.ListeProjets);
			// The planned duration is reset because the instruction has changed.
			modifiee.MinutesPrevues = null;
			// Only attachments the task does not already have are added, so repeated saves do not
			// duplicate them.
			modifiee.Pieces.AddRange(pieces.Where(model => !modifiee.Pieces.Contains(model)));
			EndEditing(true);
			nouvelle.Pieces.ClearPaths();
			orchestrateur.RefreshAll();
			RebuildTaskList(blocage);
			liste.SelectedItem = modifiee;
			return;
		}

		EndEditing(false);
		orchestrateur.EnableQueue(Projet);
		// The anchor is kept only if it is still among the visible tasks; otherwise the new task
		// has no parent.
		var ancrage = partDe is { } p && Projet.TachesVisibles.Contains(p) ? p : null;
		var tache = orchestrateur.AddTask(Projet, texte, pieces, ancrage?.Id, departUnique.Heure, ApresValide);
		departUnique.Reset();
		RefreshStartLabel();
		partDe = null;
		brancheDemandee = false;
		nouvelle.Clear();
		nouvelle.Pieces.ClearPaths();
		modeNouvelle = false;
		RebuildTaskList(blocage);
		// A new task may be hidden under its root in the list, so the root is selected instead, or
		// else the first row.
		var visible = liste.Items.Contains(tache) ? tache : TaskOrchestrator.FindRoot(Projet, tache);
		if (liste.Items.Contains(visible))
			liste.SelectedItem = visible;
		else if (liste.Items.Count > 0)
			liste.SelectedIndex = 0;
		detail.ScrollToEnd();
	}

	/// <summary>Met <paramref name="texte"/> à la suite de la tâche choisie quand elle est ouverte ;
	/// sinon, en fait une nouvelle tâche.</summary>
	public Config2 CreateTask(string texte)
	{
		var (message, pieces) = AttachmentHelper.ExtractFileReferences(texte);
		texte = message;
		// A follow-up goes to the chosen task only when no edit is in progress and that task is
		// still open.
		if (enModification == null && TaskHelper.IsCurrentTaskOpen(Projet, Choisie))
		{
			var tache = TaskHelper.StartOrResumeTask(orchestrateur, Projet, Choisie, texte.Trim(), pieces);
			RebuildTaskList(blocage);
			if (liste.Items.Contains(tache))
				liste.SelectedItem = tache;
			detail.ScrollToEnd();
			return tache;
		}
		orchestrateur.EnableQueue(Projet);
		var ailleurs = orchestrateur.AddTask(Projet, texte.Trim(), pieces, null, departUnique.Heure, ApresValide);
		departUnique.Reset();
		RefreshStartLabel();
		if (enModification == null)
			modeNouvelle = false;
		RebuildTaskList(blocage);
		// As in SaveTask, the root stands in for a task the list does not show directly.
		var apres = liste.Items.Contains(ailleurs) ? ailleurs : TaskOrchestrator.FindRoot(Projet, ailleurs);
		if (enModification == null && liste.Items.Contains(apres))
			liste.SelectedItem = apres;
		detail.ScrollToEnd();
		return ailleurs;
	}

	private void Recalculate()
	{
		orchestrateur.ToggleQueue(Projet);
	}

	public void AddPieces(IEnumerable<string> dossiers) =>
		nouvelle.Pieces.AddPaths(dossiers.Select(dossier => (Func<string>)(() => dossier)));

	private string GetProjectTitle() =>
		AutomationHelper.GetTaskLabel(Projet);

	/// <summary>L'aspect du bouton Auto, aux couleurs du cran.</summary>
	private void ApplyAutoColors(SuiviClaude.Cran cran)
	{
		boutonAuto.ForeColor = cran.Couleur;
		// The background is one seventh of the way from the block background toward the level
		// colour, a faint tint of the text colour.
		boutonAuto.BackColor = Color.FromArgb(
			Palette2.FondBloc.R + (cran.Couleur.R - Palette2.FondBloc.R) / 7, Palette2.FondBloc.G + (cran.Couleur.G - Palette2.FondBloc.G) / 7, Palette2.FondBloc.B + (cran.Couleur.B - Palette2.FondBloc.B) / 7);
		boutonAuto.FlatAppearance.BorderColor = cran.Couleur;
	}

	/// <summary>Le libellé du bouton Auto : le cran du projet et, s'il y en a, ses limites de session et de semaine.</summary>
	private void UpdateAutoButton()
	{
		var statut = Autonomy.IsAutoAutonomy(Projet) ? Autonomy.CranAuto : Autonomy.AutonomyLevelOf(Projet);
		var mode = Translator.Translate(StringResources.WN());
		string libelle;
		if (!Autonomy.HasNoUsageLimit(Projet))
		{
			var session = Projet.LimiteSession is { } parSession
				? StringResources.GetString314() + parSession.ToString(StringResources.GetString236()) + StringResources.dj()
				: StringResources.GetString138();
			var semaine = Projet.LimiteSemaine is { } parSemaine
				? StringResources.GetString314() + parSemaine.ToString(StringResources.GetString236()) + StringResources.Bpk() + Translator.Translate(StringResources.BpL())
				: StringResources.GetString138();
			libelle = string.Concat(StringResources.BpK(), mode, StringResources.GetString235(),
				Autonomy.AutonomyLabel(Projet).Replace(StringResources.Ev(), StringResources.GetString138()), session, semaine);
		}
		else
			libelle = StringResources.BpK() + mode + StringResources.GetString235() + Translator.Translate(StringResources.EW());
		if (boutonAuto.Text != libelle) boutonAuto.Text = libelle;
		boutonAuto.MinimumSize = new Size(ZoomState.ScaleValue(200), 34);
		ApplyAutoColors(statut);
		UpdateButtons();
	}

	/// <summary>Le repère IA du projet : son libellé, sa couleur et sa bulle.</summary>
	private void UpdateIaButton()
	{
		if (boutonIa is null) return;
		var appareil = config();
		boutonIa.AccessibleName = AiSelector.DescribeProvider(appareil, Projet, false, false);
		boutonIa.Ia = ModelRouter.ActiveProviderFor(appareil, Projet);
		boutonIa.Couleur = AiSelector.ProjectColor(appareil, Projet);
		boutonIa.Secondaire = ModelRouter.HasSwitchableProvider(Projet);
		var bulle = AiSelector.BuildSummary(appareil, Projet);
		if (bulleIa == bulle) return;
		bulleIa = bulle;
		bulleInfos.SetToolTip(boutonIa, bulle);
	}

	/// <summary>Les boutons économie, IA et Skills : leurs couleurs, textes et bulles.</summary>
	private void UpdateButtons()
	{
		if (boutonEconome is not null)
		{
			var e = config();
			var eco = Autonomy.IsLedgerMode(Projet, e);
			var orChoisi = Color.FromArgb(95, 208, 104);
			boutonEconome.ForeColor = eco ? orChoisi : Palette2.TexteDiscret;
			boutonEconome.BackColor = eco
				? Color.FromArgb(Palette2.FondBloc.R + (orChoisi.R - Palette2.FondBloc.R) / 6, Palette2.FondBloc.G + (orChoisi.G - Palette2.FondBloc.G) / 6, Palette2.FondBloc.B + (orChoisi.B - Palette2.FondBloc.B) / 6)
				: Palette2.FondBloc;
			boutonEconome.FlatAppearance.BorderColor = eco ? orChoisi : Color.FromArgb(64, 64, 70);
			var ia = ModelRouter.ActiveProviderFor(e, Projet);
			var info = !eco
				? Translator.Translate(Autonomy.ReplaceModelPlaceholders(StringResources.Bpl(), Projet, e, ia, null, true))
				: Translator.Translate($"{StringResources.BpM()}{Autonomy.ModelDisplayName(Projet, e, ia, null) ?? ModelRouter.ProviderDisplayName(ia)}{StringResources.aHB()}{Autonomy.DefaultModelName(Projet, e)}{StringResources.Bpm()}");
			if (bulleEconome != info) { bulleEconome = info; bulleInfos.SetToolTip(boutonEconome, info); }
		}
		UpdateIaButton();
		if (boutonSkills is null) return;
		// The designer colours are kept the first time so the Skills button can return to them
		// when the automatic mode is turned off.
		fondSkills ??= boutonSkills.BackColor;
		bordSkills ??= boutonSkills.FlatAppearance.BorderColor;
		texteSkills ??= boutonSkills.ForeColor;
		var orange = Autonomy.CranAuto.Couleur;
		var bleu = SkillManager.IsAutoSkillsEnabled(Projet, AppSettings.LoadSettings());
		// The subscription to SkillManager.AutoChange is made only once and is removed when the
		// panel is disposed.
		if (!suivreSkills) { suivreSkills = true; SkillManager.AutoChange += RefreshAsync2; Disposed += UnsubscribeAutoChange; }
		var fou = Projet.SkillsCoupes;
		var statut = Translator.Translate(fou ? StringResources.BpN() : StringResources.BOL());
		if (boutonSkills.Text != statut) boutonSkills.Text = statut;
		boutonSkills.ForeColor = fou ? Palette2.Gris : bleu ? orange : texteSkills.Value;
		boutonSkills.BackColor = bleu && !fou
			? Color.FromArgb(Palette2.FondBloc.R + (orange.R - Palette2.FondBloc.R) / 7, Palette2.FondBloc.G + (orange.G - Palette2.FondBloc.G) / 7, Palette2.FondBloc.B + (orange.B - Palette2.FondBloc.B) / 7)
			: fondSkills.Value;
		boutonSkills.FlatAppearance.BorderColor = fou ? Color.FromArgb(64, 64, 70) : bleu ? orange : bordSkills.Value;
	}

	/// <summary>Règle le cran d'autonomie. Si le mode automatique vient d'être branché et que la tâche choisie
	/// attend l'utilisateur, elle est relancée.</summary>
	private void ApplyAutomaticChange(int action)
	{
		Config2? choisie = null;
		bool avant = Projet.Automatique;
		Autonomy.SetAutonomyLevel(Projet, action);
		UpdateAutoButton();
		// A resume is attempted only on the switch from manual to automatic, not when the level
		// changes within automatic.
		var relancer = !avant && Projet.Automatique;
		if (relancer)
		{
			choisie = Choisie;
			// Only a task waiting for validation or user input, or one already applied, is
			// relaunched.
			relancer = choisie is { Statut: JobState.AValider or JobState.AucunChangement or JobState.Appliquee };
		}
		// The relaunch also requires the task not to be flagged by orchestrateur.IsRunning and to end in a
		// failure.
		if (relancer && !orchestrateur.IsRunning(choisie!) && TaskOrchestrator.HasFailureTail(choisie!))
		{
			orchestrateur.Submit(Projet, choisie!, StringResources.Bpn(), Array.Empty<string>(), true, null, false);
			RebuildTaskList(blocage);
			liste.SelectedItem = choisie;
			return;
		}
		orchestrateur.RefreshAll();
	}

	/// <summary>Une tâche peut être retirée si elle n'est ni déjà retirée, ni en cours de travail, ni à valider.</summary>
	private bool CanRetire(Config2 tache) =>
		!tache.Retiree && !tache.EnAmelioration && !orchestrateur.IsRunning(tache)
		&& tache.Statut is not (JobState.EnAttente or JobState.EnCours or JobState.AttenteReset or JobState.AValider);

	private void RetireTasks(IReadOnlyList<Config2> taches)
	{
		var retirees = taches.Where(CanRetire).ToList();
		if (retirees.Count == 0)
			return;
		foreach (var tache in retirees)
			tache.Retiree = true;
		// A retired chosen task leaves the list, so the selection is cleared first.
		if (Choisie is { } choisie && retirees.Contains(choisie))
			liste.ClearSelected();
		orchestrateur.RefreshAll();
		RebuildTaskList(blocage);
	}

	/// <summary>Fait ne plus voir les tâches terminées de la liste (elles restent en base), après confirmation.</summary>
	public void RetireAllVisible()
	{
		var visibles = Projet.TachesVisibles.Where(CanRetire).ToList();
		if (visibles.Count == 0)
		{
			IdeaBoard2.MessageDialog.Ask(FindForm()!, StringResources.BpO(), StringResources.GetString161());
			return;
		}
		// Tasks awaiting validation are counted separately so the confirmation can warn about
		// them.
		var aRevoir = visibles.Count(task => task.Statut == JobState.AValider);
		var message = $"{StringResources.Bpo()}{TextFormatter.FormatCount(visibles.Count, StringResources.aNv())}{StringResources.BpP()}{Projet.Nom}{StringResources.aTy()}"
		              + (aRevoir > 0 ? StringResources.GetString274() + TextFormatter.FormatCount(aRevoir, StringResources.aNv()) + StringResources.Bpp() : StringResources.GetString138())
		              + StringResources.BpQ();
		if (IdeaBoard2.MessageDialog.Ask(FindForm()!, message, StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
			return;
		RetireTasks(visibles);
	}

	/// <summary>Fait revoir toutes les tâches retirées du projet affiché.</summary>
	public void RestoreRetired()
	{
		if (!Projet.Taches.Any(task => task.Retiree)) return;
		// Every task is shown again, not only those retired by the last action.
		foreach (var task in Projet.Taches) task.Retiree = false;
		orchestrateur.RefreshAll();
		RebuildTaskList(blocage);
	}

	/// <summary>Nombre de tâches retirées pour le projet affiché.</summary>
	public int Retirees => Projet.Taches.Count(task => task.Retiree);

	protected override void Dispose(bool dispose)
	{
		if (dispose)
		{
			// The static zoom event would otherwise keep this panel alive after it is disposed.
			ZoomState.Change -= suivreZoom;
			bulleInfos.Dispose();
			BlocTaches.Dispose();
			BlocDialogue.Dispose();
		}
		base.Dispose(dispose);
	}

	/// <summary>Recale la hauteur de chaque ligne de la liste sur celle de son contenu.</summary>
	private void ResizeItems()
	{
		if (!liste.IsHandleCreated) return;
		for (int index = 0; index < liste.Items.Count; index++)
		{
			// The item height goes into a single byte of the list box message, so it is held to
			// 1..255; a content height of 300 is drawn at 255.
			int hauteur = Math.Clamp(GetRowHeight(index), 1, 255);
			if (liste.GetItemHeight(index) != hauteur)
				SendMessage(liste.Handle, LbSetItemHeight, index, hauteur);
		}
		liste.Invalidate();
	}

	/// <summary>L'empreinte de ce qu'affiche la ligne <paramref name="index"/> : elle change dès que la ligne est à repeindre.</summary>
	private string BuildRowText(Config2 tache, int index)
	{
		var (couleur, statut) = GetStatusBadge(tache) ?? GetTaskStatusStyle(tache);
		var texte = new StringBuilder();
		texte.Append(tache.Titre).Append('\u001F').Append((int)tache.Statut).Append(tache.Finie ? 'f' : '-').Append(IsTeamExpanded(tache) ? 'd' : '-')
			.Append(couleur.ToArgb()).Append('\u001F').Append(statut).Append(BuildSummary(tache)).Append('\u001F').Append(GetAgeLabel(tache))
			.Append('\u001F').Append(GetOriginLabel(tache)).Append('\u001F').Append(tache.Echanges.Count(echange => !TaskOrchestrator.IsAutoMessage(echange)));
		if (IsChainStart(filCourant, index))
			texte.Append('\u001F').Append(GetTimeLabel(filCourant, GetGroupAt(filCourant, index)));
		if (GetHistoryHeight(tache) > 0)
		{
			texte.Append('\u001F').Append(GetPassages(tache).Count);
			foreach (var ligne in GetRecentPassages(tache))
				texte.Append('\u001F').Append(ligne.Timestamp.Ticks).Append(ligne.Texte).Append(ligne.Etat).Append(ligne.Couleur.ToArgb());
		}
		return texte.ToString();
	}

	/// <summary>Met à jour les empreintes des lignes visibles et, si <paramref name="peindre"/>, repeint celles qui ont changé.</summary>
	private void RefreshRowCache(bool peindre)
	{
		if (!liste.IsHandleCreated || !liste.Visible || liste.Items.Count == 0)
		{
			empreintes.Clear();
			return;
		}
		var vues = new HashSet<Config2>();
		int hauteur = liste.ClientSize.Height;
		for (int index = Math.Max(0, liste.TopIndex); index < liste.Items.Count && index < filCourant.Count; index++)
		{
			var top = liste.GetItemRectangle(index);
			// Rows are laid out top to bottom, so the first row starting below the client area
			// ends the scan.
			if (top.Top >= hauteur) break; // le reste est invisible
			var tache = (Config2)liste.Items[index];
			vues.Add(tache);
			// Tasks for which orchestrateur.IsRunning is true get no cached fingerprint, so they never
			// count as unchanged here.
			if (orchestrateur.IsRunning(tache))
			{
				empreintes.Remove(tache);
				continue;
			}
			var empreinte = BuildRowText(tache, index);
			// A row is invalidated only when its fingerprint is new or differs, so unchanged rows
			// are not repainted on each refresh.
			if (!empreintes.TryGetValue(tache, out var ancienne) || ancienne != empreinte)
			{
				empreintes[tache] = empreinte;
				if (peindre) liste.Invalidate(top);
			}
		}
		// Fingerprints of rows no longer visible are dropped so the cache only holds the rows seen
		// in this pass.
		foreach (var absente in empreintes.Keys.Where(tache => !vues.Contains(tache)).ToList())
			empreintes.Remove(absente);
	}

	/// <summary>Le décalage d'une tâche dans sa ligne d'historique.</summary>
	private int GetHistoryOffset(Config2 tache, int total) =>
		Math.Clamp(decalagesHistorique.GetValueOrDefault(tache.Id), 0, Math.Max(0, total - 4));

	/// <summary>Fait défiler l'historique de la ligne <paramref name="index"/>. Faux s'il n'y a rien à faire.</summary>
	private bool ScrollHistory(int index, int delta)
	{
		if (index < 0 || index >= liste.Items.Count || liste.Items[index] is not Config2 tache || GetHistoryHeight(tache) <= 0)
			return false;
		int total = GetPassages(tache).Count, ancien = GetHistoryOffset(tache, total),
			nouveau = Math.Clamp(ancien + delta, 0, Math.Max(0, total - 4));
		if (nouveau == ancien) return false;
		decalagesHistorique[tache.Id] = nouveau;
		liste.Invalidate(liste.GetItemRectangle(index));
		return true;
	}

	/// <summary>Fait défiler l'historique sous le curseur, ou à défaut celui d'une ligne visible quand la liste
	/// elle-même ne peut plus défiler. Faux s'il n'y a rien à faire.</summary>
	private bool ScrollAtPoint(System.Drawing.Point positionEcran, int delta)
	{
		int index = liste.IndexFromPoint(positionEcran);
		bool surHistorique = index >= 0 && index < liste.Items.Count && liste.GetItemRectangle(index).Contains(positionEcran);
		if (surHistorique)
		{
			int hauteur = GetHistoryHeight((Config2)liste.Items[index]);
			if (hauteur > 0 && positionEcran.Y >= liste.GetItemRectangle(index).Bottom - hauteur && ScrollHistory(index, delta))
				return true;
		}
		// While the list itself can still scroll in the wheel's direction, the wheel goes to the
		// list, not to a row's history.
		if (delta < 0 ? liste.TopIndex > 0 : liste.PeutDescendre) return false;
		if (surHistorique && ScrollHistory(index, delta)) return true;
		// Once the list is at its limit, the first visible row whose history can still move takes
		// the wheel.
		int i = Math.Max(0, liste.TopIndex), vue = 0;
		while (i < liste.Items.Count && vue < liste.ClientSize.Height)
		{
			if (ScrollHistory(i, delta)) return true;
			vue += liste.GetItemHeight(i); i++;
		}
		return false;
	}

	/// <summary>Index de la ligne d'historique visée par <paramref name="positionEcran"/> dans la ligne <paramref name="r"/>,
	/// ou -1 s'il n'y en a pas.</summary>
	private int GetHistoryRow(Config2 tache, System.Drawing.Rectangle r, System.Drawing.Point positionEcran)
	{
		int hauteur = GetHistoryHeight(tache);
		if (hauteur <= 0 || positionEcran.Y < r.Bottom - hauteur || positionEcran.Y >= r.Bottom ||
            positionEcran.X < r.Left || positionEcran.X >= r.Right) return -1;
		// Lines are counted from 2 scaled pixels below the top of the history area; the Max keeps
		// a click in that margin on line 0.
		return Math.Max(0, (positionEcran.Y - (r.Bottom - hauteur + ZoomState.ScaleValue(2))) / LigneHistorique);
	}

	/// <summary>Les tâches non retirées des équipes de <paramref name="sens"/>, sans doublon.</summary>
	private static List<Config2> CollectTasks(HistoryBuilder.HistoryLine sens) =>
		sens.Equipes.SelectMany(equipe => equipe)
			.Where(tache => !tache.Retiree).Distinct().ToList();
}
