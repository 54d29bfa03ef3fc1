/*
 * Builds chat prompts and text reports from project data, manages collapsible blocks and module
 * presets, and refreshes detached windows and quota displays. Project prompts are truncated to
 * 6000 characters, URL-escaped and passed to a ChatView through NavigateTo. A preset either
 * switches to a named desktop, or rewrites the disabled-module list through AppSettings, reloads
 * settings and then applies a layout. Window refreshes and visibility changes show or hide each
 * detached window depending on whether its module is allowed. The quota path updates each pair of
 * window displays, then recomputes the toolbar providers and parts stored on QuotaService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard2;
using Domain;
using IdeaBoard2;
using Patterns;
using SuiviClaude;
using Strings = global::Resources.StringResources;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
	/// <summary>
	/// Each section is added only when it has content: the description, up to five finished tasks
	/// (each with its trimmed Bilan when non-empty), and up to five proposals.
	/// </summary>
	private void OpenPromptInClaude(ChatView ca, Project cb)
	{
		var message = new StringBuilder(Translator.Translate(Strings.GetString4795() + cb.Nom + Strings.GetString614()));
		if (!string.IsNullOrWhiteSpace(cb.Description))
		{
			message.Append($"{Strings.GetString262()}{cb.Description.Trim()}{Strings.GetString381()}");
		}

		message.Append(Translator.Translate(Strings.GetString4796())).Append(Strings.GetString274());

		// TakeLast keeps list order, so with eight finished tasks the sixth, seventh and eighth in
		// list order come last and the first three are dropped.
		var dernieres = cb.Taches.Where(x => x.Finie).TakeLast(5).ToList();
		if (dernieres.Count > 0)
		{
			message.Append(Translator.Translate(Strings.GetString4797())).Append('\n');

			foreach (var tache in dernieres)
			{
				message.Append(Strings.GetString288()).Append(tache.Titre)
					.Append(tache.Bilan is { Length: > 0 } bilan
						? Strings.GetString235() + bilan.Trim()
						: Strings.GetString138())
					.Append('\n');
			}

			message.Append('\n');
		}

		// Proposals are flattened across all tasks, finished or not, and Take stops at five: tasks
		// holding 3 and 4 proposals give all 3 from the first and 2 from the second.
		var aFaire = cb.Taches.SelectMany(x => x.Propositions).Take(5).ToList();
		if (aFaire.Count > 0)
		{
			message.Append(Translator.Translate(Strings.GetString4798())).Append('\n');

			foreach (var ligne in aFaire)
			{
				message.Append(Strings.GetString288()).Append(ligne).Append('\n');
			}

			message.Append('\n');
		}

		message.Append(Translator.Translate(Strings.GetString4799()));

		// Truncation happens before escaping, so the escaped text can be longer than 6000
		// characters, since each reserved character becomes a percent sequence.
		ca.NavigateTo(Strings.GetString4800() + Uri.EscapeDataString(ConversationStore.Truncate(message.ToString(), 6000)));
	}

	/// <summary>
	/// Uses the first block accepted by IsActiveBlock, but only if its content is a ChatView; with
	/// no such block, or other content, pageClaudeAi is returned.
	/// </summary>
	private ChatView GetActivePage()
	{
		return blocsGlobaux
			.FirstOrDefault(IsActiveBlock)
			?.Contenu as ChatView ?? pageClaudeAi;
	}

	private void RefreshHistories()
	{
		foreach (ActivityTimeline cb in historiques) cb.RefreshContent();
	}

	private void WireBlocEvents(CollapsiblePanel ca)
	{
		// The stored collapsed state is applied before the handlers are attached.
		ca.Replie = IsPanelReplied(ca.Key);
		ca.BasculeDemandee += TogglePanelReplied;
		ca.MenuDemande += ShowBlocMenu;
		ca.MasquageDemande += ResumeBlock;
		ca.Glisse += ShowBlockAt;
		ca.Lache += ShowBlockPopup;
	}

	private void AddBloc(CollapsiblePanel ca)
	{
		WireBlocEvents(ca);
		// Once in blocsGlobaux the block can be found by key through FindBloc2 and ShowBloc.
		blocsGlobaux.Add(ca);
	}

	private CollapsiblePanel CreateBloc(ModuleManifest ca, string cle = null)
	{
		WorkbenchView cb = new WorkbenchView(ca, InvokeModuleAsync);
		cb.RetoucheDemandee += RefreshModule;

		// The key falls back to the manifest key when cle is null, so one manifest can back
		// several blocks under different keys.
		return new CollapsiblePanel(cle ?? ca.Key, ca.Name, cb, true, 1d, null, false) { Module = ca.Name };
	}

	private CollapsiblePanel? FindBloc2(string ca)
	{
		return blocsGlobaux.FirstOrDefault(x => x.Key == ca);
	}

	private void ShowBloc(string ca)
	{
		// One key is redirected to another block key; if no block has the redirected key the
		// original key is tried, and if neither exists the workspace page is shown instead.
		var cleBloc = ca == Strings.GetString4544() ? Strings.GetString4450() : ca;
		var cb = blocsGlobaux.FirstOrDefault(x => x.Key == cleBloc) ?? FindBloc2(ca);
		if (cb != null)
		{
			ShowBloc(cb);
			return;
		}

		NavigateToPage(pageWorkspace);
	}

	private void ApplyPreset(WorkspaceSettings ca)
	{
		var bureau = ca.Bureau;
		// A non-empty Bureau makes this a desktop switch that returns early, leaving module
		// settings and the undo state untouched.
		if (bureau is { Length: > 0 })
		{
			if (bureau == Strings.GetString3552())
				ShowUsageBureau(null, null);
			else
				EnsureBureau(bureau, string.IsNullOrWhiteSpace(ca.Disposition) ? Strings.GetString4435() : ca.Disposition);

			pageModules.RefreshContent();
			return;
		}

		RecordUndoState(false);

		var actifs = ca.Actifs.ToHashSet(StringComparer.OrdinalIgnoreCase);
		config = AppSettings.LoadSettings();
		// The disabled set is every built-in key not active plus every previously disabled key not
		// active, case-insensitive. Example: built-ins A, B, C, active {a}, previously disabled
		// {X} gives {B, C, X}.
		var coupes = ModuleRegistry.Integres.Select(x => x.Cle)
			.Where(x => !actifs.Contains(x))
			.Concat(config.ModulesCoupes.Where(x => !actifs.Contains(x)))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);

		AppSettings.SaveOverrides(new Dictionary<string, string> { [Strings.GetString1386()] = string.Join(Strings.GetString366(), coupes) });

		// Reloading after SaveOverrides lets config and ModuleRegistry reflect the list just
		// saved.
		config = AppSettings.LoadSettings();
		ModuleRegistry.ApplyConfig(config);

		var surface = SurfaceCourante;

		var bureaux = ca.Bureaux;
		if (bureaux is { Count: > 0 })
		{
			// Clamp keeps a bad index in range: with three desktops, BureauActif 7 gives index 2
			// and -1 gives 0.
			var premier = bureaux[Math.Clamp(ca.BureauActif, 0, bureaux.Count - 1)];
			if (!string.IsNullOrWhiteSpace(premier.Disposition))
				ApplyLayout(premier.Disposition);
			SaveBureaux();
		}
		else
		{
			if (ca.Disposition is not null)
				ApplyLayout(ca.Disposition.Trim() == Strings.GetString138() ? Strings.GetString4435() : ca.Disposition);
			if (ca.Fenetres is { } f)
				RestoreWindowStates(f, null);
		}

		// Modules the preset lists as active but the registry still disallows after ApplyConfig
		// are named in the log entry.
		var indisponibles = ModuleRegistry.Integres
			.Where(x => actifs.Contains(x.Cle) && !ModuleRegistry.IsModuleAllowed(x.Cle))
			.Select(x => x.Nom)
			.ToList();

		LogEvent(indisponibles.Count != 0
			? $"{Strings.GetString4801()}{ca.Nom}{Strings.GetString4802()}{string.Join(Strings.GetString366(), indisponibles)}{Strings.GetString232()}"
			: Strings.GetString4801() + ca.Nom + Strings.GetString4803());

		pageModules.RefreshContent();
	}

	private WorkspaceSettings BuildPreset()
	{
		var ca = SurfaceCourante;
		// Only the active desktop is stored, at index 0 with a Clone of its layout; PourProjets is
		// true when the current surface has a page.
		return new WorkspaceSettings
		{
			Actifs = GetActiveModules(),
			Connus = ModuleRegistry.Integres.Select(x => x.Cle).Concat(ModuleStore.GetAllModules().Select(x => x.Key)).ToList(),
			Bureaux = [new SavedDesktop { Nom = ca.BureauActif.Nom, Disposition = ca.BureauActif.Disposition.Clone() }],
			BureauActif = 0,
			PourProjets = ca.Page != null
		};
	}

	private static List<string> GetActiveModules()
	{
		return ModuleRegistry.Integres.Select(x => x.Cle).Concat(ModuleStore.GetAllModules().Select(x => x.Key))
			.Where(ModuleRegistry.IsModuleAllowed)
			.ToList();
	}

	private void OpenModule(ModuleManifest ca)
	{
		if (ca != null)
		{
			ShowModuleAsync(ca);
			return;
		}

		// With no manifest a PromptForm is shown instead; when it raises Pret, module page
		// creation starts and its task is discarded.
		var catalogue = new PromptForm();
		catalogue.Pret += demande => _ = CreateModulePageAsync(Strings.GetString138(), demande);
		catalogue.Show(this);
	}

	private void SaveModuleAs(ModuleManifest ca)
	{
		using var dialogue = new SaveFileDialog
		{
			Title = Translator.Translate(Strings.GetString4804() + ca.Name + Strings.GetString614()),
			Filter = Translator.Translate(Strings.GetString4805()),
			FileName = string.Concat(ca.Name.Split(Path.GetInvalidFileNameChars())) + Strings.GetString4806(),
			InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
		};

		if (dialogue.ShowDialog(this) != DialogResult.OK) return;

		try
		{
			// Exports the stored copy of the module when one is found by key, otherwise the given
			// manifest.
			ModuleStore.ExportModule(ModuleStore.FindModule(ca.Key) ?? ca, dialogue.FileName);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			ErrorReporter.Report(error, false);
			MessageDialog.Ask(this, Strings.GetString4807() + error.Message, Strings.GetString4683(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}

		LogEvent($"{Strings.GetString4774()}{ca.Name}{Strings.GetString4808()}{dialogue.FileName}{Strings.GetString4809()}");
		Process.Start(new ProcessStartInfo(Strings.GetString4810(), Strings.GetString4811() + dialogue.FileName + Strings.GetString196()) { UseShellExecute = true });
	}

	private void SyncConsigne()
	{
		var entrees = GetProjects();
		var consigne = ModuleStore.BuildBrowserUrl(CreationService.FindBrowserPath());
		var entree = ModListStore.FindByName(entrees, Strings.GetString4683());
		if (entree != null)
		{
			// An existing entry is updated only when its Consigne differs and starts with a given
			// prefix; entries with other values are left alone.
			if (entree.Consigne != consigne)
			{
				if (entree.Consigne?.StartsWith(Strings.GetString4812(), StringComparison.Ordinal) ?? false)
				{
					entree.Consigne = consigne;
					ModListStore.Save(entrees);
				}
			}

			return;
		}

		// With no matching entry one is added and the list saved.
		entrees.Add(new ModEntry { Nom = Strings.GetString4683(), Consigne = consigne });
		ModListStore.Save(entrees);
	}

	private void ShowLauncher()
	{
		new ConversationForm(new ConversationForm.ConversationActions
		{
			ContinuerAvecAssistant = InsertChatText,
			Projets = GetPageEntries,
			OuvrirSurClaudeAi = SelectProjectPage
		}).Show(this);
	}

	private void CopyToClipboard(string ca)
	{
		var texte = ConversationStore.Truncate(ca, 6000);
		// ShowBloc runs before GetActivePage, which then picks the active block's ChatView or
		// falls back to pageClaudeAi.
		ShowBloc(Strings.GetString967());
		GetActivePage().NavigateTo(Strings.GetString4800() + Uri.EscapeDataString(texte));

		// The chat receives the truncated text but the clipboard gets the full text; a clipboard
		// failure is reported and the log entry is still written.
		try { Clipboard.SetText(ca); }
		catch (ExternalException error) { ErrorReporter.Report(error, false); }

		LogEvent(Strings.GetString4813());
	}

	/// <summary>
	/// Writes the header, the Consigne, then for each exchange an optional prior report followed by
	/// its message, and finally the result when non-empty; no truncation is applied here.
	/// </summary>
	private static string BuildTaskReport(Project ca, Config2 f)
	{
		var message = new StringBuilder(Translator.Translate(Strings.GetString4795() + ca.Nom + Strings.GetString614()));
		if (!string.IsNullOrWhiteSpace(ca.Description))
		{
			message.Append($"{Strings.GetString262()}{ca.Description.Trim()}{Strings.GetString381()}");
		}

		message.Append(Translator.Translate(Strings.GetString4814())).Append(Strings.GetString274());
		message.Append(Translator.Translate(Strings.GetString4815())).Append('\n').Append(f.Consigne.Trim()).Append(Strings.GetString274());

		foreach (var echange in f.Echanges)
		{
			if (echange.CompteRenduAvant is { Length: > 0 } cr)
				message.Append(Translator.Translate(Strings.GetString4816())).Append('\n').Append(cr.Trim()).Append(Strings.GetString274());

			message.Append(Translator.Translate(Strings.GetString4817())).Append('\n').Append(echange.Message.Trim()).Append(Strings.GetString274());
		}

		if (f.Resultat is { Length: > 0 } res)
			message.Append(Translator.Translate(Strings.GetString4816())).Append('\n').Append(res.Trim()).Append('\n');

		return message.ToString();
	}

	private string BuildChatContext()
	{
		return Translator.Translate(Strings.GetString4818()) + Strings.GetString274()
			+ string.Join(Strings.GetString274(), messages.TakeLast(12)
				.Select(x => $"{x}"));
	}

	private IReadOnlyList<ValueTuple<string, Action<string>>> BuildMenuItems()
	{
		var entrees = new List<ValueTuple<string, Action<string>>>();

		// The attach entry is offered only when its module is allowed; each project page with a
		// project adds one entry that sends to that page.
		if (ModuleRegistry.IsModuleAllowed(Strings.GetString4544()))
			entrees.Add((Strings.GetString4819(), AttachFile));

		foreach (var w in pagesProjets.Where(w => w.Projet != null))
		{
			var page = w;
			entrees.Add((Strings.GetString4820() + page.Projet.Nom + Strings.GetString614(), contenu => SendToProjectPage(page.Projet, contenu)));
		}

		return entrees;
	}

	private static bool IsModuleHidden(string cle)
	{
		var nom = NormalizeSection(cle);
		// A key that normalizes to null is never treated as hidden.
		return nom is not null && !ModuleRegistry.IsModuleAllowed(nom);
	}

	private void RefreshWindows()
	{
		// Layouts are applied to every desktop and blocks refreshed before the windows are
		// checked, so visibility follows the new layout.
		foreach (var bureau in TousLesBureaux)
			ApplyDisposition(bureau.Disposition);

		RefreshBlocks();

		foreach (var (bloc, fenetre) in fenetres)
		{
			if (IsModuleHidden(bloc.Key)) fenetre.Hide();
			else if (Visible && !fenetre.Visible) fenetre.Show(this);
		}

		if (pageModules is not null) pageModules.RefreshContent();
		if (bureauxCharges) RebuildBureauButtons();
		RefreshStatus();
		// Ready tasks are dispatched last, after the whole display has been refreshed.
		orchestrateur.DispatchReadyTasks();
	}

	protected override void OnVisibleChanged(EventArgs ca)
	{
		base.OnVisibleChanged(ca);
		RefreshMemoVisibility();

		foreach (var (bloc, fenetre) in fenetres)
		{
			// When the form hides, every detached window hides; when it shows, only windows of
			// allowed modules come back.
			if (Visible && !IsModuleHidden(bloc.Key))
			{
				if (!fenetre.Visible) fenetre.Show(this);
			}
			else if (fenetre.Visible)
			{
				fenetre.Hide();
			}
		}
	}

	private void UpdateQuotaDisplay()
	{
		var ca = etat.Derniere;
		var cb = BuildStatusText().Replace(Strings.GetString242(), Strings.GetString1945());

		foreach (var (d, q, label) in quotas)
		{
			d.UpdateFromWindow(ca?.CinqHeures, ca?.Timestamp);
			q.UpdateFromWindow(ca?.SeptJours, ca?.Timestamp);
			// Both displays of a pair take the taller height so they line up.
			var cc = Math.Max(d.Height, q.Height);
			d.Height = q.Height = cc;
			label.ForeColor = derniereErreur == null ? Palette2.TexteDiscret : Palette2.Rouge;
			label.Text = cb;
		}

		RefreshQuotaPanels();
		RefreshBlocks();
		UpdateQuotaBar();

		// The tooltip lists both windows and adds the local time of the last reading only when a
		// timestamp exists.
		bulleQuota = BuildQuotaText(Strings.GetString3484(), ca?.CinqHeures)
			+ Strings.GetString242()
			+ BuildQuotaText(Strings.GetString4821(), ca?.SeptJours)
			+ (ca?.Timestamp is { } vu
				? Strings.GetString242() + Translator.Translate(Strings.GetString4822()) + Strings.GetString197() + vu.ToLocalTime().ToString(Strings.GetString570())
				: Strings.GetString138());
		quotaMini.RefreshPreview();
		RefreshUsageDisplay();
		UpdateTrayIcon();
	}

	private void UpdateQuotaBar()
	{
		var ca = GetCurrentProject();
		var an = ModelRouter.ActiveProviderFor(config, ca);
		var ao = new List<AiProvider>();

		// Collects, without duplicates, the providers of projects with running tasks that
		// HasAccess reports as lacking access.
		if (orchestrateur.NombreEnCours > 0)
		{
			foreach (var q in projets)
			{
				if (!q.Taches.Any(orchestrateur.IsRunning)) continue;
				var parti = ModelRouter.ActiveProviderFor(config, q);
				if (!ao.Contains(parti) && !ModelRouter.HasAccess(config, parti)) ao.Add(parti);
			}
		}

		var chips = QuotaService.ComputeToolbarProviders(config, projets, ca, ao);
		// The toolbar list is replaced only when its content changes.
		if (!QuotaService.Barre.SequenceEqual(chips)) QuotaService.Barre = chips;
		var barreProjet = ca is null ? new List<AiProvider>() : QuotaService.GetProjectProviders(config, ca);
		QuotaService.BarreProjet = barreProjet;
		QuotaService.BarreEnCours = ao;

		IReadOnlyList<AiProvider> secondaires = Array.Empty<AiProvider>();
		// Secondary providers are set only when the project has a first provider model, more than
		// one project provider, and the first project provider differs from that model's provider.
		if (ca != null && ModelRouter.FirstProviderModel(ca) is { } premier && barreProjet.Count > 1 && barreProjet[0] != premier.Item1)
			secondaires = new DescendantSource<AiProvider>(premier.Item1);
		QuotaService.BarreSecondaires = secondaires;
		QuotaService.BarreTravaille = an;
		QuotaService.BarreCompacte = IsNarrowWidth(chips.Count);

		var parts = QuotaService.BuildPartsBarre(config, chips, etat.Derniere, config.CreditLimitFor(null));
		QuotaService.PartsBarre = parts;
		// With parts to show, the label is the parts' text; otherwise it falls back to the summary
		// of the active provider.
		var (label, couleur) = parts.Count > 0
			? (QuotaService.PartsText(parts), Palette2.Texte)
			: QuotaService.GetProviderSummary(config, an, etat.Derniere, config.CreditLimitFor(null));

		// Each property is compared before assignment so an unchanged value is not set again.
		if (quotaMini.Text != label) quotaMini.Text = label;
		if (quotaMini.ForeColor != couleur) quotaMini.ForeColor = couleur;

		quotaMini.SetParts(QuotaService.GetProviderColors(chips), parts);
	}
}
