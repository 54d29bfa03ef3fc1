/*
 * Resolves, walks and creates folders in a cloud account through IAccountService, working on
 * FileEntry parent ids and child listings. FindItemByIdAsync memoises lookups in a caller-supplied
 * dictionary, which GetItemPathAsync and TryCopyItemAsync share while climbing parent chains.
 * UploadToFolderAsync resolves an address to a folder, then accepts it only when it lies strictly
 * below the space's write folder. EnsureSpaceRootAsync and OpenProjectAsync build folder chains by
 * repeated CreateFolderAsync calls, each step using the previous folder's id as parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IdeaBoard2;
using Resources;
namespace ClaudeRunner
{
	internal static partial class CloudPaths
	{
		/// <summary>
		/// Climbs only the first parent, at most 25 levels. Example: c under B under A under the
		/// root gives [A, B, c]; the loop stops when the parent id equals RacineId.
		/// </summary>
		internal static async Task<string> GetItemPathAsync(IAccountService e, FileEntry element, Dictionary<string, FileEntry> cache, CancellationToken annulation)
		{
			List<string> chemin = new List<string> { element.Name };
			FileEntry courant = element;
			for (int profondeur = 0; profondeur < 25 && courant.Parents.Count > 0; profondeur++)
			{
				if (courant.Parents[0] == e.RacineId)
				{
					break;
				}
				FileEntry dossier = await FindItemByIdAsync(e, courant.Parents[0], cache, annulation);
				// A fetched folder with no parents stops the climb without adding its own name.
				if (dossier == null || dossier.Parents.Count == 0)
				{
					break;
				}
				chemin.Insert(0, dossier.Name);
				courant = dossier;
			}
			return string.Join(StringResources.GetString846(), chemin);
		}
		/// <summary>
		/// Breadth-first walk over all parents of element, returning true once dossierId is
		/// reached, so it tests whether dossierId is element itself or one of its ancestors. The
		/// walk gives up after 60 distinct ids.
		/// </summary>
		internal static async Task<bool> TryCopyItemAsync(IAccountService e, FileEntry element, string dossierId, Dictionary<string, FileEntry> cache, CancellationToken annulation)
		{
			Queue<string> file = new Queue<string>([element.Id]);
			HashSet<string> hashSet = new HashSet<string>();
			while (file.Count > 0 && hashSet.Count < 60)
			{
				string text = file.Dequeue();
				if (text == dossierId)
				{
					return true;
				}
				// Ids reached through several parents are expanded only once.
				if (!hashSet.Add(text))
				{
					continue;
				}
				FileEntry obj;
				if (text == element.Id)
				{
					obj = element;
				}
				else
				{
					obj = await FindItemByIdAsync(e, text, cache, annulation);
				}
				// An id that cannot be fetched contributes no parents instead of failing.
				foreach (string item in obj?.Parents ?? new List<string>())
				{
					file.Enqueue(item);
				}
			}
			return false;
		}
		/// <summary>
		/// Returns either the resolved folder with a null error, or null with a message. LinkId
		/// takes precedence over Chemin.
		/// </summary>
		internal static async Task<(FileEntry ecriture, string erreur)> UploadToFolderAsync(IAccountService e, AddressInfo adresse, FileEntry ecriture, CancellationToken annulation)
		{
			SpaceEntry espace = adresse.Espace;
			string refus = $"{StringResources.GetString2776()}{espace.DisplayName}{StringResources.GetString2777()}{StringResources.GetString1197()}{StringResources.GetString1074()}{espace.Ecriture}{StringResources.GetString1096()}";
			FileEntry trouve;
			if (adresse.LinkId != null)
			{
				trouve = await e.GetFolder(adresse.LinkId, annulation);
			}
			else if (adresse.Chemin != null)
			{
				trouve = await ResolveFromPathAsync(e, adresse.Chemin, annulation, null);
			}
			else
			{
				trouve = null;
			}
			if (trouve == null || trouve.Corbeille)
			{
				return (null, $"{StringResources.GetString2176()}{adresse.Brut}{StringResources.GetString9280()}{espace.DisplayName}{StringResources.GetString232()}");
			}
			// The write folder itself is refused; only folders with it as an ancestor pass.
			if (trouve.Id == ecriture.Id || !await TryCopyItemAsync(e, trouve, ecriture.Id, new Dictionary<string, FileEntry>(), annulation))
			{
				return (null, refus);
			}
			return (trouve, null);
		}
		internal static async Task<FileEntry> CreateFolderAsync(IAccountService e, string parentId, string nom, bool creer, CancellationToken annulation)
		{
			FolderNameMatcher filtre = new FolderNameMatcher();
			filtre.FolderName = nom;
			List<FileEntry> enfants = await e.GetItem(parentId, annulation);
			// A child accepted by IsFolderNamed is preferred; IsFolderNamedIgnoreCase is consulted
			// only when none is.
			FileEntry existant = enfants.FirstOrDefault(new Func<FileEntry, bool>(filtre.IsFolderNamed)) ?? enfants.FirstOrDefault(new Func<FileEntry, bool>(filtre.IsFolderNamedIgnoreCase));
			if (existant != null)
			{
				return existant;
			}
			// With creer false, a missing folder is an Introuvable error instead of a creation.
			if (!creer)
			{
				throw new ProviderException(ErrorKind.Introuvable, Translator.Translate(StringResources.GetString2933() + filtre.FolderName + StringResources.GetString9281()));
			}
			return await e.CreateFolder(parentId, filtre.FolderName, annulation);
		}
		internal static async Task<FileEntry> EnsureSpaceRootAsync(IAccountService e, SpaceEntry espace, CancellationToken annulation)
		{
			// A stored write id is reused only if it still resolves to a folder not in the trash;
			// otherwise the chain is rebuilt from the root.
			if (espace.EcritureId != StringResources.GetString138())
			{
				FileEntry existant = await e.GetFolder(espace.EcritureId, annulation);
				if (existant != null && existant.Dossier && !existant.Corbeille)
				{
					return existant;
				}
			}
			// Placeholder for the root, so the first segment is looked up or created under
			// RacineId.
			FileEntry dossier = new FileEntry { Id = e.RacineId, Dossier = true };
			string[] segments = SplitPathSegments(ExtractPathAfterMarker(espace.Ecriture));
			for (int index = 0; index < segments.Length; index++)
			{
				dossier = await CreateFolderAsync(e, dossier.Id, segments[index], true, annulation);
			}
			return dossier;
		}
		internal static async Task<FileEntry> FindItemByIdAsync(IAccountService e, string id, Dictionary<string, FileEntry> cache, CancellationToken annulation)
		{
			if (!cache.TryGetValue(id, out FileEntry element))
			{
				// A null result is cached too, so a missing id is not fetched again with the same
				// dictionary.
				cache[id] = element = await e.GetFolder(id, annulation);
			}
			return element;
		}
		internal static async Task<SyncTarget> OpenProjectAsync(ProviderAccount compte, string nomProjet, CancellationToken annulation)
		{
			IAccountService client = AccountService.GetWorkspace(compte.AccountId);
			if (client == null)
			{
				throw new ProviderException(ErrorKind.Compte, Translator.Translate(StringResources.GetString9282()));
			}
			string dossierProjetId = SanitizeFolderName(nomProjet);
			// Project folder goes under the root and the write folder inside it, both reused when
			// they already exist.
			FileEntry dossier = await CreateFolderAsync(client, client.RacineId, dossierProjetId, true, annulation);
			FileEntry ecriture = await CreateFolderAsync(client, dossier.Id, StringResources.GetString1197(), true, annulation);
			return new SyncTarget
			{
				Fournisseur = compte.Fournisseur,
				Compte = compte.AccountId,
				DossierProjet = dossierProjetId,
				ProjetCloudId = dossier.Id,
				EcritureCloud = dossierProjetId + StringResources.GetString9283(),
				EcritureCloudId = ecriture.Id
			};
		}
		internal static async Task<FileEntry> ResolveFromPathAsync(IAccountService e, string chemin, CancellationToken annulation, string depuisId = null)
		{
			// With no segments the result is this synthetic root entry.
			FileEntry element = new FileEntry { Id = depuisId ?? e.RacineId, Dossier = true, Name = StringResources.GetString138() };
			string[] segments = SplitPathSegments(chemin);
			for (int index = 0; index < segments.Length; index++)
			{
				SegmentNameMatcher filtre = new SegmentNameMatcher();
				filtre.segment = segments[index];
				// Hitting a non-folder before the path ends means the path cannot resolve.
				if (!element.Dossier)
				{
					return null;
				}
				List<FileEntry> enfants = await e.GetItem(element.Id, annulation);
				FileEntry trouve = enfants.FirstOrDefault(new Func<FileEntry, bool>(filtre.HasSegmentName)) ?? enfants.FirstOrDefault(new Func<FileEntry, bool>(filtre.HasSegmentNameIgnoreCase));
				if (trouve == null)
				{
					return null;
				}
				element = trouve;
			}
			return element;
		}
	}
}
