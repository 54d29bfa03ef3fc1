/*
 * Asks an AI provider for advice on the shown usage records and caches the answer in Avis, and
 * works out which providers the panel shows. RequestAdvice sets avisEnCours before the await and
 * clears it in finally. It refreshes the content at both ends so the panel shows a spinner and
 * then the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuiviClaude;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using AiSelection;
using Resources;

namespace Dashboard;

sealed partial class UsageForm
{
	private async void RequestAdvice()
	{
		// Does nothing when no record is shown or a request is already running, so each form has
		// at most one generation in flight.
		if (montres.Count != 0 && !avisEnCours)
		{
			// The key is taken before the await, so the answer is stored under the period and
			// record count at request time, even if the user switches tab meanwhile.
			string cle = AdviceKey();
			avisEnCours = true;
			conseiller = ContextResolver.ChooseBest(config, projet)?.Provider ?? conseiller;
			contenu.RefreshContent();
			try
			{
				string[] consignes = [StringResources.boG(), StringResources.bog(), StringResources.boH()];
				// Clamped so the report gets a session price of at least 1.
				double dollars = Math.Max(1, Autonomy.PickFormula(config).DollarsParSession);
				string avis = await ContextResolver.GenerateAsync(config, StringResources.boh(), ClaudeUsage.BuildUsageReport(consignes[periode], montres, dollars), 400, projet, null, false, null, null, true);
				avis = avis.Trim();
				if (avis != StringResources.GetString138()) Avis[cle] = avis;
			}
			catch (Exception erreurAvis) { ErrorReporter.Report(erreurAvis, true); }
			finally { avisEnCours = false; if (!IsDisposed) contenu.RefreshContent(); }
		}
	}

	/// <summary>
	/// Returns the first visible provider only in a single-project view, and only when ModelRouter
	/// resolves the project to that same provider; otherwise null.
	/// </summary>
	private AiProvider? PrimaryProvider() { var liste = VisibleProviders(); return liste is [var premier, ..] ? !TousLesProjets && ModelRouter.ResolveProvider(config, projet) == premier ? premier : default(AiProvider?) : default(AiProvider?); }

	private List<AiProvider> VisibleProviders() => [.. (TousLesProjets ? QuotaService.ListProviders(config, (IEnumerable<Project>?)ProjectFolderService.Projets?.Invoke() ?? Array.Empty<Project>()) : QuotaService.GetProjectProviders(config, projet)).Where(IsDisplayable)];

    private string ProvidersKey() => string.Join(StringResources.adH(), VisibleProviders().Select(ProviderKey)) + StringResources.GetString296() + DateTime.Now.ToString(StringResources.FZ());

	private bool TousLesProjets => projet.Dossier == StringResources.GetString138();

	private static IReadOnlyList<Project> AllProjects() => ProjectFolderService.Projets?.Invoke() ?? Array.Empty<Project>();
}
