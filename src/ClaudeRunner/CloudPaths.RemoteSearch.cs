/*
 * Runs searches and item descriptions against a space's account service, plus small predicate
 * holders used with LINQ. Each matcher class carries one field that must be set before its method
 * is passed as a delegate. SearchRunner and ItemDescriber each fetch the account with
 * GetAccountOrThrow and keep a per-call cache dictionary that is shared by TryCopyItemAsync and
 * GetItemPathAsync. Both allow an item only when one of those copy attempts succeeds, unless the
 * space's read id equals resource string 138.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Resources;

namespace ClaudeRunner;

internal static partial class CloudPaths
{
    private sealed partial class SelectionMatcher
    {
        /// <summary>
        /// True when any entry in choisis has a root that CloudPaths.SamePathIgnoringTrailing
        /// judges equal to the target's root.
        /// </summary>
        internal bool IsUnderSelection(SyncTarget target)
        {
            RootMatcher matcher = new RootMatcher();
            matcher.Target = target;
            bool r = choisis.Any(matcher.MatchesTargetRoot);
            return r;
        }
    }

    /// <summary>
    /// Holds the target so MatchesTargetRoot can be passed to Any as a predicate; Target must be
    /// set first.
    /// </summary>
    private sealed class RootMatcher
    {
        public SyncTarget Target;

        public RootMatcher()
        {
        }

        internal bool MatchesTargetRoot(ProviderInfo provider)
        {
            bool r = CloudPaths.SamePathIgnoringTrailing(provider.Racine, this.Target.Racine);
            return r;
        }
    }

    /// <summary>
    /// Predicates over entries that accept only folders whose name equals FolderName, either
    /// ordinally or ignoring case.
    /// </summary>
    private sealed class FolderNameMatcher
    {
        public string FolderName;

        public FolderNameMatcher()
        {
        }

        internal bool IsFolderNamed(FileEntry entry)
        {
            return entry.Dossier && entry.Name == FolderName;
        }

        internal bool IsFolderNamedIgnoreCase(FileEntry entry)
        {
            return entry.Dossier && string.Equals(entry.Name, FolderName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Like FolderNameMatcher but accepts files as well as folders.
    /// </summary>
    private sealed class SegmentNameMatcher
    {
        public string segment;

        public SegmentNameMatcher()
        {
        }

        internal bool HasSegmentName(FileEntry entry)
        {
            return entry.Name == segment;
        }

        internal bool HasSegmentNameIgnoreCase(FileEntry entry)
        {
            return string.Equals(entry.Name, segment, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SearchOptions
    {
        /// <summary>
        /// Words are checked with ordinal, case-sensitive Contains against accent-stripped text, so
        /// they only match text in that same form.
        /// </summary>
        public List<string> mots;
        public bool contenu;
        public int max;
        public bool extraits;

        public SearchOptions()
        {
        }
    }

    private sealed class SearchRunner
    {
        public SpaceEntry espace;
        public SearchOptions Options;

        public SearchRunner()
        {
        }

        /// <summary>
        /// Collects, scores and ranks hits. It can optionally attach snippets for a few small text
        /// hits, within rough time budgets measured from the start of the call.
        /// </summary>
        internal async Task<List<SearchHit>> SearchAsync(CancellationToken annulation)
        {
            IAccountService compte = GetAccountOrThrow(espace);
            Dictionary<string, FileEntry> cache = new Dictionary<string, FileEntry>();
            List<SearchHit> resultats = new List<SearchHit>();
            Stopwatch chrono = Stopwatch.StartNew();
            // At least 25 items are requested so ranking has candidates; with max 10, 25 are
            // fetched and cut to 10 after sorting.
            List<FileEntry> elements = await compte.SearchItems(Options.mots, Options.contenu, Math.Max(Options.max, 25), annulation);
            foreach (FileEntry element in elements)
            {
                WordScorer scorer = new WordScorer();
                // Folders and items in the trash are never returned as hits.
                if (element.Dossier || element.Corbeille) continue;
                // The check is skipped only when the read id equals resource string 138. Otherwise
                // the item is kept if copying succeeds against the read id, then against the write
                // id, and dropped if both fail.
                bool refuse = espace.LectureId != StringResources.GetString138();
                if (refuse) refuse = !await TryCopyItemAsync(compte, element, espace.LectureId, cache, annulation);
                if (refuse) refuse = !await TryCopyItemAsync(compte, element, espace.EcritureId, cache, annulation);
                if (refuse) continue;
                scorer.Text = RemoveAccents(element.Name);
                // Each word found in the name adds 3, and a content match adds 2. With two words,
                // one in the name and a content match, the score is 3+2=5.
                int score = Options.mots.Sum(scorer.ScoreWord) + (element.ParContenu ? 2 : 0);
                string type = GetItemTypeLabel(element);
                // Chemin is built as match key, separator, id; DescribeItem emits the same form.
                resultats.Add(new SearchHit
                {
                    Chemin = espace.MatchKey + StringResources.GetString297() + element.Id,
                    Espace = espace.DisplayName,
                    Score = Math.Max(score, 1),
                    Note = type,
                    Affiche = chrono.Elapsed.TotalSeconds < 20d ? await GetItemPathAsync(compte, element, cache, annulation) : element.Name,
                    Element = element
                });
            }

            // Sorted by descending score and cut to max. The sort is stable, so equal scores keep
            // the service's order.
            resultats = resultats.OrderByDescending(DelegateCache.SharedInstance.GetScore).Take(Options.max).ToList();
            if (Options.extraits)
            {
                // At most three hits that pass IsSmallTextContent are exported. The loop stops
                // once 25 seconds have passed.
                foreach (SearchHit hit in resultats.Where(DelegateCache.SharedInstance.IsSmallTextContent).Take(3))
                {
                    if (chrono.Elapsed.TotalSeconds > 25d) break;
                    try
                    {
                        FileEntry element = hit.Element;
                        ExportedFile fichier = await compte.ExportItem(hit.Element, null, annulation);
                        string texte = ExtractText(element, fichier);
                        if (texte != null)
                        {
                            string plat = RemoveAccents(texte);
                            // The snippet is built around the first option word present in the
                            // accent-stripped text, and is located using both the original and the
                            // stripped text.
                            string mot = Options.mots.FirstOrDefault(plat.Contains);
                            if (mot != null)
                            {
                                hit.Extrait = ExtractSnippet(texte, plat, mot);
                            }
                        }
                    }
                    catch (ProviderException)
                    {
                    }
                }
            }

            return resultats;
        }
    }

    private sealed class WordScorer
    {
        public string Text;

        public WordScorer()
        {
        }

        /// <summary>
        /// Returns a flat 3 when the word occurs anywhere in Text, else 0, so repeated occurrences
        /// add nothing.
        /// </summary>
        internal int ScoreWord(string word)
        {
            if (!Text.Contains(word))
            {
                return 0;
            }

            return 3;
        }
    }

    private sealed class ItemDescriber
    {
        public SpaceEntry espace;
        public AddressInfo adresse;
        public string format;
        public int max;
        public Func<FileEntry, string> LineSelector;

        public ItemDescriber()
        {
        }

        /// <summary>
        /// Resolves the address to one item and returns a text description. A folder yields its
        /// listing, and a file yields its text, capped at max characters, or a saved copy.
        /// </summary>
        internal async Task<string> DescribeAsync(CancellationToken annulation)
        {
            IAccountService compte = GetAccountOrThrow(espace);
            Dictionary<string, FileEntry> cache = new Dictionary<string, FileEntry>();
            FileEntry element;
            string id = adresse.LinkId;
            if (id != null)
            {
                // These two link ids resolve the same way as a path equal to resource string 138.
                // Any other link id is looked up with GetFolder, and a missing link id resolves
                // adresse.Chemin.
                if (id == StringResources.GetString2740() || id == StringResources.GetString2741())
                {
                    element = await ResolveFromPathAsync(compte, StringResources.GetString138(), annulation, null);
                }
                else
                {
                    element = await compte.GetFolder(id, annulation);
                }
            }
            else
            {
                element = await ResolveFromPathAsync(compte, adresse.Chemin, annulation, null);
            }

            // A missing item and a trashed item share one message, with an extra fragment added
            // only for the trashed case.
            if (element == null || element.Corbeille)
            {
                return StringResources.GetString2176() + adresse.Brut + StringResources.GetString9280() + espace.DisplayName
                    + (element?.Corbeille ?? false ? StringResources.GetString11556() : StringResources.GetString138())
                    + StringResources.GetString232();
            }

            // The account root is never subject to the copy check.
            bool refuse = espace.LectureId != StringResources.GetString138() && element.Id != compte.RacineId;
            if (refuse) refuse = !await TryCopyItemAsync(compte, element, espace.LectureId, cache, annulation);
            if (refuse) refuse = !await TryCopyItemAsync(compte, element, espace.EcritureId, cache, annulation);
            if (refuse)
            {
                return StringResources.GetString2176() + adresse.Brut + StringResources.GetString11557() + espace.DisplayName
                    + StringResources.GetString11558() + espace.Lecture + StringResources.GetString11559()
                    + StringResources.GetString1197() + StringResources.GetString273();
            }

            string chemin = element.Id == compte.RacineId || element.Name == StringResources.GetString138()
                ? StringResources.GetString846()
                : await GetItemPathAsync(compte, element, cache, annulation);
            if (element.Dossier)
            {
                List<FileEntry> enfants = await compte.GetItem(element.Id, annulation);
                // At most 400 children are listed. LineSelector defaults to DescribeItem, and ??=
                // stores that default in the field for later calls.
                IEnumerable<string> lignes = enfants.Take(400).Select(LineSelector ??= DescribeItem);
                return espace.DisplayName + StringResources.GetString1088() + chemin + StringResources.GetString2935()
                    + (enfants.Count == 0 ? StringResources.GetString2936() : string.Join(StringResources.GetString242(), lignes));
            }

            // The file is exported before it is known whether its text can be shown, because both
            // branches below need the export.
            ExportedFile fichier = await compte.ExportItem(element, format, annulation);
            string type = GetItemTypeLabel(element);
            string detail;
            if (type == null || type.Length <= 0)
            {
                detail = StringResources.GetString138();
            }
            else
            {
                string export = fichier.Export;
                detail = StringResources.GetString262() + type + (export != null ? StringResources.GetString11560() + export : StringResources.GetString138()) + StringResources.GetString381();
            }

            string entete = espace.DisplayName + StringResources.GetString1088() + chemin + detail
                + StringResources.GetString10241() + espace.MatchKey + StringResources.GetString297() + element.Id
                + StringResources.GetString11561();
            // The text path is skipped when Export equals resource string 2766. It is also skipped
            // when ExtractText returns null, and in both cases the export is saved instead.
            if (fichier.Export != StringResources.GetString2766())
            {
                string texte = ExtractText(element, fichier);
                if (texte != null)
                {
                    string contenu;
                    // Longer text is cut to max characters with a note. When max is 1000 and the
                    // text is 2500 long, the first 1000 characters are kept and the note names
                    // 1000 and 2500.
                    if (texte.Length <= max)
                    {
                        contenu = texte;
                    }
                    else
                    {
                        contenu = texte.Substring(0, max) + StringResources.GetString2947() + max + StringResources.GetString2948() + texte.Length + StringResources.GetString381();
                    }

                    return entete + contenu;
                }
            }

            string sauvegarde = SaveDownloadedFile(element, fichier);
            // When Mime equals resource string 138, the name's extension is reported instead.
            return entete + StringResources.GetString11562()
                + (fichier.Mime == StringResources.GetString138() ? Path.GetExtension(element.Name) : fichier.Mime)
                + StringResources.GetString11563() + sauvegarde;
        }

        /// <summary>
        /// Formats one child line. It adds a folder marker, adds the type label only for files with
        /// a non-empty label, and ends with the match key, separator and id used as the item's
        /// address.
        /// </summary>
        internal string DescribeItem(FileEntry entry)
        {
            string type = GetItemTypeLabel(entry);
            return string.Concat(
                entry.Dossier ? StringResources.GetString2930() : StringResources.GetString138(),
                entry.Name,
                type != null && type.Length > 0 && !entry.Dossier ? StringResources.GetString2962() + type + StringResources.GetString381() : StringResources.GetString138(),
                StringResources.GetString321(),
                espace.MatchKey,
                StringResources.GetString297(),
                entry.Id);
        }
    }

    private sealed partial class ContentPreviewer
    {
        /// <summary>
        /// Inputs and refusal text for the preview logic kept in the other part of this partial
        /// class.
        /// </summary>
        public SpaceEntry espace;
        public string contenu;
        public AddressInfo adresse;
        public string refus;

        public ContentPreviewer()
        {
        }
    }
}
