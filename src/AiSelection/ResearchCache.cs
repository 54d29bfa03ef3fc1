/*
 * Keeps web research results and per-stage timing samples in one JSON file under the application
 * data folder. Every public operation that touches the file takes the same lock, loads the whole
 * file, and for writes saves it back whole. Store keeps one entry per project and question, drops
 * entries outside the seven-day guard, and caps the list at forty. FindBestMatch looks for a
 * still-fresh entry for the project and ranks candidates by keyword overlap. GetRecentResults
 * lists entries with the reason each one is stale. Timing samples keep the last ten per stage, and
 * their averages override the default durations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using Resources;
using SuiviClaude;

namespace AiSelection;

/// <summary>
/// Mémoire durable des recherches web.
/// </summary>
internal static class ResearchCache
{
    /// <summary>
    /// Durée pendant laquelle une recherche reste considérée comme la même.
    /// </summary>
    public static readonly TimeSpan Garde = TimeSpan.FromDays(7);

    /// <summary>
    /// Every load-modify-save cycle, and every read, runs under this lock, so two writers cannot
    /// each load the file and then overwrite the other's changes.
    /// </summary>
    private static readonly object verrou = new();
    /// <summary>
    /// The same options are used for reading and writing. Indentation only affects how the file
    /// looks on disk.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// One stored entry as it appears in the file. StoredAt is serialized under the key "Le", so
    /// renaming the property would not break files already written.
    /// </summary>
    private sealed class CachedResult
    {
        public string Projet { get; set; } = StringResources.GetString138();
        public string Question { get; set; } = StringResources.GetString138();
        public string Texte { get; set; } = StringResources.GetString138();
        public List<string> Sources { get; set; } = [];
        [JsonPropertyName("Le")]
        public DateTime StoredAt { get; set; }
        public bool Web { get; set; }
        /// <summary>
        /// When this is null, GetStaleReason stops after the task check, so the version check and
        /// the weekly check never apply to that entry.
        /// </summary>
        public int? VersionComparatif { get; set; }
        /// <summary>Signature de tâche lors de la recherche. Permet d'invalider une recherche ancrée
        /// dans une tâche dont les faits ont bougé.</summary>
        public string? Tache { get; set; }
    }

    /// <summary>
    /// The root object of the file. Durees is keyed by the AnalysisStage name produced by ToString.
    /// </summary>
    private sealed class CacheFile
    {
        public List<CachedResult> Resultats { get; set; } = [];
        public Dictionary<string, List<double>> Durees { get; set; } = [];
    }

    /// <summary>Dernière version de comparatif lue, et quand ; relue au plus une fois par minute.</summary>
    private static (long Quand, int? Valeur) versionLue = (-1_000_000, null);

    /// <summary>
    /// The path is rebuilt on every access from AppPaths.Donnees and two resource segments.
    /// </summary>
    private static string Fichier => Path.Combine(AppPaths.Donnees, StringResources.GetString781(), StringResources.GetString7712());

    /// <summary>
    /// Durée pendant laquelle un résultat reste frais, selon le réglage de conversation des recherches.
    /// </summary>
    public static TimeSpan GetCacheDuration(AppSettings aa)
    {
        // Maps the setting to one of three lengths. One value gives zero, which makes every entry
        // stale. Another value gives ten minutes, and any other value gives one day.
        string conversation = aa.ConversationRecherches;
        return (conversation == StringResources.GetString1543())
            ? TimeSpan.Zero
            : (conversation == StringResources.GetString1544())
            ? TimeSpan.FromMinutes(10)
            : TimeSpan.FromDays(1);
    }

    /// <summary>
    /// L'ancienneté d'une durée, exprimée en texte court.
    /// </summary>
    public static string FormatAge(TimeSpan aa)
    {
        // A zero or negative span returns fixed text. Otherwise the span is shown in minutes below
        // one hour, in hours from one hour up to 24 hours, and as fixed text at 24 hours and
        // above. For example, 90 minutes takes the hours branch with TotalHours equal to 1.5.
        if (aa <= TimeSpan.Zero)
            return StringResources.GetString7708();
        else
        {
            if (!(aa < TimeSpan.FromHours(1)))
            {
                if (!(aa.TotalHours >= 24.0))
                    return aa.TotalHours.ToString(StringResources.GetString236()) + StringResources.GetString7467();

                return StringResources.GetString7706();
            }
            return aa.TotalMinutes.ToString(StringResources.GetString236()) + StringResources.GetString7707();
        }
    }

    public static string FormatAgeWithPrefix(TimeSpan aa)
    {
        string text = FormatAge(aa);
        // The prefix depends only on whether the formatted age starts with 'u'.
        if (!text.StartsWith('u'))
            return StringResources.GetString7709() + text;

        return StringResources.GetString7710() + text;
    }

    /// <summary>
    /// Builds a signature of a task's run from seven parts: the id, the status, the count of
    /// exchanges that are not replaced, the ticks of the last such exchange, the finish ticks, and
    /// fingerprints of the result and the error. Any change to these parts gives a different
    /// string, which GetStaleReason compares against the Tache stored with an entry.
    /// </summary>
    public static string? SerializeRun(Config2 tache)
    {
        if (tache == null)
            return null;

        // Replaced exchanges are left out, so neither the count nor the last timestamp moves when
        // an exchange is superseded.
        List<Exchange2> echanges = tache.Echanges.Where(x => !x.Remplace).ToList();
        long dernier = (echanges.Count <= 0) ? 0L : echanges[echanges.Count - 1].Timestamp.UtcTicks;
        string separateur = StringResources.GetString296();
        // An unfinished task contributes 0 here, so finishing the task changes the signature.
        long fin = tache.FinLe.HasValue ? tache.FinLe.GetValueOrDefault().UtcTicks : 0L;
        return string.Join(separateur, tache.Id, tache.Statut, echanges.Count, dernier, fin, Fingerprint(tache.Resultat), Fingerprint(tache.Erreur));
    }

    /// <summary>
    /// FNV-1a 32-bit hash over the UTF-16 chars, prefixed by the text length. It is a cheap change
    /// detector, not a cryptographic hash. Null or empty text returns a fixed resource string.
    /// </summary>
    private static string Fingerprint(string? texte)
    {
        if (string.IsNullOrEmpty(texte))
            return StringResources.GetString236();

        uint hash = 2166136261u;
        foreach (char c in texte)
        {
            hash ^= c;
            hash *= 16777619u;
        }
        return texte.Length.ToString(CultureInfo.InvariantCulture) + StringResources.GetString5460() + hash.ToString(StringResources.GetString7711(), CultureInfo.InvariantCulture);
    }

    public static string GetProjectName(Project p)
    {
        // A null project yields a fixed resource string. Otherwise the name is the sheet file's
        // name without its extension.
        return (p != null) ? Path.GetFileNameWithoutExtension(ProfileMemory.GetSheetPath(p)) : StringResources.GetString138();
    }

    /// <summary>
    /// A missing file, an I/O or access error, bad JSON, or JSON that deserializes to null all
    /// yield an empty CacheFile. The next save then replaces whatever was on disk.
    /// </summary>
    private static CacheFile LoadFile()
    {
        try
        {
            if (File.Exists(Fichier))
            {
                return JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(Fichier), Options) ?? new CacheFile();
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            ErrorReporter.Report(ex, false);
        }
        return new CacheFile();
    }

    private static void SaveFile(CacheFile aa)
    {
        try
        {
            // Creates the folder first so the very first save can succeed. I/O and access failures
            // are reported and swallowed, so callers cannot tell that the save failed.
            Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
            FileWriter.WriteAtomic(Fichier, JsonSerializer.Serialize(aa, Options));
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            ErrorReporter.Report(exception, false);
        }
    }

    /// <summary>
    /// An entry is inside the guard if it is at most seven days old and stamped no more than five
    /// minutes in the future. An entry stamped ten minutes ahead is outside the guard.
    /// </summary>
    private static bool IsWithinGuard(CachedResult e, DateTime aa)
        => aa - e.StoredAt <= Garde && e.StoredAt <= aa.AddMinutes(5);

    /// <summary>
    /// Pourquoi cette recherche n'est pas tenue pour un résultat à afficher, ou
    /// <see langword="null"/> si elle l'est.
    /// </summary>
    private static string? GetStaleReason(CachedResult e, DateTime aa, string? ab, TimeSpan ac)
    {
        // The checks run in this order, and the first one that fails supplies the reason: outside
        // the guard, caching off, older than the freshness span, task signature differs,
        // comparison version changed, then past the weekly boundary.
        if (!IsWithinGuard(e, aa))
        {
            return StringResources.GetString7713();
        }
        if (ac <= TimeSpan.Zero)
        {
            return StringResources.GetString7714();
        }
        // For example, with a ten-minute span and an entry stored fifteen minutes ago, this
        // returns a prefix followed by the formatted span. The prefix is chosen by the same 'u'
        // test as in FormatAgeWithPrefix.
        if (aa - e.StoredAt > ac)
        {
            string af = FormatAge(ac);
            if (!af.StartsWith('u'))
            {
                return StringResources.GetString7715() + af;
            }
            return StringResources.GetString7716() + af;
        }
        // Ordinary string equality, so two nulls count as matching. One null against a non-null
        // value is a mismatch.
        if (e.Tache != ab)
        {
            // When both signatures share the same text before the first '|', one message is
            // returned. Any other mismatch, including one side being null, returns a different
            // message.
            if (e.Tache != null && ab != null && e.Tache.Split('|')[0] == ab.Split('|')[0])
            {
                return StringResources.GetString7717();
            }
            return StringResources.GetString7718();
        }
        if (!e.VersionComparatif.HasValue)
        {
            return null;
        }
        int ad = e.VersionComparatif.Value;
        int? num = ReadComparatifVersion();
        // If the current version cannot be read (null), a version change is not reported.
        if (num.HasValue && num.Value != ad)
        {
            return StringResources.GetString7719();
        }
        // The entry goes stale once aa reaches seven days after
        // AiBenchmarkSync.GetMondayMorning(StoredAt).
        return (aa >= AiBenchmarkSync.GetMondayMorning(e.StoredAt).AddDays(7.0)) ? StringResources.GetString7720() : null;
    }

    internal static string? GetStaleReason(ResultatRecherche r, DateTime aa, string? ab, TimeSpan ac)
    {
        // Copies only the fields the checks read. Projet, Sources and Web keep their defaults
        // because the checks never read them.
        var ae = new CachedResult()
        {
            Question = r.Question,
            Texte = r.Texte,
            StoredAt = r.Date,
            VersionComparatif = r.VersionComparatif,
            Tache = r.Tache
        };

        return GetStaleReason(ae, aa, ab, ac);
    }

    private static ResultatRecherche ToResult(CachedResult aa, string? ab)
    {
        // AJour is true exactly when no stale reason was given, and Perimee carries that reason.
        ResultatRecherche resultatRecherche = new ResultatRecherche(aa.Question, aa.Texte, aa.Sources, aa.StoredAt, aa.Web, false, aa.VersionComparatif)
        {
            Tache = aa.Tache,
            AJour = ab == null,
            Perimee = ab,
        };
        return resultatRecherche;
    }

    private static int? ReadComparatifVersion()
    {
        // Reads the version at most once per 60000 ms of Environment.TickCount64 and otherwise
        // returns the last value. The version is taken from the first loaded comparatif, or null
        // if there is none.
        long num = Environment.TickCount64;
        long item = versionLue.Quand;
        if (num - item < 60000)
        {
            return versionLue.Valeur;
        }
        int? item2 = ResearchAgent.LoadComparatifs().FirstOrDefault()?.Version;
        versionLue = (num, item2);
        return item2;
    }

    public static void Store(string cle, ResultatRecherche resultat)
    {
        // Results flagged Rien, or whose trimmed text equals the resource string, are not stored
        // and the file is left untouched.
        if (resultat.Rien || resultat.Texte.Trim() == StringResources.GetString138())
            return;
        lock (verrou)
        {
            CacheFile fichier2 = LoadFile();
            // Purges entries outside the guard using the current clock. It also removes any
            // earlier entry for the same project and question, so each pair keeps only its newest
            // answer.
            fichier2.Resultats.RemoveAll(x => !IsWithinGuard(x, DateTime.Now) || (x.Projet == cle && x.Question == resultat.Question));
            fichier2.Resultats.Add(new CachedResult
            {
                Projet = cle,
                Question = resultat.Question,
                Texte = resultat.Texte,
                Sources = resultat.Sources,
                StoredAt = resultat.Date,
                Web = resultat.Web,
                VersionComparatif = resultat.VersionComparatif,
                Tache = resultat.Tache
            });
            // Drops entries from the front of the list, which is the oldest insertion order rather
            // than the oldest StoredAt.
            if (fichier2.Resultats.Count > 40)
            {
                fichier2.Resultats.RemoveRange(0, fichier2.Resultats.Count - 40);
            }
            SaveFile(fichier2);
        }
    }

    /// <summary>
    /// La recherche la plus proche pour ce projet, si elle n'a pas vieilli au-delà de la garde et
    /// qu'aucune information ancrée dans l'élément n'a changé.
    /// </summary>
    public static ResultatRecherche? FindBestMatch(string cle, string question, DateTime maintenant, string? tache)
    {
        // A question that yields no keywords can never score above zero, so the search is skipped.
        HashSet<string> mots = ExtractKeywords(question);
        if (mots.Count == 0)
            return null;

        TimeSpan duree = GetCacheDuration(AppSettings.LoadSettings());

        lock (verrou)
        {
            // Only fresh entries for the project are scored, zero scores are discarded, and ties
            // go to the newest entry. When nothing is left, FirstOrDefault returns the default
            // tuple, whose Entree is null.
            CachedResult? enreg = LoadFile().Resultats
                .Where(x => x.Projet == cle && GetStaleReason(x, maintenant, tache, duree) == null)
                .Select(x => (Entree: x, Score: Similarity(mots, ExtractKeywords(x.Question))))
                .Where(x => x.Score > 0.0)
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.Entree.StoredAt)
                .FirstOrDefault().Entree;

            // Every candidate already passed GetStaleReason, so the result is built with no stale
            // reason.
            return (enreg != null) ? ToResult(enreg, null) : null;
        }
    }

    /// <summary>
    /// Les résultats de ce projet encore dans la garde, du plus récent au plus ancien, quatre au plus,
    /// chacun avec la raison qui le rend périmé s'il l'est.
    /// </summary>
    public static List<ResultatRecherche> GetRecentResults(string cle, DateTime maintenant, string? tache)
    {
        TimeSpan duree = GetCacheDuration(AppSettings.LoadSettings());

        lock (verrou)
        {
            // Unlike FindBestMatch, stale entries inside the guard are kept here and carry their
            // reason. Question similarity plays no part.
            return [.. LoadFile().Resultats
                .Where(_ => _.Projet == cle && IsWithinGuard(_, maintenant))
                .OrderByDescending(_ => _.StoredAt)
                .Take(4)
                .Select(_ => ToResult(_, GetStaleReason(_, maintenant, tache, duree)))];
        }
    }

    /// <summary>
    /// La durée moyenne mesurée pour chaque étape, par-dessus les valeurs par défaut.
    /// </summary>
    public static Dictionary<AnalysisStage, double> LoadAverageDurations()
    {
        // Starts from a copy of the defaults, so only stages with measured samples are overridden.
        Dictionary<AnalysisStage, double> dictionary = ProgressEstimator.Defauts.ToDictionary(p => p.Key, p => p.Value);
        lock (verrou)
        {
            foreach (KeyValuePair<string, List<double>> item in LoadFile().Durees)
            {
                var (key, value) = item;
                var aa = key;
                var list = value;

                // Keys that no longer parse as an AnalysisStage, and stages with an empty list,
                // are ignored.
                if (Enum.TryParse<AnalysisStage>(aa, out var result) && list.Count > 0)
                    dictionary[result] = list.Average();
            }
        }
        return dictionary;
    }

    /// <summary>
    /// Ajoute les durées mesurées, bornées à 600, en gardant les dix dernières par étape.
    /// </summary>
    public static void SaveDurations(IReadOnlyDictionary<AnalysisStage, double> aa)
    {
        lock (verrou)
        {
            CacheFile fichier = LoadFile();
            foreach (var (key, value) in aa)
            {
                var c = key;
                var Duree = value;
                // Creates the list the first time a stage is seen.
                if (!fichier.Durees.TryGetValue(c.ToString(), out var list))
                    fichier.Durees[c.ToString()] = list = [];

                // Clamps each sample to the range 0 to 600, then rounds it to one decimal. For
                // example, 742.37 is stored as 600, and 12.34 is stored as 12.3.
                list.Add(Math.Round(Math.Clamp(Duree, 0.0, 600.0), 1));
                // Keeps the ten most recent samples by discarding the oldest ones.
                if (list.Count > 10)
                    list.RemoveRange(0, list.Count - 10);
            }
            SaveFile(fichier);
        }
    }

    public static bool IsNoiseQuery(string aa)
        => Regex.IsMatch(Normalize2(aa), StringResources.GetString7721());

    private static double Similarity(HashSet<string> aa, HashSet<string> ab)
    {
        // Returns zero unless both sets have words and both contain exactly the same subset of
        // Noms.
        if (aa.Count == 0 || ab.Count == 0)
        {
            return 0.0;
        }
        if (!Noms.Where(aa.Contains).ToHashSet().SetEquals(Noms.Where(ab.Contains)))
        {
            return 0.0;
        }
        // Counts the shared words against the size of the smaller set. A pair is rejected when
        // nothing is shared, when only one word is shared while the smaller set has more than one,
        // or when fewer than half of the smaller set is shared.
        int num = aa.Count(ab.Contains);
        int num2 = Math.Min(aa.Count, ab.Count);
        if (num == 0 || (num < 2 && num2 > 1) || num < num2 / 2.0)
        {
            return 0.0;
        }
        // The shared count dominates the score, and the ratio to the larger set breaks ties. For
        // example, sets of 4 and 3 words sharing 2 give 2/4 + 2 = 2.5, while two one-word sets
        // sharing their word give 2.
        return num / (double)Math.Max(aa.Count, ab.Count) + num;
    }

    public static string Normalize2(string aa)
    {
        // Lowercases the text, applies one resource substitution, straightens the curly
        // apostrophe, then decomposes to FormD. The decomposition lets the loop drop accents, so
        // "Été" becomes "ete".
        string formD = aa
            .ToLowerInvariant()
            .Replace(StringResources.GetString7722(), StringResources.GetString7723())
            .Replace('’', '\'')
            .Normalize(NormalizationForm.FormD);

        StringBuilder stringBuilder = new StringBuilder(formD.Length);
        foreach (char c in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                stringBuilder.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        string text2 = Regex.Replace(stringBuilder.ToString(), StringResources.GetString795(), StringResources.GetString197());
        return text2.Trim();
    }

    public static HashSet<string> ExtractKeywords(string aa)
    {
        HashSet<string> hashset = new HashSet<string>(StringComparer.Ordinal);
        // Each token is mapped to a canonical form through several synonym groups. Tokens outside
        // those groups that are longer than four characters lose a trailing 's', so "tests"
        // becomes "test" but "bus" stays as it is.
        foreach (string item2 in Normalize2(aa).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string text = item2;
            string text2;
            if (text == StringResources.GetString7725() || text == StringResources.GetString7726()
                || text == StringResources.GetString7727() || text == StringResources.GetString7728()
                || text == StringResources.GetString7729() || text == StringResources.GetString7730()
                || text == StringResources.GetString7724())
                text2 = StringResources.GetString1264();
            else if (text == StringResources.GetString5485() || text == StringResources.GetString7731()
                || text == StringResources.GetString7732())
                text2 = StringResources.GetString1210();
            else if (text == StringResources.GetString1212())
                text2 = StringResources.GetString7723();
            else if (text == StringResources.GetString7733())
                text2 = StringResources.GetString1213();
            else
                text2 = (text.Length > 4 && text.EndsWith('s')) ? text.Substring(0, text.Length - 1) : text;

            // Keeps tokens of three or more characters, plus shorter all-digit tokens, so "12" is
            // kept and "ab" is dropped. Stop words in Vides are also skipped.
            if (text2.Length < 3 && !text2.All(char.IsDigit))
                continue;
            if (!Vides.Contains(text2))
                hashset.Add(text2);
        }
        return hashset;
    }

    /// <summary>
    /// Names that must appear identically in both questions before Similarity gives any score.
    /// Several synonym groups in ExtractKeywords map onto these entries, so different spellings
    /// still count as the same name.
    /// </summary>
    private static readonly string[] Noms =
    [
        StringResources.GetString1209(), StringResources.GetString1210(), StringResources.GetString1211(), StringResources.GetString7723(), StringResources.GetString1213(),
    ];

    /// <summary>Mots trop courants pour rapprocher deux questions.</summary>
    private static readonly HashSet<string> Vides = new HashSet<string>(StringComparer.Ordinal)
    {
        StringResources.GetString5684(), StringResources.GetString5685(), StringResources.GetString7497(), StringResources.GetString5710(), StringResources.GetString7734(),
        StringResources.GetString7735(), StringResources.GetString7736(), StringResources.GetString337(), StringResources.GetString334(), StringResources.GetString341(),
        StringResources.GetString2121(), StringResources.GetString1955(), StringResources.GetString1957(), StringResources.GetString5709(), StringResources.GetString7737(),
        StringResources.GetString346(), StringResources.GetString348(), StringResources.GetString342(), StringResources.GetString345(), StringResources.GetString1896(),
        StringResources.GetString7738(), StringResources.GetString5675(), StringResources.GetString1971(), StringResources.GetString1974(), StringResources.GetString1977(),
        StringResources.GetString1973(), StringResources.GetString1976(), StringResources.GetString1979(), StringResources.GetString1988(), StringResources.GetString1987(),
        StringResources.GetString1989(), StringResources.GetString5699(), StringResources.GetString5700(), StringResources.GetString7739(), StringResources.GetString7740(),
        StringResources.GetString7741(), StringResources.GetString1766(), StringResources.GetString1952(), StringResources.GetString1950(), StringResources.GetString5678(),
        StringResources.GetString5680(), StringResources.GetString295(), StringResources.GetString5002(), StringResources.GetString7742(), StringResources.GetString2125(),
        StringResources.GetString5707(), StringResources.GetString5706(), StringResources.GetString2123(), StringResources.GetString7743(), StringResources.GetString7744(),
        StringResources.GetString7745(), StringResources.GetString352(), StringResources.GetString354(), StringResources.GetString7746(), StringResources.GetString966(),
        StringResources.GetString2010(), StringResources.GetString7747(), StringResources.GetString2121(), StringResources.GetString7748(), StringResources.GetString7749(),
        StringResources.GetString7750(), StringResources.GetString7751(), StringResources.GetString5686(), StringResources.GetString1894(), StringResources.GetString5711(),
        StringResources.GetString5714(), StringResources.GetString7752(), StringResources.GetString5003(), StringResources.GetString713(), StringResources.GetString5708(),
        StringResources.GetString1984(), StringResources.GetString347(), StringResources.GetString1964(), StringResources.GetString1965(), StringResources.GetString7753(),
        StringResources.GetString5693(), StringResources.GetString1966(), StringResources.GetString7754(), StringResources.GetString5703(), StringResources.GetString5677(),
        StringResources.GetString2122(), StringResources.GetString5702(), StringResources.GetString7755(), StringResources.GetString5689(), StringResources.GetString5009(),
        StringResources.GetString7756(), StringResources.GetString7757(), StringResources.GetString7758(), StringResources.GetString7759(), StringResources.GetString7760(),
        StringResources.GetString7761(), StringResources.GetString7762(), StringResources.GetString7763(),
    };
}
