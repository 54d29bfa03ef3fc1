/*
 * Searches the files of the enabled spaces by name and content, and builds the text messages
 * returned about commands and package manifests. SearchFiles walks each space's read folder with
 * its own stack under a file cap and a time budget, and scores each file from its name, its
 * relative path and, when allowed, its text. It reads that text through ReadDocumentText, which
 * dispatches to the archive extractors, and it cuts the snippet with ExtractSnippet. DescribeMatch
 * and ContainsRuleMatch check a command line against the rule roots. BuildDownloadMessage reads a
 * JSON manifest and tries to fetch the published content.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

using Resources;

namespace ClaudeRunner;

/// <summary>
/// Recherche locale dans les espaces déclarés : noms et contenus de fichiers, texte des documents
/// de la suite bureautique, et messages rendus à l'utilisateur.
/// </summary>
internal static partial class CloudPaths
{
    /// <summary>
    /// Le message qui explique pourquoi une commande visant un espace est refusée, ou <c>null</c>
    /// si rien ne s'y oppose.
    /// </summary>
    private static string? DescribeMatch(List<SpaceEntry> regles, string chemin)
    {
        // The drive-letter forms are rewritten through the shared delegate and forward slashes
        // become backslashes, so that the backslash-separated rule roots can be found by plain
        // substring search further down.
        var norm = DriveLetterRegex().Replace(chemin, DelegateCache.SharedInstance.AppendSuffix).Replace('/', '\\');
        // Toutes les racines citées, avec pour chacune l'indication d'une cible dans sa zone d'écriture.
        var correspond = new List<(SpaceEntry regle, bool lecture)>();
        // Every occurrence of every root is recorded, not only the first. The next search starts
        // at i + 1, so overlapping occurrences count too. A root cited twice gives two entries.
        foreach (var regle in regles)
        {
            var i = norm.IndexOf(regle.Racine.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            while (i >= 0)
            {
                // The flag is true when the text from this occurrence onward begins with the
                // rule's write root. For example, with root D:\Espace and write root
                // D:\Espace\Sortie, "D:\Espace\Sortie\a.txt" gives true and "D:\Espace\Notes"
                // gives false.
                correspond.Add((regle, norm[i..].StartsWith(regle.Ecriture.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)));
                i = norm.IndexOf(regle.Racine.TrimEnd('\\'), i + 1, StringComparison.OrdinalIgnoreCase);
            }
        }
        // A command that names no root is never refused here.
        if (correspond.Count == 0)
            return null;
        // The message quotes the first recorded rule: the earliest rule in list order, at its
        // first position in the command.
        var regleRenvoi = correspond[0].regle;
        // Removal is tested before move and before the write-zone test, so a removal command that
        // cites a root is refused even when every target lies inside the write root.
        if (RemovalCommandRegex().IsMatch(norm))
            return StringResources.GetString2875() + regleRenvoi.DisplayName + StringResources.GetString2876() + StringResources.GetString1197() + StringResources.GetString2877();
        if (MoveCommandRegex().IsMatch(norm))
            return StringResources.GetString2878() + regleRenvoi.DisplayName + StringResources.GetString2879() + regleRenvoi.Ecriture + StringResources.GetString232();
        // A refusal here needs both an occurrence outside the write root and a target that
        // ContainsRuleMatch accepts. If every occurrence lies in the write zone, the command
        // passes.
        if (correspond.Any(c => !c.lecture) && ContainsRuleMatch(norm, regles))
            return StringResources.GetString2862() + regleRenvoi.DisplayName + StringResources.GetString2863() + StringResources.GetString1197()
                + StringResources.GetString2864() + regleRenvoi.Ecriture + StringResources.GetString232();
        return null;
    }

    /// <summary>Découpe une ligne de commande en jetons : chaînes entre guillemets ou mots sans séparateur.</summary>
    private static Regex? tokenRegexCache;
    /// <summary>
    /// The regex is built on first use and reused. Each token is a double-quoted string, a
    /// single-quoted string, or a run of characters with no whitespace, ';', '|' or '&amp;'. Quotes
    /// stay part of the token's value.
    /// </summary>
    private static Regex TokenRegex() => tokenRegexCache ??= new Regex("\"[^\"]*\"|'[^']*'|[^\\s;|&]+");

    /// <summary>
    /// Vrai si une cible de la commande relève d'une règle ; pour une commande d'écriture, seule la
    /// dernière cible est examinée.
    /// </summary>
    private static bool ContainsRuleMatch(string chemin, List<SpaceEntry> regles)
    {
        // One context is built and passed by reference to every MatchesAnyRule call in this
        // method.
        var contexte = new RuleHolder { regles = regles };
        // Group 1 of each match of the resource pattern is tested first. Any hit returns true,
        // whatever kind of command this is.
        foreach (Match m in Regex.Matches(chemin, StringResources.GetString2880()))
            if (MatchesAnyRule(m.Groups[1].Value, ref contexte))
                return true;
        // Without a write command, only the pattern matches above can lead to true.
        if (!WriteCommandRegex().IsMatch(chemin))
            return false;
        // Tokens kept by MatchesPattern are candidate targets. Only the last one is tested, so for
        // a command with two targets only the second decides.
        var cibles = TokenRegex().Matches(chemin).Cast<Match>()
            .Select(m => m.Value).Where(DelegateCache.SharedInstance.MatchesPattern).ToList();
        if (cibles.Count > 0)
            return MatchesAnyRule(cibles[^1], ref contexte);
        return false;
    }

    /// <summary>
    /// Vrai si le fichier n'est présent qu'en ligne : hors ligne, ou rapatrié seulement à l'ouverture
    /// ou à l'accès aux données.
    /// </summary>
    public static bool IsOfflineFile(string chemin)
    {
        // These values are the Windows recall-on-open and recall-on-data-access attributes.
        // FileAttributes has no members for them, so they are cast from their numbers.
        const FileAttributes rappelALOuverture = (FileAttributes)0x40000;
        const FileAttributes rappelALAcces = (FileAttributes)0x400000;
        // A missing or unreadable file counts as local, so the caller goes on and may try to read
        // it.
        try { return (File.GetAttributes(chemin) & (FileAttributes.Offline | rappelALOuverture | rappelALAcces)) != 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Réduit un texte à ses caractères nus en minuscules, sans diacritique.</summary>
    internal static string RemoveAccents(string t)
    {
        // FormD splits a precomposed letter into its base letter and its combining marks. Dropping
        // the marks then removes the accents, so "Été" becomes "ete". A letter with no
        // decomposition passes through unchanged apart from lowercasing.
        var composé = t.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(composé.Length);
        foreach (var c in composé)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cherche les termes du sujet dans les noms et, si demandé, dans le contenu des fichiers des espaces.
    /// Le <paramref name="budget"/> borne en secondes la durée totale du parcours.
    /// </summary>
    internal static (List<SearchHit> Trouvailles, string Bilan) SearchFiles(List<SpaceEntry> regles, string sujet, bool lireContenu = true, int max = 25, int budget = 25)
    {
        // Both the subject and the names are normalised the same way, so matching ignores case and
        // accents. Terms shorter than two characters are dropped: "Rapport d'été" gives "rapport"
        // and "ete", because "d" is split off at the apostrophe and then removed.
        var termes = RemoveAccents(sujet).Split([' ', ',', ';', '\'', '"', '«', '»'], StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 2).Distinct().ToList();
        var brut = new List<SearchHit>();
        // An empty term list returns no hits and skips the file walk entirely.
        if (termes.Count == 0)
            return (brut, StringResources.GetString2881());

        var contrainte = Stopwatch.StartNew();
        var scannes = 0;
        var lus = 0;
        var cachesProteges = 0;
        var coupe = false;
        // Recursion is handled by the explicit stack below rather than by the enumerator, so
        // skipped folders can be filtered at each level. Inaccessible entries are ignored and
        // system-attributed entries are left out.
        var etat = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System,
        };

        foreach (var espace in GetEnabledSpaces(regles).Where(DelegateCache.SharedInstance.HasReadDirectory))
        {
            // The walk is depth-first. Subfolders are pushed before the files of the current
            // folder are scored, and they are popped in reverse order.
            var pile = new Stack<string>();
            pile.Push(espace.Lecture);
            while (pile.Count > 0 && !coupe)
            {
                var dossier = pile.Pop();
                List<string> fichiers;
                List<string> sousDossiers;
                try
                {
                    // Both lists are materialised inside the try, so an error while enumerating is
                    // caught here rather than during scoring.
                    fichiers = Directory.EnumerateFiles(dossier, StringResources.GetString2389(), etat).ToList();
                    sousDossiers = Directory.EnumerateDirectories(dossier, StringResources.GetString2389(), etat)
                        .Where(DelegateCache.SharedInstance.IsNotSkippedFolder).ToList();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Dossier illisible : on passe au suivant.
                    continue;
                }
                foreach (var sousDossier in sousDossiers)
                    pile.Push(sousDossier);
                foreach (var chemin in fichiers)
                {
                    // The cap of 60,000 files and the time budget apply to the whole search, not
                    // to each space. Once coupe is set, the while loop of every later space stops
                    // at once.
                    if (++scannes > 60000 || contrainte.Elapsed.TotalSeconds > budget)
                    {
                        coupe = true;
                        break;
                    }
                    var carbone = RemoveAccents(Path.GetFileName(chemin));
                    var nom = RemoveAccents(Path.GetRelativePath(espace.Lecture, chemin));
                    // Each term scores 4 if it is in the file name, or else 1 if it appears only
                    // in the relative path. With the terms "rapport" and "ete" and the file
                    // Projets\Ete\rapport.docx, the score is 4 + 1 = 5.
                    var score = termes.Sum(t => carbone.Contains(t) ? 4 : nom.Contains(t) ? 1 : 0);
                    var ext = Path.GetExtension(chemin);
                    var note = StringResources.GetString138();
                    var extrait = StringResources.GetString138();
                    var protege = IsOfflineFile(chemin);
                    if (protege)
                        cachesProteges++;
                    // Extensions in ExtensionsGoogle and offline files only get a note, and their
                    // content is never opened. A file in both cases gets the Google note but is
                    // still counted as protected.
                    if (ExtensionsGoogle.Contains(ext))
                        note = StringResources.GetString2882();
                    else if (protege)
                        note = StringResources.GetString2883();
                    else if (lireContenu)
                    {
                        if (ExtensionsTexte.Contains(ext) || ExtensionsOffice.Contains(ext))
                            try
                            {
                                // Office files are read up to 15,000,000 bytes and text files up
                                // to 3,000,000 bytes. Larger files keep their name score.
                                if (new FileInfo(chemin).Length <= (ExtensionsOffice.Contains(ext) ? 15_000_000 : 3_000_000))
                                {
                                    lus++;
                                    var texte = ReadDocumentText(chemin);
                                    var contenu = RemoveAccents(texte);
                                    var correspond = termes.Where(contenu.Contains).ToList();
                                    // Each term found in the content adds 2. The snippet is taken
                                    // around the first matching term, in the order of the subject.
                                    score += correspond.Count * 2;
                                    if (correspond.Count > 0)
                                        extrait = ExtractSnippet(texte, contenu, correspond[0]);
                                }
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or XmlException)
                            {
                                // Fichier verrouillé, archive illisible ou XML mal formé : le fichier garde le score de son nom.
                            }
                    }
                    // Files with a score of zero are not reported, even if they were read.
                    if (score > 0)
                        brut.Add(new SearchHit { Chemin = chemin, Espace = espace.DisplayName, Score = score, Extrait = extrait, Note = note });
                }
            }
        }
        // Ties on score go to the shorter path. The list is cut to max only after the whole walk.
        brut = brut.OrderByDescending(t => t.Score).ThenBy(t => t.Chemin.Length).Take(max).ToList();
        // The summary gives the number of files scanned, the number read and the elapsed time.
        // Protected files and a cut walk add further parts.
        var tempo = $"{scannes}{StringResources.GetString2884()}{lus}{StringResources.GetString2885()}{contrainte.Elapsed.TotalSeconds.ToString(StringResources.GetString387())}{StringResources.GetString2189()}";
        var portes = cachesProteges > 0 ? $"{StringResources.GetString305()}{cachesProteges}{StringResources.GetString2886()}" : StringResources.GetString138();
        var statut = tempo + portes + (coupe ? StringResources.GetString2887() : StringResources.GetString138());
        return (brut, statut);
    }

    /// <summary>
    /// Le passage du texte brut autour de la première occurrence du terme trouvée dans le texte normalisé.
    /// </summary>
    private static string ExtractSnippet(string texte, string normalise, string terme)
    {
        // The position found in the normalised text is reused as an offset into the raw text. The
        // two texts can differ in length, for example when the raw text already holds separate
        // combining marks, so the offset may drift and is bounds-checked against the raw text.
        var position = normalise.IndexOf(terme, StringComparison.Ordinal);
        if (position < 0 || position >= texte.Length)
            return StringResources.GetString138();
        // The window runs from 80 characters before to 140 characters after the match. For a match
        // at 200 in a 1,000-character text, that is characters 120 to 340, with a marker added on
        // both sides.
        var debut = Math.Max(0, position - 80);
        var fin = Math.Min(texte.Length, position + 140);
        var prefixe = debut > 0 ? StringResources.GetString627() : StringResources.GetString138();
        // The resource pattern is replaced inside the window and the result is trimmed. The end
        // marker is added only when text remains after the window.
        return prefixe + Regex.Replace(texte.Substring(debut, fin - debut), StringResources.GetString795(), StringResources.GetString197()).Trim()
            + (fin < texte.Length ? StringResources.GetString627() : StringResources.GetString138());
    }

    /// <summary>
    /// Le texte d'un fichier : extrait des documents de la suite bureautique, ou les 400 000 premiers
    /// caractères d'un fichier texte.
    /// </summary>
    internal static string ReadDocumentText(string chemin)
    {
        // Only the three resource extensions are opened as archives. Every other extension is read
        // as text.
        var extension = Path.GetExtension(chemin).ToLowerInvariant();
        if (extension == StringResources.GetString2888())
        {
            using (var archive = ZipFile.OpenRead(chemin))
                return ExtractDocxText(archive);
        }
        if (extension == StringResources.GetString2889())
        {
            using (var archive = ZipFile.OpenRead(chemin))
                return ExtractPptxText(archive);
        }
        if (extension == StringResources.GetString2890())
        {
            using (var archive = ZipFile.OpenRead(chemin))
                return ExtractXlsxText(archive);
        }
        // The text is read as UTF-8 unless a byte-order mark says otherwise. ReadBlock fills the
        // buffer up to 400,000 characters or the end of the file, so a longer file is cut there.
        using var lecteur = new StreamReader(chemin, Encoding.UTF8, true);
        var corps = new char[400_000];
        var lu = lecteur.ReadBlock(corps, 0, corps.Length);
        return new string(corps, 0, lu);
    }

    /// <summary>Le document XML d'une entrée de l'archive, ou <c>null</c> si l'entrée manque.</summary>
    private static XDocument? ReadXmlEntry(ZipArchive archive, string entree)
    {
        var e = archive.GetEntry(entree);
        if (e is null)
            return null;
        using var flux = e.Open();
        // Malformed XML throws XmlException and a damaged archive throws InvalidDataException.
        // SearchFiles catches both.
        return XDocument.Load(flux);
    }

    /// <summary>Le texte d'un document de traitement de texte, paragraphe par paragraphe.</summary>
    private static string ExtractDocxText(ZipArchive archive)
    {
        // A missing main entry gives empty text rather than an error.
        var document = ReadXmlEntry(archive, StringResources.GetString2891());
        if (document is null)
            return StringResources.GetString138();
        var paragraphes = document.Descendants()
            .Where(DelegateCache.SharedInstance.IsTitleElement)
            .Select(DelegateCache.SharedInstance.GetDescendantText);
        // The selected elements are joined with the resource separator, one piece per element.
        return string.Join(StringResources.GetString242(), paragraphes);
    }

    /// <summary>Le texte d'un classeur, feuille par feuille et ligne par ligne.</summary>
    private static string ExtractXlsxText(ZipArchive archive)
    {
        var resolveur = new ElementResolver();
        // The shared strings are loaded into the resolver before any cell is resolved, because
        // ResolveElement uses them. A missing entry leaves an empty list.
        resolveur.partages = ReadXmlEntry(archive, StringResources.GetString2894())?
            .Descendants().Where(DelegateCache.SharedInstance.IsSectionTag).Select(DelegateCache.SharedInstance.GetNestedText).ToList() ?? [];
        var feuilles = ReadXmlEntry(archive, StringResources.GetString2895())?
            .Descendants().Where(DelegateCache.SharedInstance.IsSpanTag).Select(DelegateCache.SharedInstance.GetAttributeOrEmpty).ToList() ?? [];
        // Sheets are sorted by GetSheetIndex, then paired with the names in feuilles by position.
        // When a sheet has no name at its index, its 1-based number is used instead.
        var pages = archive.Entries.Where(DelegateCache.SharedInstance.MatchesSheetPattern)
            .OrderBy(DelegateCache.SharedInstance.GetSheetIndex).ToList();
        var sb = new StringBuilder();
        for (var i = 0; i < pages.Count; i++)
        {
            var page = ReadXmlEntry(archive, pages[i].FullName);
            if (page is null)
                continue;
            sb.AppendLine(StringResources.GetString2896() + (i < feuilles.Count ? feuilles[i] : (i + 1).ToString(CultureInfo.InvariantCulture)) + StringResources.GetString2897());
            // Only the first 3,000 selected row elements of each sheet are kept.
            foreach (var ligne in page.Descendants()
                .Where(DelegateCache.SharedInstance.IsRowTag)
                .Take(3_000))
            {
                var cellules = ligne.Elements().Where(DelegateCache.SharedInstance.IsCellTag).Select(resolveur.ResolveElement);
                sb.AppendLine(string.Join(StringResources.GetString2898(), cellules));
            }
        }
        return sb.ToString();
    }

    /// <summary>Le texte d'une présentation, diapositive par diapositive.</summary>
    private static string ExtractPptxText(ZipArchive archive)
    {
        // Slides are sorted by GetEntryIndex. The header number is the 1-based position in that
        // sorted list.
        var slides = archive.Entries.Where(DelegateCache.SharedInstance.MatchesContentPattern)
            .OrderBy(DelegateCache.SharedInstance.GetEntryIndex).ToList();
        var sb = new StringBuilder();
        for (var i = 0; i < slides.Count; i++)
        {
            var slide = ReadXmlEntry(archive, slides[i].FullName);
            if (slide is null)
                continue;
            sb.AppendLine(StringResources.GetString2892() + (i + 1).ToString(CultureInfo.InvariantCulture) + StringResources.GetString2893());
            foreach (var paragraphe in slide.Descendants()
                .Where(DelegateCache.SharedInstance.IsTitleTag))
            {
                var contenu = string.Concat(paragraphe.Descendants().Where(DelegateCache.SharedInstance.IsValueTag).Select(DelegateCache.SharedInstance.GetValueText));
                // Paragraphs whose joined text is empty are not written out.
                if (contenu.Length > 0)
                    sb.AppendLine(contenu);
            }
        }
        return sb.ToString();
    }

    /// <summary>Télécharge une page et rend son corps, ou <c>null</c> en cas d'échec ou de réponse écartée.</summary>
    private static string? FetchPageText(string adresse)
    {
        try
        {
            // Each call creates its own client with a 20-second timeout. It blocks the calling
            // thread until the response and the body have arrived.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var reponse = http.GetAsync(adresse).GetAwaiter().GetResult();
            // A response is rejected when its status is not a success, when the host of its final
            // request contains the resource string, or when its media type contains the other
            // resource string.
            if (!reponse.IsSuccessStatusCode
                || (reponse.RequestMessage?.RequestUri?.Host.Contains(StringResources.GetString2899(), StringComparison.OrdinalIgnoreCase) ?? false)
                || (reponse.Content.Headers.ContentType?.MediaType?.Contains(StringResources.GetString2900(), StringComparison.OrdinalIgnoreCase) ?? false))
                return null;
            return reponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Hors ligne ou hôte injoignable.
            return null;
        }
    }

    /// <summary>
    /// Le message qui accompagne un manifeste de paquet : le contenu publié s'il a pu être téléchargé,
    /// sinon les indications pour le récupérer soi-même.
    /// </summary>
    internal static string BuildDownloadMessage(string chemin)
    {
        string? nom = null, version = null;
        try
        {
            // The name and version come from two keys of the JSON root. Any parse or read failure
            // leaves both null and falls through to the guidance message.
            var racine = JsonNode.Parse(File.ReadAllText(chemin));
            nom = (string?)racine?[StringResources.GetString2901()];
            version = (string?)racine?[StringResources.GetString2902()];
            // When there is no name key, group 1 of the resource pattern applied to another key
            // supplies the name. An empty group leaves the name null.
            if (nom is null && (string?)racine?[StringResources.GetString594()] is { } reference)
            {
                var identifiant = Regex.Match(reference, StringResources.GetString2903()).Groups[1].Value;
                nom = identifiant.Length > 0 ? identifiant : null;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException) { }

        var extension = Path.GetExtension(chemin).ToLowerInvariant();
        // The extension selects a header and a folder. An unknown extension uses the same resource
        // for both.
        var (entete, dossier) = extension == StringResources.GetString2904() ? (StringResources.GetString2906(), StringResources.GetString2907())
            : extension == StringResources.GetString2905() ? (StringResources.GetString2908(), StringResources.GetString2909())
            : (StringResources.GetString2910(), StringResources.GetString2910());
        // Without a name, no download is attempted and only the file name and folder are reported.
        if (nom is null)
            return StringResources.GetString2176() + Path.GetFileName(chemin) + StringResources.GetString2911() + dossier + StringResources.GetString2912();

        var depot = StringResources.GetString2913() + entete + StringResources.GetString2914() + nom;
        var net = extension == StringResources.GetString2904() ? depot + StringResources.GetString2915()
            : extension == StringResources.GetString2905() ? depot + StringResources.GetString2916()
            : depot + StringResources.GetString2917();
        // Only a non-empty result from Telecharger is used. Null or empty content falls back to
        // the guidance that follows.
        var miroir = Telecharger(net);
        if (miroir is { Length: > 0 })
            return StringResources.GetString2918() + (extension == StringResources.GetString2904() ? StringResources.GetString2921()
                : extension == StringResources.GetString2905() ? StringResources.GetString2920() : StringResources.GetString2919()) + StringResources.GetString676()
                + Path.GetFileNameWithoutExtension(chemin) + StringResources.GetString292() + miroir;

        // The version part is added only when the manifest gave one. The message ends with the
        // base address built above.
        return StringResources.GetString2176() + Path.GetFileName(chemin) + StringResources.GetString2911() + dossier + StringResources.GetString2922()
            + (version is null ? StringResources.GetString138() : StringResources.GetString2923() + version + StringResources.GetString381()) + StringResources.GetString2924()
            + StringResources.GetString2925() + nom + StringResources.GetString2926()
            + StringResources.GetString2927() + StringResources.GetString1197() + StringResources.GetString2928() + depot;
    }

    /// <summary>L'espace actif dont relève le chemin, ou <c>null</c>.</summary>
    private static SpaceEntry FindRootFor(List<SpaceEntry> regles, string chemin)
    {
        // The first enabled space whose root is a case-insensitive prefix of the path is returned.
        // When none matches, FirstOrDefault returns null even though the return type is not marked
        // nullable.
        return GetEnabledSpaces(regles).FirstOrDefault(r => chemin.StartsWith(r.Racine, StringComparison.OrdinalIgnoreCase));
    }
}
