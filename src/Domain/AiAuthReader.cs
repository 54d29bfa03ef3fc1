using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Resources;

namespace Domain;

/// <summary>
/// Lit les fichiers d'authentification locaux des assistants IA : le compte Claude et la formule ChatGPT,
/// mis en cache une minute.
/// </summary>
internal static class AiAuthReader
{
	/// <summary>
	/// Both caches are considered fresh for one minute after their last read, even when that read
	/// found nothing.
	/// </summary>
	private static readonly TimeSpan Fraicheur = TimeSpan.FromMinutes(1);
	/// <summary>
	/// A single lock guards both caches and the clearing of them.
	/// </summary>
	private static readonly object verrou = new();
	private static (string? Compte, string? Fournisseur, DateTime Date) claude;
	private static (string? Plan, DateTime Date) chatGpt;

	/// <summary>Le fournisseur reconnu dans un texte, ou <see langword="null"/>.</summary>
	public static string? DetectProvider(string? texte)
	{
		string s = texte?.ToLowerInvariant() ?? StringResources.GetString138();
		// The checks run in order and the first match wins, so a text matching several providers
		// gets the earliest one.
		if (s.Contains(StringResources.bbY()) || s.Contains(StringResources.eW())) return StringResources.eW();
		if (s.Contains(StringResources.bby()) || s.Contains(StringResources.eV())) return StringResources.eV();
		return s.Contains(StringResources.eU()) ? StringResources.eU() : null;
	}

	/// <summary>Le modèle retenu pour un fournisseur, ou <see langword="null"/> s'il n'est pas reconnu.</summary>
	public static string? NormalizeModel(string? fournisseur, string? modele)
	{
		string? f = fournisseur?.Trim().ToLowerInvariant();
		if (f == StringResources.Eq())
			return modele == StringResources.eV() || modele == StringResources.eW() ? modele : StringResources.eV();
		if (f == StringResources.eU())
			return StringResources.eU();
		// For an unknown provider, only the three known models are kept; anything else gives null.
		return modele == StringResources.eU() || modele == StringResources.eV() || modele == StringResources.eW() ? modele : null;
	}

	/// <summary>Le type de compte et le fournisseur lus dans le fichier de compte Claude.</summary>
	public static (string? Compte, string? Fournisseur) ParseAccountInfo(string json)
	{
		try
		{
			using JsonDocument doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Object
				|| !doc.RootElement.TryGetProperty(StringResources.bbZ(), out JsonElement compte)
				|| compte.ValueKind != JsonValueKind.Object)
				return (null, null);
			string? type = Attribut(compte, StringResources.bbz());
			// The account type is trimmed and lower-cased; a blank type becomes null instead of an
			// empty string.
			return (string.IsNullOrWhiteSpace(type) ? null : type.Trim().ToLowerInvariant(),
				DetectProvider(Attribut(compte, StringResources.bCA())));
		}
		catch (JsonException) { return (null, null); }
	}

	/// <summary>La partie médiane (JSON) d'un jeton JWT, ou <see langword="null"/> si elle manque ou est illisible.</summary>
	public static string? DecodeJwtPayload(string? jeton)
	{
		// A token needs at least two dot-separated parts and a non-empty middle part; the
		// signature is never read.
		string[]? parties = jeton?.Split('.'); if (parties == null || parties.Length < 2 || parties[1].Length == 0) return null;
		// The base64url alphabet is mapped back to base64 and padded to a multiple of four: a
		// length of 10 gets 2 '=' characters (10 % 4 = 2, (4 - 2) % 4 = 2), while a length of 8
		// gets none.
		try { string base64 = parties[1].Replace('-', '+').Replace('_', '/'); base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='); return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
		catch (FormatException) { return null; }
	}

	/// <summary>
	/// La formule lue dans le contenu d'un jeton, ou <see langword="null"/> si elle manque, est vide ou n'en est pas une.
	/// </summary>
	public static string? ParseTokenKind(string? contenu)
	{
		if (string.IsNullOrEmpty(contenu)) return null;
		try
		{
			using JsonDocument json = JsonDocument.Parse(contenu);
			if (json.RootElement.ValueKind != JsonValueKind.Object || !json.RootElement.TryGetProperty(StringResources.bCa(), out JsonElement auth)) return null;
			string? plan = Attribut(auth, StringResources.bCB())?.Trim().ToLowerInvariant();
			// This particular value is treated the same as having no plan.
			return plan is null or "" || plan == StringResources.Buw() ? null : plan;
		}
		catch (JsonException) { return null; }
	}

	/// <summary>La formule ChatGPT lue dans le jeton du fichier d'authentification.</summary>
	public static string? ReadPlanFromToken(string autheur)
	{
		try
		{
			using JsonDocument json = JsonDocument.Parse(autheur);
			if (json.RootElement.ValueKind != JsonValueKind.Object || !json.RootElement.TryGetProperty(StringResources.aEG(), out JsonElement jetons)) return null;
			return ParseTokenKind(DecodeJwtPayload(Attribut(jetons, StringResources.aEg())));
		}
		catch (JsonException) { return null; }
	}

	/// <summary>Le fournisseur déclaré dans un élément JSON (ou dans sa partie de données), ramené aux noms connus.</summary>
	public static string? DetectProviderFromJson(JsonElement element)
	{
		// When the element has a data child, the provider is read from there; otherwise it is read
		// from the element itself.
		JsonElement donnees = element.ValueKind == JsonValueKind.Object && element.TryGetProperty(StringResources.Jo(), out JsonElement d) ? d : element;
		// Candidate attributes are tried in this order; the first non-empty one wins.
		string? valeur = new[] { StringResources.bCb(), StringResources.bCC(), StringResources.BVj(), StringResources.BuW(), StringResources.bCc() }
			.Select(nom => Attribut(donnees, nom)?.Trim().ToLowerInvariant())
			.FirstOrDefault(v => !string.IsNullOrEmpty(v));
		if (valeur == null) return null;
		foreach (string fournisseur in new[] { StringResources.BHJ(), StringResources.eU(), StringResources.Eq() })
		{
			// Known names are tried in list order and the first match is returned; an unmatched
			// value is returned as it is, lower-cased.
			if (Regex.IsMatch(valeur, StringResources.BJX() + fournisseur + StringResources.BJX()))
				return fournisseur;
		}
		return valeur;
	}

	/// <summary>Le compte Claude connecté (type de compte et fournisseur), relu au plus une fois par minute.</summary>
	public static (string? Compte, string? Fournisseur) GetClaudeAccount()
	{
		lock (verrou)
		{
			// A default date is always stale, so the first call, and the first call after
			// clearing, always reads the file.
			if (DateTime.Now - claude.Date < Fraicheur) return (claude.Compte, claude.Fournisseur);
			string? dossier = Environment.GetEnvironmentVariable(StringResources.ma());
			// The environment variable, when set and non-empty, replaces the folder under the user
			// profile.
			string? contenu = LireFichier(Path.Combine(dossier is { Length: > 0 } ? dossier
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringResources.aZb()), StringResources.bCD()));
			string? compte = null, fournisseur = null;
			if (contenu != null)
				(compte, fournisseur) = ParseAccountInfo(contenu);
			// A missing or unreadable file is cached too, so it is not retried within the minute.
			claude = (compte, fournisseur, DateTime.Now);
			return (compte, fournisseur);
		}
	}

	/// <summary>La dernière formule ChatGPT lue, sans relire le fichier.</summary>
	public static string? GetCachedChatGptPlan()
	{
		lock (verrou) { return chatGpt.Plan; }
	}

	/// <summary>La formule ChatGPT du compte connecté, relue au plus une fois par minute.</summary>
	public static string? LoadChatGptPlan()
	{
		lock (verrou)
		{
			if (DateTime.Now - chatGpt.Date < Fraicheur) return chatGpt.Plan;
			string? dossier = Environment.GetEnvironmentVariable(StringResources.aEe());
			string? contenu = LireFichier(Path.Combine(dossier is { Length: > 0 } ? dossier
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringResources.aEF()), StringResources.aEf()));
			string? plan = contenu != null ? ReadPlanFromToken(contenu) : null;
			chatGpt = (plan, DateTime.Now);
			return plan;
		}
	}

	/// <summary>Force la relecture des fichiers au prochain appel ; la dernière formule ChatGPT reste disponible.</summary>
	public static void ClearAuthCache()
	{
		lock (verrou)
		{
			claude = default;
			// Only the date is reset, so GetCachedChatGptPlan still returns the last plan until
			// the next read.
			chatGpt = (chatGpt.Plan, default);
		}
	}

	private static string? LireFichier(string chemin)
	{
		// A missing or unreadable file gives null, which callers treat as "not signed in".
		try { return File.Exists(chemin) ? File.ReadAllText(chemin) : null; }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
	}

	/// <summary>
	/// Missing attributes, non-string attributes and non-object elements all give null.
	/// </summary>
	private static string? Attribut(JsonElement e, string nom)
	{
		if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(nom, out JsonElement v) || v.ValueKind != JsonValueKind.String)
			return null;
		return v.GetString();
	}
}
