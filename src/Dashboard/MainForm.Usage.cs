/*
 * Handles editing a project from its tab, recovering projects from backup copies, and deciding
 * when to measure the AI tool's usage. It also spreads each measured usage rise over recently run
 * tasks and opens workspaces and search views. Edits and imports change the shared projets list,
 * save it through ProjectStore, record recent projects and rebuild the tab pages. The usage
 * methods read etat.Derniere, config and derniereTentative. ApplyUsageMeasure keeps the previous
 * five-hour reading in cinqAvant, resetAvant and mesureAvant so that each call can compare against
 * the one before.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace Dashboard;
sealed partial class MainForm : Form
{
	/// <summary>
	/// Shows the project dialog for the page's project. The dialog's remove, reload and options
	/// requests are checked in that order and win over any returned choice. Each one is posted with
	/// BeginInvoke, so it runs after this method has returned.
	/// </summary>
	private void EditProjectFromPage(global::App.Planning.TaskListPanel page, bool ongletAvance = false)
	{
		PageActions actions = new PageActions();
		actions.owner = this;
		actions.page = page;
		// Settings are reloaded from disk before the dialog opens, so the dialog receives the
		// current stored values.
		config = global::App.Drawing.AppSettings.LoadSettings();
		NewProjectForm form = new NewProjectForm(config, actions.page.Projet, GetProjects(), null, null, null, false, ongletAvance ? 1 : 0, projets);
		SuiviClaude.ChoixProjet choix = form.ShowForResult(this);
		if (form.RetraitDemande)
		{
			base.BeginInvoke(actions.DeletePage);
			return;
		}
		if (form.RechargementDemande)
		{
			base.BeginInvoke(actions.ShowPage);
			return;
		}
		if (form.OptionsDemandees)
		{
			base.BeginInvoke(ShowOptionsDialog);
			return;
		}
		SuiviClaude.ChoixProjet choisi;
		if (choix != null)
		{
			choisi = choix;
		}
		else
		{
			// A null choice means the dialog was dismissed, and the project is left as it was.
			return;
		}
		AddCategoryFromChoice(choisi);
		// The old group is captured before the fields are overwritten, because the comparison near
		// the end decides whether to reopen a category.
		string ancienGroupe = actions.page.Projet.NomGroupe;
		// A missing group falls back to the default resource name. The group is only reassigned
		// here when its name changed and the category stayed the same.
		if (!global::Animation.ModListStore.NamesEqual(choisi.Groupe ?? global::Resources.StringResources.GetString801(), ancienGroupe) && choisi.Categorie == actions.page.Projet.Categorie)
		{
			AssignGroup(actions.page, choisi.Groupe ?? global::Resources.StringResources.GetString801());
		}
		actions.page.Projet.Nom = choisi.Nom;
		actions.page.Projet.Description = choisi.Description;
		actions.page.Projet.Groupe = choisi.Groupe;
		actions.page.Projet.Categorie = choisi.Categorie;
		actions.page.Projet.NomMod = choisi.NomMod;
		actions.page.Projet.DossierLivraison = choisi.Livraison;
		// Changing the link clears the verification time, so the date recorded for the old link
		// does not carry over to the new one.
		if (actions.page.Projet.NexusUrl != choisi.LienRetours)
		{
			actions.page.Projet.NexusVerifieLe = null;
		}
		actions.page.Projet.NexusUrl = choisi.LienRetours;
		actions.page.Projet.ModeleIa = choisi.ModeleIa;
		actions.page.Projet.EffortIa = choisi.EffortIa;
		// The built instructions are snapshotted before Consigne and ConsignesTypes are replaced.
		// The snapshot is compared after saving to decide whether to log a change.
		string anciennesConsignes = actions.page.Projet.BuildInstructions();
		actions.page.Projet.Consigne = choisi.Consigne;
		// A null list of instruction types becomes an empty list, so the Select in the log message
		// never sees null.
		actions.page.Projet.ConsignesTypes = (choisi.ConsignesTypes ?? Array.Empty<string>()).ToList();
		actions.page.Projet.LimiteCredit = choisi.LimiteCredit;
		actions.page.Projet.LimiteFenetre = choisi.LimiteFenetre;
		actions.page.Projet.Couleur = choisi.Couleur;
		// A pause is logged only when a new, different pause time is set. Clearing a pause to null
		// is not logged.
		if (actions.page.Projet.PauseLe != choisi.PauseLe && choisi.PauseLe.HasValue)
		{
			LogEvent($"{(global::Resources.StringResources.GetString4645())}{actions.page.Projet.Nom}{(global::Resources.StringResources.GetString4736())}{(global::App.Planning.TextFormatter.Format(choisi.PauseLe.GetValueOrDefault()))}{(global::Resources.StringResources.GetString4737())}");
		}
		actions.page.Projet.PauseLe = choisi.PauseLe;
		// A warning is built only when linked spaces go from disallowed to allowed. A null result
		// means there is nothing to log.
		if (choisi.EspacesLies && !actions.page.Projet.EspacesLiesAutorises)
		{
			string avertissement = global::ClaudeRunner.CloudPaths.BuildProjectSummary(this, actions.page.Projet);
			if (avertissement != null)
			{
				LogEvent(avertissement);
			}
		}
		actions.page.Projet.EspacesLiesAutorises = choisi.EspacesLies;
		actions.page.Projet.ContinuerAuSeuil = !choisi.Retenir;
		ApplyLinkedProjects(actions.page.Projet, choisi.Lies);
		global::Domain.ProjectStore.SaveProjects(projets);
		global::AiSelection.RecentProjectStore.Record(actions.page.Projet, projets);
		if (actions.page.Projet.BuildInstructions() != anciennesConsignes)
		{
			// When instructions exist, the message lists each formatted type and adds one extra
			// entry if the free-text Consigne is not blank. Otherwise the message reports that the
			// project has no instructions.
			string message = ((actions.page.Projet.BuildInstructions() != null) ? (global::Resources.StringResources.GetString4738() + actions.page.Projet.Nom + global::Resources.StringResources.GetString4739() + string.Join(global::Resources.StringResources.GetString4740(), actions.page.Projet.ConsignesTypes.Select(DelegateCache.Instance.FormatInstructionType).Concat((!string.IsNullOrWhiteSpace(actions.page.Projet.Consigne)) ? new global::Patterns.DescendantSource<string>(global::Resources.StringResources.GetString4741()) : Array.Empty<string>())) + global::Resources.StringResources.GetString1096()) : (global::Resources.StringResources.GetString4742() + actions.page.Projet.Nom + global::Resources.StringResources.GetString4743()));
			LogEvent(message);
		}
		// The page is rebuilt rather than updated. The new page takes the old page's slot in
		// pagesProjets, so the old page must still be in that list.
		global::App.Planning.TaskListPanel nouvellePage = CreateProjectPage(actions.page.Projet);
		pagesProjets[pagesProjets.IndexOf(actions.page)] = nouvellePage;
		ReplacePage(actions.page, nouvellePage);
		actions.page.Dispose();
		RebuildTabs();
		RefreshCategoryButton();
		// Compares against the group captured before editing. The open category is cleared and the
		// new group's category opened only when the group changed.
		if (!global::Animation.ModListStore.NamesEqual(nouvellePage.Projet.NomGroupe, ancienGroupe))
		{
			categorieOuverte = null;
			OpenCategory(nouvellePage.Projet.NomGroupe, false);
		}
		NavigateToPage(nouvellePage);
	}

	/// <summary>
	/// Both names go through NormalizePath, so strings that differ only in what that normalisation
	/// removes count as the same group.
	/// </summary>
	private static bool SameGroup(string premier, string second)
	{
		return global::Domain.ProjectStore.NormalizePath(premier) == global::Domain.ProjectStore.NormalizePath(second);
	}

	/// <summary>
	/// Starts with recent entries whose project has no open tab. It then appends projects that
	/// IsClosedWithoutMatch selects, each stamped with DateTimeOffset.MinValue and a fixed category
	/// label.
	/// </summary>
	private List<(global::AiSelection.RecentProject entree, string categorie)> BuildProjectPickerItems()
	{
		ClosedTabFilter filter = new ClosedTabFilter();
		filter.owner = this;
		filter.liste = global::AiSelection.RecentProjectStore.Load(projets).Where(filter.HasNoOpenTab)
			.Select(filter.MakeClosedEntry)
			.ToList();
		// The predicate delegate is created on first use and cached in filter.isClosed.
		foreach (global::Domain.Project projet in projets.Where(filter.isClosed ?? (filter.isClosed = filter.IsClosedWithoutMatch)))
		{
			filter.liste.Add((entree: global::AiSelection.RecentProject.FromProject(projet, DateTimeOffset.MinValue), categorie: global::Resources.StringResources.GetString4744()));
		}
		return filter.liste;
	}

	/// <summary>
	/// The wait cursor is shown only while copies are searched for. With no copies the user is told
	/// and nothing is imported, and a null choice means the pick was cancelled.
	/// </summary>
	private void PickAndImportCopy(IWin32Window owner)
	{
		Cursor = Cursors.WaitCursor;
		List<global::AiSelection.BackupRecovery.Copie> list = global::AiSelection.BackupRecovery.FindCopies();
		Cursor = Cursors.Default;
		if (list.Count == 0)
		{
			global::IdeaBoard2.MessageDialog.Ask(owner, global::Resources.StringResources.GetString4745(), global::Resources.StringResources.GetString161());
			return;
		}
		global::AiSelection.BackupRecovery.Copie choisie = global::AiSelection.BackupRecovery.ChooseCopy(owner, list);
		if (choisie == null)
		{
			return;
		}
		ImportCopies(choisie, owner, false);
	}

	/// <summary>
	/// With silencieux set, a failure is logged instead of shown, and an empty result says nothing.
	/// Only IO, access and JSON errors are caught here; any other exception propagates.
	/// </summary>
	private void ImportCopies(global::AiSelection.BackupRecovery.Copie copie, IWin32Window owner, bool silencieux = false)
	{
		List<global::Domain.Project> list;
		try
		{
			list = global::AiSelection.BackupRecovery.PrepareTasks(copie, projets);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
		{
			global::App.Planning.ErrorReporter.Report(ex, false);
			if (silencieux)
			{
				LogEvent(global::Resources.StringResources.GetString4746() + copie.Dossier + global::Resources.StringResources.GetString4747() + ex.Message);
			}
			else
			{
				global::IdeaBoard2.MessageDialog.Ask(owner, global::Resources.StringResources.GetString4748() + ex.Message, global::Resources.StringResources.GetString161());
			}
			return;
		}
		if (list.Count == 0)
		{
			if (!silencieux)
			{
				global::IdeaBoard2.MessageDialog.Ask(owner, global::Resources.StringResources.GetString4749(), global::Resources.StringResources.GetString161());
			}
			return;
		}
		// Every recovered project is added to the list and given a page before a single save.
		// Recents are recorded only after saving.
		foreach (global::Domain.Project item in list)
		{
			projets.Add(item);
			AddProjectPage(item);
		}
		global::Domain.ProjectStore.SaveProjects(projets);
		foreach (global::Domain.Project projet in list)
		{
			global::AiSelection.RecentProjectStore.Record(projet, projets);
		}
		RebuildTabs();
		// Workspace buttons are rebuilt only once workspaces have been loaded.
		if (bureauxCharges)
		{
			RebuildBureauButtons();
		}
		LogEvent($"{(global::Resources.StringResources.GetString606())}{(global::App.Planning.TextFormatter.Format(list.Count, global::Resources.StringResources.GetString276()))}{(global::Resources.StringResources.GetString4750())}{copie.Dossier}{(global::Resources.StringResources.GetString413())}{string.Join(global::Resources.StringResources.GetString366(), list.Select(DelegateCache.Instance.ProjectLogName))}{(global::Resources.StringResources.GetString232())}");
		if (!silencieux)
		{
			global::IdeaBoard2.MessageDialog.Ask(owner, global::App.Planning.TextFormatter.Format(list.Count, global::Resources.StringResources.GetString276()) + global::Resources.StringResources.GetString4751() + string.Join(global::Resources.StringResources.GetString366(), list.Select(DelegateCache.Instance.ProjectDisplayName)) + global::Resources.StringResources.GetString232(), global::Resources.StringResources.GetString161());
		}
	}

	/// <summary>
	/// Returns null when the Claude provider has access through ModelRouter. Otherwise it takes the
	/// latest measure's windows that reached their limit and picks the one with the latest reset;
	/// MaxBy yields null when none qualify.
	/// </summary>
	private SuiviClaude.Fenetre FindLimitWindow()
	{
		if (global::IdeaBoard2.ModelRouter.HasAccess(config, global::IdeaBoard2.AiProvider.Claude))
		{
			return null;
		}
		return global::IdeaBoard2.UsageWindows.GetWindowRows(etat.Derniere).Select(DelegateCache.Instance.WindowOf).Where(IsWindowLimitReached)
			.MaxBy(DelegateCache.Instance.ResetOf);
	}

	/// <summary>
	/// A null compte counts as connected, so text appears without a limit window only when an
	/// account is known and disconnected. With a limit window, the suffix depends on
	/// EconomieParLimite.
	/// </summary>
	private string GetStatusText2()
	{
		if (global::IdeaBoard2.ModelRouter.HasAccess(config, global::IdeaBoard2.AiProvider.Claude))
		{
			return null;
		}
		SuiviClaude.Fenetre fenetre = FindLimitWindow();
		if (fenetre == null)
		{
			if (compte?.Connecte ?? true)
			{
				return null;
			}
			return global::Resources.StringResources.GetString4752();
		}
		return FormatResetText(fenetre) + (config.EconomieParLimite ? global::Resources.StringResources.GetString4754() : global::Resources.StringResources.GetString4753());
	}

	/// <summary>
	/// In economy mode the text also includes the configured credit limit, formatted with a
	/// resource format string. Both forms show the window's reset time.
	/// </summary>
	private string FormatResetText(SuiviClaude.Fenetre fenetre)
	{
		if (!config.EconomieParLimite)
		{
			return global::Resources.StringResources.GetString4755() + global::App.Planning.TextFormatter.Format(fenetre.Reset) + global::Resources.StringResources.GetString1096();
		}
		return global::Resources.StringResources.GetString4756() + config.LimiteCredit.ToString(global::Resources.StringResources.GetString387()) + global::Resources.StringResources.GetString4757() + global::App.Planning.TextFormatter.Format(fenetre.Reset) + global::Resources.StringResources.GetString1096();
	}

	/// <summary>
	/// A ping is wanted only when the option is on, no task is running, and the five-hour window is
	/// not active. A missing measure or window counts as inactive.
	/// </summary>
	private bool ShouldPingActivation()
	{
		if (config.PingActivation && orchestrateur.NombreEnCours == 0)
		{
			bool flag = etat.Derniere?.CinqHeures?.Active ?? false;
			return !flag;
		}
		return false;
	}

	/// <summary>
	/// Stamps the attempt that ShouldRefreshUsage spaces out; when ShouldPingActivation holds, first sends
	/// the tool a tiny request that starts the five-hour window; then re-measures the usage.
	/// </summary>
	private async Task PingAsync()
	{
		// The attempt is stamped before the ping, so ShouldRefreshUsage spaces retries even when
		// the ping or the refresh fails.
		derniereTentative = DateTimeOffset.Now;
		if (ShouldPingActivation())
		{
			// The ping has a 90-second limit. Failures are reported, and the usage refresh below
			// still runs.
			try { await global::ClaudeRunner.ClaudeRunner2.RunProcessAsync(config.ResolveClaudeExe(), TimeSpan.FromSeconds(90), "-p", "--no-session-persistence", "ping"); }
			catch (Exception ex) { global::App.Planning.ErrorReporter.Report(ex, false); }
		}
		await RefreshUsageAsync();
	}

	/// <summary>
	/// Each early return blocks a refresh: a disconnected account, a reached limit, or
	/// ShouldOpenQuotaPage being false.
	/// </summary>
	private bool ShouldRefreshUsage()
	{
		if (!(compte?.Connecte ?? true))
		{
			return false;
		}
		if (FindLimitWindow() != null)
		{
			return false;
		}
		if (!ShouldOpenQuotaPage())
		{
			return false;
		}
		TimeSpan intervalle = TimeSpan.FromMinutes(config.IntervalleMinutes);
		if (ShouldPingActivation())
		{
			SuiviClaude.Mesure mesure = etat.Derniere;
			// The flag is true when the last measure's five-hour reset was at or before its own
			// timestamp, meaning that window had already ended. A null measure makes the lifted
			// comparison false. For example, with a 15-minute interval, a true flag waits 15
			// minutes after the last attempt, while a false one retries every 2 minutes.
			bool valeur = (mesure?.CinqHeures?.Reset ?? DateTimeOffset.MinValue) <= mesure?.Timestamp;
			return DateTimeOffset.Now - derniereTentative >= (valeur ? intervalle : TimeSpan.FromMinutes(2.0));
		}
		if (DateTimeOffset.Now - derniereTentative < intervalle)
		{
			return false;
		}
		SuiviClaude.Mesure derniere = etat.Derniere;
		// Outside ping mode, both the last attempt and the last measure must be at least one
		// interval old.
		if (derniere != null && DateTimeOffset.Now - derniere.Timestamp < intervalle)
		{
			return false;
		}
		SuiviClaude.Fenetre fenetre = etat.Derniere?.CinqHeures;
		if (fenetre != null && fenetre.Active)
		{
			return true;
		}
		// With no active window, a refresh happens only if usage files changed within the interval
		// plus five minutes.
		return global::IdeaBoard2.ClaudeUsageReader.HasRecentFiles(TimeSpan.FromMinutes(config.IntervalleMinutes + 5));
	}

	private void ApplyUsageMeasure(SuiviClaude.Mesure mesure)
	{
		TaskFilter filter = new TaskFilter();
		filter.owner = this;
		SuiviClaude.Fenetre septJours = mesure.SeptJours;
		if (septJours != null)
		{
			global::App.Drawing.UsageTracker.UpdateWeekly(septJours);
		}
		SuiviClaude.Fenetre cinqHeures = mesure.CinqHeures;
		if (cinqHeures == null)
		{
			return;
		}
		global::App.Drawing.UsageTracker.UpdateSession(cinqHeures);
		// The previous reading is read before the fields are overwritten, so the next call
		// compares against this measure.
		double? seuil = cinqAvant;
		DateTimeOffset? dateTimeOffset = resetAvant;
		DateTimeOffset? temoin = mesureAvant;
		cinqAvant = cinqHeures.Pourcentage;
		resetAvant = cinqHeures.Reset;
		mesureAvant = mesure.Timestamp;
		// Stops when there is no earlier reading, when the reset moved more than 5 minutes (a
		// different window), or when the percentage did not rise. For example, 40% then 46% with a
		// matching reset gives a rise of 6.
		if (!seuil.HasValue || !temoin.HasValue || !dateTimeOffset.HasValue || Math.Abs((dateTimeOffset.GetValueOrDefault() - cinqHeures.Reset).TotalMinutes) > 5.0 || cinqHeures.Pourcentage <= seuil.GetValueOrDefault())
		{
			return;
		}
		filter.depuis = temoin.GetValueOrDefault();
		double num = cinqHeures.Pourcentage - seuil.GetValueOrDefault();
		// The batch holds tasks from projects that had task activity since the previous measure's
		// timestamp.
		List<(global::Domain.Project, global::Domain.Config2)> lot = projets.Where(filter.HasRecentTask).SelectMany(filter.SelectTasksWithProject)
			.ToList();
		// The rise is recorded even when no task qualifies, which is why this call comes before
		// the empty check.
		global::App.Drawing.UsageTracker.RecordUsage(num, cinqHeures.Reset, lot);
		if (lot.Count == 0)
		{
			return;
		}
		foreach (var (projet, brique) in lot)
		{
			// The rise is split evenly: a rise of 6 over 3 tasks adds 2 to each task's
			// Consommation.
			double delta = num / lot.Count;
			brique.Consommation = (brique.Consommation ?? 0.0) + delta;
			double num2 = global::App.Drawing.UsageTracker.TaskSessionShare(brique);
			// num3 is the task's share before this delta. A notice fires when the share crosses
			// 60, or else when it crosses 30, so a single jump past both fires only the 60 notice.
			double num3 = num2 - delta;
			if (num3 < 60.0 && num2 >= 60.0)
			{
				Notify(global::Resources.StringResources.GetString4758() + brique.Titre + global::Resources.StringResources.GetString1074() + projet.Nom + global::Resources.StringResources.GetString4759() + num2.ToString(global::Resources.StringResources.GetString236()) + global::Resources.StringResources.GetString4760());
			}
			else if (num3 < 30.0 && num2 >= 30.0)
			{
				Notify(global::Resources.StringResources.GetString4761() + brique.Titre + global::Resources.StringResources.GetString1074() + projet.Nom + global::Resources.StringResources.GetString4759() + num2.ToString(global::Resources.StringResources.GetString236()) + global::Resources.StringResources.GetString4762());
			}
		}
		// The display is refreshed only when at least one task received usage.
		RefreshUsageDisplay();
	}

	private void ShowUsageBureau(global::Domain.Project projet = null, global::IdeaBoard2.AiProvider? fournisseur = null)
	{
		LayoutApplier applier = new LayoutApplier();
		// If the credits module is hidden, it is toggled through ModuleRegistry before the
		// workspace opens.
		if (IsModuleHidden(blocCredits.Key))
		{
			global::App.Planning.ModuleRegistry.NotifyToggle(global::Resources.StringResources.GetString4452());
		}
		Workspace bureau = EnsureBureau(global::Resources.StringResources.GetString3552(), global::Resources.StringResources.GetString4763());
		if (projet != null)
		{
			(bureau.Disposition.Blocs.FirstOrDefault(DelegateCache.Instance.IsActivityBlock)?.Contenu as global::App.Planning.ActivityPanel)?.SelectProject(projet.Dossier);
		}
		// Without a provider, only the workspace and the optional project selection are applied.
		if (!fournisseur.HasValue)
		{
			return;
		}
		applier.voulue = fournisseur.Value;
		global::ClaudeRunner.CollapsiblePanel bloc = bureau.Disposition.Blocs.FirstOrDefault(DelegateCache.Instance.IsProviderBlock);
		if (bloc != null)
		{
			// A folded provider block is expanded first. The layout is then posted with
			// BeginInvoke, so it runs on a later message with the chosen provider and the block's
			// content.
			if (bloc.Replie)
			{
				TogglePanelReplied(bloc);
			}
			applier.rangee = bloc.Contenu;
			base.BeginInvoke(new Action(applier.ApplyLayout));
		}
	}

	/// <summary>
	/// Finds the workspace by name or creates it, recording undo state before creating it. It then
	/// shows and activates the workspace and returns it.
	/// </summary>
	private Workspace EnsureBureau(string nom, string disposition)
	{
		DispositionMatcher matcher = new DispositionMatcher();
		matcher.name = nom;
		WindowSlot surface = surfaceWorkspace;
		matcher.disposition = surface.Bureaux.FirstOrDefault(matcher.MatchesName);
		bool cree = matcher.disposition == null;
		if (matcher.disposition == null)
		{
			RecordUndoState(false);
			matcher.disposition = AddBureau(surface, matcher.name, null);
		}
		ClearCategory();
		ShowSurfacePage(surface);
		ActivateBureau(surface, surface.Bureaux.IndexOf(matcher.disposition), true);
		// Keys from the layout string that have no matching block are collected. They are used
		// only when an existing, non-empty workspace needs its missing blocks opened.
		List<string> ordre = global::ClaudeRunner.DockLayoutPanel.ExtractKeys(disposition).Where(matcher.HasNoMatchingBloc).ToList();
		// A new or empty workspace receives the whole layout. Otherwise only the missing blocks
		// are opened, with their instance suffix stripped.
		if (cree || matcher.disposition.Disposition.Blocs.Count == 0)
		{
			ApplyLayout(disposition);
		}
		else
		{
			foreach (string bloc in ordre)
			{
				OpenBloc(StripInstanceSuffix(bloc), surface, matcher.disposition, null);
			}
		}
		// The workspaces are saved either way, while the log entry is written only on creation.
		SaveBureaux();
		if (cree)
		{
			LogEvent(global::Resources.StringResources.GetString4764() + matcher.name + global::Resources.StringResources.GetString4765());
		}
		return matcher.disposition;
	}

	/// <summary>
	/// These are the same 60 and 30 thresholds that trigger usage notices. A NaN value fails both
	/// comparisons and gets the discreet colour.
	/// </summary>
	private static Color ColorForUsage(double consommation)
	{
		if (!(consommation >= 60.0))
		{
			if (!(consommation >= 30.0))
			{
				return global::App.Planning.Palette2.TexteDiscret;
			}
			return global::App.Planning.Palette2.Orange;
		}
		return global::App.Planning.Palette2.Rouge;
	}

	/// <summary>
	/// The search button is used as the anchor when it is usable. Otherwise the first matching
	/// control in droiteBandeau is used, and failing that droiteBandeau itself. Handlers are
	/// attached to the popup that each call returns.
	/// </summary>
	private void OpenSearchPanel(global::Domain.Project projet, string texte, bool toutAfficher = false)
	{
		System.Windows.Forms.Control control = boutonRecherche;
		Control ancre;
		if (control == null || control.IsDisposed || !control.Visible)
		{
			ancre = droiteBandeau.Controls.Cast<Control>().FirstOrDefault(DelegateCache.Instance.IsSearchAnchor) ?? droiteBandeau;
		}
		else
		{
			ancre = control;
		}
		global::App.Planning.SwitcherForm val = global::App.Planning.SwitcherForm.ShowPopup(ancre, GetProjectsSnapshot, HasRunningTask, projet, !toutAfficher, texte, false);
		val.ProjetChoisi += SelectProjectPage;
		val.PassageChoisi += OpenPassage;
		val.NouveauProjet += ScheduleNewProject;
		val.NouvelleCategorie += ScheduleAddCategory;
	}

	/// <summary>
	/// One search window is reused. It is recreated, and its handlers wired, only when it is null
	/// or disposed, so handlers are not added twice.
	/// </summary>
	private void OpenSearchWindow(global::Domain.Project projet, string texte, bool toutAfficher = false)
	{
		global::AiSelection.SearchForm obj = fenetreRecherche;
		if (obj == null || obj.IsDisposed)
		{
			fenetreRecherche = new global::AiSelection.SearchForm(GetAllProjects);
			fenetreRecherche.PassageChoisi += OpenPassage;
			fenetreRecherche.ProjetChoisi += SearchAndSelectProject;
		}
		fenetreRecherche.OpenFor(projet, texte, toutAfficher);
		if (!fenetreRecherche.Visible)
		{
			fenetreRecherche.Show(this);
		}
		fenetreRecherche.Activate();
	}

	/// <summary>
	/// Three or more columns need 1700 pixels, fewer need 1440. For example, a width of 1500 is
	/// narrow with 3 columns but not with 2.
	/// </summary>
	private bool IsNarrowWidth(int colonnes)
	{
		return base.ClientSize.Width < ((colonnes >= 3) ? 1700 : 1440);
	}
}
