/*
 * Keeps a per-provider cache of AI usage quotas, saved as a JSON list on disk, and turns it into
 * summaries, toolbar segments, colours and a JSON export. RefreshQuota starts background reads.
 * Gemini runs a local CLI stats command. ChatGPT talks to a local app server over stdin/stdout and
 * falls back to recent session files. Key-based providers call an HTTP quota endpoint. Each path
 * ends in a parser that builds a QuotaIa from JSON, and StoreQuota merges the result into the
 * cache under the shared lock and then raises Change. Task outcomes feed MarkLimitReached and
 * ClearLimitReached, which update the same cache. Every cache access calls Charger first under
 * that lock, and display code merges stored values with the windows expected from the subscription
 * (GetQuotaMerged), so something can be shown before any read succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Patterns;
using Resources;
using SuiviClaude;

namespace AiSelection;

internal static partial class QuotaService
{
	public const int MaxCadres = 3;
	private const int EcartCadres = 6;

	/// <summary>
	/// Raised after the cache or the grouped-bar setting changes, and never while verrou is held,
	/// so handlers can read quotas again without blocking other threads.
	/// </summary>
	public static event Action? Change;

	public static IReadOnlyList<AiProvider> Barre { get; set; } = new DescendantSource<AiProvider>(AiProvider.Claude);

	/// <summary>
	/// Within this class, these lists feed GetBarLabel and ProjectHighlight; whoever assigns them
	/// decides which label and highlight each provider gets.
	/// </summary>
	public static IReadOnlyList<AiProvider> BarreSecondaires { get; set; } = Array.Empty<AiProvider>();

	public static IReadOnlyList<PartBref> PartsBarre { get; set; } = Array.Empty<PartBref>();

	public static IReadOnlyList<AiProvider> BarreProjet { get; set; } = Array.Empty<AiProvider>();

	public static IReadOnlyList<AiProvider> BarreEnCours { get; set; } = Array.Empty<AiProvider>();

	public static readonly TimeSpan Fraicheur = TimeSpan.FromMinutes(15);
	/// <summary>
	/// Minimum gap between two read attempts for one provider. EcartApresTache is the shorter gap
	/// used right after a task ends. Attempts are stamped before the read starts, so a failed read
	/// still waits out the gap.
	/// </summary>
	private static readonly TimeSpan Ecart = TimeSpan.FromMinutes(5);
	private static readonly TimeSpan EcartApresTache = TimeSpan.FromSeconds(30);
	/// <summary>
	/// Time limits for the ChatGPT app-server exchange and the Gemini stats command; once a limit
	/// passes, the child process tree is killed and a timeout message is built from the limit in
	/// seconds.
	/// </summary>
	private static readonly TimeSpan DelaiCodex = TimeSpan.FromSeconds(25);
	private static readonly TimeSpan DelaiAgy = TimeSpan.FromSeconds(20);
	/// <summary>
	/// Guards derniers, tentatives, lectureEnCours, charge and dernierProbleme; Charger and
	/// Enregistrer run inside it too, so reads and writes of the cache file never overlap.
	/// </summary>
	private static readonly object verrou = new object();
	/// <summary>
	/// Latest QuotaIa per provider, filled lazily by Charger and written whole by Enregistrer.
	/// tentatives holds each provider's last attempt time, which RefreshQuota may set in the future
	/// to push the next read back.
	/// </summary>
	private static readonly Dictionary<AiProvider, QuotaIa> derniers = new Dictionary<AiProvider, QuotaIa>();
	private static readonly Dictionary<AiProvider, DateTimeOffset> tentatives = new Dictionary<AiProvider, DateTimeOffset>();
	/// <summary>
	/// lectureEnCours is one flag for all providers, so at most one background read runs at a time;
	/// charge records that Charger already ran, even when loading failed.
	/// </summary>
	private static bool lectureEnCours, charge;
	private static string? dernierProbleme;
	/// <summary>
	/// Shared client for the key-based quota endpoints; its 15-second timeout surfaces as a
	/// TaskCanceledException, which FetchProviderAsync turns into a message.
	/// </summary>
	private static readonly HttpClient clientLabo = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

	/// <summary>
	/// Cache file under AppPaths.Donnees, recomputed on every access.
	/// </summary>
	private static string Fichier { get { return Path.Combine(AppPaths.Donnees, StringResources.BUA()); } }

	/// <summary>
	/// Dernier quota connu d'une IA, relu du disque au premier appel.
	/// Null tant qu'on n'a rien obtenu.
	/// </summary>
	public static QuotaIa? GetStoredQuota(AiProvider ia)
	{
		lock (verrou)
		{
			// Fills derniers from disk on the first call only, which is why it must run under the
			// lock.
			Charger();
			return derniers.GetValueOrDefault(ia);
		}
	}

	/// <summary>
	/// La valeur mémorisée l'emporte dès qu'elle a des fenêtres ou des crédits. Gemini sans
	/// pourcentages garde les fenêtres calculées et ne reprend que l'état mémorisé.
	/// </summary>
	public static QuotaIa GetQuotaMerged(AppSettings config, AiProvider ia)
	{
		// The computed quota always comes from settings; the stored one decides which parts of it
		// survive.
		QuotaIa calcule = BuildQuota(config, ia);
		QuotaIa? memorise = GetStoredQuota(ia);

		if (memorise == null)
			return calcule;
		// Gemini without percentages keeps the subscription windows and takes only the reached
		// state, time, message and credits from storage. Example: a stored Gemini entry marked
		// reached with no windows still shows the 5-hour and weekly placeholders, flagged as
		// reached.
		if (ia == AiProvider.Gemini && !memorise.AvecPourcentages)
			return calcule with { Atteint = memorise.Atteint, AtteintJusqua = memorise.AtteintJusqua, LastUpdate = memorise.LastUpdate, Message = memorise.Message, Credits = memorise.Credits };
		// Any stored window or credit text counts as a real reading, so the stored value is
		// returned whole and the computed windows are ignored.
		if (memorise.Fenetres.Count != 0 || memorise.Credits != null)
			return memorise;
		// A stored entry with nothing measured, such as one created only by MarkLimitReached, adds
		// just its message and reached state to the computed windows.
		return calcule with { Message = memorise.Message, Atteint = memorise.Atteint, AtteintJusqua = memorise.AtteintJusqua };
	}

	/// <summary>
	/// Ce qu'on sait afficher sans aucune mesure : les fenêtres attendues selon l'abonnement choisi.
	/// </summary>
	public static QuotaIa BuildQuota(AppSettings config, AiProvider ia)
	{
		// Claude and Perso resolve no subscription; the other providers take the first item from
		// PlanResolver, and a null plan leaves the plan name null.
		Abonnement? plan = ia == AiProvider.Claude || ia == AiProvider.Perso
			? null : PlanResolver.ResolveSubscription(config, ia).Item1;

		switch (ia)
		{
			case AiProvider.ChatGpt:
				{
					// A ChatGPT plan whose key equals this constant gets a weekly window only.
					// Every other plan, or no plan, gets 5-hour (300 min) and weekly (10080 min)
					// windows.
					List<FenetreQuota> fenetres = plan?.Cle == StringResources.Baz()
						? [CreateWindow(7 * 24 * 60)]
						: [CreateWindow(5 * 60), CreateWindow(7 * 24 * 60)];
					// Windows come from CreateWindow without values, so nothing reads 0 % before a
					// measurement. The plan name is shown with one fragment replaced.
					return new QuotaIa(ia, fenetres, null, null,
						plan?.Nom.Replace(StringResources.BUa(), StringResources.GetString138()),
						null, false, null, StringResources.BHh());
				}
			case AiProvider.Gemini:
				{
					List<FenetreQuota> fenetres = [CreateWindow(5 * 60), CreateWindow(7 * 24 * 60)];
					return new QuotaIa(ia, fenetres, null, null,
						plan?.Nom.Replace(StringResources.BUB(), StringResources.GetString138()),
						null, false, null, StringResources.BHh());
				}
			case AiProvider.Glm:
				{
					List<FenetreQuota> fenetres = [CreateWindow(5 * 60), CreateWindow(7 * 24 * 60)];
					return new QuotaIa(ia, fenetres, null, null,
						plan?.Nom.Replace(StringResources.BUb(), StringResources.GetString138()),
						null, false, null, StringResources.BHh());
				}
			case AiProvider.Kimi:
				{
					// Kimi's second window is 30 days (43200 minutes) rather than a week.
					List<FenetreQuota> fenetres = [CreateWindow(5 * 60), CreateWindow(30 * 24 * 60)];
					return new QuotaIa(ia, fenetres, null, null,
						plan?.Nom,
						null, false, null, StringResources.BHh());
				}
			// Perso gets no windows at all, only the fixed status text.
			case AiProvider.Perso:
				return new QuotaIa(ia, new List<FenetreQuota>(), null, null, null, null, false, null, StringResources.BHh());
			default:
				{
					List<FenetreQuota> fenetres = [CreateWindow(5 * 60), CreateWindow(7 * 24 * 60)];
					return new QuotaIa(ia, fenetres, null, null, null, null, false, null, StringResources.BHh());
				}
		}
	}

	/// <summary>
	/// Always builds two windows, 5 hours and 7 days. With a null mesure, their percentages, resets
	/// and the timestamp are null and the quota is not marked blocked.
	/// </summary>
	public static QuotaIa QuotaFromMeasure(Mesure? mesure) => new QuotaIa(AiProvider.Claude, new List<FenetreQuota>
	{
		FenetreQuota.Create(5 * 60, mesure?.CinqHeures?.Pourcentage, mesure?.CinqHeures?.Reset),
		FenetreQuota.Create(7 * 24 * 60, mesure?.SeptJours?.Pourcentage, mesure?.SeptJours?.Reset)
	}, null, mesure?.Timestamp, null, null, mesure?.Bloque ?? false, null, StringResources.lg());

	/// <summary>
	/// Les IA dont on mesure le quota : l'IA active, puis celles des projets ouverts,
	/// sans doublon et sans celles auxquelles on a déjà accès.
	/// </summary>
	public static List<AiProvider> ListProviders(AppSettings config, IEnumerable<Project> ab)
	{
		List<AiProvider> ias = new List<AiProvider>();
		// Drops providers the user has direct access to (ModelRouter.HasAccess), and drops
		// duplicates, so the active provider comes first and each provider appears once.
		void retenir(AiProvider ia)
		{
			if (!ModelRouter.HasAccess(config, ia) && !ias.Contains(ia))
				ias.Add(ia);
		}
		retenir(ModelRouter.ProviderOf(config));
		foreach (Project projet in ab)
		{
			// Projects whose tab is closed add nothing.
			if (projet.OngletFerme)
				continue;
			foreach (AiProvider ia in GetProjectProviders(config, projet))
				retenir(ia);
		}
		return ias;
	}

	/// <summary>
	/// Example: no providers, or only Claude, gives no colours. A single non-Claude provider, or
	/// two or more of any kind, gives one provider colour each, in list order.
	/// </summary>
	public static Color[] GetProviderColors(IReadOnlyList<AiProvider> ias)
		=> ias.Count <= 1 && (ias.Count != 1 || ias[0] == AiProvider.Claude)
			? Array.Empty<Color>()
			: ias.Select(ia => BenchmarkData.ProviderColor(ia)).ToArray();

	/// <summary>
	/// Texte et couleur d'une IA, même quand il n'y a encore aucun chiffre à afficher.
	/// </summary>
	public static (string Texte, Color Couleur) GetProviderSummary(AppSettings config, AiProvider ia, Mesure? claude, double seuil)
	{
		if (ia == AiProvider.Claude)
		{
			string texte = StringResources.BUC() + FormatWindowPercent(claude?.CinqHeures) + StringResources.BUc() + FormatWindowPercent(claude?.SeptJours);
			// Highest percentage among the active Claude windows; 0 when no window is active or
			// there is no measure.
			double plusHaut = UsageWindows.GetWindowRows(claude).Select(l => l.Item2).Where(f => f != null && f.Active).Select(f => f!.Pourcentage).DefaultIfEmpty(0).Max();
			// Example with seuil 90: 85 % is orange, 92 % is red and 40 % is green, and with no
			// measure at all the text stays discreet. The threshold is checked first, so a seuil
			// below 80 turns values red before orange can apply.
			Color co = plusHaut >= seuil ? Palette2.Rouge : plusHaut >= 80 ? Palette2.Orange : claude != null ? Palette2.Vert : Palette2.TexteDiscret;
			return (texte, co);
		}
		string? plan = ModelRouter.ProviderDisplayName(ia);
		// Providers with direct access, and Perso, return a fixed label before any quota is read.
		if (ModelRouter.HasAccess(config, ia))
			return (plan + StringResources.GetString314() + Translator.Translate(StringResources.aHn()), Palette2.TexteDiscret);
		if (ia == AiProvider.Perso)
			return (plan + StringResources.GetString314() + Translator.Translate(StringResources.BUD()), Palette2.TexteDiscret);
		QuotaIa q = GetQuotaMerged(config, ia);
		// Reached without percentages: red text naming the provider, followed by the reset time
		// when it is known.
		if (q.EstAtteint && !q.AvecPourcentages)
			return (string.Format(Translator.Translate(StringResources.BUd()), plan)
				+ (q.AtteintJusqua is { } repart ? StringResources.GetString314() + TextFormatter.FormatTimestamp(repart) : StringResources.GetString138()),
				Palette2.Rouge);
		if (ia == AiProvider.Gemini && !q.AvecPourcentages)
			return (plan + StringResources.GetString314() + Translator.Translate(PendingLabel(q)), Palette2.TexteDiscret);

		// One fragment per window: the translated short label, then the shown percentage, or a
		// placeholder when the window has no value.
		List<string> morceaux = q.Fenetres.Select(f => Translator.Translate(f.Court) + StringResources.GetString235()
			+ (f.Montre is { } p ? p.ToString(StringResources.GetString236()) + StringResources.dj() : StringResources.Jc())).ToList();
		// With no windows at all, credits are shown if known; otherwise the provider name is
		// followed by a fixed suffix.
		if (morceaux.Count == 0)
			morceaux.Add(q.Credits is { } credits
				? Translator.Translate(StringResources.BtN()) + StringResources.GetString235() + Translator.Translate(credits)
				: plan + StringResources.BUE());

		// Discreet unless the data is up to date and has percentages. Otherwise red when reached
		// or at 95 % or more, orange from 80 %, and else the provider's own colour.
		Color couleur = q.Etat != FileStatus.AJour || !q.AvecPourcentages ? Palette2.TexteDiscret
			: q.EstAtteint || q.PlusHaut >= 95 ? Palette2.Rouge
			: q.PlusHaut >= 80 ? Palette2.Orange : BenchmarkData.ProviderColor(ia);
		return (string.Join(StringResources.sk(), morceaux), couleur);
	}

	private static string PendingLabel(QuotaIa biens)
	{
		// The 280–320 minute range catches the 5-hour window (300 min), and 9800 or more catches
		// the weekly window (10080 min). A 5-hour window wins; a lone weekly or longer window gets
		// its own label; anything else gets a generic one.
		if (biens.Fenetres.Any(f => f.Minutes >= 280 && f.Minutes <= 320))
			return StringResources.BUF();
		if (biens.Fenetres.Count == 1 && biens.Fenetres[0].Minutes >= 9800)
			return StringResources.BUe();
		return StringResources.aFA();
	}

	/// <summary>Raison utile quand il n'y a encore aucune valeur à afficher.</summary>
	public static string GetStatusMessage(QuotaIa biens)
	{
		// Three cases: both a 5-hour and a weekly-or-longer window; no weekly-or-longer window; or
		// a weekly-or-longer window without a 5-hour one.
		if (biens.Fenetres.Any(f => f.Minutes >= 280 && f.Minutes <= 320)
			&& biens.Fenetres.Any(f => f.Minutes >= 9800))
			return StringResources.BUg();
		if (!biens.Fenetres.Any(f => f.Minutes >= 9800))
			return StringResources.BUf();
		return StringResources.BUG();
	}

	/// <summary>Décompte lisible vers un quota rechargé.</summary>
	public static string FormatResetTime(DateTimeOffset repart)
		=> repart <= DateTimeOffset.Now
			? Translator.Translate(StringResources.BUh())
			: Translator.Translate(StringResources.BUH()) + StringResources.GetString197() + TextFormatter.FormatDuration(repart - DateTimeOffset.Now);

	/// <summary>
	/// Ne relance une lecture que si la dernière tentative est assez ancienne et
	/// qu'aucune lecture n'est déjà en cours.
	/// </summary>
	public static void RefreshQuota(
		AppSettings config, AiProvider ia, bool apres_tache = false)
	{
		// Claude, Perso and providers with direct access are never read here. Key-based providers
		// whose key equals GetString138(), and Gemini without its executable, are also skipped
		// before any attempt is stamped.
		if (ia == AiProvider.Claude || ia == AiProvider.Perso
			|| ModelRouter.HasAccess(config, ia)) return;

		if (ModelRouter.IsApiKeyProvider(ia)
			&& ModelRouter.ProviderApiKey(config, ia) == StringResources.GetString138()) return;

		if (ia == AiProvider.Gemini
			&& ModelRouter.FindExecutable(config, ia) is null) return;

		lock (verrou)
		{
			DateTimeOffset maintenant = DateTimeOffset.Now;
			// One read at a time across all providers. Example: an after-task call 20 s after the
			// last attempt is skipped because its gap is 30 s, while one 40 s later proceeds; a
			// normal call needs 5 minutes.
			if (lectureEnCours
				|| tentatives.TryGetValue(ia, out DateTimeOffset derniere)
				&& maintenant - derniere < (apres_tache ? EcartApresTache : Ecart))
				return;
			// The stamp and the flag are set together inside the lock before the task starts, so
			// two quick calls cannot both launch a read.
			tentatives[ia] = maintenant;
			lectureEnCours = true;
		}
		_ = Task.Run(async () =>
		{
			try
			{
				// Gemini reads the CLI stats, ChatGPT the app server, and every other provider the
				// key-based HTTP endpoint.
				QuotaIa q = ia switch
				{
					AiProvider.Gemini => await FetchGeminiAsync(config).ConfigureAwait(false),
					AiProvider.ChatGpt =>
						await FetchChatGptAsync(config).ConfigureAwait(false),

					_ => await FetchProviderAsync(config, ia).ConfigureAwait(false)
				};
				// These two source markers push the next attempt 25 minutes ahead. Because the gap
				// is measured from that future stamp, the next normal read waits about 30 minutes
				// and an after-task read about 25.5 minutes.
				if (q.Source == StringResources.gt() || q.Source == StringResources.qn())
					lock (verrou)
						tentatives[ia] = DateTimeOffset.Now
							+ TimeSpan.FromMinutes(25);
				StoreQuota(q);
			}
			catch (Exception ex)
			{
				// Any other failure is reported and logged once, and the cache keeps its previous
				// value because StoreQuota is not reached.
				ErrorReporter.Report(ex, false);
				ReportProblem(ex.Message, ia);
			}
			finally
			{
				// Cleared in every case; otherwise no provider could ever be read again.
				lock (verrou) lectureEnCours = false;
			}
		});
	}

	/// <summary>
	/// Journalise un problème de lecture, une seule fois tant qu'il ne change pas.
	/// </summary>
	private static void ReportProblem(string? probleme, AiProvider ia = AiProvider.ChatGpt)
	{
		lock (verrou)
		{
			// A text equal to the last one, two nulls included, is not logged again. A success
			// passes null, so the next failure is logged even if it repeats an older one. The last
			// text is shared by all providers.
			if (probleme == dernierProbleme) return;
			dernierProbleme = probleme;
		}
		// The log entry names the provider, flattens line endings, caps the text at 400 characters
		// and adds a provider-specific hint.
		if (probleme != null)
			ErrorLog.WriteLog(StringResources.amD() + ModelRouter.ProviderDisplayName(ia) + StringResources.BUI(), TextFormatter.Truncate(probleme.ReplaceLineEndings(StringResources.GetString197()), 400),
				ia switch
				{
					AiProvider.Gemini => StringResources.BUi(),
					AiProvider.Glm or AiProvider.Kimi => StringResources.BUJ() + ModelRouter.ProviderDisplayName(ia) + StringResources.BUj(),
					_ => StringResources.BUK(),
				});
	}

	private static async Task<QuotaIa> FetchChatGptAsync(AppSettings config)
	{
		AiAuthReader.LoadChatGptPlan();

		string? chemin = ModelRouter.FindExecutable(config, AiProvider.ChatGpt);
		string? probleme;
		// Without the executable, the app server is never started and the flow goes straight to
		// the session-file fallback.
		if (chemin is null)
			probleme = StringResources.CCI();
		else
		{
			try
			{
				(string? sortie, string? erreur) = await RunAppServerAsync(chemin, DelaiCodex).ConfigureAwait(false);
				if (sortie is not null)
				{
					using JsonDocument document = JsonDocument.Parse(sortie);
					// A returned result must contain rate limits. Otherwise the problem text
					// quotes up to 300 characters of the result.
					QuotaIa? biens = ParseAppServerQuota(document.RootElement, DateTimeOffset.Now);
					if (biens is not null)
					{
						ReportProblem(null, AiProvider.ChatGpt);

						return biens;
					}
					probleme = StringResources.CCi() + TextFormatter.Truncate(sortie, 300);
				}
				else probleme = erreur ?? StringResources.CCJ();
			}
			catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or JsonException)
			{
				probleme = ex.Message;
			}
		}
		// Every failure path ends here: the problem is logged once, then the newest session files
		// are tried before giving up.
		ReportProblem(probleme, AiProvider.ChatGpt);

		// A session-file result carries its own source marker rather than the fallback marker, so
		// StoreQuota stores it like any reading.
		QuotaIa? mesure = ReadLatestQuotaFile();
		if (mesure != null) return mesure;

		// Chooses the message: no executable; a problem containing either of two markers
		// (case-insensitive); or a generic one.
		string message = chemin is null ? StringResources.CCk()
			: probleme != null && (probleme.Contains(StringResources.zj(), StringComparison.OrdinalIgnoreCase)
				|| probleme.Contains(StringResources.Bei(), StringComparison.OrdinalIgnoreCase))
				? StringResources.CCK()
				: StringResources.CCj();

		// Fallback result with no windows and the fallback source, so StoreQuota keeps any cached
		// windows and takes only this message.
		return new QuotaIa(AiProvider.ChatGpt, new List<FenetreQuota>(), null, null, null, message, false, null, StringResources.gt());
	}

	/// <summary>
	/// Quota des IA à clé (GLM, Kimi) : lu au point de quota du fournisseur avec la clé enregistrée.
	/// Une réponse illisible ou refusée donne un quota vide marqué comme repli, et le problème est
	/// journalisé.
	/// </summary>
	internal static async Task<QuotaIa> FetchProviderAsync(AppSettings config, AiProvider ia)
	{
		string message;
		try
		{
			using HttpRequestMessage demande = new HttpRequestMessage(HttpMethod.Get,
				ia == AiProvider.Kimi ? StringResources.KimiQuotaUrl() : StringResources.GlmQuotaUrl());
			// Sends the stored key for this provider as a Bearer token.
			demande.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ModelRouter.ProviderApiKey(config, ia));
			using HttpResponseMessage reponse = await clientLabo.SendAsync(demande).ConfigureAwait(false);
			string json = await reponse.Content.ReadAsStringAsync().ConfigureAwait(false);
			if (reponse.IsSuccessStatusCode)
			{
				using JsonDocument document = JsonDocument.Parse(json);
				// Kimi replies go to ParseLimitsQuota and every other provider's replies to
				// ParseClaudeQuota. Those parsers always tag Kimi and Glm respectively, so the
				// result is re-tagged with the provider that was asked.
				QuotaIa? biens = ia == AiProvider.Kimi
					? ParseLimitsQuota(document.RootElement, DateTimeOffset.Now)
					: ParseClaudeQuota(document.RootElement, DateTimeOffset.Now);
				if (biens is not null)
				{
					ReportProblem(null, ia);
					return biens with { Assistant = ia };
				}
			}
			// Reached on a non-success status, or on a body that parsed to nothing. The message is
			// the numeric status code, a separator and up to 300 characters of the trimmed body,
			// for example "401" followed by the start of the error JSON.
			message = (int)reponse.StatusCode + StringResources.GetString235() + TextFormatter.Truncate(json.Trim(), 300);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException or JsonException)
		{
			// Network errors, the client timeout, a bad URL and invalid JSON become the message;
			// any other exception reaches RefreshQuota's catch.
			message = ex.Message;
		}
		ReportProblem(message, ia);
		return new QuotaIa(ia, new List<FenetreQuota>(), null, null, null, message, false, null, StringResources.gt());
	}

	/// <summary>
	/// Mesure Gemini par la commande de statistiques du CLI.
	/// </summary>
	private static async Task<QuotaIa> FetchGeminiAsync(AppSettings config)
	{
		// Set when the local account file has its flag. It rides in the Credits slot of every
		// Gemini result, successful or not.
		string? marque = HasAccountFlag() ? StringResources.CCL() : null;

		string? gemini = ModelRouter.FindExecutable(config, AiProvider.Gemini);
		if (gemini is null)
		{
			return new QuotaIa(AiProvider.Gemini, new List<FenetreQuota>(), marque, null, null, StringResources.CCl(), false, null, StringResources.gt());
		}

		string message;
		try
		{
			(string sortie, int? sortie_code) = await RunGeminiStatsAsync(gemini, DelaiAgy).ConfigureAwait(false);
			// RunGeminiStatsAsync gives a null exit code only on timeout. When the output holds no
			// JSON, that null selects the timeout message built from DelaiAgy (20 s); otherwise
			// the exit code and the trimmed output are quoted.
			if (ExtractJson(sortie) is string json)
			{
				using JsonDocument document = JsonDocument.Parse(json);
				QuotaIa? biens = ParseCodexQuota(document.RootElement, DateTimeOffset.Now);
				if (biens is not null)
				{
					ReportProblem(null, AiProvider.ChatGpt);

					return biens with { Credits = marque };
				}
				// JSON was found but no usable windows came from it: the message holds the exit
				// code and up to 300 characters of that JSON.
				message = StringResources.CCM() + sortie_code + StringResources.aCw() + TextFormatter.Truncate(json, 300);
			}
			else message = sortie_code is { } code
				? StringResources.CCm() + code + StringResources.GetString235() + TextFormatter.Truncate(sortie.Trim(), 300)
				: StringResources.CCN() + DelaiAgy.TotalSeconds.ToString(StringResources.GetString236()) + StringResources.CCn();
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or JsonException)
		{
			message = ex.Message;
		}
		ReportProblem(message, AiProvider.Gemini);
		// The message shown is the same constant whatever went wrong; the detailed problem goes
		// only to the log.
		return new QuotaIa(AiProvider.Gemini, new List<FenetreQuota>(), marque, null, null, StringResources.CCO(), false, null, StringResources.gt());
	}

	private static async Task<(string sortie, int? code)> RunGeminiStatsAsync(string agy, TimeSpan delai)
	{
		// A dedicated temporary folder serves as the working directory and is created if missing.
		string dossier = AppPaths.BuildTempPath(new[] { StringResources.CCh() });
		Directory.CreateDirectory(dossier);

		ProcessStartInfo info = new ProcessStartInfo(agy)
		{
			WorkingDirectory = dossier,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardOutputEncoding = System.Text.Encoding.UTF8,
			StandardErrorEncoding = System.Text.Encoding.UTF8
		};
		foreach (string argument in new[] { StringResources.BFY(), StringResources.BVD(), StringResources.BFy(), StringResources.byQ() })
			info.ArgumentList.Add(argument);
		ClaudeRunner2.ApplyEnvironment(info);

		using Process processus = Process.Start(info)
			?? throw new InvalidOperationException(StringResources.blf());
		// Closing stdin at once means the command cannot wait for input; a failure to close is
		// ignored.
		try { processus.StandardInput.Close(); }
		catch (Exception ex) when (ex is IOException or InvalidOperationException)
		{ }
		// Both streams are drained from the start, because an undrained redirected pipe can fill
		// and block the child. Standard error is read only to keep its pipe empty.
		Task<string> sortie = processus.StandardOutput.ReadToEndAsync(CancellationToken.None);
		_ = processus.StandardError.ReadToEndAsync(CancellationToken.None);
		using CancellationTokenSource limite = new CancellationTokenSource(delai);
		try
		{
			// Example: if the command does not exit within 20 s, the wait is cancelled, the whole
			// process tree is killed and the exit code comes back null.
			await processus.WaitForExitAsync(limite.Token).ConfigureAwait(false);
			string texte = await sortie.ConfigureAwait(false);
			return (texte, processus.ExitCode);
		}
		catch (OperationCanceledException)
		{
			try { processus.Kill(entireProcessTree: true); }
			catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
			{ }
			// Output counts only if reading stdout had already finished; otherwise GetString138()
			// is returned in its place.
			return (sortie.Status == TaskStatus.RanToCompletion ? sortie.Result : StringResources.GetString138(), null);
		}
	}

	/// <summary>
	/// Isole le JSON même si le terminal ajoute du texte avant ou après.
	/// </summary>
	private static string? ExtractJson(string sortie)
	{
		// Takes everything from the first '{' to the last '}'. For example,
		// "Loaded.\n{"a":{}}\nbye" gives {"a":{}}. Text with no '}' after the first '{' gives
		// null. The slice is not checked, so the caller's parse can still throw JsonException.
		int debut = sortie.IndexOf('{');
		int fin = sortie.LastIndexOf('}');
		return debut >= 0 && fin > debut ? sortie[debut..(fin + 1)] : null;
	}

	/// <param name="delai">Durée maximale accordée à la commande avant de l'arrêter.</param>
	private static async Task<(string? sortie, string? erreur)> RunAppServerAsync(string chemin, TimeSpan delai)
	{
		// Own temporary working folder, created if missing.
		string utilisation = AppPaths.BuildTempPath(new[] { StringResources.CCd() });
		Directory.CreateDirectory(utilisation);

		ProcessStartInfo info = new ProcessStartInfo(chemin)
		{
			WorkingDirectory = utilisation,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardOutputEncoding = System.Text.Encoding.UTF8,
			StandardErrorEncoding = System.Text.Encoding.UTF8,
		};
		foreach (string argument in new[] { StringResources.bmY(), StringResources.bmy(), StringResources.CCE(), StringResources.bMh(), StringResources.Buh() })
			info.ArgumentList.Add(argument);

		using Process processus = Process.Start(info)
			?? throw new InvalidOperationException(StringResources.bMO());
		// Standard error is collected in the background for the whole run, so ReadErrorTailAsync
		// can quote its last line if the child stops early.
		Task<string> erreurs = processus.StandardError.ReadToEndAsync();
		using CancellationTokenSource limite = new CancellationTokenSource(delai);
		try
		{
			// The assembly version is cut to three parts (for example 1.4.2) and sent in the first
			// request; when there is no version, a constant is used.
			string version = typeof(QuotaService).Assembly.GetName().Version?.ToString(3) ?? StringResources.CCe();
			// Requests go out as UTF-8 without a byte order mark.
			StreamWriter entree = new StreamWriter(processus.StandardInput.BaseStream, new System.Text.UTF8Encoding(false));
			// First request; its reply must carry id 1. The time limit bounds the flushes and
			// reads, not the write call itself.
			await entree.WriteAsync(StringResources.CCF() + version + StringResources.CCf())
				.ConfigureAwait(false);
			await entree.FlushAsync(limite.Token).ConfigureAwait(false);

			(_, string? refus, bool fini) = await ReadResponseAsync(processus.StandardOutput, 1, limite.Token).ConfigureAwait(false);
			// An error reply to the first request, or stdout ending before any reply, stops the
			// exchange. When stdout simply ended, the last line of stderr explains why.
			if (refus is not null || fini)
				return (null, refus ?? await ReadErrorTailAsync(erreurs).ConfigureAwait(false));

			// The second request is sent only after the first one succeeds; its reply must carry
			// id 2.
			await entree.WriteAsync(StringResources.CCG()).ConfigureAwait(false);
			await entree.FlushAsync(limite.Token).ConfigureAwait(false);

			(string? sortie, string? erreur_, bool termine) = await ReadResponseAsync(processus.StandardOutput, 2, limite.Token).ConfigureAwait(false);
			// The second reply's result comes back as raw JSON text. An error reply gives its
			// message, and a closed stream gives the stderr tail.
			return (sortie, erreur_ ?? (termine ? await ReadErrorTailAsync(erreurs).ConfigureAwait(false) : null));
		}
		catch (OperationCanceledException)
		{
			// Timeout message naming the limit in whole seconds.
			return (null, StringResources.CCg() + delai.TotalSeconds.ToString(StringResources.GetString236()) + StringResources.Vc());
		}
		finally
		{
			// Closing stdin lets the child end by itself; it gets 1.5 s before its whole process
			// tree is killed.
			try { processus.StandardInput.Close(); }
			catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
			{ }
			try { if (!processus.WaitForExit(1500)) processus.Kill(entireProcessTree: true); }
			catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
			{ }
		}
	}

	private static async Task<string> ReadErrorTailAsync(Task<string> erreurs)
	{
		// Waits at most 1.5 s for stderr to complete; if it has not, no line is quoted and only
		// the prefix is returned.
		await Task.WhenAny(erreurs, Task.Delay(1500)).ConfigureAwait(false);
		// Takes the last non-blank line, trimmed and capped at 300 characters, and puts it after a
		// fixed prefix and separator.
		string? derniere = erreurs.Status == TaskStatus.RanToCompletion
			? erreurs.Result.ReplaceLineEndings(StringResources.GetString242()).Split('\n').LastOrDefault(a => a.Trim() != StringResources.GetString138())
			: null;
		return StringResources.CCH() + (derniere is null ? StringResources.GetString138() : StringResources.GetString235() + TextFormatter.Truncate(derniere.Trim(), 300));
	}

	private static async Task<(string? sortie, string? erreur, bool fin)> ReadResponseAsync(StreamReader sortie, int id, CancellationToken jeton)
	{
		// Reads line by line until a JSON object with a numeric id equal to id arrives. Non-JSON
		// lines, other ids, objects without an id and lines that fail to parse are skipped; the
		// end of the stream returns fin = true and nothing else.
		while (await sortie.ReadLineAsync(jeton).ConfigureAwait(false) is { } ligne)
		{
			if (!ligne.TrimStart().StartsWith('{')) continue;
			try
			{
				using JsonDocument document = JsonDocument.Parse(ligne);
				JsonElement racine = document.RootElement;
				if (!racine.TryGetProperty(StringResources.jw(), out JsonElement identifiant)
					|| identifiant.ValueKind != JsonValueKind.Number || identifiant.GetInt32() != id)
					continue;
				// An error reply yields its message string when the error is an object with one,
				// and otherwise the raw error JSON.
				if (racine.TryGetProperty(StringResources.aDa(), out JsonElement erreur))
					return (null, erreur.ValueKind == JsonValueKind.Object
						&& erreur.TryGetProperty(StringResources.KA(), out JsonElement message) ? message.GetString() : erreur.GetRawText(), false);
				// Success yields the raw result JSON, or null when the reply has no result.
				return (racine.TryGetProperty(StringResources.adA(), out JsonElement resultat) ? resultat.GetRawText() : null, null, false);
			}
			catch (JsonException) { }
		}
		return (null, null, true);
	}

	/// <summary>
	/// Lit un drapeau du fichier de compte local ; faux si le fichier manque ou est illisible.
	/// </summary>
	private static bool HasAccountFlag()
	{
		try
		{
			// The file sits three levels below the user profile folder; its JSON may contain
			// comments and trailing commas.
			string chemin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringResources.BUt(), StringResources.BaN(), StringResources.BUU());
			if (!File.Exists(chemin)) return false;
			using JsonDocument document = JsonDocument.Parse(File.ReadAllText(chemin), new JsonDocumentOptions
			{
				CommentHandling = JsonCommentHandling.Skip,
				AllowTrailingCommas = true
			});
			// A missing flag, a non-boolean value or false all give false.
			return ReadBool(document.RootElement, StringResources.BUu()) ?? false;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			return false;
		}
	}

	/// <summary>
	/// Glm has one address; every other provider has the same two.
	/// </summary>
	public static string[] GetProviderUrls(AiProvider ia) => ia == AiProvider.Glm
		? new[] { StringResources.BUW() }
		: new[] { StringResources.BUV(), StringResources.BUv() };

	/// <summary>
	/// Quotas par modèle : on retient les modèles visés, on convertit la fraction restante
	/// en pourcentage consommé et on range chaque modèle dans sa fenêtre.
	/// </summary>
	public static QuotaIa? ParseCodexQuota(JsonElement element, DateTimeOffset maintenant)
	{
		// Returns null when no bucket array exists within five levels, or when the status field
		// equals one particular value, so such a reply counts as unreadable rather than as an
		// empty quota.
		if (FindBuckets(element) is not { } groupes)
			return null;
		if (element.TryGetProperty(StringResources.BFV(), out JsonElement statut)
			&& statut.ValueKind == JsonValueKind.String && statut.GetString() == StringResources.BUk())
			return null;

		List<FenetreQuota> fenetres = new List<FenetreQuota>();
		foreach (JsonElement groupe in groupes.EnumerateArray())
		{
			if (groupe.ValueKind != JsonValueKind.Object
				|| !groupe.TryGetProperty(StringResources.BUL(), out JsonElement modeles)
				|| modeles.ValueKind != JsonValueKind.Array)
				continue;
			// The family name comes from the first of three fields that holds a string.
			string famille = ReadString(groupe, StringResources.St()) ?? ReadString(groupe, StringResources.BUl())
				?? ReadString(groupe, StringResources.BUM()) ?? StringResources.GetString138();
			foreach (JsonElement modele in modeles.EnumerateArray())
			{
				string id = ReadString(modele, StringResources.jw()) ?? ReadString(modele, StringResources.BUm())
					?? ReadString(modele, StringResources.BUN()) ?? StringResources.GetString138();
				// A model is kept if its id starts with one prefix, or if its id fell back to
				// GetString138() and its family contains a marker. Ids containing a second marker
				// are always skipped.
				bool retenu = id.StartsWith(StringResources.lh(), StringComparison.OrdinalIgnoreCase)
					|| id == StringResources.GetString138() && famille.Contains(StringResources.wA(), StringComparison.OrdinalIgnoreCase);
				if (!retenu || id.Contains(StringResources.BUn(), StringComparison.OrdinalIgnoreCase))
					continue;

				// The remaining fraction becomes a used percentage: 0.25 left gives 75.0 %. A
				// missing fraction counts as 0 left, that is 100 % used, and results are clamped
				// to 0–100.
				double reste = ReadNumber(modele, StringResources.BUO()) ?? ReadNumber(modele, StringResources.BUo()) ?? 0;
				string? texte = ReadString(modele, StringResources.BUP()) ?? ReadString(modele, StringResources.BUp());
				DateTimeOffset? recharge;
				// The reset comes from a date text read as UTC when it has no offset, or else from
				// a seconds count added to maintenant. Dates in year 2000 or earlier count as no
				// reset.
				if (texte is null || !DateTimeOffset.TryParse(texte, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset date))
					recharge = ReadNumber(modele, StringResources.BUQ()) is { } secondes ? maintenant + TimeSpan.FromSeconds(secondes) : null;
				else
					recharge = date.Year <= 2000 ? null : date;

				string libelle = (ReadString(modele, StringResources.BUq()) ?? id).ToLowerInvariant();
				// The length is chosen by label markers: weekly first, then 5-hour, then daily,
				// and 0 when none matches.
				int minutes = libelle.Contains(StringResources.BUR()) ? 7 * 24 * 60
					: libelle.Contains(StringResources.asD()) || libelle.Contains(StringResources.BUr()) ? 5 * 60
					: libelle.Contains(StringResources.BUS()) || libelle.Contains(StringResources.BUs()) ? 24 * 60 : 0;
				// Only the first model for each known length is kept. Windows of unknown length
				// (0) are all kept and sorted to the end below.
				if (!fenetres.Any(existante => existante.Minutes == minutes && minutes > 0))
					fenetres.Add(FenetreQuota.Create(minutes, Math.Round(Math.Clamp(100 * (1 - reste), 0, 100), 1), recharge));
			}
		}

		if (fenetres.Count == 0) return null;
		fenetres = fenetres.OrderBy(a => a.Minutes > 0 ? a.Minutes : int.MaxValue).ToList();
		// Reached when a window is at 100 % or more and is not marked Finie; the reset is then the
		// latest among full windows.
		bool atteint = fenetres.Any(a => a.Utilise >= 100 && !a.Finie);
		return new QuotaIa(AiProvider.Gemini, fenetres, null, maintenant, null, null,
			atteint, atteint ? LatestReset(fenetres, false) : null, StringResources.Ban());
	}

	private static JsonElement? FindBuckets(JsonElement element, int profondeur = 0)
	{
		// Depth-first search through object properties only, down to five levels, returning the
		// first array under the bucket key; arrays are not searched inside.
		if (profondeur > 5) return null;
		if (element.ValueKind == JsonValueKind.Object)
		{
			if (element.TryGetProperty(StringResources.BUT(), out JsonElement liste) && liste.ValueKind == JsonValueKind.Array)
				return liste;
			foreach (JsonProperty propriete in element.EnumerateObject())
				if (FindBuckets(propriete.Value, profondeur + 1) is { } trouve)
					return trouve;
		}
		return null;
	}

	public static QuotaIa? ParseClaudeQuota(JsonElement element, DateTimeOffset maintenant)
	{
		// The payload may be wrapped in one property or sent bare.
		JsonElement result = element.ValueKind == JsonValueKind.Object
			&& element.TryGetProperty(StringResources.Jo(), out JsonElement value)
			? value : element;
		if (result.ValueKind != JsonValueKind.Object
			|| !result.TryGetProperty(StringResources.BUw(), out JsonElement buckets)
			|| buckets.ValueKind != JsonValueKind.Array)
			return null;

		List<FenetreQuota> fenetres = new List<FenetreQuota>();
		// A bucket with no type field counts as the default type, and only two types are kept. The
		// index i below is the position in this filtered list.
		List<JsonElement> buckets_ = buckets.EnumerateArray()
			.Where(e => e.ValueKind == JsonValueKind.Object
				&& (ReadString(e, StringResources.jx()) ?? StringResources.CCc()) is var type
				&& (type == StringResources.CCc() || type == StringResources.CCD()))
			.ToList();
		for (var i = 0; i < buckets_.Count; i++)
		{
			JsonElement b = buckets_[i];
			if (ReadNumber(b, StringResources.BUX()) is not { } valeur) continue;
			double utilise = valeur;
			double cap = ReadNumber(b, StringResources.BUx()) ?? 0;

			int minutes = 0;
			// The window length is the unit code times the count: 1 = days, 3 = hours, 5 =
			// minutes, 6 = weeks. Example: unit 3 with count 5 gives 300 minutes, and unit 6 with
			// count 1 gives 10080.
			if (cap > 0 && ReadNumber(b, StringResources.BUY()) is { } unite)
				minutes = (unite == 1 ? 24 * 60
					: unite == 3 ? 60
					: unite == 5 ? 1
					: unite == 6 ? 7 * 24 * 60
					: 0) * (int)cap;
			// When the length is unknown or the count is missing, the first bucket is taken as 5
			// hours and any later one as weekly.
			if (minutes <= 0)
				minutes = i == 0 ? 5 * 60 : 7 * 24 * 60;
			// A positive total makes the percentage be recomputed from the share: total 200 with
			// the other field at 50 gives a share of 150, so 75.0 %. Otherwise the raw value
			// stands as the percentage.
			if (ReadNumber(b, StringResources.BER()) is { } limite && limite > 0)
			{
				double? part = ReadNumber(b, StringResources.BUy()) ?? (ReadNumber(b, StringResources.BUZ()) is { } mesure ? limite - mesure : null);
				if (part is { } composant)
					utilise = Math.Round(100 * composant / limite, 1);
			}
			// The reset is given in Unix milliseconds; zero or negative means none.
			DateTimeOffset? repart = ReadNumber(b, StringResources.BUz()) is { } horaire && horaire > 0
				? DateTimeOffset.FromUnixTimeMilliseconds((long)horaire) : null;

			// A length seen twice keeps the first bucket's values.
			if (!fenetres.Any(existante => existante.Minutes == minutes))
				fenetres.Add(FenetreQuota.Create(minutes, Math.Clamp(utilise, 0, 100), repart));
		}

		if (fenetres.Count == 0) return null;
		fenetres = fenetres.OrderBy(a => a.Minutes).ToList();
		bool atteint = fenetres.Any(a => a.Utilise >= 100 && !a.Finie);
		return new QuotaIa(AiProvider.Glm, fenetres, null, maintenant, AiAuthReader.DetectProviderFromJson(element), null,
			atteint, atteint ? LatestReset(fenetres, false) : null, StringResources.BHI());
	}

	public static QuotaIa? ParseLimitsQuota(JsonElement element, DateTimeOffset maintenant)
	{
		if (element.ValueKind != JsonValueKind.Object) return null;
		List<FenetreQuota> fenetres = new List<FenetreQuota>();
		// Named limits hold a fraction: 0.4 becomes 40 %, anything above 1 counts as 100 %, and
		// negative values are skipped. Their lengths are 300 minutes, one week and 30 days.
		if (element.TryGetProperty(StringResources.BuA(), out JsonElement limits) && limits.ValueKind == JsonValueKind.Object)
			foreach ((string nom, int longueur) in new[] { (StringResources.Bua(), 300), (StringResources.BuB(), 7 * 24 * 60), (StringResources.Bub(), 30 * 24 * 60) })
				if (limits.TryGetProperty(nom, out JsonElement f)
					&& f.ValueKind == JsonValueKind.Object
					&& ReadNumber(f, StringResources.BuC()) is { } utilise && !(utilise < 0))
				{
					string? texte = ReadString(f, StringResources.BUP()) ?? ReadString(f, StringResources.BUp());
					Ajouter(longueur, 100 * Math.Min(1, utilise),
						texte != null && DateTimeOffset.TryParse(texte, CultureInfo.InvariantCulture,
							DateTimeStyles.AssumeUniversal, out DateTimeOffset repart) ? repart : null);
				}

		if (element.TryGetProperty(StringResources.BUw(), out JsonElement usages) && usages.ValueKind == JsonValueKind.Array)
			foreach (JsonElement usage in usages.EnumerateArray())
			{
				if (usage.ValueKind != JsonValueKind.Object) continue;
				// Entries without a readable window object count as 5-hour windows.
				int minutes = 5 * 60;
				if (usage.TryGetProperty(StringResources.BUq(), out JsonElement fenetre) && fenetre.ValueKind == JsonValueKind.Object
					&& ReadNumber(fenetre, StringResources.Buc()) is { } valeur)
				{
					string unite = (ReadString(fenetre, StringResources.BuD()) ?? ReadString(fenetre, StringResources.Bud()) ?? StringResources.GetString138()).ToUpperInvariant();
					// The unit text is upper-cased and matched by substring; the three markers
					// scale the value by 60, 1440 or 10080, and anything else is taken as minutes.
					// Example: value 5 with the first marker gives 300.
					minutes = unite.Contains(StringResources.BuE()) ? (int)(valeur * 60)
						: unite.Contains(StringResources.Bue()) ? (int)(valeur * 24 * 60)
						: unite.Contains(StringResources.BuF()) ? (int)(valeur * 7 * 24 * 60)
						: (int)valeur;
				}
				// The amounts are read from a nested detail object when there is one, else from
				// the entry itself.
				AjouterQuota(usage.TryGetProperty(StringResources.Buf(), out JsonElement detail) ? detail : usage, minutes);
			}

		// Whatever this property holds is passed on as a weekly window; AjouterQuota ignores
		// anything that is not an object.
		if (element.TryGetProperty(StringResources.BER(), out JsonElement weekly))
			AjouterQuota(weekly, 7 * 24 * 60);

		if (fenetres.Count == 0) return null;
		fenetres = fenetres.OrderBy(a => a.Minutes).ToList();
		bool atteint = fenetres.Any(a => a.Utilise >= 100 && !a.Finie);
		return new QuotaIa(AiProvider.Kimi, fenetres, null, maintenant, null, null,
			atteint, atteint ? LatestReset(fenetres, false) : null, StringResources.BHI());

		// Accepts JSON numbers, and numeric strings parsed with the invariant culture.
		double? LireNombre(JsonElement quota, string nom)
			=> ReadNumber(quota, nom) ?? (ReadString(quota, nom) is { } texte
				&& double.TryParse(texte, NumberStyles.Float, CultureInfo.InvariantCulture, out double nombre) ? nombre : null);

		void AjouterQuota(JsonElement quota, int duree)
		{
			if (quota.ValueKind != JsonValueKind.Object) return;
			// Needs a positive limit and a used amount, given directly or computed as the limit
			// minus reste. Example: limit 100 and reste 60 give 40 used, so 40.0 %.
			double? limite = LireNombre(quota, StringResources.BVq());
			double? consomme = LireNombre(quota, StringResources.BVR())
				?? (limite is { } total && LireNombre(quota, StringResources.BUZ()) is { } reste ? total - reste : null);
			if (limite is not > 0 || consomme is null) return;

			// The reset text is taken from the first of four fields that holds a string.
			string? texte = ReadString(quota, StringResources.BUp()) ?? ReadString(quota, StringResources.BUP())
				?? ReadString(quota, StringResources.BVr()) ?? ReadString(quota, StringResources.BVS());
			DateTimeOffset? recharge = texte != null
				&& DateTimeOffset.TryParse(texte, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset date) ? date : null;
			Ajouter(duree, 100 * consomme.Value / limite.Value, recharge);
		}

		// Merges by length: a new length is added. For a length already present, a higher value
		// replaces it and keeps the older reset when the new one has none. Example: 30 % then 55 %
		// for 300 minutes keeps 55 %, while 55 % then 30 % keeps 55 %.
		void Ajouter(int duree, double valeur, DateTimeOffset? recharge)
		{
			int existante = fenetres.FindIndex(x => x.Minutes == duree);
			FenetreQuota nouvelle = FenetreQuota.Create(duree, Math.Round(Math.Clamp(valeur, 0, 100), 1), recharge);
			if (existante < 0)
			{
				fenetres.Add(nouvelle);
				return;
			}
			if (valeur > (fenetres[existante].Utilise ?? 0))
				fenetres[existante] = nouvelle with { Recharge = recharge ?? fenetres[existante].Recharge };
		}
	}

	public static QuotaIa? ParseAppServerQuota(JsonElement element, DateTimeOffset maintenant)
	{
		if (element.ValueKind != JsonValueKind.Object) return null;
		JsonElement limites;
		// The limits object is taken from inside a parent object first, else from a direct
		// property; with neither, the reply is unreadable.
		if (element.TryGetProperty(StringResources.BuG(), out JsonElement parent) && parent.ValueKind == JsonValueKind.Object
			&& parent.TryGetProperty(StringResources.Bam(), out JsonElement interne) && interne.ValueKind == JsonValueKind.Object)
			limites = interne;
		else if (element.TryGetProperty(StringResources.Bug(), out JsonElement direct) && direct.ValueKind == JsonValueKind.Object)
			limites = direct;
		else
			return null;

		// App-server replies use the camel-case field names.
		QuotaIa bilan = ParseRateLimits(limites, true, maintenant);
		// A JSON false here marks the quota reached even when no window is full. The reset then
		// comes from the latest reset of any window (tout = true).
		if (element.TryGetProperty(StringResources.BuH(), out JsonElement autorise) && autorise.ValueKind == JsonValueKind.False)
			bilan = bilan with { Atteint = true, AtteintJusqua = bilan.AtteintJusqua ?? LatestReset(bilan.Fenetres, true) };
		// StoreQuota checks this source marker before dropping readings older than the cached one.
		return bilan with { Source = StringResources.Buh() };
	}

	public static QuotaIa? ParseRawQuota(string sortie)
	{
		try
		{
			using JsonDocument document = JsonDocument.Parse(sortie);
			JsonElement racine = document.RootElement;
			// The payload may sit inside a wrapper object or at the root.
			JsonElement r = racine.TryGetProperty(StringResources.BEq(), out JsonElement proxy)
				&& proxy.ValueKind == JsonValueKind.Object
			? proxy : racine;
			// Only lines of one event type carrying an object of rate limits are used.
			if (ReadString(r, StringResources.jx()) != StringResources.BuI()
				|| !r.TryGetProperty(StringResources.Bui(), out JsonElement connexion)
				|| connexion.ValueKind != JsonValueKind.Object)
				return null;

			// Readings are dated by the line's own timestamp when it parses, so an old file line
			// keeps its old time.
			DateTimeOffset maintenant = ReadString(racine, StringResources.BEQ()) is { } instant
				&& DateTimeOffset.TryParse(instant, CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeUniversal, out DateTimeOffset date)
				? date
				: DateTimeOffset.Now;

			QuotaIa bilan = ParseRateLimits(connexion, false, maintenant);
			// A reading with neither windows nor credits counts as nothing, so the next file is
			// tried.
			return bilan.Fenetres.Count == 0 && bilan.Credits is null ? null : bilan with { Source = StringResources.BEo() };
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// Relit le dernier quota trouvé dans les fichiers de session les plus récents.
	/// </summary>
	public static QuotaIa? ReadLatestQuotaFile(string? chemin = null)
	{
		if (chemin is null)
		{
			// The root folder is the environment variable when it is set and non-empty, else a
			// folder in the user profile; a fixed subfolder is then appended.
			string? maison = Environment.GetEnvironmentVariable(StringResources.aEe());
			chemin = Path.Combine(maison is { Length: > 0 } ? maison : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringResources.aEF()), StringResources.BEo());
		}
		if (!Directory.Exists(chemin)) return null;

		try
		{
			// Up to eight files, newest write time first, searched recursively and filtered by
			// pattern and extension; the first one that yields a reading wins.
			foreach (FileInfo fichier in new DirectoryInfo(chemin)
				.EnumerateFiles(StringResources.BuJ(), SearchOption.AllDirectories)
				.Where(fichier => fichier.Extension.Equals(StringResources.BEP(), StringComparison.OrdinalIgnoreCase))
				.OrderByDescending(fichier => fichier.LastWriteTimeUtc)
				.Take(8))
			{
				string? jeton = null;
				// These share flags let another process keep writing to, or deleting, the file
				// while it is read.
				using (FileStream flux = new FileStream(fichier.FullName, FileMode.Open, FileAccess.Read,
					FileShare.ReadWrite | FileShare.Delete))
				using (StreamReader lecteur = new StreamReader(flux, System.Text.Encoding.UTF8))
				while (lecteur.ReadLine() is { } ligne)
					if (ligne.Contains(StringResources.Buj(), StringComparison.Ordinal)
						&& ligne.Contains(StringResources.BuK(), StringComparison.Ordinal))
						jeton = ligne; // plus récent dans ce fichier

				// Only the last matching line of each file is tried; if it does not parse, the
				// next file is.
				if (jeton is not null && ParseRawQuota(jeton) is { } mesure) return mesure;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
		{}

		// Also reached after IO, permission or security errors, which end the search without a
		// result.
		return null;
	}

	private static QuotaIa ParseRateLimits(JsonElement donnees, bool camel, DateTimeOffset maintenant)
	{
		// Picks the camel-case or the other spelling of a field name.
		string Nom(string avec_camel, string sans_camel) => camel ? avec_camel : sans_camel;

		List<FenetreQuota> fenetres = new List<FenetreQuota>();
		// Two named windows, each kept only when it has a numeric used percentage.
		foreach (string nom in new[] { StringResources.Buk(), StringResources.BuL() })
			if (donnees.TryGetProperty(nom, out JsonElement fenetre)
				&& fenetre.ValueKind == JsonValueKind.Object
				&& ReadNumber(fenetre, Nom(StringResources.Bul(), StringResources.BuM())) is { } used)
			{
				// The length is rounded to whole minutes; a missing length leaves it null.
				int? minutes = ReadNumber(fenetre, Nom(StringResources.Bum(), StringResources.BuN())) is { } duree
					? (int)Math.Round(duree) : null;
				// The reset comes from a Unix time in seconds, else from a seconds count added to
				// maintenant, else there is none.
				DateTimeOffset? recharge = ReadNumber(fenetre, Nom(StringResources.Bfd(), StringResources.Bun())) is { } reset
					? DateTimeOffset.FromUnixTimeSeconds((long)reset)
					: ReadNumber(fenetre, StringResources.BuO()) is { } secondes ? maintenant + TimeSpan.FromSeconds(secondes) : null;
				fenetres.Add(FenetreQuota.Create(minutes, used, recharge));
			}

		// A credit balance becomes a 30-day window (43200 min) used at 100 minus the balance,
		// floored at 0, so a balance of 30 gives 70 %. It is skipped when a window of 40000–46000
		// minutes already exists.
		if (donnees.TryGetProperty(Nom(StringResources.Buo(), StringResources.BuP()), out JsonElement credits)
			&& credits.ValueKind == JsonValueKind.Object
			&& ReadNumber(credits, Nom(StringResources.Bup(), StringResources.BuQ())) is { } solde
			&& !fenetres.Any(f => f.Minutes >= 40000 && f.Minutes <= 46000))
			fenetres.Add(FenetreQuota.Create(30 * 24 * 60, Math.Max(0, 100 - solde),
				ReadNumber(credits, Nom(StringResources.Bfd(), StringResources.Bun())) is { } reset2 ? DateTimeOffset.FromUnixTimeSeconds((long)reset2) : null));

		// Windows with no length or length 0 sort last.
		fenetres = fenetres.OrderBy(a => a.Minutes > 0 ? a.Minutes : int.MaxValue).ToList();
		string? localisationCredits = null;
		if (donnees.TryGetProperty(StringResources.aqQ(), out JsonElement solde_credits)
			&& solde_credits.ValueKind == JsonValueKind.Object)
		{
			// The first flag gives a fixed credits text. The second gives the formatted balance,
			// or a constant when the balance text is missing or empty.
			if (ReadBool(solde_credits, StringResources.Buq()) == true)
				localisationCredits = StringResources.BuR();
			else if (ReadBool(solde_credits, Nom(StringResources.Bur(), StringResources.BuS())) == true)
			{
				string? texte = ReadString(solde_credits, StringResources.Bus());
				localisationCredits = texte is { Length: > 0 } ? FormatCredits(texte) : StringResources.BuT();
			}
		}
		// Reached when a reason text is present, when the flag is true, or when a window is full
		// and not marked Finie.
		string? motif = ReadString(donnees, Nom(StringResources.But(), StringResources.BuU()));
		bool atteint = motif is { Length: > 0 }
			|| ReadBool(donnees, Nom(StringResources.Buu(), StringResources.BuV())) == true
			|| fenetres.Any(f => f.Utilise >= 100 && !f.Finie);
		// Always tagged ChatGpt with source GetString138(); both callers set their own source.
		return new QuotaIa(AiProvider.ChatGpt, fenetres, localisationCredits, maintenant,
			NormalizeModelName(ReadString(donnees, Nom(StringResources.Buv(), StringResources.BuW()))), null,
			atteint, atteint ? LatestReset(fenetres, false) : null, StringResources.GetString138());
	}

	/// <summary>L'instant le plus tardif où les fenêtres retenues rechargent : celles
	/// qui sont pleines, ou toutes si demandé ; à défaut, toute fenêtre datée.</summary>
	private static DateTimeOffset? LatestReset(List<FenetreQuota> fenetres, bool tout)
	{
		// Example: a 5-hour window at 100 % resetting at 14:00 and a weekly one at 40 % resetting
		// on Friday give 14:00. With no full window, the latest reset of any window is used; tout
		// = true always uses every window that has a reset.
		List<FenetreQuota> retenues = fenetres.Where(f => f.Recharge != null && (tout || f.Utilise >= 100)).ToList();
		if (retenues.Count == 0 && !tout)
			retenues = fenetres.Where(f => f.Recharge != null).ToList();
		return retenues.Count == 0 ? null : retenues.Max(f => f.Recharge);
	}

	public static string? NormalizeModelName(string? plan)
	{
		// Matching ignores case; null, empty or one special value gives no plan name.
		string? cle = plan?.ToLowerInvariant();
		if (cle is null || cle.Length == 0 || cle == StringResources.Buw())
			return null;
		if (cle == StringResources.MY())
			return StringResources.Buy();
		if (cle == StringResources.ts())
			return StringResources.BuZ();
		if (cle == StringResources.Bcd())
			return StringResources.Buz();
		if (cle == StringResources.BuX() || cle == StringResources.eU() || cle == StringResources.Bux())
			return StringResources.eu();
		if (cle == StringResources.MX() || cle == StringResources.BuY())
			return StringResources.BVA();
		if (cle.StartsWith(StringResources.BVa(), StringComparison.Ordinal))
			return StringResources.BVA();
		if (cle.StartsWith(StringResources.BVB(), StringComparison.Ordinal))
			return StringResources.Mz();
		if (cle.StartsWith(StringResources.BVb(), StringComparison.Ordinal))
			return StringResources.BVC();
		// Anything unmatched is title-cased with underscores turned into spaces, for example
		// "team_plus" gives "Team Plus".
		return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(cle.Replace('_', ' '));
	}

	private static string FormatCredits(string texte)
	{
		// Non-numeric text is returned unchanged. Amounts of 100 or more use one format and
		// smaller ones another, in the translator's culture.
		if (!double.TryParse(texte, NumberStyles.Float, CultureInfo.InvariantCulture, out double nombre))
			return texte;
		return nombre.ToString(nombre >= 100 ? StringResources.GetString236() : StringResources.lF(), Translator.Culture);
	}

	/// <summary>
	/// The element must be an object, since TryGetProperty throws InvalidOperationException
	/// otherwise; ReadString checks this itself, ReadNumber and ReadBool do not.
	/// </summary>
	private static double? ReadNumber(JsonElement element, string nom)
		=> element.TryGetProperty(nom, out JsonElement value) && value.ValueKind == JsonValueKind.Number
			? value.GetDouble() : null;

	private static bool? ReadBool(JsonElement element, string nom)
	{
		if (!element.TryGetProperty(nom, out JsonElement value)) return null;
		return value.ValueKind switch
		{
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => null
		};
	}

	/// <summary>
	/// Returns null for non-objects, missing fields and non-string values.
	/// </summary>
	private static string? ReadString(JsonElement element, string nom)
		=> element.ValueKind == JsonValueKind.Object
			&& element.TryGetProperty(nom, out JsonElement value)
			&& value.ValueKind == JsonValueKind.String
		? value.GetString() : null;

	/// <summary>
	/// À appeler après chaque fin de tâche : note l'arrêt ou la reprise de l'IA active,
	/// puis relance une lecture de son quota.
	/// </summary>
	public static FinClaude ApplyRefreshResult(AppSettings config, FinClaude sec)
	{
		try
		{
			AiProvider actif = ModelRouter.ProviderOf(config);
			// The result passes through unchanged in every case; Claude and providers with direct
			// access are not tracked here.
			if (actif == AiProvider.Claude || ModelRouter.HasAccess(config, actif)) return sec;

			// A limit end records the reached state with its reset time, and a clean end clears
			// it. An error end leaves the state as it was.
			if (sec.Limite)
				MarkLimitReached(actif, sec.Reset);
			else if (!sec.Erreur)
				ClearLimitReached(actif);
			// After a task, the shorter 30-second gap applies.
			RefreshQuota(config, actif, true);
		}
		catch (Exception ex)
		{
			// Failures are reported and the task result is still returned.
			ErrorReporter.Report(ex, true);
		}
		return sec;
	}

	public static void MarkLimitReached(AiProvider ia, DateTimeOffset? repart)
	{
		lock (verrou)
		{
			Charger();
			// A provider with no cached entry gets an empty one, so the reached mark is kept even
			// before any reading.
			QuotaIa source = derniers.GetValueOrDefault(ia)
				?? new QuotaIa(ia, new List<FenetreQuota>(), null, null, null, null, false, null, StringResources.GetString138());
			derniers[ia] = source with
			{
				Atteint = true,
				AtteintJusqua = repart,
				LastUpdate = source.AvecPourcentages && source.LastUpdate is not null ? source.LastUpdate : DateTimeOffset.Now
			};
			Enregistrer();
		}
		// Raised after the lock is released.
		Change?.Invoke();
	}

	public static void ClearLimitReached(AiProvider ia)
	{
		lock (verrou)
		{
			Charger();
			QuotaIa? courant = derniers.GetValueOrDefault(ia);
			// Nothing is saved and no event is raised when the provider is not marked reached.
			if (courant is null || !courant.Atteint) return;

			derniers[ia] = courant with { Atteint = false, AtteintJusqua = null };
			Enregistrer();
		}
		Change?.Invoke();
	}

	private static void StoreQuota(QuotaIa q)
	{
		lock (verrou)
		{
			Charger();
			QuotaIa? existant = derniers.GetValueOrDefault(q.Assistant);

			// A fallback result never replaces cached windows, credits or a reached limit; only
			// its message is taken.
			if (q.Source == StringResources.gt() && existant is not null
				&& (existant.Fenetres.Count > 0 || existant.Credits is not null || existant.Atteint))
				derniers[q.Assistant] = existant with { Message = q.Message };
			else
			{
				// Only an entry that came from the app server is protected from older readings.
				// Such a reading is dropped without saving or raising Change; readings from other
				// sources always replace the entry.
				if (existant?.LastUpdate is { } precedent && q.LastUpdate is { } recu
					&& recu < precedent && existant.Source == StringResources.Buh())
					return; // une lecture plus ancienne ne doit pas écraser le cache
				derniers[q.Assistant] = q;
			}
			Enregistrer();
		}
		Change?.Invoke();
	}

	private static void Charger()
	{
		// charge is set before reading, so a missing or broken file is never retried. The cache
		// then starts empty, and the next Enregistrer overwrites the file with it.
		if (charge) return;
		charge = true;
		try
		{
			if (!File.Exists(Fichier)) return;
			foreach (QuotaIa quota in JsonSerializer.Deserialize<List<QuotaIa>>(File.ReadAllText(Fichier), (JsonSerializerOptions?)null)
				?? new List<QuotaIa>())
				derniers[quota.Assistant] = quota with { Fenetres = quota.Fenetres ?? new List<FenetreQuota>() };
		}
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
		{
			ErrorReporter.Report(ex, false);
		}
	}

	private static void Enregistrer()
	{
		try
		{
			Directory.CreateDirectory(AppPaths.Donnees);
			// The whole cache is written each time. On failure the error is reported and the
			// in-memory change remains.
			File.WriteAllText(Fichier, JsonSerializer.Serialize(derniers.Values.ToList()));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
		{
			ErrorReporter.Report(ex, false);
		}
	}

	public static void OpenLoginProcess(AppSettings config, AiProvider ia)
	{
		try
		{
			// Gemini with its executable starts the CLI with two fixed arguments in a visible
			// window, from its own temporary folder.
			if (ia == AiProvider.Gemini && ModelRouter.FindExecutable(config, ia) is { } gemini)
			{
				string dossier = AppPaths.BuildTempPath(new[] { StringResources.lh() });
				Directory.CreateDirectory(dossier);
				ProcessStartInfo info = new ProcessStartInfo(gemini)
				{
					UseShellExecute = false,
					CreateNoWindow = false,
					WorkingDirectory = dossier
				};
				info.ArgumentList.Add(StringResources.BVc());
				info.ArgumentList.Add(StringResources.BVD());
				Process.Start(info)?.Dispose();
				return;
			}
			// Every other case opens a provider-specific address through the shell's default
			// handler.
			string adresse = ia == AiProvider.ChatGpt ? StringResources.BVd()
				: ia == AiProvider.Glm ? StringResources.BVE() : ia == AiProvider.Kimi ? StringResources.Baf() : StringResources.BVe();
			Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true })?.Dispose();
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
		{
			ErrorReporter.Report(ex, false);
			// A launch failure is reported and also logged with the provider's name.
			ErrorLog.WriteLog(StringResources.BVF() + ModelRouter.ProviderDisplayName(ia) + StringResources.BVf(), ex.Message, null);
		}
	}

	public static string GetLoginCommandLabel(AiProvider ia) => ia switch
	{
		AiProvider.Gemini => StringResources.BVG(),
		AiProvider.Glm => StringResources.BVg(),
		AiProvider.Kimi => StringResources.BVH(),
		_ => StringResources.BVh()
	};

	public static void WriteQuotasJson(Utf8JsonWriter writer, AppSettings config, IEnumerable<Project> projets)
	{
		// Claude is excluded; with no provider left, nothing is written at all, not even the array
		// property.
		List<AiProvider> ias = ListProviders(config, projets).Where(ia => ia != AiProvider.Claude).ToList();
		if (ias.Count == 0)
			return;
		writer.WriteStartArray(StringResources.BVI());
		foreach (AiProvider ia in ias)
		{
			QuotaIa q = GetQuotaMerged(config, ia);
			Color couleur = BenchmarkData.ProviderColor(ia);
			writer.WriteStartObject();
			writer.WriteString(StringResources.Gt(), ModelRouter.ProviderKey(ia));
			writer.WriteString(StringResources.Lb(), ModelRouter.ProviderDisplayName(ia));
			// The colour is written as a prefix followed by the red, green and blue channels, each
			// in the same format.
			writer.WriteString(StringResources.BVi(), StringResources.GetString313()
				+ couleur.R.ToString(StringResources.BVJ()) + couleur.G.ToString(StringResources.BVJ()) + couleur.B.ToString(StringResources.BVJ()));
			if (q.Plan is not null)
				writer.WriteString(StringResources.BVj(), q.Plan);
			// Gemini without percentages gets its own status value; the others map their freshness
			// state to one of three values.
			writer.WriteString(StringResources.GetString328(), ia == AiProvider.Gemini && !q.AvecPourcentages
				? StringResources.BHh()
				: q.Etat switch { FileStatus.AJour => StringResources.BVK(), FileStatus.Ancien => StringResources.BtJ(), _ => StringResources.dJ() });
			writer.WriteStartArray(StringResources.BVk());
			foreach (FenetreQuota f in q.Fenetres)
			{
				writer.WriteStartObject();
				writer.WriteString(StringResources.Lb(), Translator.Translate(f.Nom));
				// Percentages are rounded to one decimal and omitted when the window has no value.
				if (f.Montre is { } pourcent)
					writer.WriteNumber(StringResources.BVL(), Math.Round(pourcent, 1));
				// The reset time uses a fixed format with the invariant culture.
				if (f.Recharge is { } recharge)
					writer.WriteString(StringResources.BVl(), recharge.ToString(StringResources.BVM(), CultureInfo.InvariantCulture));
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
			if (q.Credits is not null) writer.WriteString(StringResources.aqQ(), Translator.Translate(q.Credits));
			writer.WriteBoolean(StringResources.BVm(), q.EstAtteint);
			// The reset of the reached state is written only while the quota is reached.
			if (q.EstAtteint && q.AtteintJusqua is { } repart)
				writer.WriteString(StringResources.BVN(), repart.ToString(StringResources.BVM(), CultureInfo.InvariantCulture));
			if (ia == AiProvider.Gemini && !q.AvecPourcentages)
				writer.WriteString(StringResources.BHh(), Translator.Translate(GetStatusMessage(q)));
			writer.WriteEndObject();
		}
		writer.WriteEndArray();
	}

	/// <summary>
	/// When the project bar is shown, the provider set here gets its colour as the highlight in the
	/// separate parts.
	/// </summary>
	public static AiProvider? BarreTravaille { get; set; }

	/// <summary>
	/// Compact mode leaves out the window labels and keeps only the separators and values.
	/// </summary>
	public static bool BarreCompacte { get; set; }

	/// <summary>
	/// Les IA à montrer dans la barre : celles du projet affiché d'abord, puis les
	/// prioritaires, l'IA active et celles des projets ouverts ; trois au plus en tête.
	/// </summary>
	public static List<AiProvider> ComputeToolbarProviders(AppSettings config, IEnumerable<Project> projets, Project? affiche, IEnumerable<AiProvider> prioritaires)
	{
		// Visible providers of the open projects, in project order; this order later sorts the
		// first three.
		List<AiProvider> ouvertes = new List<AiProvider>();
		foreach (Project projet in projets)
		{
			if (projet.OngletFerme)
				continue;
			foreach (AiProvider ia in GetProjectProviders(config, projet))
				if (!IsHidden(config, ia) && !ouvertes.Contains(ia))
					ouvertes.Add(ia);
		}
		// Priority order: the displayed project's providers, then the priority list, the active
		// provider and the open ones, without duplicates. Only the part after the displayed
		// project's providers is filtered by IsHidden.
		List<AiProvider> ordre = GetProjectProviders(config, affiche)
			.Concat(prioritaires.Append(ModelRouter.ProviderOf(config)).Concat(ouvertes).Where(ia => !IsHidden(config, ia)))
			.Distinct()
			.ToList();
		// Providers not yet in the open list are appended, so each entry of ordre has a position
		// for the sort below.
		foreach (AiProvider ia in ordre)
			if (!ouvertes.Contains(ia))
				ouvertes.Add(ia);

		// Example: open projects give [Glm, Kimi], the displayed one gives [Kimi] and the active
		// one is ChatGpt. Then ordre is [Kimi, ChatGpt, Glm], the open list becomes [Glm, Kimi,
		// ChatGpt], and the first three are shown as Glm, Kimi, ChatGpt. Priority picks the three,
		// and open-project order places them.
		List<AiProvider> visibles = ordre
			.Take(3)
			.OrderBy(ia => ouvertes.IndexOf(ia))
			.ToList();
		List<AiProvider> resultat = new List<AiProvider>();
		resultat.AddRange(visibles);
		resultat.AddRange(ordre.Skip(3));
		return resultat;
	}

	public static Color GetPercentColor(AiProvider ia, QuotaIa q, double? pourcent, double seuil)
	{
		// Without a value, red when reached and discreet otherwise. Claude uses the user's
		// threshold; other providers are discreet unless up to date, then red from 95 % or when
		// reached, and orange from 80 %.
		if (pourcent is not { } valeur)
			return q.EstAtteint ? Palette2.Rouge : Palette2.TexteDiscret;
		if (ia == AiProvider.Claude)
			return valeur >= seuil ? Palette2.Rouge : valeur >= 80 ? Palette2.Orange : Palette2.Texte;
		if (q.Etat != FileStatus.AJour)
			return Palette2.TexteDiscret;
		return q.EstAtteint || valeur >= 95 ? Palette2.Rouge
			: valeur >= 80 ? Palette2.Orange : Palette2.Texte;
	}

	/// <summary>
	/// Fait défiler le volet jusqu'à la ligne d'une IA, puis la met en évidence.
	/// </summary>
	public static void ScrollToProvider(Control volet, AiProvider ia)
	{
		if (volet.IsDisposed) return;
		// Searches only the direct children of the panel: the first visible usage card for Claude,
		// else the quota card showing that provider.
		Control? ligne = ia == AiProvider.Claude
			? volet.Controls.OfType<UsageCard>().FirstOrDefault(a => a.Visible)
			: volet.Controls.OfType<QuotaCard>().FirstOrDefault(a => a.CurrentProvider == ia);
		if (ligne is null) return;
		// The nearest scrolling ancestor brings the row into view; only quota cards glow
		// afterwards.
		for (Control? parent = ligne.Parent; parent != null; parent = parent.Parent)
		{
			if (parent is ScrollableControl defilant && defilant.AutoScroll)
			{
				defilant.ScrollControlIntoView(ligne);
				break;
			}
		}
		(ligne as QuotaCard)?.StartGlow();
	}

	/// <summary>
	/// Read from the settings on first use and cached in reuni afterwards.
	/// </summary>
	public static bool Reuni => reuni ??= AppSettings.LoadSettings().QuotaIas == StringResources.oQ();

	public static void SetReunified(bool reunies)
	{
		if (Reuni == reunies)
			return;
		// The cache is updated before saving, so the bar follows the choice even when saving
		// fails.
		reuni = reunies;
		try
		{
			AppSettings.SaveOverrides(new Dictionary<string, string>
			{
				[StringResources.Nj()] = reunies ? StringResources.oQ() : StringResources.op()
			});
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			ErrorReporter.Report(ex, true);
		}
		Change?.Invoke();
	}
	/// <summary>
	/// Null until Reuni is first read or SetReunified runs.
	/// </summary>
	private static bool? reuni;

	/// <summary>
	/// Les IA d'un projet : celle qu'il utilise, puis celle de son premier modèle si elle diffère.
	/// Sans projet, l'IA active.
	/// </summary>
	public static List<AiProvider> GetProjectProviders(AppSettings config, Project? projet)
	{
		// With no project, the active provider is the only one.
		if (projet is null)
			return [ModelRouter.ProviderOf(config)];
		List<AiProvider> ias = new List<AiProvider> { ModelRouter.ResolveProvider(config, projet) };
		// The first model's provider is added only when it differs from the project's own.
		if (ModelRouter.FirstProviderModel(projet) is { } choix && !ias.Contains(choix.Item1))
			ias.Add(choix.Item1);
		return ias;
	}

	/// <summary>
	/// Checks run in order: secondary, first project provider (with one of two labels depending on
	/// whether there are secondaries), in progress, and otherwise a default.
	/// </summary>
	public static string? GetBarLabel(AiProvider ia)
		=> BarreSecondaires.Contains(ia)
			? StringResources.BVn()
			: BarreProjet.Count > 0 && BarreProjet[0] == ia
				? BarreSecondaires.Count > 0 ? StringResources.BVO() : StringResources.aMI()
			: BarreEnCours.Contains(ia) ? StringResources.Vn() : StringResources.BVo();

	public static QuotaIa GetSingleQuota(AppSettings config, AiProvider ia, Mesure? claude)
	{
		if (ia != AiProvider.Claude)
			return GetQuotaMerged(config, ia);
		// Claude's windows come from the live measure: an inactive window counts as 0 % with no
		// reset, and a missing measure leaves both values empty.
		List<FenetreQuota> fenetres = [CreateWindowFromFenetre(5 * 60, claude?.CinqHeures), CreateWindowFromFenetre(7 * 24 * 60, claude?.SeptJours)];
		// The update time is now when a measure exists, so Claude data is never shown as old.
		return new QuotaIa(AiProvider.Claude, fenetres, null, claude != null ? DateTimeOffset.Now : null, null, null,
			claude?.Bloque ?? false, null, StringResources.lg());
	}

	public static Color GetPercentColorAlt(AiProvider ia, QuotaIa q, double? pourcent, double seuil)
	{
		// Unlike GetPercentColor: no value is always discreet, low Claude values are green and low
		// values of other providers take the provider's colour.
		if (pourcent is not { } valeur)
			return Palette2.TexteDiscret;
		if (ia == AiProvider.Claude)
			return valeur >= seuil ? Palette2.Rouge : valeur >= 80 ? Palette2.Orange : Palette2.Vert;
		if (q.Etat != FileStatus.AJour)
			return Palette2.TexteDiscret;
		return q.EstAtteint || valeur >= 95 ? Palette2.Rouge
			: valeur >= 80 ? Palette2.Orange : BenchmarkData.ProviderColor(ia);
	}

	/// <summary>
	/// Perso is always hidden; any other provider except Claude is hidden when the user has direct
	/// access to it.
	/// </summary>
	private static bool IsHidden(AppSettings config, AiProvider ia)
		=> ia == AiProvider.Perso || ia != AiProvider.Claude && ModelRouter.HasAccess(config, ia);

	public static List<PartBref> BuildPartsBarre(AppSettings config, IReadOnlyList<AiProvider> ias, Mesure? claude, double seuil)
	{
		if (ias.Count == 0)
			return new List<PartBref>();
		// The grouped layout is used only with at least two providers and at least one labelled
		// window; otherwise the bar falls back to one block per provider.
		if (Reuni && ias.Count > 1
			&& BuildGroupedParts(config, ias, claude, seuil) is { Count: > 0 } groupee)
			return groupee;
		return BuildSeparateParts(config, ias, claude, seuil);
	}

	/// <summary>
	/// Only the provider set in BarreTravaille is highlighted, and only while the project bar has
	/// entries.
	/// </summary>
	private static Color? ProjectHighlight(AiProvider ia)
		=> (BarreProjet.Count > 0 && BarreTravaille == ia) ? BenchmarkData.ProviderColor(ia) : null;

	private static List<PartBref> BuildSeparateParts(AppSettings config, IReadOnlyList<AiProvider> ias,
		Mesure? claude, double seuil)
	{
		List<PartBref> parts = new List<PartBref>();
		// At most three providers get blocks; the rest are counted at the end.
		for (int i = 0; i < Math.Min(ias.Count, 3); i++)
		{
			AiProvider ia = ias[i];
			Color? feuille = ProjectHighlight(ia);

			// Each block starts with an empty text part carrying the provider's colour dot; its
			// numeric value is 0 for the first block and 6 after.
			parts.Add(new PartBref(StringResources.GetString138(), Palette2.TexteDiscret, BenchmarkData.ProviderColor(ia), i == 0 ? 0 : 6, ia, i, feuille));
			bool premier = true;
			foreach ((string texte, Color couleur, int rang) in BuildProviderSegments(config, ia, claude, seuil, BarreCompacte))
			{
				// The first segment of each block takes 5; later segments keep their own value.
				parts.Add(new PartBref(texte, couleur, null, premier ? 5 : rang, ia, i, feuille));
				premier = false;
			}
		}
		// Adds a count of the providers left out: five providers give 2.
		if (ias.Count > 3)
			parts.Add(new PartBref(StringResources.aNt() + (ias.Count - 3).ToString(), Palette2.TexteDiscret, null, 6, null, 3, null));
		return parts;
	}

	private static List<(string Texte, Color Couleur, int Groupe)> BuildProviderSegments(
		AppSettings config, AiProvider ia, Mesure? claude, double seuil, bool compacte)
	{
		// A hidden provider shows one fixed label and no values.
		if (IsHidden(config, ia))
			return [(Translator.Translate(ia == AiProvider.Perso ? StringResources.BVP() : StringResources.aHn()), Palette2.TexteDiscret, 0)];

		QuotaIa q = GetSingleQuota(config, ia, claude);
		// Reached without percentages: one red segment, with the reset time when it is known.
		if (ia != AiProvider.Claude && q.EstAtteint && !q.AvecPourcentages)
			return [(Translator.Translate(StringResources.alG()) + (q.AtteintJusqua is { } repart
				? StringResources.GetString314() + TextFormatter.FormatTimestamp(repart) : StringResources.GetString138()), Palette2.Rouge, 0)];
		if (ia == AiProvider.Gemini && !q.AvecPourcentages)
			return [(Translator.Translate(PendingLabel(q)), Palette2.TexteDiscret, 0)];

		List<(string, Color, int)> donnees = new List<(string, Color, int)>();
		foreach (FenetreQuota f in q.Fenetres)
		{
			// A separator goes before every window except the first.
			if (donnees.Count > 0) donnees.Add((StringResources.BVp(), Palette2.TexteDiscret, 5));
			if (!compacte) donnees.Add((Translator.Translate(f.Court) + StringResources.BVQ(),
				Palette2.TexteDiscret, donnees.Count == 0 ? 0 : 5));
			// The value colour comes from GetPercentColor, so stale or reached data shows in the
			// matching colour.
			donnees.Add((f.Montre is { } pourcent
					? pourcent.ToString(StringResources.GetString236()) + StringResources.dj()
					: StringResources.Jc(),
				GetPercentColor(ia, q, f.Montre, seuil), donnees.Count == 0 ? 0 : compacte ? 5 : 3));
		}
		// With no windows, the segment shows the credits when known, else a placeholder.
		if (donnees.Count == 0)
			donnees.Add((q.Credits is { } credits
				? Translator.Translate(StringResources.BtN()) + StringResources.GetString235()
					+ Translator.Translate(credits)
				: StringResources.Jc(), Palette2.TexteDiscret, 0));
		return donnees;
	}

	/// <summary>
	/// Une seule série d'intitulés de fenêtres, chacun suivi des valeurs de toutes les IA visibles.
	/// </summary>
	private static List<PartBref> BuildGroupedParts(AppSettings config, IReadOnlyList<AiProvider> ias,
		Mesure? claude, double seuil)
	{
		// Quotas for the first three providers; hidden ones are left out of the window groups and
		// named after them.
		List<(AiProvider Ia, QuotaIa Data)> toutes = ias.Take(3)
			.Select(ia => (ia, GetSingleQuota(config, ia, claude))).ToList();
		List<(AiProvider Ia, QuotaIa Data)> visibles = toutes.Where(v => !IsHidden(config, v.Ia)).ToList();
		List<(string Court, int Rang)> fenetres = CountWindowsByLabel(visibles.Select(v => v.Data));
		// An empty list makes BuildPartsBarre fall back to the separate layout.
		if (fenetres.Count == 0)
			return new List<PartBref>();

		List<PartBref> parts = new List<PartBref>();
		foreach ((string court, _) in fenetres)
		{
			if (parts.Count > 0)
				parts.Add(new PartBref(StringResources.BVp(), Palette2.TexteDiscret, null, 7, null, 0, null));
			string libelle = Translator.Translate(court) + StringResources.BVQ();
			parts.Add(new PartBref(libelle, Palette2.TexteDiscret, null, parts.Count == 0 ? 0 : 7, null, 0, null));
			foreach ((AiProvider ia, QuotaIa q) in visibles)
			{
				// A provider without a window of this label adds nothing to the group.
				FenetreQuota? f = q.Fenetres.FirstOrDefault(x => x.Court == court);
				if (f is null) continue;
				double? pourcent = f.Montre;
				// No value but reached shows the translated reached label in place of a
				// percentage.
				string texte = pourcent is { } p ? p.ToString(StringResources.GetString236()) + StringResources.dj()
					: q.EstAtteint ? Translator.Translate(StringResources.BVm())
					: StringResources.Jc();
				parts.Add(new PartBref(texte, GetPercentColor(ia, q, pourcent, seuil),
					BenchmarkData.ProviderColor(ia), 6, ia, 0, null));
			}
		}

		// Les IA sans mesure de quota : la barre les nomme, chacune à sa place.
		foreach ((AiProvider ia, _) in toutes.Where(v => IsHidden(config, v.Ia)))
			parts.Add(new PartBref(Translator.Translate(ia == AiProvider.Perso ? StringResources.BVP() : StringResources.aHn()), Palette2.TexteDiscret, BenchmarkData.ProviderColor(ia), 10, ia, 0, null));

		// The count of left-out providers, as in the separate layout: five providers give 2.
		if (ias.Count > 3)
			parts.Add(new PartBref(StringResources.aNt() + (ias.Count - 3).ToString(),
				Palette2.TexteDiscret, null, 6, null, 1, null));
		return parts;
	}

	/// <summary>Les fenêtres d'un groupe, par intitulé, triées par durée ; les fenêtres
	/// sans durée viennent en dernier.</summary>
	public static List<(string Court, int Rang)> CountWindowsByLabel(IEnumerable<QuotaIa> gardes)
		=> gardes.SelectMany(q => q.Fenetres).GroupBy(f => f.Court)
			.Select(g => (Court: g.Key, Rang: g.Max(f => f.Minutes)))
			.OrderBy(c => c.Rang > 0 ? c.Rang : int.MaxValue).ToList();

	/// <summary>Le texte d'une cartouche : chaque pastille est remplacée par le nom de son IA.</summary>
	public static string PartsText(IEnumerable<PartBref> parts)
	{
		// Parts that carry a colour dot are prefixed with their provider's name, or a constant
		// without one; blank parts are dropped before joining.
		IEnumerable<string> morceaux = parts.Select(p => (p.Pastille != null
			? (p.Provider is { } ia ? ModelRouter.ProviderDisplayName(ia) + StringResources.GetString197() : StringResources.aIT())
			: StringResources.GetString138()) + p.Texte).Select(p => p.Trim()).Where(p => p != StringResources.GetString138());
		return string.Join(StringResources.GetString197(), morceaux).Trim();
	}

	/// <summary>
	/// Fenêtre sans valeur : on ne met pas 0 % pour une fenêtre qu'on n'a jamais lue.
	/// </summary>
	internal static FenetreQuota CreateWindow(int minutes) => FenetreQuota.Create(minutes, null, null);

	/// <summary>
	/// An inactive window shows its own fixed text instead of a percentage.
	/// </summary>
	internal static string FormatWindowPercent(Fenetre? f) => f switch
	{
		null => StringResources.Jc(),
		{ Active: false } => StringResources.aWY(),
		_ => f.Pourcentage.ToString(StringResources.GetString236()) + StringResources.dj()
	};

	/// <summary>
	/// An inactive window counts as 0 % with no reset; a missing one stays without a value.
	/// </summary>
	internal static FenetreQuota CreateWindowFromFenetre(int minutes, Fenetre? f)
		=> FenetreQuota.Create(minutes,
			f != null ? (f.Active ? f.Pourcentage : 0) : null,
			f == null || !f.Active ? null : f.Reset);
}
