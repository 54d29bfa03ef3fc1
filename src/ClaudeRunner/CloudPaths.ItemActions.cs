/*
 * Carries out write, delete, move and rename actions on items in a cloud space, and defines small
 * holder classes that each store one captured value and expose a single match, combine, describe
 * or score method. Each action first gets the account for the space and makes sure the space root
 * exists. It then locates the item, makes one account-service call to change it, and returns a
 * message assembled from resource strings. The holder classes have their public fields assigned
 * before their method is called, typically as predicates or selectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClaudeRunner
{
    internal static partial class CloudPaths
    {
        private sealed partial class ContentPreviewer
        {
            /// <summary>
            /// Writes the text in contenu to the address in one of two ways. If the address has a
            /// link id, the existing file is overwritten in place. Otherwise the path below the
            /// space's write location is walked, folders are created as needed, and the last
            /// segment is uploaded as a new file or replaces a file of the same name.
            /// </summary>
            internal async Task<string> PreviewAsync(CancellationToken annulation)
            {
                IAccountService compte = GetAccountOrThrow(espace);
                // The same cache is passed to TryCopyItemAsync and GetItemPathAsync, so entries
                // looked up once are reused while this request runs.
                Dictionary<string, FileEntry> cache = new();
                FileEntry racine = await EnsureSpaceRootAsync(compte, espace, annulation);
                // The encoder is built with no byte order mark, so the uploaded bytes are exactly
                // the UTF-8 encoding of the text.
                byte[] octets = new UTF8Encoding(false).GetBytes(contenu);
                string? id = adresse.LinkId;
                if (id != null)
                {
                    FileEntry? fichier = await compte.GetFolder(id, annulation);
                    // A missing or trashed file yields a not-found message that names the raw
                    // address and the space.
                    if (fichier == null || fichier.Corbeille)
                        return Resources.StringResources.uW() + adresse.Brut + Resources.StringResources.bLM() + espace.DisplayName + Resources.StringResources.GetString232();
                    // Short-circuit order matters: the root and folders are refused before
                    // TryCopyItemAsync runs, and any false result from it also returns refus.
                    if (fichier.Id == racine.Id || fichier.Dossier || !await TryCopyItemAsync(compte, fichier, racine.Id, cache, annulation))
                        return refus;
                    // When the file's Mime starts with the resource prefix, a fixed type label is
                    // sent. Otherwise the label comes from the file name.
                    FileEntry ecrit = await compte.UploadFileContent(fichier.Id, octets, fichier.Mime.StartsWith(Resources.StringResources.zX(), StringComparison.Ordinal) ? Resources.StringResources.aac() : GetFileTypeLabel(fichier.Name), annulation);
                    return Resources.StringResources.CHK() + espace.DisplayName + Resources.StringResources.GetString235() + await GetItemPathAsync(compte, ecrit, cache, annulation) + Resources.StringResources.GetString262() + espace.MatchKey + Resources.StringResources.GetString297() + ecrit.Id + Resources.StringResources.di();
                }

                // Drops the segments the address shares with the write location. For example, a
                // write path of two segments and an address of four leaves two: one folder, then
                // the file name. The address must have at least one segment beyond the write
                // location.
                string[] segments = SplitPathSegments(adresse.Chemin).Skip(SplitPathSegments(ExtractPathAfterMarker(espace.Ecriture)).Length).ToArray();
                FileEntry dossier = racine;
                foreach (string segment in new ArraySegment<string>(segments, 0, segments.Length - 1))
                    dossier = await CreateFolderAsync(compte, dossier.Id, segment, true, annulation);

                string nom = segments[^1];
                // Folders are skipped and names are compared ignoring case. If several files
                // differ only in case, the first one listed is replaced.
                FileEntry? existant = (await compte.GetItem(dossier.Id, annulation)).FirstOrDefault(entree => !entree.Dossier && string.Equals(entree.Name, nom, StringComparison.OrdinalIgnoreCase));
                FileEntry resultat = (existant == null) ? await compte.UploadFile(dossier.Id, nom, octets, GetFileTypeLabel(nom), annulation) : await compte.UploadFileContent(existant.Id, octets, GetFileTypeLabel(nom), annulation);
                // The leading resource string differs for a newly created file versus an updated
                // one; the rest of the message is the same.
                return (existant == null ? Resources.StringResources.aCu() : Resources.StringResources.aCV()) + Resources.StringResources.aCv() + espace.DisplayName + Resources.StringResources.GetString235() + espace.MatchKey + Resources.StringResources.aAr() + string.Join(Resources.StringResources.IH(), SplitPathSegments(adresse.Chemin)) + Resources.StringResources.GetString262() + espace.MatchKey + Resources.StringResources.GetString297() + resultat.Id + Resources.StringResources.di();
            }
        }

        /// <summary>
        /// Deletes the single item that the address resolves to within the space.
        /// </summary>
        private sealed class ItemDeleter
        {
            public SpaceEntry espace;
            public AddressInfo adresse;

            internal async Task<string> DeleteAsync(CancellationToken annulation)
            {
                IAccountService compte = GetAccountOrThrow(espace);
                // If no item is found, the second tuple value is returned unchanged as the message
                // to the caller.
                var (element, contexte) = await UploadToFolderAsync(compte, adresse, await EnsureSpaceRootAsync(compte, espace, annulation), annulation);
                if (element == null)
                    return contexte;
                await compte.DeleteItem(element.Id, annulation);
                return Resources.StringResources.CHk() + espace.DisplayName + Resources.StringResources.CHL() + element.Name;
            }
        }

        /// <summary>
        /// Renames or moves an item within its own space. vers is either a bare new name or a
        /// destination address that is resolved against regles.
        /// </summary>
        private sealed class ItemMover
        {
            public SpaceEntry espace;
            public AddressInfo adresse;
            public string vers;
            public List<SpaceEntry> regles;

            internal async Task<string> MoveAsync(CancellationToken annulation)
            {
                IAccountService compte = GetAccountOrThrow(espace);
                FileEntry racine = await EnsureSpaceRootAsync(compte, espace, annulation);
                var (element, contexte) = await UploadToFolderAsync(compte, adresse, racine, annulation);
                if (element == null)
                    return contexte;
                // Surrounding whitespace and double quotes are removed, so  "a.txt"  becomes
                // a.txt.
                string cible = vers.Trim().Trim('"');
                // A target with no slash or backslash that does not resolve as an address is
                // treated as a rename.
                if (!cible.Contains('/') && !cible.Contains('\\') && ResolveCloudAddress(regles, cible) == null)
                {
                    // One particular target value is refused with a translated message instead of
                    // being renamed to.
                    if (cible == Resources.StringResources.GetString138())
                        return global::IdeaBoard2.Translator.Translate(Resources.StringResources.CHl());
                    FileEntry renomme = await compte.RenameItem(element.Id, cible, annulation);
                    return Resources.StringResources.CHM() + espace.DisplayName + Resources.StringResources.GetString235() + element.Name + Resources.StringResources.Ll() + renomme.Name;
                }

                // The target is tried as given, then prefixed with the space's match key and
                // separator, so a path relative to the space also resolves.
                AddressInfo? destination = ResolveCloudAddress(regles, cible) ?? ResolveCloudAddress(regles, espace.MatchKey + Resources.StringResources.GetString297() + cible);
                // Moves to another space are refused. The check uses reference equality on the
                // resolved space.
                if (destination == null || !ReferenceEquals(destination.Espace, espace))
                    return global::IdeaBoard2.Translator.Translate(Resources.StringResources.CHm());

                string? id = destination.LinkId;
                FileEntry? dossier = id != null
                    ? await compte.GetFolder(id, annulation)
                    : await ResolveFromPathAsync(compte, destination.Chemin ?? Resources.StringResources.GetString138(), annulation, null);
                // If the destination folder is missing but its path lies under the write location,
                // the folders beyond the write location are created one by one, starting from the
                // root.
                if (dossier == null && destination.Chemin is string chemin && PathStartsWithSegments(chemin, ExtractPathAfterMarker(espace.Ecriture)))
                {
                    dossier = racine;
                    foreach (string segment in SplitPathSegments(chemin).Skip(SplitPathSegments(ExtractPathAfterMarker(espace.Ecriture)).Length))
                        dossier = await CreateFolderAsync(compte, dossier.Id, segment, true, annulation);
                }

                // The destination must exist, must be a folder, and must pass TryCopyItemAsync
                // with a fresh cache. Otherwise a message naming the write location is returned.
                if (dossier == null || !dossier.Dossier || !await TryCopyItemAsync(compte, dossier, racine.Id, new Dictionary<string, FileEntry>(), annulation))
                    return Resources.StringResources.CHN() + Resources.StringResources.la() + Resources.StringResources.KR() + espace.Ecriture + Resources.StringResources.kC();
                await compte.MoveItem(element.Id, dossier.Id, annulation);
                // When the destination is the root, the message shows the write location instead
                // of a folder name.
                return Resources.StringResources.CHn() + espace.DisplayName + Resources.StringResources.GetString235() + element.Name + Resources.StringResources.Ll() + ((dossier.Id == racine.Id) ? espace.Ecriture : dossier.Name);
            }
        }

        /// <summary>
        /// Matches providers whose root equals chemin, ignoring trailing separators.
        /// </summary>
        private sealed class ProviderRootFilter
        {
            public string chemin;

            internal bool Matches(ProviderInfo info)
            {
                return SamePathIgnoringTrailing(info.Racine, chemin);
            }
        }

        /// <summary>
        /// Joins the captured root with a child name using Path.Combine.
        /// </summary>
        private sealed class RootCombiner
        {
            public string racine;

            internal string Combine(string nom)
            {
                return Path.Combine(racine, nom);
            }
        }

        /// <summary>
        /// Selects sync targets that share the detected provider's root, ignoring trailing
        /// separators.
        /// </summary>
        private sealed class DetectedRootFilter
        {
            public ProviderInfo detecte;

            internal bool Matches(SyncTarget cible)
            {
                return SamePathIgnoringTrailing(cible.Racine, detecte.Racine);
            }
        }

        /// <summary>
        /// Compares a segment with the stored segment at the same index, ignoring case; index must
        /// be within segments.
        /// </summary>
        private sealed class SegmentComparer
        {
            public string[] segments;

            internal bool Matches(string segment, int index)
            {
                return string.Equals(segment, segments[index], StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Builds one line per sync target from its name and its access status, checked against the
        /// captured process set.
        /// </summary>
        private sealed class ProcessCollector
        {
            public HashSet<string> processus;

            internal string Describe(SyncTarget cible)
            {
                return cible.DisplayName + Resources.StringResources.GetString262() + GetAccessStatus(cible, processus) + Resources.StringResources.di();
            }
        }

        /// <summary>
        /// True when chemin equals or lies below the space's root.
        /// </summary>
        private sealed class ChemineContext
        {
            public string chemin;

            internal bool IsUnderRoot(SpaceEntry espace)
            {
                return IsSameOrSubPath(chemin, espace.Racine);
            }
        }

        private sealed class FileContext
        {
            public string fichier;

            internal bool IsUnderRoot(SpaceEntry espace)
            {
                return IsSameOrSubPath(fichier, espace.Racine);
            }
        }

        private sealed class PathContext
        {
            public string chemin;

            internal bool IsUnderRoot(SpaceEntry espace)
            {
                return IsSameOrSubPath(chemin, espace.Racine);
            }
        }

        /// <summary>
        /// True for a path inside the space root, with trailing backslashes removed, that is not at
        /// or below the write location.
        /// </summary>
        private sealed class WriteExcludedFilter
        {
            public string chemin;

            internal bool Matches(SpaceEntry espace)
            {
                return IsSameOrSubPath(chemin, espace.Racine.TrimEnd('\\')) && !IsSameOrSubPath(chemin, espace.Ecriture);
            }
        }

        /// <summary>
        /// Scores a word against a name and a relative path. For example, with nom "report.txt",
        /// relatif "docs\report.txt" and mot "docs", the result is 1.
        /// </summary>
        private sealed class NameScorer
        {
            public string nom;
            public string relatif;

            internal int Score(string mot)
            {
                // Contains is ordinal and case-sensitive. A hit in the name scores 3, a hit only
                // in the relative path scores 1, and no hit scores 0.
                if (!nom.Contains(mot))
                    return relatif.Contains(mot) ? 1 : 0;
                return 3;
            }
        }

        private sealed class LowerPathMatcher
        {
            public string bas;

            /// <summary>
            /// Plain ordinal Contains with no case folding here, so the word must already match the
            /// case of bas.
            /// </summary>
            internal bool Contains(string mot)
            {
                return bas.Contains(mot);
            }
        }
    }
}
