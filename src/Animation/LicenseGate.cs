/*
 * Decides at startup whether the program may run by checking a license key against one or more
 * configured web sites, and falls back on recently confirmed results when no site can be reached.
 * ValidateOrPrompt looks for a stored key in the settings, then in a shared JSON file, then in
 * config files from earlier launch folders. It sends that key through CheckKeyAsync, which tries
 * each site in turn through CheckSiteAsync, and SaveValidatedKey records any accepted result. The
 * volatile field repondu remembers the last site that answered, so later checks and browser opens
 * try it first. When no site is configured, the gate lets the program through.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Microsoft.Win32;
using Resources;

namespace Animation;

/// <summary>
/// La licence logicielle pour se servir du poste : la clé est vérifiée auprès du site au démarrage.
/// </summary>
internal static class LicenseGate
{
	/// <summary>
	/// Computed once when the type initializes; it is null when the registry value cannot be read,
	/// and the request body then carries a null fingerprint.
	/// </summary>
	private static readonly string? EmpreintePC = ComputeMachineFingerprint();
	/// <summary>
	/// A key verified less than seven days ago is still honoured while the site is unreachable or
	/// rate-limiting.
	/// </summary>
	private static readonly TimeSpan HorsLigne = TimeSpan.FromDays(7);
	/// <summary>
	/// During that offline grace, a recorded expiry may be passed by up to three days.
	/// </summary>
	private static readonly TimeSpan ApresLaFin = TimeSpan.FromDays(3);
	/// <summary>
	/// NeedsRevalidation skips a fresh check while the last one is younger than this.
	/// </summary>
	private static readonly TimeSpan ChaqueJour = TimeSpan.FromHours(24);

	/// <summary>
	/// Web defaults read property names case-insensitively and write them in camelCase, both for
	/// the site's replies and for the shared file.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	/// <summary>
	/// Les adresses du site consulté pour les licences. Une variable d'environnement prime tant qu'elle est posée et non vide.
	/// </summary>
	private static readonly string[] Sites = Environment.GetEnvironmentVariable(StringResources.GetString160()) is { Length: > 0 } env
		? env.Equals(StringResources.GetString139(), StringComparison.OrdinalIgnoreCase) ? [] : [env.TrimEnd('/')]
		: [..typeof(LicenseGate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
			.Where(a => a.Key == StringResources.GetString8454() || a.Key == StringResources.GetString8455())
			.OrderBy(a => a.Key.Length)
			.Select(a => a.Value?.TrimEnd('/') ?? StringResources.GetString138())
			.Distinct()
			.Where(s => s.Length > 0)];

	/// <summary>
	/// L'adresse du site consulté pour une licence : celle qui a déjà répondu, sinon la première.
	/// </summary>
	public static string? Site => repondu ?? Sites.FirstOrDefault();

	/// <summary>
	/// Written by CheckKeyAsync continuations and read from OpenInBrowser's background task and
	/// through Site, possibly on different threads.
	/// </summary>
	private static volatile string? repondu;

	private static string? ComputeMachineFingerprint()
	{
		try
		{
			// Opens the 64-bit registry view explicitly, so a 32-bit process reads the same value
			// as a 64-bit one.
			using var cle = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(StringResources.GetString135());
			// A missing key, a non-string value or a zero-length value yields null instead of a
			// hash.
			if (cle?.GetValue(StringResources.GetString136()) is not string valeur || valeur.Length == 0)
				return null;

			// The value is trimmed and lowercased, then hashed with a fixed prefix; SHA-256 gives
			// 32 bytes, which become 64 lowercase hex characters.
			return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(StringResources.GetString137() + valeur.Trim().ToLowerInvariant())));
		}
		catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
		{
			// Access failures are reported and return null, so the static initializer does not
			// throw.
			ErrorReporter.Report(ex, false);
			return null;
		}
	}

	/// <summary>
	/// Opens the given path on a license site in the default browser, on a background task so the
	/// caller never waits for the probes.
	/// </summary>
	public static void OpenInBrowser(string chemin)
	{
		if (Sites.Length == 0)
			return;

		Task.Run(async () =>
		{
			var site = repondu;
			// Probes each site except the last with a four-second timeout and stops at the first
			// success. The last site serves as the unprobed fallback, so with one site no request
			// is made. The loop is skipped entirely once repondu is set.
			for (var i = 0; site is null && i < Sites.Length - 1; i++)
			{
				try
				{
					using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
					using var sonde = await UpdateService.Http.GetAsync(Sites[i] + StringResources.GetString11492(), cts.Token);
					if (sonde.IsSuccessStatusCode) { site = Sites[i]; break; }
				}
				catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { }
			}
			// UseShellExecute hands the URL to the shell, which opens it in the registered
			// browser.
			Process.Start(new ProcessStartInfo((site ?? Sites[^1]) + chemin) { UseShellExecute = true });
		});
	}

	/// <summary>
	/// Uppercases the input and keeps only ASCII letters and digits, so "ab12-cd 34" becomes
	/// "AB12CD34".
	/// </summary>
	public static string NormalizeKey(string saisie) => new(saisie.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

	/// <summary>
	/// Only the length after normalizing is checked, so separators and case in the input do not
	/// matter.
	/// </summary>
	public static bool IsValidKeyFormat(string saisie) => NormalizeKey(saisie).Length == 20;

	/// <summary>
	/// Joins groups of five with hyphens; 20 characters give four groups such as
	/// "ABCDE-FGHIJ-KLMNO-PQRST", and shorter input leaves a short last group.
	/// </summary>
	public static string FormatKeyForDisplay(string saisie) => string.Join('-', NormalizeKey(saisie).Chunk(5).Select(morceau => new string(morceau)));

	/// <returns>Ce qu’il en ressort.</returns>
	public static async Task<Resultat> CheckKeyAsync(string cle)
	{
		// With no configured site, the key is accepted without any request.
		if (Sites.Length == 0)
			return new Resultat(ResponseCode.Acceptee);

		Resultat echec = new(ResponseCode.Injoignable);
		// The site that answered last is tried first; OrderBy is stable, so the other sites keep
		// their configured order.
		foreach (var site in Sites.OrderBy(s => s == repondu ? 0 : 1))
		{
			var ronde = await CheckSiteAsync(site, cle);
			// Any definite answer, including a refusal or TropDeDemandes, ends the loop and pins
			// that site; only Injoignable moves on to the next site.
			if (ronde.Reponse != ResponseCode.Injoignable) { repondu = site; return ronde; }
		}
		return echec;
	}

	/// <summary>
	/// Demande au site ce qu'il en est de cette clé. <see cref="ResponseCode.Injoignable"/> au moindre défaut de joindre le site.
	/// </summary>
	private static async Task<Resultat> CheckSiteAsync(string site, string cle)
	{
		try
		{
			// One ten-second budget covers the send and the reading of the body.
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

			// The key travels in hyphenated display form, together with the machine fingerprint.
			using var demande = new HttpRequestMessage(HttpMethod.Post, site + StringResources.GetString8456())
			{
				Content = JsonContent.Create(new { Cle = FormatKeyForDisplay(cle), Empreinte = EmpreintePC }),
			};
			demande.Headers.Accept.ParseAdd(StringResources.GetString2756());

			using var reponse = await UpdateService.Http.SendAsync(demande, cts.Token);

			// HTTP 429 gets its own code, so CheckKeyAsync stops instead of trying other sites.
			if (reponse.StatusCode == (HttpStatusCode)429)
				return new Resultat(ResponseCode.TropDeDemandes);

			// Any other failing status counts as unreachable, which lets CheckKeyAsync try the
			// next site.
			if (!reponse.IsSuccessStatusCode)
				return new Resultat(ResponseCode.Injoignable);

			var corps = await reponse.Content.ReadFromJsonAsync<ReponseSite>(Json, cts.Token);

			// A null body or an unrecognised refusal reason counts as unreachable; an accepted
			// reply carries its email, status and expiry into the result.
			return corps is null ? new Resultat(ResponseCode.Injoignable)
				: corps.Valide is false ? corps.Raison switch
				{
					var raison when raison == StringResources.GetString8457() => new Resultat(ResponseCode.CleInconnue),
					var raison when raison == StringResources.GetString8458() => new Resultat(ResponseCode.AbonnementInactif, Email: corps.Email),
					var raison when raison == StringResources.GetString8459() => new Resultat(ResponseCode.EssaiDejaUtilise, Email: corps.Email),
					_ => new Resultat(ResponseCode.Injoignable),
				}
				: new Resultat(
					ResponseCode.Acceptee,
					corps.Email, corps.Statut, corps.ExpireLe);
		}
		catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or NotSupportedException)
		{
			ErrorReporter.Report(ex, false);
			return new Resultat(ResponseCode.Injoignable);
		}
	}

	/// <summary>Se souvient pour les usages à venir.</summary>
	public static void SaveValidatedKey(string cle, Resultat resultat) => SaveKey(new CleGardee(
		Cle: FormatKeyForDisplay(cle),
		Le: DateTimeOffset.Now,
		Fin: resultat.ExpireLe,
		Email: resultat.Email ?? StringResources.GetString138(),
		Statut: resultat.Statut ?? StringResources.GetString139()));

	private static string FichierCommun => Path.Combine(AppPaths.Commun, StringResources.GetString140());

	/// <summary>
	/// Writes the key to the application settings first, then to the shared JSON file; a failure on
	/// the file is only reported, since the settings are already saved.
	/// </summary>
	private static void SaveKey(CleGardee cle)
	{
		// Dates use the GetString143 format with the invariant culture, so ParseStoredDate can
		// read them back under any locale.
		var enregistrement = new Dictionary<string, string>
		{
			[StringResources.GetString141()] = cle.Cle,
			[StringResources.GetString142()] = cle.Le?.ToString(StringResources.GetString143(), CultureInfo.InvariantCulture) ?? StringResources.GetString138(),
			[StringResources.GetString144()] = cle.Fin?.ToString(StringResources.GetString143(), CultureInfo.InvariantCulture) ?? StringResources.GetString138(),
			[StringResources.GetString145()] = cle.Email,
			[StringResources.GetString146()] = cle.Statut ?? StringResources.GetString139(),
		};

		AppSettings.SaveOverrides(enregistrement);

		try
		{
			Directory.CreateDirectory(AppPaths.Commun);
			FileWriter.WriteAtomic(FichierCommun, JsonSerializer.Serialize(cle, Json));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			ErrorReporter.Report(ex, false);
		}
	}

	/// <summary>Ce qu'un poste a déjà appris, depuis cette version du logiciel comme depuis une plus ancienne.</summary>
	public static CleGardee? LoadStoredKey(AppSettings p)
	{
		// A key already in the settings wins; this path does not carry the stored Statut into the
		// record.
		if (p.LicenceCle != StringResources.GetString138())
			return new CleGardee(p.LicenceCle, p.LicenceLe, p.LicenceFin, p.LicenceEmail);

		try
		{
			// The property pattern rejects a file whose key is null or has zero length.
			if (File.Exists(FichierCommun)
				&& JsonSerializer.Deserialize<CleGardee>(File.ReadAllText(FichierCommun), Json) is { Cle.Length: > 0 } dejaVu)
				return dejaVu;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			ErrorReporter.Report(ex, false);
		}

		// As a last resort, scans config files in earlier launches' data folders plus the shared
		// folder. It keeps only absolute paths, compares them case-insensitively after trimming
		// trailing separators, and returns the most recently verified key; keys without a date
		// sort last.
		return BackupRecovery.LaunchHistory.LoadLaunches()
			.Select(lancement => lancement.Donnees)
			.Append(AppPaths.Commun)
			.Where(IsPathFullyQualified)
			.Select(dossier => dossier.TrimEnd(Path.DirectorySeparatorChar))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Select(dossier => ReadKeyFromConfig(Path.Combine(dossier, StringResources.GetString2435())))
			.OfType<CleGardee>()
			.OrderByDescending(c => c.Le ?? DateTimeOffset.MinValue)
			.FirstOrDefault();
	}

	/// <summary>Un chemin complet : lecteur et séparateur, partage réseau, ou racine absolue.</summary>
	private static bool IsPathFullyQualified(string chemin)
		=> chemin.Length >= 3 && char.IsAsciiLetter(chemin[0]) && chemin[1] == ':' && chemin[2] is '\\' or '/'
			|| chemin.Length >= 2 && chemin[0] is '\\' or '/' && chemin[1] is '\\' or '/'
			|| Path.DirectorySeparatorChar == '/' && chemin.StartsWith('/');

	private static CleGardee? ReadKeyFromConfig(string chemin)
	{
		// The current config file is skipped, because its values already reach this class through
		// AppSettings.
		if (string.Equals(Path.GetFullPath(chemin), Path.GetFullPath(AppPaths.Config), StringComparison.OrdinalIgnoreCase))
			return null;

		try
		{
			if (!File.Exists(chemin))
				return null;

			var reglages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			// Lines starting with ';' are ignored, and the others are split at their first '='. A
			// line beginning with '=' is dropped, and a repeated name keeps its last value.
			foreach (var ligne in File.ReadLines(chemin))
			{
				var texte = ligne.Trim();

				if (texte.StartsWith(';'))
					continue;

				var egal = texte.IndexOf('=');

				if (egal > 0)
					reglages[texte[..egal].Trim()] = texte[(egal + 1)..].Trim();
			}

			// The key must pass the length check; it is stored in display form, with unreadable
			// dates becoming null.
			return reglages.TryGetValue(StringResources.GetString141(), out var cle) && IsValidKeyFormat(cle)
				? new CleGardee(
					FormatKeyForDisplay(cle),
					ParseStoredDate(reglages.GetValueOrDefault(StringResources.GetString142())),
					ParseStoredDate(reglages.GetValueOrDefault(StringResources.GetString144())),
					reglages.GetValueOrDefault(StringResources.GetString145()) ?? StringResources.GetString138())
				: null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// An unreadable file is treated as holding no key and is not reported.
			return null;
		}
	}

	/// <summary>
	/// Un numéro déjà vérifié il y a moins de <see cref="HorsLigne"/> est accepté,
	/// qu’il soit encore actif ou déchu depuis moins de <see cref="ApresLaFin"/>.
	/// </summary>
	private static bool IsWithinGracePeriod(DateTimeOffset? derniereVerification, DateTimeOffset? fin)
	{
		// For example, a key verified five days ago with an expiry two days past passes (5 < 7 and
		// now < expiry + 3); one verified eight days ago fails, and a missing expiry passes within
		// the seven days.
		if (derniereVerification is { } verif && DateTimeOffset.Now - verif < HorsLigne)
			return fin is not { } finEnregistree || DateTimeOffset.Now < finEnregistree + ApresLaFin;

		return false;
	}

	/// <summary>La raison montrée à l'opérateur quand la clé qu'il tente ne tient pas.</summary>
	public static string DescribeResult(Resultat resultat) => resultat.Reponse switch
	{
		ResponseCode.CleInconnue => StringResources.GetString147(),
		ResponseCode.AbonnementInactif
			=> Translator.Translate(StringResources.GetString148() + (resultat.Email ?? StringResources.GetString149()) + StringResources.GetString150()),
		ResponseCode.EssaiDejaUtilise
			=> Translator.Translate(StringResources.GetString151() + (resultat.Email ?? StringResources.GetString152()) + StringResources.GetString153()),
		ResponseCode.TropDeDemandes => StringResources.GetString154(),
		_ => StringResources.GetString155(),
	};

	/// <summary>
	/// Returns whether startup may continue: true without prompting when there is no site, when the
	/// stored key is accepted, or during the grace period. Otherwise it shows the dialog.
	/// DebugAcces skips the network check and goes straight to the dialog.
	/// </summary>
	public static bool ValidateOrPrompt(AppSettings reglages)
	{
		if (Site is null)
			return true;

		string? erreur = null;
		var gardee = LoadStoredKey(reglages);

		if (gardee is not null && !reglages.DebugAcces)
		{
			// Runs the async check on the thread pool and blocks on it, so its continuations never
			// need the blocked UI synchronization context.
			var resultat = Task.Run(() => CheckKeyAsync(gardee.Cle)).GetAwaiter().GetResult();

			if (resultat.Reponse == ResponseCode.Acceptee)
			{
				// Saving stamps the current time, which restarts both the offline window and the
				// daily revalidation window.
				SaveValidatedKey(gardee.Cle, resultat);
				return true;
			}

			if (resultat.Reponse is ResponseCode.TropDeDemandes or ResponseCode.Injoignable
				&& IsWithinGracePeriod(gardee.Le, gardee.Fin))
			{
				// Copies a key found in the shared file or an old config into the settings,
				// keeping its original verification date so the grace period is not extended.
				if (reglages.LicenceCle == StringResources.GetString138())
					SaveKey(gardee);
				return true;
			}

			// The same reason is shown in the dialog and written to the log.
			erreur = DescribeResult(resultat);
			ErrorLog.WriteLog(StringResources.GetString156(), DescribeResult(resultat), StringResources.GetString157());
		}

		using var dialogue = new InputDialog(gardee?.Cle ?? StringResources.GetString138(), erreur, true);
		return dialogue.ShowDialog() == DialogResult.OK;
	}

	/// <summary>
	/// True when a site exists and the settings hold a key whose last check is missing or at least
	/// 24 hours old, or whose status equals the GetString138 value.
	/// </summary>
	public static bool NeedsRevalidation(AppSettings reglages)
	{
		if (Site is not null && reglages.LicenceCle != StringResources.GetString138())
		{
			if (reglages.LicenceLe is { } le && DateTimeOffset.Now - le < ChaqueJour)
				return reglages.LicenceStatut == StringResources.GetString138();

			return true;
		}

		return false;
	}

	/// <summary>
	/// With no site, or with either of two particular statuses, no license is required.
	/// </summary>
	public static bool IsExemptFromLicense(AppSettings reglages)
		=> Site is null
			|| reglages.LicenceStatut == StringResources.GetString158()
			|| reglages.LicenceStatut == StringResources.GetString159();

	/// <summary>
	/// Null or unparsable text gives null rather than throwing.
	/// </summary>
	internal static DateTimeOffset? ParseStoredDate(string? texte)
		=> DateTimeOffset.TryParse(texte, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

	public sealed record Resultat(
		ResponseCode Reponse,
		string? Email = null,
		string? Statut = null,
		DateTimeOffset? ExpireLe = null);

	/// <summary>
	/// Shape of the site's JSON reply, matched case-insensitively through the Web options.
	/// </summary>
	private sealed record ReponseSite(
		bool Valide,
		string? Raison,
		string Email,
		string? Statut,
		DateTimeOffset? ExpireLe);

	/// <summary>
	/// Also the JSON shape of the shared file written by SaveKey.
	/// </summary>
	public sealed record CleGardee(
		string Cle,
		DateTimeOffset? Le,
		DateTimeOffset? Fin,
		string Email,
		string? Statut = null);

	/// <summary>La réponse du site à une clé présentée.</summary>
	public enum ResponseCode
	{
		Acceptee,
		CleInconnue,
		AbonnementInactif,
		EssaiDejaUtilise,
		/// <summary>
		/// Like Injoignable, it allows the offline grace, but it stops CheckKeyAsync from trying
		/// further sites.
		/// </summary>
		TropDeDemandes,
		/// <summary>
		/// Covers network errors, timeouts, bad JSON, failing statuses and unrecognised replies.
		/// </summary>
		Injoignable,
	}
}
