using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Cloud.Providers;
using IdeaBoard2;
using Resources;

namespace ClaudeRunner;

internal static partial class AccountService
{
    public const string Factice = "factice";

    /// <summary>
    /// Liste complète des fournisseurs : les fournisseurs connus, puis un fournisseur
    /// supplémentaire si <c>StorageProvider.Dossier</c> est renseigné.
    /// </summary>
    public static IReadOnlyList<CloudProvider> Fournisseurs
    {
        get
        {
            var factice = StorageProvider.Dossier;
            // Without the extra provider, the shared array itself is returned.
            if (factice is null) return Connus;
            // The extra provider goes into a new copy, so the shared array is never modified.
            var tous = new CloudProvider[Connus.Length + 1];
            Connus.CopyTo(tous, 0);
            tous[^1] = StorageProvider.GetInstance(factice);
            return tous;
        }
    }

    /// <summary>Cherche un fournisseur par son identifiant court, parmi <see cref="Fournisseurs"/>.</summary>
    public static CloudProvider? FindProvider(string id) => Fournisseurs.FirstOrDefault(f => f.ProviderId == id);

    /// <summary>Comptes connus persistés, filtrés optionnellement par fournisseur.</summary>
    public static List<ProviderAccount> GetAccounts(string? fournisseur = null)
        => [.. AccountStore.LoadAccounts().Where(c => fournisseur is null || c.Fournisseur == fournisseur)];

    /// <summary>Retrouve un compte connu par son identifiant.</summary>
    public static ProviderAccount? FindAccount(string id) => AccountStore.LoadAccounts().FirstOrDefault(c => c.AccountId == id);

    /// <summary>État d'un compte connu.</summary>
    public static ConnectionState GetConnectionState(ProviderAccount? compte) => compte switch
    {
        null => ConnectionState.NonConnecte,
        _ when compte.Erreur == StringResources.GetString138() => ConnectionState.Connecte,
        _ when compte.Erreur == StringResources.GetString2695() => ConnectionState.JetonExpire,
        _ => ConnectionState.Erreur,
    };

    /// <summary>Ligne d'état complète d'un compte.</summary>
    public static string DescribeState(ProviderAccount compte) => GetConnectionState(compte) switch
    {
        ConnectionState.NonConnecte => Translator.Translate(StringResources.GetString1284()),
        ConnectionState.Connecte => Translator.Translate(StringResources.GetString2696()) + StringResources.GetString197() + (compte.Email != StringResources.GetString138() ? compte.Email : compte.NomAffiche),
        ConnectionState.JetonExpire => Translator.Translate(StringResources.GetString2697()),
        _ => Translator.Translate(StringResources.GetString715()) + StringResources.GetString235() + compte.Erreur,
    };

    /// <summary>Nom du fournisseur du compte, suffixé de son email quand il est connu.</summary>
    public static string BuildDisplayName(ProviderAccount? compte, string fournisseur) => (FindProvider(fournisseur)?.ProviderName ?? CloudPaths.MapProviderFolder(fournisseur)) + (compte?.Email is { Length: > 0 } ? StringResources.GetString314() + compte.Email : StringResources.GetString138());

    /// <summary>Clé libre pour un fournisseur : la racine, puis la racine suffixée de 2, 3…</summary>
    private static string MakeUniqueKey(string racine, IEnumerable<ProviderAccount> autres)
    {
        // Keys are compared ignoring case. For example, with root "x" and taken keys {"x", "X2"},
        // the loop skips "x2" because it matches "X2", and returns "x3".
        var prises = autres.Select(c => c.AccessKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var cle = racine;
        var suffixe = 2;
        while (prises.Contains(cle))
        {
            cle = racine + suffixe.ToString();
            suffixe++;
        }
        return cle;
    }

    /// <summary>
    /// Appelle un fournisseur pour connecter un compte, complète son identifiant, sa clé
    /// et sa date d'ajout, puis l'enregistre.
    /// </summary>
    public static async Task<ProviderAccount> AddAccountAsync(CloudProvider fournisseur, CancellationToken annulation)
    {
        var résultat = await fournisseur.AuthenticateAsync(annulation);
        résultat.Fournisseur = fournisseur.ProviderId;
        // A missing account id is built from the provider id and the first 8 hex characters of the
        // SHA-256 of the lower-cased email. The same email in any letter case therefore maps to
        // the same id, and adding it again updates that record instead of creating a second one.
        if (résultat.AccountId == StringResources.GetString138()) résultat.AccountId = fournisseur.ProviderId + StringResources.GetString5460() + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(résultat.Email.ToLowerInvariant()))).Substring(0, 8);
        var existant = FindAccount(résultat.AccountId);
        // An account that is added again keeps its access key so it is not renamed. The account
        // itself is left out of the set of taken keys, otherwise it would collide with its own
        // previous key.
        résultat.AccessKey = existant?.AccessKey is { Length: > 0 } cle
            ? cle
            : MakeUniqueKey(fournisseur.ProviderId, AccountStore.LoadAccounts().Where(c => c.AccountId != résultat.AccountId));
        // Re-adding keeps the original date added. Only a new account gets the current time.
        résultat.Ajoute = existant?.Ajoute ?? DateTimeOffset.Now;
        résultat.Erreur = StringResources.GetString138();
        AccountStore.SaveAccount(résultat);
        Log(fournisseur.ProviderName + StringResources.GetString9193() + résultat.Email + StringResources.GetString381());
        return résultat;
    }

    /// <summary>
    /// Déconnecte le compte auprès de son fournisseur s'il est connu, puis le supprime
    /// du stockage ; une erreur du fournisseur est journalisée sans interrompre la suppression.
    /// </summary>
    public static async Task RemoveAccountAsync(ProviderAccount compte, CancellationToken annulation)
    {
        if (FindProvider(compte.Fournisseur) is { } fournisseur)
        {
            // Only these exception types are logged and ignored. Any other type propagates before
            // the store is touched, so the account stays saved.
            try { await fournisseur.SignOutAsync(compte, annulation); }
            catch (Exception exception) when (exception is ProviderException or System.Net.Http.HttpRequestException or TaskCanceledException or IOException) { Log(fournisseur.ProviderName + StringResources.GetString9194(), exception.Message, StringResources.GetString9195()); }
        }
        AccountStore.RemoveAccount(compte.AccountId);
        // The account is removed before the count is read, so the downloads folder is deleted
        // exactly when the last account goes.
        if (AccountStore.LoadAccounts().Count == 0) CloudPaths.DeleteDownloadsFolder();
        Log(BuildDisplayName(compte, compte.Fournisseur) + StringResources.GetString9196());
    }

    /// <summary>Ouvre l'espace d'un compte connu dont le fournisseur est disponible.</summary>
    public static IAccountService? GetWorkspace(string id)
    {
        var compte = FindAccount(id);
        // Returns null when the account is unknown or its provider is missing or unavailable.
        if (compte is null || FindProvider(compte.Fournisseur) is not { Disponible: true } fournisseur) return null;
        return fournisseur.OpenSession(compte);
    }

    /// <summary>
    /// Consulte un espace : compte les dossiers et fichiers de la racine, puis exporte
    /// un fichier d'exemple parmi les trois premiers candidats.
    /// </summary>
    public static async Task<ProviderReport> ScanWorkspaceAsync(IAccountService espace, CancellationToken annulation)
    {
        var statut = new ProviderReport();
        List<FileEntry> entrées;
        try
        {
            entrées = await espace.GetItem(espace.RacineId, annulation);
        }
        catch (ProviderException exception) when (exception.Genre != ErrorKind.Reseau) { statut.Probleme = Translator.Translate(StringResources.GetString9197()) + StringResources.GetString197() + exception.Message; return statut; }
        statut.Dossiers = entrées.Count(e => e.Dossier);
        // Every entry that is not a folder is counted as a file.
        statut.Fichiers = entrées.Count - statut.Dossiers;
        var candidats = entrées.Where(IsSampleCandidate).ToList();
        // If the root has no sample candidate, the search goes one level down, into the first
        // folder only.
        if (candidats.Count == 0 && entrées.FirstOrDefault(e => e.Dossier) is { } dossier)
        {
            try
            {
                candidats = (await espace.GetItem(dossier.Id, annulation)).Where(IsSampleCandidate).ToList();
            }
            catch (ProviderException exception) when (exception.Genre != ErrorKind.Reseau) { statut.Probleme = Translator.Translate(StringResources.GetString9197()) + StringResources.GetString197() + exception.Message; return statut; }
        }
        ProviderException? premierEchec = null;
        // At most three candidates are tried, and the first export that succeeds ends the scan.
        foreach (var fichier in candidats.Take(3))
        {
            try
            {
                var apercu = await espace.ExportItem(fichier, null, annulation);
                statut.Exemple = fichier.Name;
                statut.Octets = apercu.Octets.Length;
                return statut;
            }
            catch (ProviderException exception) when (exception.Genre is ErrorKind.Quota or ErrorKind.AperçuIndisponible or ErrorKind.Autre) { premierEchec ??= exception; }
        }
        // The problem is set only when every attempt failed. With no candidates at all, the report
        // has counts and no sample.
        if (premierEchec is not null) statut.Probleme = Translator.Translate(StringResources.GetString9198()) + StringResources.GetString197() + premierEchec.Message;
        return statut;
    }

    /// <summary>Un fichier qu'on peut exporter pour éprouver l'accès : ni dossier ni élément de la corbeille.</summary>
    private static bool IsSampleCandidate(FileEntry entree) => !entree.Dossier && !entree.Corbeille;

    /// <summary>Nombre suivi du libellé au singulier ou au pluriel, traduit.</summary>
    public static string FormatCount(int nombre, string singulier, string pluriel)
        => Translator.Translate(nombre + StringResources.GetString197() + (nombre > 1 ? pluriel : singulier));

    /// <summary>Lignes de résumé d'une consultation d'espace, chacune marquée valide ou non.</summary>
    public static List<(string Étiquette, bool Valide)> BuildSummaryLines(ProviderReport rapport)
    {
        var Étiquettes = new List<(string Étiquette, bool Valide)>();
        // When the scan found nothing and has a problem, only the problem line is shown, without
        // the folder and file counts.
        if (rapport.Probleme is not null && rapport.Dossiers + rapport.Fichiers == 0 && rapport.Exemple == StringResources.GetString138())
        {
            Étiquettes.Add((StringResources.GetString2699() + rapport.Probleme, false));
            return Étiquettes;
        }
        Étiquettes.Add((StringResources.GetString716() + Translator.Translate(StringResources.GetString2700() + FormatCount(rapport.Dossiers, StringResources.GetString589(), StringResources.GetString2701()) + StringResources.GetString2702() + FormatCount(rapport.Fichiers, StringResources.GetString588(), StringResources.GetString852()) + StringResources.GetString2703()), true));
        if (rapport.Exemple != StringResources.GetString138())
        {
            Étiquettes.Add((StringResources.GetString716() + Translator.Translate(StringResources.GetString2704()) + StringResources.GetString676() + rapport.Exemple + StringResources.GetString1074() + FolderRelocator.FormatSize(rapport.Octets) + StringResources.GetString1096(), true));
        }
        else if (rapport.Probleme is not null)
        {
            Étiquettes.Add((StringResources.GetString2699() + rapport.Probleme, false));
        }
        else
        {
            Étiquettes.Add((Translator.Translate(StringResources.GetString2705()), true));
        }
        return Étiquettes;
    }

    /// <summary>Ligne diagnostique, jetons masqués.</summary>
    public static void Log(string quoi, string? dossier = null, string? detail = null)
        => ErrorLog.WriteLog(Redact(quoi), dossier is null ? null : Redact(dossier), detail);

    // Formes reconnaissables de jetons renvoyés par les fournisseurs.
    private static Regex? tokenRegexCache;
    private static Regex TokenRegex() => tokenRegexCache ??= new Regex(@"\b(ya29\.[\w\-.]+|1//[\w\-]{10,}|EwB[\w\-+/=]{20,}|sl\.[\w\-]{20,})");
    // Paires JSON « "access_token": "…" » et semblables.
    private static Regex? jsonSecretRegexCache;
    private static Regex JsonSecretRegex() => jsonSecretRegexCache ??= new Regex("\"(access_token|refresh_token|id_token|client_secret|code_verifier|token)\"\\s*:\\s*\"[^\"]*\"", RegexOptions.IgnoreCase);
    // En-têtes « Bearer … » et paramètres « access_token=… » et semblables.
    private static Regex? assignmentSecretRegexCache;
    private static Regex AssignmentSecretRegex() => assignmentSecretRegexCache ??= new Regex("(?i)\\b(Bearer\\s+)\\S+|\\b((?:access_token|refresh_token|client_secret|code|code_verifier|token)=)[^&\\s\"]+");

    /// <summary>
    /// Masque les jetons d'accès et de renouvellement des comptes connus, ainsi que les
    /// formes de jeton reconnaissables.
    /// </summary>
    public static string Redact(string texte)
    {
        if (string.IsNullOrEmpty(texte)) return texte;
        foreach (var compte in AccountStore.GetAccounts())
            foreach (var secret in new[] { compte.Acces, compte.Renouvellement })
                if (secret.Length >= 8) texte = texte.Replace(secret, StringResources.GetString2706());
        // Secrets of known accounts are replaced first, then the generic token shapes, then JSON
        // pairs, then headers and parameters.
        texte = TokenRegex().Replace(texte, StringResources.GetString2706());
        // The JSON key name is kept, and only the value is replaced.
        texte = JsonSecretRegex().Replace(texte, static (Match correspondance) => StringResources.GetString196() + correspondance.Groups[1].Value + StringResources.GetString9192());
        // The "Bearer " prefix (group 1) or the "name=" prefix (group 2) is kept, and only the
        // value after it is masked.
        return AssignmentSecretRegex().Replace(texte, static correspondance => correspondance.Groups[1].Success ? correspondance.Groups[1].Value + StringResources.GetString2706() : correspondance.Groups[2].Value + StringResources.GetString2706());
    }

    /// <summary>Fournisseurs connus, dans l'ordre d'affichage.</summary>
    private static readonly CloudProvider[] Connus =
    [ GoogleDriveProvider.Instance,
      new UnavailableProvider(StringResources.GetString2707(), StringResources.GetString2371(), System.Drawing.Color.FromArgb(40, 140, 225), ProviderIcons.DrawCloudIcon),
      new UnavailableProvider(StringResources.GetString2708(), StringResources.GetString2372(), System.Drawing.Color.FromArgb(0, 110, 254), ProviderIcons.DrawDotsIcon) ];
}
