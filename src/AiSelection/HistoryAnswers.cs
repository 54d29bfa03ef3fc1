/*
 * Answers a question about a project's past by picking the history passages that match it and
 * having a model summarise them. AnswerAsync runs BuildAnswer on a background thread, then builds
 * the prompt and filters the reply. BuildAnswer gets its candidates from CollectSources, which
 * turns each task, each markdown session file and each group of older entries into a Source. It
 * scores them with a rarity-weighted word match and lays out a dated task timeline followed by
 * extracts of the best sources. All matching goes through Normalize, so the question and the texts
 * are compared in the same lowercase, accent-free form.
 */
using System.Text.RegularExpressions;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace AiSelection;

/// <summary>Sélectionne, dans l'historique du projet, les passages propres à une question
/// et les fait résumer pour l'assistant vocal.</summary>
internal static partial class HistoryAnswers
{
	public const string Modele = "anthropic/claude-haiku-5.5";

	/// <summary>
	/// Asks for two to eight factual sentences, or the single word RIEN when nothing answers;
	/// AnswerAsync turns that marker into null.
	/// </summary>
	private const string Consigne = """
		Tu aides l'assistant vocal de Crew Workbench à retrouver un point ancien dans l'historique d'un projet (tâches données à une IA de code, ses réponses, des conversations).
		On te donne ce qu'il faut retrouver et des passages de l'historique, chacun avec sa date et sa source.
		Écris en 2 à 8 phrases courtes et factuelles ce qui répond à la demande : les dates, numéros de version ou de bêta, chiffres, noms et décisions exacts tels qu'ils sont écrits dans les passages. Si deux passages se contredisent, donne le plus récent et dis-le.
		Pour « la première fois », « au début » ou « la dernière », appuie-toi sur les dates (la liste des tâches est rangée de la plus ancienne à la plus récente). Une consigne peut être citée en partie, entre « ».
		N'invente rien. Si aucun passage ne répond, écris seulement : RIEN
		""";

	/// <summary>
	/// Ordinal comparison makes membership exact and case-sensitive.
	/// </summary>
	private static readonly HashSet<string> Vides = new(StringComparer.Ordinal)
	{
		StringResources.GetString337(), StringResources.GetString334(), StringResources.GetString341(), StringResources.Uu(),
		StringResources.sp(), StringResources.sq(), StringResources.Bcu(), StringResources.GetString342(),
		StringResources.GetString346(), StringResources.GetString348(), StringResources.SM(), StringResources.GetString345(),
		StringResources.GetString347(), StringResources.GetString295(), StringResources.aWF(), StringResources.TG(),
		StringResources.Tg(), StringResources.BcF(), StringResources.BcG(), StringResources.Bcd(),
		StringResources.sN(), StringResources.sw(), StringResources.Bcp(), StringResources.BcQ(),
		StringResources.BWv(), StringResources.BWW(), StringResources.Uw(), StringResources.UW(),
		StringResources.Bct(), StringResources.BcE(), StringResources.BcT(), StringResources.Uv(),
		StringResources.Ti(), StringResources.gs(), StringResources.aWf(), StringResources.sx(),
		StringResources.sZ(), StringResources.Ta(), StringResources.sy(), StringResources.TA(),
		StringResources.Tb(), StringResources.TC(), StringResources.TD(), StringResources.TE(),
		StringResources.GetString344(), StringResources.BwD(), StringResources.BYJ(), StringResources.BYj(),
		StringResources.BYK(), StringResources.Bcr(), StringResources.Bce(), StringResources.UV(),
		StringResources.BcR(), StringResources.sV(), StringResources.BWw(), StringResources.BYk(),
		StringResources.BYL(), StringResources.BcX(), StringResources.Bcw(), StringResources.Bwh(),
		StringResources.BYl(), StringResources.qZ(), StringResources.sO(), StringResources.Bcv(),
		StringResources.BcK(), StringResources.BYM(), StringResources.SL(), StringResources.BYm(),
		StringResources.BcJ(), StringResources.BcS(), StringResources.BcW(), StringResources.GetString352(),
		StringResources.DV(), StringResources.BYN(), StringResources.qM(), StringResources.BwE(),
		StringResources.MK(), StringResources.GetString276(), StringResources.gT(), StringResources.GetString329(),
		StringResources.BWT(),
	};

	/// <summary>Fait résumer par le modèle les passages de l'historique qui répondent à la question.</summary>
	/// <param name="projet">Le projet actif : ses tâches entrent dans l'ensemble de sources.</param>
	/// <param name="anciennes">Les points connus du serveur dont l'historique local est plus court.</param>
	public static async Task<string?> AnswerAsync(AppSettings config, Project projet, string question, IReadOnlyList<(string Projet, string Titre)> anciennes)
	{
		// The tasks are copied to a new list before the background search, so the search works on
		// a fixed snapshot.
		var taches = projet.Taches.ToList();
		var passages = await Task.Run(() => BuildAnswer(taches, question, anciennes));

		// When no passage matches, the model is not called at all.
		if (passages == "")
			return null;

		var texte = $"{StringResources.Ccs()}{question}{StringResources.CcT()}{projet.Nom}{StringResources.Bfy()}{passages}";

		// The reply is trimmed so the marker checks below see no surrounding whitespace.
		var r = (await ContextResolver.GenerateAsync(config, StringResources.Cct(), texte, 900, projet, StringResources.Pa(),
				false, 0, null, true))
			.Trim();

		// An empty reply, the RIEN marker, or one starting with that phrase, is treated as no answer.
		return r == "" || r.TrimEnd('.', ' ') == "RIEN" || r.StartsWith("je ne sais pas", StringComparison.OrdinalIgnoreCase)
			? null
			: r;
	}

	/// <summary>
	/// Returns an empty string when the question yields no word, there is no source, or no source
	/// scores above zero.
	/// </summary>
	public static string BuildAnswer(IReadOnlyList<Config2> taches, string question, IReadOnlyList<(string Projet, string Titre)> anciennes)
	{
		// Distinct keeps a repeated word from counting twice in the score.
		var mots = SplitWords(question).Distinct().ToList();
		if (mots.Count == 0)
			return "";

		var sources = CollectSources(taches, anciennes);
		if (sources.Count == 0)
			return "";

		var textes = sources.Select(s => Normalize(s.Titre + StringResources.GetString242() + s.Texte)).ToList();
		// Rarity is ln(1 + N / (1 + sources mentioning the word)), so rare words weigh more: with
		// 10 sources, a word found in 4 gets ln(1 + 10/5) ≈ 1.10, and one found in none gets ln 11
		// ≈ 2.40.
		var rarete = mots.ToDictionary(m => m, m => Math.Log(1d + sources.Count / (1d + textes.Count(t => Mentions(t, m)))));

		var classes = sources
			.Select((s, i) =>
			{
				var titre = Normalize(s.Titre);
				// Each word adds 3 × rarity when the title mentions it, plus ln(1 + occurrences,
				// capped at 50) × rarity over title and text together. With rarity 1.10, a word in
				// the title and found 3 times in all gives 3.30 + ln 4 × 1.10 ≈ 4.82.
				return (Source: s, Score: mots.Sum(m => (Mentions(titre, m) ? 3 : 0) * rarete[m]
					+ Math.Log(1 + CountOccurrences(textes[i], m, 50)) * rarete[m]));
			})
			.Where(x => x.Score > 0)
			.OrderByDescending(x => x.Score)
			.ToList();

		var sb = new System.Text.StringBuilder();

		// The timeline keeps only the task sources among the 40 best scores, then reorders them
		// oldest first.
		var chronologie = classes
			.Where(x => x.Source.Origine == StringResources.aNv())
			.Take(40)
			.OrderBy(x => x.Source.Date)
			.ToList();

		// A single task has no order to show, so the timeline needs at least two.
		if (chronologie.Count > 1)
		{
			sb.AppendLine(StringResources.BYA());
			foreach (var (s, _) in chronologie)
				sb.AppendLine($"{FormatDate(s.Date, StringResources.hf())}{s.Etat}{StringResources.Bwx()}{s.Titre}{StringResources.dy()}"
					+ TextFormatter.Truncate(s.Texte.Replace("CONSIGNE : ", "").ReplaceLineEndings(StringResources.GetString197()), 220));
			sb.AppendLine();
		}

		// Only the six best sources get extracts.
		classes = classes.Take(6).ToList();

		foreach (var (s, _) in classes)
		{
			// Each extract may take 6000 characters while the text so far is under 12000, and 3000
			// after that.
			var extrait = Extract(s.Texte, mots, sb.Length < 12000 ? 6000 : 3000);
			// An extract is empty only when no paragraph of a long text mentions a question word.
			if (extrait == "")
				continue;

			sb.AppendLine($"{StringResources.Bnj()}{s.Origine}{StringResources.GetString314()}{FormatDate(s.Date, StringResources.FK())}{s.Etat}{StringResources.Bwx()}{s.Titre} »")
				.AppendLine(extrait)
				.AppendLine();

			// The limit is checked after appending, so the result can pass 24000 characters by one
			// extract.
			if (sb.Length > 24000)
				break;
		}

		return sb.ToString().Trim();
	}

	private static List<Source> CollectSources(IReadOnlyList<Config2> taches, IReadOnlyList<(string Projet, string Titre)> anciennes)
	{
		var c = new List<Source>();

		foreach (var t in taches)
		{
			var sb = new System.Text.StringBuilder();

			// BuildAnswer strips this exact prefix for the timeline.
			sb.AppendLine("CONSIGNE : " + t.Consigne);

			// Replaced exchanges are left out; for each kept one, the final report, when present,
			// comes before the timestamped message.
			foreach (var e in t.Echanges
				.Where(e => !e.Remplace))
			{
				var avant = e.CompteRenduAvant;
				if (avant is { Length: > 0 })
					sb.AppendLine("COMPTE RENDU FINAL DE L'IA : " + avant);
				sb.AppendLine("MESSAGE DU " + e.Timestamp.ToString("dd-MM-yyyy | HH:mm", TextFormatter.Fr) + " : " + e.Message);
			}

			var resultat = t.Resultat;
			if (resultat is { Length: > 0 })
				sb.AppendLine("RÉSULTAT EN PAGE DE GARDE : " + resultat);

			// The state holds the status and, when an end date is set, an arrow to it.
			var etat = StringResources.GetString262() + t.Statut
				+ (t.FinLe is { } fin ? " → " + fin.ToString("dd-MM-yyyy | HH:mm", TextFormatter.Fr) : "")
				+ StringResources.di();

			c.Add(new Source(StringResources.aNv(), t.Titre, sb.ToString(), t.CreeeLe, etat));

			var dosSession = Path.Combine(ReportWriter.GetTaskFolder(t), ".crew", "sessions");
			if (Directory.Exists(dosSession))
				try
				{
					// An error stops only the remaining files of this task; sources already added
					// stay and the next task continues.
					foreach (var fichier in Directory.EnumerateFiles(dosSession, "*.md"))
						c.Add(new Source("session de la tâche « " + TextFormatter.Truncate(t.Titre, 60) + " »",
							Path.GetFileNameWithoutExtension(fichier), File.ReadAllText(fichier), File.GetLastWriteTime(fichier)));
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
					// Une session illisible ne bloque pas la recherche : les tâches comptent déjà.
					ErrorReporter.Report(ex, false);
				}
		}

		// Carries the last parsed timestamp from one group of twelve entries to the next.
		DateTimeOffset? precedent = null;
		for (var k = 0; k < anciennes.Count; k += 12)
		{
			var groupe = anciennes.Skip(k).Take(12).ToList();

			var borneGroupe = groupe
				.Select(l => ConversationHelper.ParseTimestamp(l.Titre))
				.FirstOrDefault(d => d is not null);
			// A group is dated by its first parsable title, else by the last timestamp of earlier
			// groups, else MinValue, which FormatDate prints as "?". A second group with no
			// parsable title takes the last date found in the first.
			DateTimeOffset? pns = borneGroupe is { } bo ? new DateTimeOffset(bo) : precedent;

			// Leaves the group's last parsable timestamp for the next group.
			foreach (var l in groupe)
				if (ConversationHelper.ParseTimestamp(l.Titre) is { } v)
					precedent = new DateTimeOffset(v);

			c.Add(new Source(StringResources.BYe(),
				"saisies antérieures à la réécriture locale", string.Join(StringResources.GetString242(),
					groupe.Select(l => StringResources.QV() + (l.Projet == StringResources.gs() ? StringResources.GetString275() : StringResources.arK())
						+ StringResources.GetString320() + l.Titre)),
				pns ?? DateTimeOffset.MinValue));
		}

		return c;
	}

	/// <summary>
	/// MinValue marks an unknown date.
	/// </summary>
	private static string FormatDate(DateTimeOffset v, string f) => v == DateTimeOffset.MinValue ? "?" : v.ToString(f, TextFormatter.Fr);

	/// <summary>Tronque en gardant d'abord les paragraphes qui contiennent le plus de mots de la question,
	/// restitués dans l'ordre du texte.</summary>
	private static string Extract(string texte, List<string> mots, int max)
	{
		// Text that fits is kept whole, even when it holds no question word.
		if (texte.Length <= max)
			return texte.Trim();

		// Paragraphs are split at blank lines, including lines holding only whitespace.
		var paragraphes = Regex.Split(texte, @"\r?\n\s*\r?\n").Where(p => p.Trim() is not "").ToList();
		// Each paragraph is ranked by how many distinct question words it mentions; the sort is
		// stable, so ties keep text order.
		var choisis = paragraphes.Select((p, i) => (i, Normalise: Normalize(p)))
			.Select(p => (p.i, Hits: mots.Count(m => Mentions(p.Normalise, m))))
			.Where(p => p.Hits > 0).OrderByDescending(p => p.Hits).ToList();
		// The SortedSet puts the kept paragraphs back in text order.
		var gardes = new SortedSet<int>();
		var taille = 0;

		foreach (var (i, _) in choisis)
		{
			var extrait = TextFormatter.Truncate(paragraphes[i].Trim(), 2500);
			// The best paragraph is always kept, even past max. After it, the loop stops at the
			// first paragraph that doesn't fit rather than trying smaller ones, and each paragraph
			// counts at most 2500 characters.
			if (taille + extrait.Length > max && gardes.Count > 0)
				break;
			gardes.Add(i);
			taille += extrait.Length;
		}

		return string.Join(StringResources.GetString323(), gardes.Select(i => TextFormatter.Truncate(paragraphes[i].Trim(), 2500)));
	}

	/// <summary>Les mots de la question, normalisés comme les textes comparés : trois caractères au
	/// moins, ou un nombre.</summary>
	private static IEnumerable<string> SplitWords(string question)
		=> Regex.Split(Normalize(question), @"[^\p{L}\p{N}]+")
			.Where(m => m.Length >= 3 || m.Length > 0 && m.All(char.IsAsciiDigit));

	/// <summary>Le contenu comparé : en minuscules et sans marques d'accent.</summary>
	private static string Normalize(string t)
	{
		// FormD splits an accented letter into its base letter and a combining mark, which the
		// loop drops, so "Été" becomes "ete".
		var f = t.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
		var sb = new System.Text.StringBuilder(f.Length);

		foreach (var c in f)
			if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
				sb.Append(c);

		return sb.ToString();
	}

	/// <summary>
	/// Counting stops at the first match.
	/// </summary>
	private static bool Mentions(string i, string m) => CountOccurrences(i, m, 1) > 0;

	private static int CountOccurrences(string i, string m, int n = 50)
	{
		// An all-digit word must not touch other digits, so "12" misses "123", and a word starting
		// with a digit gets the same bounds. Other words are anchored only at their start, which
		// must not follow a letter, digit, underscore or apostrophe: "tache" matches "taches" but
		// not a word right after "d'".
		var pat = m.All(char.IsAsciiDigit)
			? "(?<![0-9])" + (m is "." ? @"\." : @"\b" + m) + @"\b(?![0-9])"
			: (char.IsAsciiDigit(m[0])
				? "(?<![0-9])" + Regex.Escape(m) + @"\b(?![0-9])"
				: @"(?<![\w'])" + Regex.Escape(m));

		var c = 0;

		// Counting stops at n matches, so in BuildAnswer repeats add at most ln 51 × rarity per
		// word.
		for (var x = Regex.Match(i, pat); x.Success && c < n; c++, x = x.NextMatch())
			;

		return c;
	}

	/// <summary>
	/// Etat stays empty for session files and older-entry groups, since only task sources pass a
	/// state.
	/// </summary>
	private sealed record Source(string Origine, string Titre, string Texte, DateTimeOffset Date, string Etat = "");
}
