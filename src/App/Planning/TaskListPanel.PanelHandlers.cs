/*
 * Event handlers and callbacks for the task list panel. PanelHandlers holds the panel, its
 * project, a settings supplier and the task orchestrator; most handlers forward to a panel method,
 * raise one of the panel's request events with the panel as sender, or ask the orchestrator to
 * change task state and then rebuild the list with Panel.blocage. The patch, retry, authorize and
 * preview handlers act on Panel.Choisie and do nothing when it is null. The new-task text box is
 * shared state: InsertText and ResumeWithExchange rewrite it and move the caret to its end, while
 * repris, repriseDe, correctionDe and correctionPour record which task and exchange a resumed
 * instruction came from. DelegateCache supplies task predicates and file text suppliers, and
 * RefreshStateMachine drives RunImprovementAsync as an async void operation for OnDeferredStart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using Dashboard;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;
using SuiviClaude;

namespace App.Planning;

internal sealed partial class TaskListPanel : Panel
{
	private sealed partial class DelegateCache
	{
		/// <summary>
		/// Shared instance, so the same predicate targets can be reused instead of allocating a new
		/// cache per call.
		/// </summary>
		internal static readonly DelegateCache Instance = new();

		/// <summary>
		/// The returned delegate reads the file only when it is invoked, not when the supplier is
		/// created.
		/// </summary>
		internal Func<string> CreateTextSupplier(string chemin)
		{
			return new Func<string>(new FileContentLoader { FilePath = chemin }.ReadFileContent);
		}
		internal bool IsImprovement(Config2 tache)
		{
			return tache.EnAmelioration;
		}
		internal bool IsToReview(Config2 tache)
		{
			return tache.ARelire;
		}
		internal bool IsRetired(Config2 tache)
		{
			return tache.Retiree;
		}
		internal bool IsRetiredItem(Config2 tache)
		{
			return tache.Retiree;
		}
		internal bool IsNotAuto(Exchange2 echange)
		{
			return !echange.Auto;
		}
		internal IEnumerable<Config2> AsEnumerable(List<Config2> taches)
		{
			return taches;
		}
		internal bool IsNotRetired(Config2 tache)
		{
			return !tache.Retiree;
		}
	}

	/// <summary>
	/// Mutable holder whose GetText returns whatever Text holds at call time, so a delegate bound
	/// to it sees later assignments.
	/// </summary>
	private sealed class TextHolder
	{
		public string? Text;
		internal string? GetText()
		{
			return Text;
		}
	}

	// Les gestionnaires du panneau, qui partagent le projet, les réglages et l'orchestrateur.
	private sealed partial class PanelHandlers
	{
		public TaskListPanel Panel = null!;
		public Project projet = null!;
		/// <summary>
		/// A supplier rather than a stored value, so each handler reads the settings current at the
		/// moment it runs.
		/// </summary>
		public Func<AppSettings> config = null!;
		public TaskOrchestrator orchestrateur = null!;

		internal void OnRefreshRequested(object? sender, EventArgs e)
		{
			Panel.Recalculate();
		}
		internal void OnOpenFolder(object? sender, EventArgs e)
		{
			OpenFolder(projet.Dossier);
		}
		internal void OnOpenDeliveryFolder(object? sender, EventArgs e)
		{
			OpenFolder(projet.DossierLivraison);
		}
		internal void OnSettingsRequested(object? sender, EventArgs e)
		{
			Panel.ReglagesDemandes?.Invoke(Panel);
		}
		internal void OnAutoModeClick(object? sender, EventArgs e)
		{
			// The effort dialog reports a chosen level through ApplyAutomaticChange and calls
			// OnAutoDone when it closes.
			EffortDialog.ShowNear(Panel.boutonAuto, Panel.Projet, config(), new Action<int>(Panel.ApplyAutomaticChange), new Action(OnAutoDone));
		}
		internal void OnAutoDone()
		{
			orchestrateur.RefreshAll();
			Panel.RebuildTaskList(Panel.blocage);
		}
		internal void OnToggleLightMode(object? sender, EventArgs e)
		{
			AppSettings reglages = config();
			// leger is the opposite of the mode Autonomy.IsLedgerMode reports for this project
			// under the current settings.
			bool leger = !Autonomy.IsLedgerMode(Panel.Projet, reglages);
			// When the new value equals the global setting, the project override is cleared to
			// null so the project follows the setting again. Example: with reglages.ModeLeger
			// false, switching on stores true, and switching back off stores null rather than
			// false.
			Panel.Projet.ModeLeger = leger != reglages.ModeLeger ? leger : null;
			orchestrateur.RefreshAll();
			Panel.RebuildTaskList(Panel.blocage);
		}
		internal void OnIaClick(object? sender, EventArgs e)
		{
			AiSelector.ShowSettings(Panel.boutonIa, config(), Panel.Projet, new Action(Panel.UpdateIaButton));
		}
		internal void OnDeferredStart(object? sender, EventArgs e)
		{
			// Starts RunImprovementAsync through RefreshStateMachine; Builder.Start runs MoveNext
			// on this thread until the first await that has not completed.
			RefreshStateMachine machine = default;
			machine.Builder = AsyncVoidMethodBuilder.Create();
			machine.Owner = this;
			machine.State = -1;
			machine.Builder.Start(ref machine);
		}
		internal void OnCommunityRequested(object? sender, EventArgs e)
		{
			Panel.CommunauteDemandee?.Invoke(Panel);
		}
		internal void OnSkillsRequested(object? sender, EventArgs e)
		{
			Panel.SkillsDemandes?.Invoke(Panel);
		}
		internal void OnSearchRequested(object? sender, EventArgs e)
		{
			Panel.RechercheDemandee?.Invoke(Panel, null);
		}
		internal void OnOpenTaskLauncher(object? sender, EventArgs e)
		{
			SpacesDialog.ShowModal(Panel.FindForm(), Panel.Projet, new Action(orchestrateur.RefreshAll));
		}
		internal void OnRebuildView(object? sender, EventArgs e)
		{
			Panel.PrepareNewTask();
		}
		internal void OnMeasureItem(object? sender, MeasureItemEventArgs e)
		{
			// Row heights vary per item, so each height is asked of the panel by index.
			e.ItemHeight = Panel.GetRowHeight(e.Index);
		}
		internal bool CanSelectItem(int index)
		{
			// The count check runs before the cast, so an index past the end returns false instead
			// of reading beyond Items.
			return index < Panel.liste.Items.Count && orchestrateur.IsRunning((Config2)Panel.liste.Items[index]);
		}
		internal void OnRefreshItems(object? sender, EventArgs e)
		{
			Panel.RetireAllVisible();
		}
		internal void OnLayoutChanged(object? sender, EventArgs e)
		{
			Panel.RestoreRetired();
		}
		internal bool IsItemVisible(int index)
		{
			return index < Panel.liste.Items.Count && Panel.IsMovable((Config2)Panel.liste.Items[index]);
		}
		internal void OnListLeave(object? sender, EventArgs e)
		{
			Panel.bulleInfos.Hide(Panel.liste);
			Panel.ClearHover();
		}
		internal void OnListMouseLeave(object? sender, MouseEventArgs e)
		{
			Panel.bulleInfos.Hide(Panel.liste);
		}
		internal void OnSelectionChanged(object? sender, EventArgs e)
		{
			// While the panel is filling the list, selection events are ignored so the refill does
			// not reset the new-task mode or the open row.
			if (Panel.enRemplissage)
			{
				return;
			}
			Panel.bulleInfos.Hide(Panel.liste);
			if (Panel.liste.SelectedIndex >= 0)
			{
				// Selecting a real row leaves new-task mode; index -1, meaning no selection, keeps
				// it.
				Panel.modeNouvelle = false;
			}
			Config2? choisie = Panel.Choisie;
			// The small open row is kept only while it is still the chosen task.
			if (choisie != null && !ReferenceEquals(choisie, Panel.petiteOuverte))
			{
				Panel.petiteOuverte = null;
			}
			Panel.RefreshActions();
		}
		internal bool HasPendingTasks()
		{
			// Any stops at the first running task.
			return Panel.Projet.Taches.Any(new Func<Config2, bool>(orchestrateur.IsRunning));
		}
		internal IReadOnlyList<Project> GetCurrentProjects()
		{
			return new DescendantSource<Project>(Panel.Projet);
		}
		internal IReadOnlyList<Project> GetAllProjects()
		{
			return orchestrateur.ListeProjets;
		}
		internal void SelectItem(Project projetChoisi, Config2 tache, int? ligne)
		{
			Panel.ShowTaskDetail(tache, ligne);
		}
		internal void SelectItemPair(Project projetChoisi, Config2 tache, Config2 autre, int? ligne)
		{
			Panel.ShowTaskAt(tache, autre, ligne);
		}
		internal void OnItemChosen(Project projetChoisi, Config2 tache)
		{
			Panel.RefreshDetailState(tache);
		}
		internal void OnProjectChanged(Project projetChoisi)
		{
			Panel.PrepareNewTask();
		}
		internal void ApplyDraftText(Project projetChoisi, TaskNode noeud)
		{
			Panel.PrepareNewTask();
			string titre = noeud.Titre;
			string? resume = noeud.Resume;
			// The summary is appended after a separator resource only when it is non-empty and
			// differs from the title. Example: Titre "Build" with Resume "Build" inserts only
			// "Build" followed by the resource in the other branch.
			Panel.InsertNewTaskText(titre + (resume != null && resume.Length > 0 && resume != noeud.Titre ? StringResources.GetString235() + resume : StringResources.GetString138()));
		}
		internal void RequestProject(Project projetChoisi, Config2 tache)
		{
			Panel.ProjetDemande?.Invoke(projetChoisi, tache);
		}
		internal void ConfigureProject(Project projetChoisi)
		{
			// The last argument is true when the project's tree is empty or IdeaTreeBuilder finds
			// no unseen tasks for it.
			IdeaTreeBuilder.UpdateProjectAsync(Panel.Projet, config(), new Action(orchestrateur.RefreshAll), Panel.Projet.Arbre.Count == 0 || IdeaTreeBuilder.GetUnseenTasks(Panel.Projet).Count == 0);
		}
		internal void OnProjectUpdated(Project projetChoisi)
		{
			// Only changes to this panel's project matter. BeginInvoke needs a created window
			// handle and a live control, hence the two checks before queueing the repaint on the
			// panel's UI thread.
			if (projetChoisi == Panel.Projet && !Panel.IsDisposed && Panel.IsHandleCreated)
			{
				Panel.BeginInvoke(new Action(Panel.vueArbre.Invalidate));
			}
		}
		internal void OnUnsubscribeChanges(object? sender, EventArgs e)
		{
			// Detaches from the static IdeaTreeBuilder.Change event; without this the static event
			// keeps these handlers, and through them the panel, referenced.
			IdeaTreeBuilder.Change -= OnProjectUpdated;
		}
		internal Project GetProject()
		{
			return Panel.Projet;
		}
		internal void RequestCommunity()
		{
			Panel.CommunauteDemandee?.Invoke(Panel);
		}
		internal void RequestTaskCommunity(CommunityPost article)
		{
			Panel.TacheCommunauteDemandee?.Invoke(Panel, article);
		}
		internal void CreateTaskFromArticle(CommunityPost article)
		{
			Project cible = Panel.Projet;
			string rubrique = Translator.Translate(StringResources.GetString10819());
			TaskNode noeud = new TaskNode
			{
				Court = TextFormatter.Truncate(article.Titre, 28),
				Titre = TextFormatter.Truncate(article.Titre, 70)
			};
			string? resume = article.Resume;
			// Without a summary, the author's name after a prefix resource is used instead, or a
			// fixed resource when there is no author either; the result is cut to 220 characters.
			if (resume == null)
			{
				string? auteur = article.Auteur;
				resume = auteur != null ? StringResources.GetString10820() + auteur : StringResources.GetString138();
			}
			noeud.Resume = TextFormatter.Truncate(resume, 220);
			noeud.Etat = StringResources.GetString300();
			IdeaTreeBuilder.AddIdea(cible, rubrique, noeud);
			orchestrateur.RefreshAll();
			// Switches to view 0 before the panel redraws its view state, so the new idea is shown
			// in that view.
			VueChoisie = 0;
			Panel.RefreshViewState();
		}
		internal void ToggleTreeSize()
		{
			Panel.ToggleTreeEnlarge(!Panel.arbreAgrandi);
		}
		internal Button CreateButton(string texte, int vue)
		{
			// Each button gets its own handler object carrying the view index it switches to.
			ViewSwitchHandler c = new ViewSwitchHandler { Owner = this, vue = vue };
			Button sss = Palette2.CreateButton(texte, 0, new EventHandler(c.OnViewSelected));
			sss.Dock = DockStyle.Fill;
			sss.Height = ZoomState.ScaleValue(30);
			// Right margin of 4 leaves a gap between neighbouring view buttons; the height is 30
			// scaled by the current zoom.
			sss.Margin = new Padding(0, 0, 4, 0);
			sss.Padding = Padding.Empty;
			sss.AutoEllipsis = true;
			sss.Font = Fonts.Create(StringResources.GetString162(), 9f, FontStyle.Regular);
			return sss;
		}
		internal void OnAdjustWaiting(object? sender, EventArgs e)
		{
			Panel.ajusterAttente();
		}
		internal void AdjustWaitingIfVisible()
		{
			if (!Panel.IsDisposed && Panel.Visible)
			{
				Panel.ajusterAttente();
			}
		}
		internal void AdjustWaitingAsync()
		{
			if (!Panel.IsDisposed && Panel.IsHandleCreated)
			{
				// Queued on the UI thread because BonhommeChange may be raised from elsewhere;
				// skipped when the handle does not exist or the panel is disposed.
				Panel.BeginInvoke(Panel.ajusterAttente);
			}
		}
		internal void OnUnsubscribeBonhomme(object? sender, EventArgs e)
		{
			// Removes the AdjustWaitingAsync subscription so the event no longer reaches this
			// panel.
			BonhommeChange -= AdjustWaitingAsync;
		}
		internal void OnAdjustWaitingTick(object? sender, EventArgs e)
		{
			Panel.ajusterAttente();
		}
		internal (string, List<Suggestion>) LoadSuggestions()
		{
			// When the module is not allowed, a resource string and an empty list are returned so
			// callers can still deconstruct the pair.
			if (!ModuleRegistry.IsModuleAllowed(StringResources.GetString6364()))
			{
				return (StringResources.GetString138(), new List<Suggestion>());
			}
			return SuggestionSource.SuggestionsPour(Panel.Projet, config());
		}
		internal void ApplySuggestion(Suggestion suggestion)
		{
			Panel.InsertNewTaskText(suggestion.Consigne());
		}
		// Ajoute le texte à la consigne en cours si « cumuler » est coché, sinon le remplace.
		internal void InsertText(string texte)
		{
			// Accumulating requires both the check box and a trimmed current text that differs
			// from the resource; the old text loses trailing whitespace, a separator resource is
			// added and the new text's line endings are normalised.
			Panel.nouvelle.Text = Panel.cumuler.Checked && Panel.nouvelle.Text.Trim() != StringResources.GetString138() ? Panel.nouvelle.Text.TrimEnd() + StringResources.GetString1904() + texte.ReplaceLineEndings(StringResources.GetString551()) : texte;
			Panel.nouvelle.Focus();
			// Moves the caret to the end and scrolls there so the inserted text is visible.
			Panel.nouvelle.SelectionStart = Panel.nouvelle.TextLength;
			Panel.nouvelle.ScrollToCaret();
		}
		internal async void RunVersionAsync(Config2 tache, Attempt version)
		{
			// The handler carries the chosen attempt into SyncTaskAsync, which ApplyToTaskAsync
			// then runs for the task.
			VersionedTaskHandler handler = new VersionedTaskHandler { Owner = this, version = version };
			await Panel.ApplyToTaskAsync(tache, new Func<Config2, Task>(handler.SyncTaskAsync));
		}
		internal void ShowTaskWith(Config2 tache, Config2 autre)
		{
			Panel.ShowTaskAt(tache, autre, null);
		}
		internal void ShowIfNotFinished(Config2 tache)
		{
			if (!tache.Finie)
			{
				// Passes false so a task that is not finished is shown through ToggleFinished;
				// RetryRequested passes true.
				Panel.ToggleFinished(tache, false);
			}
		}
		// L'intention saisie, reportée dans le champ de la nouvelle consigne.
		internal void SetIntention(TaskOrchestrator.ApplyMode mode)
		{
			HistoryBuilder.ApplyDuoToTextBox(Panel.nouvelle, mode);
		}
		internal void OnIntentionChanged(object? sender, EventArgs e)
		{
			Panel.detail.IntentionSaisie = HistoryBuilder.ParseDuoKind(Panel.nouvelle.Text);
		}
		internal void ShowErrorDialog(Config2 tache)
		{
			// StartTask returns a reason when the task cannot start and null when it started; only
			// a reason leads to the dialog.
			string? raison = orchestrateur.StartTask(Panel.Projet, tache);
			if (raison != null)
			{
				Form? fenetre = Panel.FindForm();
				string message = string.Concat(StringResources.GetString2176(), tache.Titre, StringResources.GetString10821(), raison, StringResources.GetString10822());
				IdeaBoard2.MessageDialog.Ask(fenetre, message, StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			// The list is rebuilt in both cases, so a started task shows its new state.
			Panel.RebuildTaskList(Panel.blocage);
		}
		internal void OnFileInactive()
		{
			// A recalculation is needed only when the project's file is not active; the rebuild
			// always follows.
			if (!Panel.Projet.FileActive)
			{
				Panel.Recalculate();
			}
			Panel.RebuildTaskList(Panel.blocage);
		}
		internal async void OnStopRequested(object? sender, EventArgs e)
		{
			await Panel.ForEachTaskAsync(new Func<Config2, Task>(CancelTaskAsync));
		}
		internal Task CancelTaskAsync(Config2 tache)
		{
			// Runs once per task handed out by ForEachTaskAsync; the button is disabled and
			// relabelled before each stop request, and the work completes synchronously.
			Panel.boutonArreter.Enabled = false;
			Panel.boutonArreter.Text = Translator.Translate(StringResources.GetString10823());
			orchestrateur.StopTask(tache);
			return Task.CompletedTask;
		}
		internal async void OnResumeRequested(object? sender, EventArgs e)
		{
			await Panel.ForEachTaskAsync(new Func<Config2, Task>(ResumeTaskAsync));
		}
		internal Task ResumeTaskAsync(Config2 tache)
		{
			orchestrateur.ResetTask(tache);
			return Task.CompletedTask;
		}
		internal async void OnValidateRequested(object? sender, EventArgs e)
		{
			await Panel.ForEachTaskAsync(new Func<Config2, Task>(Panel.ProcessTaskAsync));
		}
		internal async void OnApplyRequested(object? sender, EventArgs e)
		{
			await Panel.ForEachTaskAsync(new Func<Config2, Task>(Panel.ConfirmTaskAsync));
		}
		internal void OnFinishRequested(object? sender, EventArgs e)
		{
			Panel.GetDefaultStatusStyle();
		}
		internal void OnPatchRequested(object? sender, EventArgs e)
		{
			Config2? tache = Panel.Choisie;
			if (tache != null)
			{
				CommunityPost? patch = Panel.FindCommunityMember(tache);
				if (patch != null)
				{
					Panel.PatchDemande?.Invoke(Panel.Projet, tache, patch);
				}
			}
		}
		internal void OnRetryRequested(object? sender, EventArgs e)
		{
			Config2? tache = Panel.Choisie;
			if (tache != null)
			{
				Panel.ToggleFinished(tache, true);
			}
		}
		internal void OnShowResult(object? sender, EventArgs e)
		{
			Form? fenetre = Panel.FindForm();
			string? selection = Panel.detail.Selection;
			SpeechPlayer.ToggleSpeak(fenetre, selection != null && selection.Length > 0 ? selection : Panel.Choisie?.Resultat, config);
		}
		internal void AuthorizeTask(Config2 tache)
		{
			tache.ToutAutoriser = true;
			// The summary is built while RefusSecurite still holds its refused value; the flag is
			// cleared only afterwards.
			string consigne = TaskOrchestrator.BuildRefusalSummary(tache);
			tache.RefusSecurite = false;
			// The queue is enabled before the submission, and DispatchReadyTasks then starts
			// whatever is ready, including this task.
			orchestrateur.EnableQueue(Panel.Projet);
			orchestrateur.Submit(Panel.Projet, tache, consigne, Array.Empty<string>(), true, null, false);
			orchestrateur.DispatchReadyTasks();
			Panel.RebuildTaskList(Panel.blocage);
		}
		internal void OnAuthorizeClicked(object? sender, EventArgs e)
		{
			Config2? tache = Panel.Choisie;
			if (tache != null)
			{
				AuthorizeTask(tache);
			}
		}
		internal void OnPreviewClicked(object? sender, EventArgs e)
		{
			Config2? tache = Panel.Choisie;
			if (tache != null)
			{
				Panel.ShowDeleteOutcome(tache);
			}
		}
		// Reprend un échange (le dernier si aucun) dans la consigne, avec ses pièces jointes.
		internal void ResumeWithExchange(Config2 tache, Exchange2? echange)
		{
			// A resume already pending is first handed back to the orchestrator for the task it
			// came from, before this one replaces it.
			if (Panel.repris is { } precedent)
			{
				Config2? ancienne = Panel.repriseDe;
				if (ancienne != null)
				{
					orchestrateur.ResumeTask(Panel.Projet, ancienne, precedent);
				}
			}
			var reprise = orchestrateur.ResolveResume(tache, echange);
			var (texte, pieces, correction, _) = reprise;
			Panel.repris = reprise;
			Panel.repriseDe = tache;
			Panel.correctionDe = correction;
			// correctionPour names the task only when the resume produced a correction, so both
			// fields are null together.
			Panel.correctionPour = correction == null ? null : tache;
			Panel.nouvelle.Text = texte.ReplaceLineEndings(StringResources.GetString551());
			if (pieces.Count > 0)
			{
				// Each attachment is added as a supplier, so the file contents are read only when
				// the supplier is called.
				Panel.nouvelle.Pieces.AddPaths(pieces.Select(chemin => new Func<string>(new FileContentLoader { FilePath = chemin }.ReadFileContent)));
			}
			Panel.bandeau.Text = Translator.Translate(StringResources.GetString10824());
			Panel.bandeau.Visible = true;
			Panel.nouvelle.Focus();
			Panel.nouvelle.SelectionStart = Panel.nouvelle.TextLength;
			Panel.nouvelle.ScrollToCaret();
		}
		internal void ApplyExchange(Config2 tache, Exchange2? echange)
		{
			ResumeWithExchange(tache, echange);
		}
		internal void OnTextCleared(object? sender, EventArgs e)
		{
			// Acts only when the box has just become empty while a correction is pending.
			if (Panel.nouvelle.TextLength > 0 || Panel.correctionDe == null)
			{
				return;
			}
			Panel.correctionDe = null;
			Panel.correctionPour = null;
			// The banner stays visible while a task is being edited, since editing also uses it.
			if (Panel.enModification == null)
			{
				Panel.bandeau.Visible = false;
			}
		}
		internal void OnKeyDown(object? sender, KeyEventArgs e)
		{
			// Up in an empty box resumes the chosen task's last exchange; with no chosen task the
			// key goes on to the checks below.
			if (e.KeyCode == Keys.Up && Panel.nouvelle.TextLength == 0)
			{
				Config2? tache = Panel.Choisie;
				if (tache != null)
				{
					e.SuppressKeyPress = true;
					ResumeWithExchange(tache, null);
					return;
				}
			}
			// Enter submits, while Shift+Enter is let through so the box receives a new line.
			if (e.KeyCode == Keys.Enter && !e.Shift)
			{
				e.SuppressKeyPress = true;
				Panel.OnSelectionChanged();
				return;
			}
			if (e.KeyCode == Keys.Escape && Panel.bandeau.Visible)
			{
				e.SuppressKeyPress = true;
				// Escape ends the edit or resume only while its banner is showing; otherwise the
				// key is left alone.
				Panel.EndEditing(true);
			}
		}
		internal void OnSubmitClicked(object? sender, EventArgs e)
		{
			Panel.OnSelectionChanged();
		}
		internal void OnCumulerChanged(object? sender, EventArgs e)
		{
			bool coche = Panel.cumuler.Checked;
			// Settings are saved only when the check box state differs from cumulerSuggestions, so
			// repeated events with the same state write nothing.
			if (coche == cumulerSuggestions)
			{
				return;
			}
			cumulerSuggestions = Panel.cumuler.Checked;
			AppSettings.SaveOverrides(new Dictionary<string, string>
			{
				[StringResources.GetString1519()] = Panel.cumuler.Checked ? StringResources.GetString217() : StringResources.GetString216()
			});
		}
		internal string? GetChosenResult()
		{
			return Panel.Choisie?.Resultat;
		}
		internal (Project, Config2?) GetProjectAndChoice()
		{
			return (Panel.Projet, Panel.Choisie);
		}

		[StructLayout(LayoutKind.Auto)]
		private partial struct RefreshStateMachine : IAsyncStateMachine
		{
			/// <summary>
			/// -1 means not started or running, 0 means waiting on Awaiter, -2 means finished.
			/// </summary>
			public int State;
			public AsyncVoidMethodBuilder Builder;
			public PanelHandlers Owner;
			private TaskAwaiter Awaiter;

			// Runs RunImprovementAsync for the improvement button, as the async void handler would.
			public void MoveNext()
			{
				try
				{
					TaskAwaiter attente;
					if (State != 0)
					{
						// First entry: the awaiter is obtained, and when the task is still running
						// the state and awaiter are stored and MoveNext is scheduled to run again
						// on completion.
						attente = Owner.Panel.RunImprovementAsync().GetAwaiter();
						if (!attente.IsCompleted)
						{
							State = 0;
							Awaiter = attente;
							Builder.AwaitUnsafeOnCompleted(ref Awaiter, ref this);
							return;
						}
					}
					else
					{
						// Resumed entry: the stored awaiter is taken back and cleared, and the
						// state returns to -1 before its result is read.
						attente = Awaiter;
						Awaiter = default;
						State = -1;
					}
					// Rethrows any exception from RunImprovementAsync into the catch below.
					attente.GetResult();
				}
				catch (Exception ex)
				{
					State = -2;
					// For an async void builder, the exception is raised on the captured
					// synchronization context, or on the thread pool when there is none, rather
					// than returned to a caller.
					Builder.SetException(ex);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			/// <summary>
			/// Hands the boxed copy of this struct to the builder so later resumptions run on the
			/// same instance.
			/// </summary>
			public void SetStateMachine(IAsyncStateMachine machine) => Builder.SetStateMachine(machine);
		}
	}
}
