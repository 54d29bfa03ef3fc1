/*
 * Nested helper classes of MainForm that hold captured state for the main window's commands,
 * predicates and event handlers. AnalysisHelper sends the chat text and queues one task per
 * project the reply assigns. MenuActions wraps MainForm calls as Task-returning commands; several
 * close the active settings window and then post the follow-up work through BeginInvoke, so it
 * runs after the current handler returns. The filter and matcher classes each keep one or two
 * values that their methods compare against, for use as LINQ predicates. ToolsMenuHandler builds a
 * fresh capture menu on each click and queues its disposal once it closes.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Patterns;
using App.Drawing;
using App.Planning;
using Domain;
using ClaudeRunner;
using Animation;
using IdeaBoard2;
using AiSelection;
using TaskDashboard;
using Dashboard2;
using IdeaBoard;
using Resources;
using Tache = Domain.Config2;
using SuiviClaude;
using Idea = IdeaBoard2.Idea;


namespace Dashboard;


sealed partial class MainForm : Form
{
	private sealed partial class AnalysisHelper
	{
		/// <summary>
		/// Sends this.texte with its attachments and history, then queues each project assignment
		/// from the reply. The result is the reply text followed by one paragraph per queued task.
		/// For example, one task titled T for project A with no related projects returns texte +
		/// "\n\nA »T«".
		/// </summary>
		internal async Task<string> SendMessage()
		{
			(string texte, List<(Project projet, string consigne)> seuls, var analyse, var invites) = await AssistantService.SendChatMessageAsync(owner.config, this.texte, pieces, historique, owner.ouverts, owner.etat);

			// Keeps the analysis value from the reply on the helper so it can be read after the
			// call.
			analyseDemandee = analyse;

			if (invites.Count > 0)
			{
				// Module demands are applied only when the reply carries at least one.
				owner.ApplyModuleDemands(invites);
			}

			List<string> confies = [];

			foreach ((Project projet, string consigne) in seuls)
			{
				// The project's queue is enabled before its task is added. A project listed twice
				// gets two tasks.
				owner.orchestrateur.EnableQueue(projet);

				// Every task queued here receives the same attachment list.
				Tache tache = owner.orchestrateur.AddTask(projet, consigne, this.pieces);

				// Related projects are placed on their own line between the title and the next
				// paragraph; the string is empty when there are none.
				string concernes = tache.Concernes.Count > 0 ? "\n" + ModDependencyHelper.FormatProjectNames(tache.Concernes, owner.projets) + "\n" : "";

				confies.Add($"{projet.Nom} »{tache.Titre}«{concernes}");
			}

			// When no task was queued, the reply text comes back unchanged.
			return confies.Count == 0 ? texte : texte + "\n\n" + string.Join("\n\n", confies);
		}
	}

	private sealed class ModuleKeyFilter
	{
		public string ModuleKey;

		internal bool IsOtherModuleKey(Module module)
		{
			// Uses the ordinal, case-sensitive string comparison, so keys that differ only in case
			// count as different.
			return module.Cle != ModuleKey;
		}
	}

	private sealed class ProjectFilter2
	{
		public Project projet;

		internal bool MatchesProject(TaskListPanel page)
		{
			// Matches by reference, so a different Project instance with the same data does not
			// match.
			return ReferenceEquals(page.Projet, projet);
		}
	}

	private sealed class DispositionFilter
	{
		/// <summary>
		/// Must be set before either predicate is used. Both methods read it.
		/// </summary>
		public SavedDesktop garde;
		public Func<string, bool> NameFilter;

		internal bool IsNotGuard(SavedDesktop bureau)
		{
			return !ReferenceEquals(bureau, garde);
		}

		internal bool IsUnlistedName(string nom)
		{
			// A name passes only if it is not a default name and does not appear, compared
			// case-insensitively, among the keys extracted from the kept layout.
			return !MainForm.IsDefaultName(nom) && !DockLayoutPanel.ExtractKeys(garde.Disposition).Contains(nom, StringComparer.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// Owner must be set before any command runs. complet feeds ToggleComplete, and coupesAvant is
	/// the module cut set that IsChangedModule compares with the current settings.
	/// </summary>
	private sealed class MenuActions
	{
		public MainForm Owner;
		public bool complet;
		/// <summary>
		/// Module keys that were cut before a change. The current config.ModulesCoupes is compared
		/// against this set.
		/// </summary>
		public ISet<string> coupesAvant;
		/// <summary>
		/// The three Action fields are created on first use through ??=, and later calls post the
		/// same delegate instance.
		/// </summary>
		public Action ReloadAction;
		public Action RefreshAction;
		public Action RestartAction;
		public Func<Module, bool> ModuleFilter;

		internal Task RefreshAll()
		{
			return Owner.WaitForBackgroundTasks();
		}

		internal Task LoadProjectsAsync()
		{
			return Owner.RunPromptAsync(Owner.projets, StringResources.GetString9740(), false);
		}

		internal Task ShowAboutDialog()
		{
			using (InstructionsForm fenetre = new InstructionsForm())
			{
				// Modal, so the completed task is returned only after the window closes; the using
				// block disposes the window.
				fenetre.ShowDialog(Owner);
				return Task.CompletedTask;
			}
		}

		internal Task ReloadWorkspace()
		{
			return Owner.RunStartupAsync(false);
		}

		internal Task OpenHelpLink()
		{
			string adresse = PageLoader.BuildPageUrl(Owner.config, StringResources.GetString5748());
			// BuildPageUrl can return null, and then nothing is opened.
			if (adresse != null)
			{
				// UseShellExecute lets the operating system open the address with its default
				// handler.
				Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true });
			}
			return Task.CompletedTask;
		}

		internal Task ShowLicenceDialog()
		{
			// A message is passed to the dialog only when the licence email differs from the
			// reference string; otherwise the dialog gets null.
			string message = Owner.config.LicenceEmail != StringResources.GetString138()
				? Translator.Translate(StringResources.GetString9741() + Owner.config.LicenceEmail + StringResources.GetString232())
				: null;
			using (InputDialog dialogue = new InputDialog(Owner.config.LicenceCle, message, false))
			{
				// The dialog is parented to whichever form is active, falling back to the main
				// window.
				if (dialogue.ShowDialog(Form.ActiveForm ?? Owner) == DialogResult.OK)
				{
					// On OK the settings are reloaded from storage rather than read from the
					// dialog, and the log line uses the reloaded email.
					Owner.config = AppSettings.LoadSettings();
					Owner.LogEvent(StringResources.GetString9742() + Owner.config.LicenceEmail + StringResources.GetString1096());
				}
				return Task.CompletedTask;
			}
		}

		internal Task ShowSettingsDialog()
		{
			Owner.ShowSettingsDialog(Form.ActiveForm);
			return Task.CompletedTask;
		}

		internal Task ShowElevationDialog()
		{
			ElevationDialog.Show(Form.ActiveForm ?? Owner);
			return Task.CompletedTask;
		}

		internal Task CloseAndRestart()
		{
			(Form.ActiveForm as SettingsForm)?.Close();
			// Posting the call defers onboarding until the settings window has closed and this
			// handler has returned.
			Owner.BeginInvoke(ReloadAction ??= ResetWorkspace);
			return Task.CompletedTask;
		}

		internal void ResetWorkspace()
		{
			Owner.RunOnboardingAsync();
		}

		internal Task CloseAndRefresh()
		{
			(Form.ActiveForm as SettingsForm)?.Close();
			Owner.BeginInvoke(RefreshAction ??= RefreshWorkspace);
			return Task.CompletedTask;
		}

		internal void RefreshWorkspace()
		{
			Owner.SaveStateAsync(false);
		}

		internal Task ShowHistory()
		{
			Owner.ConfirmDeleteAllMemos(Form.ActiveForm ?? Owner);
			return Task.CompletedTask;
		}

		internal Task ExportReport()
		{
			Owner.PickAndImportCopy(Form.ActiveForm ?? Owner);
			return Task.CompletedTask;
		}

		internal Task ShowOptions()
		{
			Owner.PickAndInstallUpdate(Form.ActiveForm ?? Owner);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Opens the permission mode choice over the settings window; a chosen mode is saved under
		/// the key LoadSettings reads it from, and the settings are reloaded.
		/// </summary>
		internal Task ChoosePermissionMode()
		{
			// The pattern binds only a non-null result, so a cancelled choice saves nothing.
			if (PermissionModeDialog.ShowDialog(Form.ActiveForm ?? Owner, Owner.config.PermissionsTaches) is { } mode)
			{
				// Only this one key is written as an override before the reload.
				AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1482()] = mode });
				Owner.config = AppSettings.LoadSettings();
			}
			return Task.CompletedTask;
		}

		internal Task CloseAndClear()
		{
			(Form.ActiveForm as SettingsForm)?.Close();
			Owner.BeginInvoke(RestartAction ??= ClearWorkspace);
			return Task.CompletedTask;
		}

		internal void ClearWorkspace()
		{
			Owner.RunBackgroundWorkAsync();
		}

		internal Task ShowProjectsView()
		{
			Owner.ShowSupport(Form.ActiveForm, false);
			return Task.CompletedTask;
		}

		internal Task ToggleComplete()
		{
			// The flag comes from the complet field set by whoever built this object.
			Owner.ShowReport(complet);
			return Task.CompletedTask;
		}

		internal Task InstallExtension()
		{
			ExeRunner lanceur = new ExeRunner();
			lanceur.Owner = this;
			// The install window is disposed when the method returns, whatever the result.
			using (InstallForm installation = new InstallForm(null, true))
			{
				if (installation.ShowDialog(Form.ActiveForm ?? Owner) == DialogResult.OK)
				{
					lanceur.ExecutablePath = installation.Installe;
					// The restart is queued only when the dialog returned OK and reported an
					// installed path.
					if (lanceur.ExecutablePath != null)
					{
						(Form.ActiveForm as SettingsForm)?.Close();
						// ExeRunner carries the path, so the posted restart reads the value
						// captured here.
						Owner.BeginInvoke(new Action(lanceur.RunExecutable));
					}
				}
				return Task.CompletedTask;
			}
		}

		internal bool IsChangedModule(Module module)
		{
			// True when the key's cut state differs between the snapshot and the current settings.
			// A key in coupesAvant but not in ModulesCoupes gives true; a key in both, or in
			// neither, gives false.
			return coupesAvant.Contains(module.Cle) != Owner.config.ModulesCoupes.Contains(module.Cle);
		}
	}

	private sealed class ExeRunner
	{
		public string ExecutablePath;
		public MenuActions Owner;

		internal void RunExecutable()
		{
			// Reaches MainForm through the MenuActions instance stored in Owner.
			Owner.Owner.RestartApplication(ExecutablePath);
		}
	}

	private sealed class VisibleBlockFilter
	{
		public DockLayoutPanel Context;

		internal bool IsMatchingVisibleBlock(CollapsiblePanel bloc)
		{
			// Requires the key, with its instance suffix stripped, to equal the resource string.
			// The block must also not be folded and must be displayed in Context.
			return MainForm.StripInstanceSuffix(bloc.Key) == StringResources.GetString802() && !bloc.Replie && Context.IsDisplayed(bloc);
		}
	}

	private sealed class ToolsMenuHandler
	{
		public MainForm Host;
		public AnnotationPanel feuille;
		public Button joindre;

		internal void ShowToolsMenu(object sender, EventArgs e)
		{
			// A new menu and a new closer are built on each click, so no menu is reused between
			// openings.
			ToolsMenuCloser fermeture = new ToolsMenuCloser();
			fermeture.Parent = this;
			fermeture.menu = new ContextMenuStrip();
			foreach ((string nom, Action<string> action) in Host.BuildMenuItems())
			{
				// Each entry gets its own handler object, so every click runs the action that
				// belongs to that entry.
				ScreenshotMenuItemHandler entree = new ScreenshotMenuItemHandler();
				entree.Menu = fermeture;
				entree.action = action;
				entree.Menu.menu.Items.Add(nom, null, entree.OnCaptureClicked);
			}
			// When BuildMenuItems yields nothing, a disabled placeholder item is shown instead of
			// an empty menu.
			if (fermeture.menu.Items.Count == 0)
			{
				ToolStripMenuItem vide = new ToolStripMenuItem(StringResources.GetString9743());
				vide.Enabled = false;
				fermeture.menu.Items.Add(vide);
			}
			fermeture.menu.Closed += fermeture.OnMenuClosed;
			// The menu opens anchored to the joindre button.
			Placement.ShowDropDownRelative(fermeture.menu, joindre, Point.Empty, false, true);
		}

		internal void HandleSheetOpen(object sender, EventArgs e)
		{
			feuille.CopyToClipboard();
		}

		internal void HandleSheetClose(object sender, EventArgs e)
		{
			feuille.SaveImage();
		}
	}

	private sealed class ToolsMenuCloser
	{
		public ContextMenuStrip menu;
		public ToolsMenuHandler Parent;

		internal void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
		{
			// Disposal is posted rather than done inside the Closed event, so the menu is not
			// disposed while it is still raising that event.
			Parent.Host.BeginInvoke(new Action(menu.Dispose));
		}
	}

	private sealed class ScreenshotMenuItemHandler
	{
		public Action<string> action;
		public ToolsMenuCloser Menu;

		internal void OnCaptureClicked(object sender, EventArgs e)
		{
			Bitmap image = Menu.Parent.feuille.CaptureBoard(true);
			// CaptureBoard can return null, and then no action runs.
			if (image == null)
			{
				return;
			}
			// The bitmap is disposed after SaveCapture returns. The action receives the string
			// SaveCapture produced.
			using (image)
			{
				action(AttachmentHelper.SaveCapture(image, StringResources.GetString9744()));
			}
		}
	}

	private sealed class ProjectBlockResolver
	{
		public MainForm Owner;
		public ChatView page;
		public Func<CollapsiblePanel, bool> BlockPredicate;

		internal void OpenFile(string chemin)
		{
			Owner.LogEvent(StringResources.GetString9745() + Path.GetFileName(chemin) + StringResources.GetString9746());
		}

		internal Project FindProjectForPage()
		{
			// The predicate is cached on first use. It selects the global block whose content is
			// this exact page instance.
			CollapsiblePanel bloc = Owner.blocsGlobaux.FirstOrDefault(BlockPredicate ??= IsPageBlock);
			if (bloc != null && Owner.FindBureauFor(bloc) is { } emplacement)
			{
				// Returns null when no block matches, when the block has no location, or when the
				// location has no page.
				return emplacement.Item1.Page?.Projet;
			}
			return null;
		}

		internal bool IsPageBlock(CollapsiblePanel bloc)
		{
			return ReferenceEquals(bloc.Contenu, page);
		}
	}

	private sealed class BlockKeyFilter
	{
		public string BlockKey;

		internal bool MatchesBlockKey(CollapsiblePanel bloc)
		{
			// One key is mapped to another before the comparison. A BlockKey equal to the first
			// resource string is compared against the second instead.
			return bloc.Key == (BlockKey == StringResources.GetString4544() ? StringResources.GetString4450() : BlockKey);
		}
	}

	private sealed class BlockMatchFilter
	{
		public string cleBloc;
		public MainForm Owner;

		internal bool MatchesTarget(CollapsiblePanel bloc)
		{
			// Strips the instance suffix, compares exactly, and also requires MainForm to report
			// the block as visible.
			return MainForm.StripInstanceSuffix(bloc.Key) == cleBloc && Owner.IsBlocVisible(bloc);
		}
	}

	private sealed class BlockCloner
	{
		public string SurfaceName;

		internal WindowBounds CloneWithSurface(WindowBounds bornes)
		{
			// Builds a new object with every field copied except Surface, which is replaced by
			// SurfaceName; the input is left unchanged.
			return new WindowBounds { Cle = bornes.Cle, Surface = SurfaceName, Left = bornes.Left, Top = bornes.Top, Largeur = bornes.Largeur, Hauteur = bornes.Hauteur };
		}
	}

	private sealed class PresetNameFilter
	{
		public string Name;

		internal bool HasName(WorkspaceSettings preset)
		{
			// Case-insensitive comparison on the preset name.
			return preset.Nom.Equals(Name, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class CutStateFilter
	{
		public WorkspaceSettings preset;
		public HashSet<string> actifs;
		public HashSet<string> coupes;

		internal bool IsCandidate(string cle)
		{
			// A preset with no Connus list treats every key as a candidate except those in
			// JamaisCoupesParLesAnciens. With a list, only the listed keys are candidates. Both
			// checks ignore case.
			List<string> connus = preset.Connus;
			if (connus == null)
			{
				return !DeskPresets.JamaisCoupesParLesAnciens.Contains(cle, StringComparer.OrdinalIgnoreCase);
			}
			return connus.Contains(cle, StringComparer.OrdinalIgnoreCase);
		}

		internal bool IsInactiveCandidate(string cle)
		{
			// The actifs lookup uses the set's own comparer, while the candidate check ignores
			// case.
			return !actifs.Contains(cle) && IsCandidate(cle);
		}

		internal bool IsPrefixedInactive(string cle)
		{
			// Keys with the resource prefix, matched case-insensitively, that are not active.
			return cle.StartsWith(StringResources.GetString4453(), StringComparison.OrdinalIgnoreCase) && !actifs.Contains(cle);
		}

		internal bool IsCut(Module module)
		{
			return coupes.Contains(module.Cle);
		}
	}

	private sealed class ModuleFolderFilter
	{
		public ModuleManifest module;

		internal bool InSameFolder(TaskListPanel page)
		{
			return MainForm.SameGroup(page.Projet.Dossier, module.Dossier);
		}
	}

	private sealed class ModuleToolsProvider
	{
		public ModuleManifest module;

		internal List<Outil> GetTools()
		{
			// Each call asks ToolInstaller again; GetToolsCopy makes the same call.
			return ToolInstaller.GetToolsFromModule(module);
		}

		internal List<Outil> GetToolsCopy()
		{
			return ToolInstaller.GetToolsFromModule(module);
		}
	}

	private sealed class PlaceFilter
	{
		public MainForm Owner;
		public HashSet<CollapsiblePanel> places;
		public Func<WindowSlot, int> SurfaceRank;
		public Func<CollapsiblePanel, bool> PlacePredicate;

		internal int RankSurface(WindowSlot surface)
		{
			// The workspace surface ranks 0 and every other surface ranks 1, so an ascending sort
			// puts the workspace first.
			return ReferenceEquals(surface, Owner.surfaceWorkspace) ? 0 : 1;
		}

		internal bool IsUnplaced(CollapsiblePanel bloc)
		{
			// A block counts as unplaced when it is not in places and its key, without the
			// instance suffix, is not among the owner's known keys.
			return !places.Contains(bloc) && !Owner.connus.Contains(MainForm.StripInstanceSuffix(bloc.Key));
		}
	}

	private sealed class ModuleFolderMatcher
	{
		public ModuleManifest module;

		internal bool InSameFolderAsModule(TaskListPanel page)
		{
			return MainForm.SameGroup(page.Projet.Dossier, module.Dossier);
		}
	}

	private sealed class ModuleKeyMatcher
	{
		public ModuleManifest module;
		public Func<CollapsiblePanel, bool> BlockPredicate;

		internal bool InModuleFolder(TaskListPanel page)
		{
			return MainForm.SameGroup(page.Projet.Dossier, module.Dossier);
		}

		internal bool MatchesModuleKey(CollapsiblePanel bloc)
		{
			return MainForm.StripInstanceSuffix(bloc.Key).Equals(module.Key, StringComparison.OrdinalIgnoreCase);
		}

		internal bool IsOtherKey(string cle)
		{
			return !cle.Equals(module.Key, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class ArgumentReader
	{
		public JsonElement[] arguments;
		public string action;
		public MainForm Owner;
		public string donnees;

		internal string GetStringArgument(int index)
		{
			// index is zero-based, but the message shows index + 1. Asking for index 1 with a
			// single argument throws, and the message names argument 2.
			if (arguments.Length <= index || arguments[index].ValueKind != JsonValueKind.String)
			{
				throw new ArgumentException($"{action}{StringResources.GetString9747()}{index + 1}{StringResources.GetString9748()}");
			}
			return arguments[index].GetString();
		}

		internal Project GetProjectArgument(int index)
		{
			// Looks the name up among the open projects. When nothing is found it throws, and the
			// name is read again for the message.
			return ModDependencyHelper.FindProjectByName(Owner.ouverts, GetStringArgument(index))
				?? throw new ArgumentException(StringResources.GetString4711() + GetStringArgument(index) + StringResources.GetString9749());
		}

		internal JsonObject LoadData()
		{
			// A missing file gives an empty object. A file whose JSON root is not an object also
			// gives an empty object, while text that is not valid JSON makes Parse throw.
			if (!File.Exists(donnees))
			{
				return new JsonObject();
			}
			return JsonNode.Parse(File.ReadAllText(donnees)) as JsonObject ?? new JsonObject();
		}

		internal object DescribeProject(Project projet)
		{
			// Counts the project's running, finished and failed tasks and sums their passages.
			// Derniere is the last task's title, or null when the project has no tasks.
			return new
			{
				projet.Nom,
				projet.Dossier,
				projet.NomGroupe,
				EnCours = projet.Taches.Count(Owner.orchestrateur.IsRunning),
				Terminees = projet.Taches.Count(DelegateCache.Instance.IsFinished),
				EnErreur = projet.Taches.Count(DelegateCache.Instance.IsInError),
				Passages = projet.Taches.Sum(DelegateCache.Instance.CountPassages),
				Derniere = projet.Taches.LastOrDefault()?.Titre
			};
		}
	}

	private sealed class FileNameProvider
	{
		public string fichier;

		internal string GetFile()
		{
			return fichier;
		}
	}

	private sealed class FileMessageSender
	{
		public TaskListPanel Target;
		public MainForm Owner;

		internal void SendFileWithNote(string nom, string contenu)
		{
			// The text is saved to a temporary file first, and that file is attached after the
			// page is shown and its input reloaded with the note and the name.
			string chemin = AttachmentHelper.SaveTextToTemp(contenu, StringResources.GetString5041());
			Owner.NavigateToPage(Target);
			Target.Reload(Translator.Translate(StringResources.GetString9750()) + $"{StringResources.GetString5042()}{nom}{StringResources.GetString4455()}{'‸'}");
			Target.AddPieces(new DescendantSource<string>(chemin));
		}
	}

	private sealed class FileContentProvider
	{
		public string fichier;

		internal string GetEncodedFile()
		{
			return AttachmentHelper.PrepareAttachment(fichier, 26214400L);
		}
	}

	private sealed class PageFileUploader
	{
		public TaskListPanel page;
		public MainForm Owner;

		internal void UploadFile(string chemin)
		{
			// Attaches the file, then logs its file name without the folder, together with the
			// project name.
			page.AddPieces(new DescendantSource<string>(chemin));
			Owner.LogEvent($"{StringResources.GetString2176()}{Path.GetFileName(chemin)}{StringResources.GetString9751()}{page.Projet.Nom}{StringResources.GetString294()}");
		}
	}

	private sealed class BlockKeyMatcher
	{
		public string BlockKey;

		internal bool MatchesKey(CollapsiblePanel bloc)
		{
			// Compares the full key case-insensitively, without stripping the instance suffix.
			return bloc.Key.Equals(BlockKey, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class VisibleBlockMatcher
	{
		public string BlockKey;

		internal bool IsVisibleBlockWithKey(CollapsiblePanel bloc)
		{
			// Unlike MatchesKey, this strips the suffix, compares ordinally, and also requires the
			// block to be visible and not folded.
			return MainForm.StripInstanceSuffix(bloc.Key) == BlockKey && bloc.Visible && !bloc.Replie;
		}
	}

	private sealed class PageControlLocator
	{
		public TaskListPanel page;
		public MainForm Owner;

		internal void ActivatePage()
		{
			// A null page means no navigation happens.
			if (page != null)
			{
				Owner.NavigateToPage(page);
			}
		}

		internal void ActivateWorkspace()
		{
			Owner.NavigateToPage(Owner.pageWorkspace);
		}

		internal Control FindControl(Func<TaskListPanel, Control> choix)
		{
			// The selector runs only when a page is set, and its result is passed through
			// GetVisibleControlOrNull.
			if (page != null)
			{
				return MainForm.GetVisibleControlOrNull(choix(page));
			}
			return null;
		}

		internal Control GetAccountControl()
		{
			return MainForm.GetVisibleControlOrNull(Owner.ongletCompte);
		}

		internal Control GetPageHeaderControl()
		{
			return FindControl(DelegateCache.Instance.HeaderOf);
		}

		internal Control GetQuotaControl()
		{
			return MainForm.GetVisibleControlOrNull(Owner.quotaMini);
		}

		internal Control GetPageMenuControl()
		{
			return FindControl(DelegateCache.Instance.MenuOf);
		}

		internal Control GetPageStatusControl()
		{
			return FindControl(DelegateCache.Instance.StatusOf);
		}

		internal Control GetPageToolbarControl()
		{
			return FindControl(DelegateCache.Instance.ToolbarOf);
		}
	}

	private sealed class BlocCreationContext
	{
		public string BlockKey;
		public MainForm Owner;

		internal bool MatchesKey(CollapsiblePanel bloc)
		{
			return bloc.Key.Equals(BlockKey, StringComparison.OrdinalIgnoreCase);
		}

		internal IEnumerable<Project> GetProjects()
		{
			// Only projects accepted by IsShownProject are returned, in their original order.
			return Owner.projets.Where(DelegateCache.Instance.IsShownProject);
		}

		internal void HandleProject(Project projet)
		{
			// The returned task is discarded, so the call starts the refresh without waiting for
			// it.
			_ = Owner.ActualiserBullesAsync(projet);
		}

		internal void ApplyProjectChange(Project projet, Idea idee)
		{
			Owner.ProcessIdeaAsync(projet, idee);
		}

		internal void ApplyProjectOption(Project projet, Topic sujet)
		{
			Owner.HandleSubjectAsync(projet, sujet);
		}

		internal AppSettings GetConfig()
		{
			return Owner.config;
		}

		internal string GetLastMessageText()
		{
			// The text of the last message accepted by IsReply, or null when there is none.
			return Owner.messages.LastOrDefault(DelegateCache.Instance.IsReply)?.Texte;
		}
	}

	private sealed class QuotaBlocContext
	{
		/// <summary>
		/// Each Remove method takes its own value out of the matching MainForm collection, reached
		/// through Owner.Owner.
		/// </summary>
		public CollapsiblePanel quota;
		public (UsageCard, UsageCard, Label) ligne;
		public (ProjectOverviewPanel, Label) paire;
		public ActivityTimeline panneau;
		public BlocCreationContext Owner;

		internal string GetQuotaText()
		{
			return Owner.Owner.BuildResumeText(quota);
		}

		internal void RemoveQuota()
		{
			Owner.Owner.quotas.Remove(ligne);
		}

		internal void RemoveProjectView()
		{
			Owner.Owner.projetsVues.Remove(paire);
		}

		internal void RemoveHistory()
		{
			Owner.Owner.historiques.Remove(panneau);
		}
	}

	private sealed class BubbleUpdater
	{
		public IdeaBoardPanel copie;
		public QuotaBlocContext Owner;

		internal void OnTick(object sender, EventArgs e)
		{
			// Ticks for a disposed or hidden copy do nothing.
			if (copie.IsDisposed || !copie.Visible)
			{
				return;
			}
			// Copies the hidden categories and the message from the main board before refreshing,
			// so the copy shows the same state.
			copie.CategoriesCachees = Owner.Owner.Owner.bulles.CategoriesCachees;
			copie.Message = Owner.Owner.Owner.bulles.Message;
			copie.RefreshContent();
		}
	}

	private sealed partial class ChatInputContext
	{
		public SpellCheckTextBox saisie;
		public QuotaBlocContext Owner;
	}
}
