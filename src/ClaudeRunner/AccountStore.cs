using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Planning;
using Resources;

namespace ClaudeRunner;

/// <summary>
/// Magasin persistant des comptes, chiffré par DPAPI (<see cref="ProtectedData"/>). Un <see
/// cref="System.Threading.Mutex"/> nommé dérivé du dossier de données sérialise les écritures des
/// instances qui ouvriraient le même dossier à la fois.
/// </summary>
internal static class AccountStore
{
    /// <summary>Chemin complet du fichier de magasin.</summary>
    public static string Fichier => Path.Combine(AppPaths.Donnees, StringResources.aAc(), StringResources.aAD());

    private static Mutex Mutex()
    {
        // The path is lowercased before hashing, so two spellings of the same folder that differ
        // only in case share one mutex. The name keeps the first 12 hex characters of the SHA-256
        // digest.
        byte[] empreinte = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(AppPaths.Donnees.ToLowerInvariant()));
        return new Mutex(false, StringResources.aAd() + Convert.ToHexString(empreinte)[..12]);
    }

    private static T Protege<T>(Func<T> action)
    {
        using Mutex mutex = Mutex();
        bool verrouillé = false;
        try
        {
            // After the 10-second timeout the action still runs. The mutex is released only when
            // it was actually acquired.
            try { verrouillé = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { verrouillé = true; }
            return action();
        }
        finally
        {
            if (verrouillé) mutex.ReleaseMutex();
        }
    }

    private static readonly byte[] Entropie = System.Text.Encoding.UTF8.GetBytes(StringResources.aAg());
    private static readonly object verrou = new();
    private static List<ProviderAccount> enMemoire = [];
    private static JsonObject clients = [];
    private static DateTime luLe = DateTime.MinValue;

    /// <summary>Instantané des comptes déjà en mémoire, sans relire le disque.</summary>
    internal static List<ProviderAccount> GetAccounts()
    {
        lock (verrou) { return [.. enMemoire]; }
    }

    /// <summary>Instantané de tous les comptes. Relit le disque seulement si le fichier a changé depuis la dernière lecture.</summary>
    public static List<ProviderAccount> LoadAccounts()
    {
        Rafraichir();
        lock (verrou) { return [.. enMemoire]; }
    }

    private static void Rafraichir()
    {
        // A missing file gives DateTime.MinValue. That matches the initial value of luLe, so
        // nothing is read until a file exists.
        DateTime modif = File.Exists(Fichier) ? File.GetLastWriteTimeUtc(Fichier) : DateTime.MinValue;
        lock (verrou) { if (modif == luLe) return; }
        // The disk read happens outside the lock, so readers of the in-memory copy are not held up
        // by decryption.
        List<ProviderAccount> comptes; JsonObject secrets;
        try { (comptes, secrets) = LireFichier(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A transient read error keeps the copy already in memory; the next call reads again.
            return;
        }
        lock (verrou)
        {
            enMemoire = comptes;
            clients = secrets;
            luLe = modif;
        }
    }

    private static (List<ProviderAccount> Comptes, JsonObject Clients) LireFichier()
    {
        try
        {
            if (!File.Exists(Fichier)) return ([], []);
            byte[] chiffré = File.ReadAllBytes(Fichier);
            string clair = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(chiffré, Entropie, DataProtectionScope.CurrentUser));
            var racine = JsonNode.Parse(clair) as JsonObject ?? [];
            var tableau = (racine[StringResources.aAE()] as JsonArray);
            List<ProviderAccount> comptes = tableau is null ? [] : JsonSerializer.Deserialize<List<ProviderAccount>>(tableau) ?? [];
            var blocClients = racine[StringResources.aAe()] as JsonObject;
            // The block is cloned because a JsonNode can have only one parent. The clone can be
            // attached to a new root later in Écrire.
            return (comptes, blocClients?.DeepClone() as JsonObject ?? []);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // An undecryptable or malformed file is treated as empty. The next save
            // then replaces it with only the new content.
            AccountService.Log(StringResources.aAF(), ex.GetType().Name, StringResources.aAf());
            return ([], []);
        }
    }

    private static void Écrire(List<ProviderAccount> comptes, JsonObject secrets)
    {
        var racine = new JsonObject
        {
            [StringResources.MM()] = 1,
            [StringResources.aAE()] = JsonSerializer.SerializeToNode(comptes),
            [StringResources.aAe()] = secrets.DeepClone()
        };
        // The entropy must be identical when reading, otherwise Unprotect fails for the same user.
        byte[] chiffré = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(racine.ToJsonString()), Entropie, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
        string temporaire = Fichier + StringResources.xG();
        // Writing to a temporary file and then moving it over the target means a reader never sees
        // a half-written store.
        File.WriteAllBytes(temporaire, chiffré);
        File.Move(temporaire, Fichier, true);
        lock (verrou)
        {
            enMemoire = comptes;
            clients = secrets;
            // The new write time is recorded so that the next Rafraichir does not decrypt the file
            // just written.
            luLe = File.GetLastWriteTimeUtc(Fichier);
        }
    }

    /// <summary>Ajoute ou remplace un compte d'après son identifiant.</summary>
    public static void SaveAccount(ProviderAccount compte)
    {
        Protege(() =>
        {
            // The file is re-read while holding the mutex, so changes saved meanwhile by another
            // instance are kept rather than overwritten.
            var (comptes, secrets) = LireFichier();
            comptes.RemoveAll(c => c.AccountId == compte.AccountId);
            comptes.Add(compte);
            Écrire(comptes, secrets);
            return true;
        });
    }

    /// <summary>Modifie un compte existant ; ne recrée pas un compte qui a disparu.</summary>
    public static void UpdateAccount(string id, Action<ProviderAccount> changer)
    {
        Protege(() =>
        {
            var (comptes, secrets) = LireFichier();
            var compte = comptes.FirstOrDefault(c => c.AccountId == id);
            // If the account is missing, the method returns without writing anything.
            if (compte is null) return false;
            changer(compte);
            Écrire(comptes, secrets);
            return true;
        });
    }

    /// <summary>Retire un compte par son identifiant.</summary>
    public static void RemoveAccount(string id)
    {
        Protege(() =>
        {
            var (comptes, secrets) = LireFichier();
            comptes.RemoveAll(c => c.AccountId == id);
            Écrire(comptes, secrets);
            return true;
        });
    }

    /// <summary>Identifiant et clé secrète OAuth d'un fournisseur, ou <see langword="null"/> si aucun.</summary>
    public static (string Id, string Secret)? GetCredentials(string fournisseur)
    {
        Rafraichir();
        JsonObject? bloc; string? id;
        lock (verrou)
        {
            bloc = clients[fournisseur] as JsonObject;
            id = (string?)bloc?[StringResources.jw()];
            if (bloc is null || id is not { Length: > 0 }) return null;
            // A missing secret falls back to a resource default, while a missing or empty id
            // yields null.
            return (id, (string?)bloc[StringResources.aAG()] ?? StringResources.GetString138());
        }
    }

    /// <summary>Enregistre les identifiants OAuth d'un fournisseur. Sérialisation protégée par le verrou inter-processus.</summary>
    public static void SetCredentials(string fournisseur, string id, string secret)
    {
        Protege(() =>
        {
            var (comptes, secrets) = LireFichier();
            secrets[fournisseur] = new JsonObject { [StringResources.jw()] = id, [StringResources.aAG()] = secret };
            Écrire(comptes, secrets);
            return true;
        });
    }
}
