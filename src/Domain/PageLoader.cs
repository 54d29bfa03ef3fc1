using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Domain;

/// <summary>Les pages d'aide : lues dans le dossier partagé ou, à défaut, dans les ressources embarquées (suit la langue).</summary>
internal static partial class PageLoader
{
	#region Récupération

	private static readonly TimeSpan Intervalle = TimeSpan.FromHours(12);

	private static DateTimeOffset derniereTentative;

	/// <summary>Le dossier des pages du répertoire partagé.</summary>
	private static string Dossier => Path.Combine(AppPaths.Donnees, StringResources.bbt());

	/// <summary>Le marqueur de date de la récupération des pages en ligne.</summary>
	private static string Marque => Path.Combine(Dossier, StringResources.bbU());

	/// <summary>Vrai lorsque l'interface est en anglais.</summary>
	private static bool Anglais => Translator.Anglais;

	/// <summary>
	/// Lit les pages du dossier partagé (sous-dossier anglais en anglais) ; s'il n'y en a pas, les pages embarquées
	/// dans l'assemblage sous le préfixe de la langue.
	/// </summary>
	public static List<Page> LoadPages()
	{
		// In English the pages are read from a subfolder of the shared folder; in any other
		// language they come from the shared folder itself.
		string dossier = Anglais ? Path.Combine(Dossier, StringResources.GetString339()) : Dossier;
		try
		{
			if (Directory.Exists(dossier))
			{
				string[] fichiers = Directory.GetFiles(dossier, StringResources.BYd());
				// An existing but empty folder counts as having no pages, so the embedded pages
				// are used instead.
				if (fichiers is { Length: > 0 })
					return Regrouper(fichiers.Select(f => new Page(Path.GetFileName(f), File.ReadAllText(f))));
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			// A read failure is reported, and the method then falls through to the embedded pages
			// rather than returning nothing.
			ErrorReporter.Report(e, false);
		}
		// Pas de pages dans le dossier : les pages embarquées, du même assemblage, sous le préfixe de la langue.
		Assembly assemblage = typeof(PageLoader).Assembly;
		string prefixe = Anglais ? StringResources.bbV() : StringResources.bbu();
		// This query is lazy: the resource streams are only opened when Regrouper materialises the
		// list. When the interface is not in English, names under the English prefix are excluded
		// even if they also match the other prefix.
		IEnumerable<Page> embarquees = assemblage.GetManifestResourceNames()
			.Where(n => n.StartsWith(prefixe, StringComparison.Ordinal)
				&& n.EndsWith(StringResources.jf(), StringComparison.OrdinalIgnoreCase)
				&& (Anglais || !n.StartsWith(StringResources.bbV(), StringComparison.Ordinal)))
			.Select(n =>
			{
				using Stream flux = assemblage.GetManifestResourceStream(n)!;
				using StreamReader lecteur = new(flux);
				// The page's file name is the resource name without the language prefix. This
				// keeps it comparable with the home page name and usable in the repository link.
				return new Page(n[prefixe.Length..], lecteur.ReadToEnd());
			});
		// Sorting and ToList run the query, so every embedded page is read here.
		return Regrouper(embarquees);
	}

	/// <summary>Une ligne « &lt;h1&gt;Titre&lt;/h1&gt; », lue comme un titre « # Titre ».</summary>
	private static Regex h1() => h1Cache ??= new Regex(@"^\s*<h1[^>]*>(.*?)</h1>\s*$", RegexOptions.IgnoreCase);
	private static Regex? h1Cache;

	/// <summary>Met la page d'accueil en tête, puis les autres pages par nom de fichier.</summary>
	private static List<Page> Regrouper(IEnumerable<Page> pages) => pages
		.OrderBy(p => p.Fichier.Equals(StringResources.BDO(), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
		.ThenBy(p => p.Fichier, StringComparer.OrdinalIgnoreCase)
		.ToList();

	#endregion
	#region Présentation

	/// <summary>
	/// Le lien d'une page dans le dépôt en ligne, ou <see langword="null"/> lorsqu'aucune adresse de dépôt n'est connue.
	/// </summary>
	public static string? BuildPageUrl(AppSettings config, string page = "README.md")
	{
		// With no known repository address, pages get no link rather than a broken one.
		string? dossier = UpdateService.GetPrimaryUrl(config);
		if (dossier == null) return null;
		return StringResources.Bdg() + dossier + StringResources.bbv() + (Anglais ? StringResources.bbW() : StringResources.GetString138()) + page;
	}

	/// <summary>Le document complet : l'entête puis chaque page avec son titre, son lien et son texte.</summary>
	public static string BuildCombinedDocument(AppSettings config)
	{
		StringBuilder sb = new(StringResources.bbw());
		foreach (Page page in LoadPages())
		{
			sb.Append(StringResources.bbX()).Append(page.Titre);
			// A page without a link still gets its title and text; only the link segment is left
			// out.
			string? lien = BuildPageUrl(config, page.Fichier);
			if (lien != null)
				sb.Append(StringResources.KY()).Append(lien);
			sb.Append(StringResources.bbx()).Append(Assembler(page.Texte));
		}
		return sb.ToString();
	}

	/// <summary>
	/// La bannière du dépôt (images, tableaux) et les liens de navigation (sommaire, séparateurs)
	/// ne font pas partie du texte des pages.
	/// </summary>
	private static Regex bannieres() => bannieresCache ??= new Regex(@"^\s*(!\[[^\]]*\]\([^)]*\)|</?(table|tr|td|p|img|a|br|div)\b.*|\[(Sommaire|Contents|←)[^\n]*|---)\s*$",
		RegexOptions.IgnoreCase | RegexOptions.Multiline);
	private static Regex? bannieresCache;

	/// <summary>
	/// Three or more newlines in a row mean two or more blank lines; they are collapsed into the
	/// replacement text.
	/// </summary>
	private static Regex sautsMultiples() => sautsMultiplesCache ??= new Regex(@"\n{3,}");
	private static Regex? sautsMultiplesCache;

	/// <summary>
	/// Turns a page's raw text into the form used in the combined document. The result always ends
	/// with exactly one line break.
	/// </summary>
	private static string Assembler(string contenu)
	{
		// Les titres HTML deviennent des titres Markdown ; la bannière est retirée et les sauts de ligne multiples réduits.
		IEnumerable<string> lignes = contenu.ReplaceLineEndings(StringResources.GetString242()).Split('\n')
			.Select(l => h1().Match(l) is { Success: true } m ? StringResources.bdO() + m.Groups[1].Value : l);
		// Banner lines are removed before blank lines are collapsed, so the gaps left by removed
		// lines are collapsed as well.
		string texte = sautsMultiples().Replace(bannieres().Replace(string.Join(StringResources.GetString242(), lignes), StringResources.GetString138()),
			StringResources.GetString274()).Trim();
		return texte + StringResources.GetString242();
	}

	#endregion

	/// <summary>
	/// Met à jour les pages locales depuis le dossier <paramref name="enLigne"/> du dépôt, dans la langue de
	/// l'interface, au plus une fois par <see cref="Intervalle"/> ; un échec laisse les pages telles quelles.
	/// </summary>
	public static async Task DownloadDocsAsync(AppSettings config, string enLigne, CancellationToken annulation = default)
	{
		string? depot = UpdateService.GetPrimaryUrl(config);
		DateTimeOffset maintenant = DateTimeOffset.Now;
		// Called on every status tick: one try per interval in memory, and the date marker keeps
		// the pace across restarts.
		if (depot == null || maintenant - derniereTentative < Intervalle) return;
		derniereTentative = maintenant;
		try
		{
			if (File.Exists(Marque) && maintenant - File.GetLastWriteTime(Marque) < Intervalle) return;
			bool recues = Anglais
				? await Recuperer(depot, enLigne + "/" + StringResources.GetString339(), Path.Combine(Dossier, StringResources.GetString339()), annulation)
				: await Recuperer(depot, enLigne, Dossier, annulation);
			if (recues) File.WriteAllText(Marque, maintenant.ToString("o"));
		}
		catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or JsonException or TaskCanceledException or InvalidOperationException)
		{
			ErrorReporter.Report(e, false);
		}
	}

	/// <summary>
	/// Télécharge les pages Markdown d'un dossier du dépôt en ligne dans le dossier local, en supprimant les pages
	/// locales qui n'y figurent plus. Faux si le dossier est introuvable ou vide.
	/// </summary>
	private static async Task<bool> Recuperer(string depot, string enLigne, string local, CancellationToken annulation)
	{
		using HttpResponseMessage reponse = await UpdateService.Http.GetAsync(
			StringResources.buE() + depot + StringResources.CdM() + enLigne, annulation);
		if (reponse.StatusCode == HttpStatusCode.NotFound) return false; // dépôt pas (encore) en ligne
		reponse.EnsureSuccessStatusCode();
		using JsonDocument doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(annulation));
		// Every page is downloaded before the local folder is touched, so a failed or cancelled
		// download leaves the local pages as they were.
		List<(string Nom, string Texte)> fichiers = [];
		foreach (JsonElement element in doc.RootElement.EnumerateArray())
		{
			// Only entries whose type attribute matches and whose name ends with the page
			// extension are kept; folders and other files are skipped.
			if (Attribut(StringResources.jx()) == StringResources.Cdm()
				&& Attribut(StringResources.St()).EndsWith(StringResources.jf(), StringComparison.OrdinalIgnoreCase))
			{
				string url = Attribut(StringResources.CdN());
				// An entry without a download address is skipped rather than failing the whole
				// sync.
				if (url is { Length: > 0 })
					fichiers.Add((Path.GetFileName(Attribut(StringResources.St())),
						await UpdateService.Http.GetStringAsync(url, annulation)));
			}

			// A missing or non-string attribute yields the fallback text, so the comparisons above
			// never see null.
			string Attribut(string nom)
			{
				if (!element.TryGetProperty(nom, out JsonElement v) || v.ValueKind != JsonValueKind.String)
					return StringResources.GetString138();
				return v.GetString() ?? StringResources.GetString138();
			}
		}
		// An empty listing does not wipe the local folder.
		if (fichiers.Count == 0) return false;
		Directory.CreateDirectory(local);
		// Local pages that are no longer online are deleted; names are compared
		// case-insensitively, like the rest of the page handling.
		foreach (string ancienne in Directory.GetFiles(local, StringResources.BYd()))
		{
			if (!fichiers.Any(fichier => fichier.Nom.Equals(Path.GetFileName(ancienne), StringComparison.OrdinalIgnoreCase)))
				File.Delete(ancienne);
		}
		foreach ((string nom, string texte) in fichiers)
			App.Planning.FileWriter.WriteAtomic(Path.Combine(local, nom), texte);
		return true;
	}

	/// <summary>Une page d'aide : son fichier et son texte.</summary>
	public sealed record Page(string Fichier, string Texte)
	{
		/// <summary>Le titre affiché : la première ligne de titre « # Titre », sinon le nom de fichier.</summary>
		public string Titre => Texte.Split('\n').Select(l => h1().Match(l) is { Success: true } m
			? StringResources.bdO() + m.Groups[1].Value : l).FirstOrDefault(l => l.StartsWith(StringResources.bdO(), StringComparison.Ordinal)) is string titre ? titre[2..].Trim() : Fichier;
	}
}
