/*
 * Finds the newest build published by the configured update sources, downloads and checks it, then
 * hands over to it through a two-step restart. ConfiguredSources feeds both the latest-release
 * search, where FindLatestPublicationAsync fetches every source in parallel through
 * FetchPublicationAsync and ParsePublication, and the full listing built by FetchAllVersionsAsync.
 * DownloadPublicationAsync or PrepareInstaller leaves the candidate at the fixed path Nouveau, and
 * RestartApplication starts it with "--mise-a-jour pid path". That copy's ApplyUpdateFromArgs
 * waits, overwrites the old executable and relaunches it with "--mise-a-jour-remplacee", which
 * HandleInstalledArg reads. One HttpClient and the Telecharge and Nouveau paths are shared by all
 * of these steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Animation;
using App.Drawing;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>Vérifie s'il existe une publication plus récente du banc.</summary>
internal static partial class UpdateService
{
    /// <summary>
    /// Three-part version of this assembly, or 1.0.0 when the assembly has none. Feed publications
    /// at or below it are dropped, so it sets the lower bound for any update.
    /// </summary>
    public static readonly Version Actuelle = Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0));

    // Un seul HttpClient partagé, sans délai global : un téléchargement complet peut
    // être long. Chaque requête pose son propre délai par un CancellationTokenSource lié.
    public static readonly HttpClient Http = CreateHttpClient();

    public const string AncienExe = "WorkbenchClaude.exe";
    public const string AncienProduit = "Workbench Claude";
    public const string NouveauProduit = "Crew Workbench";

    /// <summary>Clés AssemblyMetadata des sources, dans l'ordre de préférence.</summary>
    private static readonly string[] OrdreDesSources = ["mise-a-jour.serveur", "mise-a-jour.miroir", "mise-a-jour.github"];

    /// <summary>
    /// Value of the assembly metadata key "plage.beta.numero"; a missing or empty value gives null,
    /// and NomActuel then adds no beta suffix.
    /// </summary>
    public static readonly string NumeroBeta = typeof(UpdateService).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "plage.beta.numero")?.Value is { Length: > 0 } beta
        ? beta : null;

    /// <summary>
    /// Set only by HandleInstalledArg, when the session was started by the updater after a
    /// successful replacement.
    /// </summary>
    public static bool VientDEtreInstallee { get; private set; }
    /// <summary>
    /// Temporary target for a download in progress; it is renamed to Nouveau only once it is
    /// complete.
    /// </summary>
    private static string Telecharge => Path.Combine(AppPaths.Dossier, "WorkbenchClaude.telechargement.exe");
    /// <summary>
    /// The candidate executable that VerifyDownload inspects and RestartApplication launches; every
    /// download or preparation deletes it first.
    /// </summary>
    private static string Nouveau => Path.Combine(AppPaths.Dossier, "Workbench.nouveau.exe");
    /// <summary>
    /// Further leftover paths that only CleanupDownloads removes.
    /// </summary>
    private static string[] AnciensRestes => [
        Path.Combine(AppPaths.Dossier, "WorkbenchClaude.nouveau.exe"),
        Path.Combine(AppPaths.Dossier, "WorkbenchClaude.telechargement.old.exe")
    ];

    private static Regex? versionRegexCache;
    /// <summary>
    /// Built on first use and then reused. It takes the first "major.minor" in the text, with an
    /// optional third number.
    /// </summary>
    private static Regex VersionRegex() => versionRegexCache ??= new Regex(@"(\d+)\.(\d+)(?:\.(\d+))?");

    private static HttpClient CreateHttpClient()
    {
        // No global timeout, so that a long full download is not cut off; each fetch sets its own
        // delay instead.
        HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
        // The user agent carries the current three-part version, for example ".../2.3.0".
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"CrewWorkbench/{Actuelle.ToString(3)}");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    /// <summary>Ramène une version d'assembly à trois composants.</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>"v1.0 beta" est une surface humaine ordinaire : elle doit comparer comme 1.0.</summary>
    private static Version ParseVersion(string? texte)
    {
        // A null text gives null, as does text with no digits matching the pattern.
        if (texte is null)
        {
            return null;
        }
        Match m = VersionRegex().Match(texte);
        // A missing third group counts as 0: "v1.0 beta" gives 1.0.0 and "2.10.3-rc" gives 2.10.3.
        return m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0) : null;
    }

    /// <summary>Sources où chercher, dans l'ordre de préférence.</summary>
    private static List<string> ConfiguredSources(AppSettings config)
    {
        // The user setting wins unless it equals GetString138(). In that case the assembly
        // metadata entries whose keys are in OrdreDesSources are joined with ';' in that key
        // order.
        string source = config.DepotGitHub;
        if (source == StringResources.GetString138())
        {
            source = string.Join(';', Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .Where(a => OrdreDesSources.Contains(a.Key)).OrderBy(a => Array.IndexOf(OrdreDesSources, a.Key)).Select(a => a.Value));
        }
        // A setting equal to GetString139(), ignoring case and surrounding spaces, turns every
        // update lookup off by returning no sources.
        if (source.Trim().Equals(StringResources.GetString139(), StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }
        // Entries are split on ';', trimmed and emptied of blanks, and duplicates are removed
        // ignoring case, keeping the first: "a/b; A/B ;;c/d" gives ["a/b", "c/d"].
        return source.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Ramène une source à « propriétaire/dépôt ». Une adresse absolue d'un autre hôte,
    /// ou un nom sans propriétaire, ne désigne pas de dépôt : null.
    /// </summary>
    private static string NormalizeRepository(string source)
    {
        string adresse = source;
        // An absolute address keeps only its first two path segments, and only if its host is
        // StringResources.Bge(); any other host yields null.
        if (System.Uri.TryCreate(adresse, System.UriKind.Absolute, out Uri uri))
        {
            if (!uri.Host.Equals(StringResources.Bge(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            adresse = string.Join('/', uri.AbsolutePath.Trim('/').Split('/').Take(2));
        }
        // Plain text only has its outer slashes trimmed: "/owner/repo/" gives "owner/repo", "repo"
        // gives null, and "a/b/c" is kept as is.
        adresse = adresse.Trim('/');
        return adresse.Contains('/') ? adresse : null;
    }

    /// <summary>Adresse de la dernière publication d'une source ; une adresse d'un autre hôte est prise telle quelle.</summary>
    private static string LatestUrl(string source)
    {
        // Relative names and Bge()-host addresses become buE() + "owner/repo" + bue(). Addresses
        // on any other host are returned unchanged and used directly as the latest-publication
        // document.
        if (!System.Uri.TryCreate(source, System.UriKind.Absolute, out Uri uri) || uri.Host.Equals(StringResources.Bge(), StringComparison.OrdinalIgnoreCase))
        {
            string depot = NormalizeRepository(source);
            return depot is null ? null : StringResources.buE() + depot + StringResources.bue();
        }
        return source;
    }

    /// <summary>
    /// Sources that normalize to null are removed by OfType&lt;string&gt;, so a bare name without
    /// an owner is never fetched.
    /// </summary>
    private static List<string> LatestUrls(AppSettings config) => ConfiguredSources(config).Select(LatestUrl).OfType<string>().ToList();

    /// <summary>Adresse normalisée du premier dépôt configuré.</summary>
    public static string GetPrimaryUrl(AppSettings config) => GetPublicationUrls(config).FirstOrDefault();
    /// <summary>
    /// Only sources that reduce to "owner/repo" survive; absolute addresses on other hosts are left
    /// out of this list.
    /// </summary>
    public static List<string> GetPublicationUrls(AppSettings config) => ConfiguredSources(config).Select(NormalizeRepository).OfType<string>().ToList();

    /// <summary>Recherche tous les dépôts en parallèle et retient la plus récente publication valable.</summary>
    public static async Task<Publication> FindLatestPublicationAsync(AppSettings config, CancellationToken annulation)
    {
        // An empty list means no sources or lookups turned off, and is reported as "no update"
        // rather than as an error.
        List<string> adresses = LatestUrls(config);
        if (adresses.Count == 0)
        {
            return null;
        }
        // Each source is awaited separately so one failing source cannot abort the others. Only
        // the four exception kinds listed are captured; any other exception propagates out of
        // WhenAll.
        var resultats = await Task.WhenAll(adresses.Select(async adresse =>
        {
            try
            {
                return (Publication: await FetchPublicationAsync(adresse, annulation), Erreur: (Exception)null);
            }
            catch (Exception erreur) when (erreur is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException)
            {
                return (Publication: (Publication)null, Erreur: erreur);
            }
        }).ToList());
        // Nulls (404, or nothing newer than Actuelle) are dropped. OrderByDescending is stable, so
        // on equal versions the earlier, preferred source comes first.
        List<Publication> trouvees = resultats.Select(r => r.Publication).OfType<Publication>().OrderByDescending(p => p.Numero).ToList();
        if (trouvees.Count > 0)
        {
            // Les autres sources de la même version restent disponibles en secours.
            return trouvees[0] with { Autres = trouvees.Skip(1).Where(p => p.Numero == trouvees[0].Numero).ToList() };
        }
        // When nothing was found, cancellation by the caller surfaces as such instead of as one
        // source's error.
        annulation.ThrowIfCancellationRequested();
        // A newer release with no recognised asset is reported ahead of network failures, because
        // it explains why no update was returned.
        if (resultats.Select(r => r.Erreur).OfType<InvalidOperationException>().FirstOrDefault() is { } invalide)
        {
            throw invalide;
        }
        // Au moins une source a répondu sans rien de plus récent : pas de mise à jour.
        if (resultats.Any(r => r.Erreur is null))
        {
            return null;
        }
        // Every source failed here, so the first source's error stands for all of them.
        throw resultats[0].Erreur;
    }

    private static async Task<Publication> FetchPublicationAsync(string adresse, CancellationToken annulation)
    {
        using CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(annulation);
        // Fifteen seconds per source, still cancellable by the caller. Expiry surfaces as an
        // OperationCanceledException, which FindLatestPublicationAsync captures.
        delai.CancelAfter(TimeSpan.FromSeconds(15));
        using HttpResponseMessage reponse = await Http.GetAsync(adresse, delai.Token);
        // ENTRETIEN : un dépôt sans publication répond 404. C'est un cas
        // normal, pas une exception à faire remonter.
        if (reponse.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        reponse.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(delai.Token));
        // Feed mode: ParsePublication returns null for anything not newer than Actuelle.
        return ParsePublication(document.RootElement, adresse, true);
    }

    /// <summary>
    /// For example, 2.3.0 with beta "4" gives "2.3.0-beta.4"; without a beta number, GetString138()
    /// is appended.
    /// </summary>
    public static string NomActuel => Actuelle.ToString(3) + (NumeroBeta is { } beta ? "-beta." + beta : StringResources.GetString138());

    /// <summary>Plage complète publiée, y compris une version antérieure encore utilisée.</summary>
    public static async Task<List<VersionPubliee>> FetchAllVersionsAsync(AppSettings config, CancellationToken annulation)
    {
        List<(string Adresse, string Source, bool Liste)> cibles = new();
        foreach (string source in ConfiguredSources(config))
        {
            // Absolute addresses on a host other than Bge() are labelled with their host;
            // Bge()-host addresses and "owner/repo" names take the list route below.
            if (System.Uri.TryCreate(source, System.UriKind.Absolute, out Uri uri) && !uri.Host.Equals(StringResources.Bge(), StringComparison.OrdinalIgnoreCase))
            {
                string hote = uri.Host;
                string chemin = uri.GetLeftPart(UriPartial.Path);
                // Une adresse de dernière publication a aussi sa liste complète à côté.
                if (chemin.EndsWith(StringResources.buh(), StringComparison.OrdinalIgnoreCase))
                {
                    // The buh() suffix is swapped for buI() and the query is kept. The sibling
                    // list is requested as well as the address itself, which is added next as a
                    // single-document target.
                    cibles.Add((string.Concat(chemin[..^StringResources.buh().Length], StringResources.buI(), uri.Query), hote, true));
                }
                cibles.Add((source, hote, false));
            }
            else if (NormalizeRepository(source) is { } depot)
            {
                // A repository source gives one list target, labelled Bxj().
                cibles.Add((string.Concat(StringResources.buE(), depot, StringResources.bui()), StringResources.Bxj(), true));
            }
        }
        if (cibles.Count == 0)
        {
            return new List<VersionPubliee>();
        }
        var resultats = await Task.WhenAll(cibles.Select(async cible =>
        {
            try
            {
                // InvalidOperationException is not caught here, because FetchVersionsAsync already
                // skips entries that lack a recognised asset.
                return (Liste: await FetchVersionsAsync(cible.Adresse, cible.Source, cible.Liste, annulation), Erreur: null);
            }
            catch (Exception erreur) when (erreur is HttpRequestException or OperationCanceledException or JsonException)
            {
                return (Liste: new List<VersionPubliee>(), Erreur: erreur);
            }
        }));
        annulation.ThrowIfCancellationRequested();
        // A single target that succeeded is enough. The listing fails only when every target
        // failed, and then it throws the first target's error.
        if (resultats.All(r => r.Erreur is not null))
        {
            throw resultats[0].Erreur;
        }
        // Entries are grouped by version. The first one in target order is kept and the rest
        // become its Autres, then the groups are sorted newest first. A host whose list and latest
        // address both give 2.2.0 therefore yields one entry.
        return resultats.SelectMany(r => r.Liste).GroupBy(v => v.Publication.Numero).Select(g => g.First() with { Publication = g.First().Publication with { Autres = g.Skip(1).Select(v => v.Publication).ToList() } }).OrderByDescending(v => v.Publication.Numero).ToList();
    }

    private static async Task<List<VersionPubliee>> FetchVersionsAsync(string adresse, string source, bool liste, CancellationToken annulation)
    {
        using CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(annulation);
        // Twenty seconds per target, linked to the caller's cancellation.
        delai.CancelAfter(TimeSpan.FromSeconds(20));
        using HttpResponseMessage reponse = await Http.GetAsync(adresse, delai.Token);
        // ENTRETIEN : 404 signifie "aucune publication", pas une panne.
        if (reponse.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return [];
        }
        reponse.EnsureSuccessStatusCode();
        using JsonDocument document = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(delai.Token));
        // A root array is read element by element. For a list target, an object root is read
        // through its "releases" array, or gives nothing if there is none. For a single-document
        // target, the object root is one publication.
        List<JsonElement> noteblocs = document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray().ToList()
            : liste || document.RootElement.ValueKind != JsonValueKind.Object
                ? document.RootElement.TryGetProperty("releases", out JsonElement entrees) && entrees.ValueKind == JsonValueKind.Array
                    ? entrees.EnumerateArray().ToList()
                    : new List<JsonElement>()
                : [document.RootElement];
        List<VersionPubliee> versions = new();
        foreach (JsonElement partie in noteblocs)
        {
            // Entries marked as prereleases are left out of the listing.
            if (partie.TryGetProperty("prerelease", out JsonElement marque) && marque.ValueKind == JsonValueKind.True)
            {
                continue;
            }
            try
            {
                // flux is false here, so versions older than Actuelle are kept; this is how the
                // listing can show earlier builds.
                if (ParsePublication(partie, adresse, false) is not Publication publication)
                {
                    continue;
                }
                // The publication date is optional; a missing or unparseable date becomes null.
                DateTimeOffset? le = partie.TryGetProperty("publishedAt", out JsonElement publiee) && publiee.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(publiee.GetString(), out DateTimeOffset date) ? date : null;
                versions.Add(new VersionPubliee(publication, le, source));
            }
            catch (InvalidOperationException)
            {
                // Publication sans actif reconnu : ignorée dans la liste.
            }
        }
        return versions;
    }

    /// <summary>Lit un manifeste issu d'un JSON ordinaire ou d'un flux de publication.</summary>
    private static Publication ParsePublication(JsonElement element, string adresse, bool flux)
    {
        // The version text is read from the property named by BgF(); no parseable version means
        // the element is ignored.
        Version numero = ParseVersion(GetJsonString(element, StringResources.BgF()));
        if (numero is null || (flux && numero <= Actuelle))
        {
            return null;
        }
        // A missing or non-array asset property gives an empty list, which ends in the exception
        // below.
        List<JsonElement> actifs = element.TryGetProperty(StringResources.Bgf(), out JsonElement liste) && liste.ValueKind == JsonValueKind.Array
            ? liste.EnumerateArray().ToList()
            : new List<JsonElement>();
        // Ordre de préférence : exécutable attendu, exécutable puis archive préfixés,
        // ancien exécutable, enfin archive de blocs.
        JsonElement asset = actifs.FirstOrDefault(a => GetJsonString(a, "name").Equals(StringResources.aBh(), StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on JsonElement returns a default element whose ValueKind is Undefined;
        // that is how each "not found" is detected before the next preference is tried.
        if (asset.ValueKind == JsonValueKind.Undefined)
        {
            asset = actifs.FirstOrDefault(a => JsonNameMatches(a, StringResources.auc(), ".exe"));
        }
        if (asset.ValueKind == JsonValueKind.Undefined)
        {
            asset = actifs.FirstOrDefault(a => JsonNameMatches(a, StringResources.auc(), ".zip"));
        }
        if (asset.ValueKind == JsonValueKind.Undefined)
        {
            asset = actifs.FirstOrDefault(a => GetJsonString(a, "name").Equals(StringResources.BDX(), StringComparison.OrdinalIgnoreCase));
        }
        if (asset.ValueKind == JsonValueKind.Undefined)
        {
            asset = actifs.FirstOrDefault(a => JsonNameMatches(a, StringResources.BDu(), ".zip"));
        }
        if (asset.ValueKind == JsonValueKind.Undefined)
        {
            // Thrown when no asset matches any rule. It carries the version and the source host;
            // FindLatestPublicationAsync reports it, and FetchVersionsAsync skips the entry.
            throw new InvalidOperationException($"{StringResources.BgG()}{numero.ToString(3)}{StringResources.Bgg()}{new Uri(adresse).Host}{StringResources.BgH()}");
        }
        string nomFichier = GetJsonString(asset, "name");
        // Les blocs accompagnent l'exécutable sous le même nom suivi d'un suffixe.
        JsonElement blocs = actifs.FirstOrDefault(a => GetJsonString(a, "name").Equals(nomFichier + StringResources.buf(), StringComparison.OrdinalIgnoreCase));
        // A missing or non-integer "size" gives 0. UrlBlocs stays null for ZIP assets or when no
        // companion whose name is the file name plus buf() exists, and that disables the chunked
        // download.
        return new Publication(numero, GetJsonString(element, "body").Trim(), GetJsonString(element, "html_url"), nomFichier, GetJsonString(asset, "browser_download_url"),
            asset.TryGetProperty("size", out JsonElement taille) && taille.TryGetInt64(out long octets) ? octets : 0,
            blocs.ValueKind == JsonValueKind.Undefined || nomFichier.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? null : GetJsonString(blocs, "browser_download_url"));
    }

    /// <summary>Télécharge la publication vers Nouveau ; vrai si le téléchargement par blocs a abouti.</summary>
    internal static async Task<bool> DownloadPublicationAsync(Publication publication, IProgress<(long Recu, long Total)> avancement, CancellationToken annulation)
    {
        // Efface les restes d'un téléchargement précédent.
        DeleteFile(Telecharge);
        // From here on, whatever sits at Telecharge or Nouveau belongs to this download.
        DeleteFile(Nouveau);
        // Chunked download needs a block index, a known path for the running executable and a
        // non-ZIP asset. ChunkedDownloader is given that path together with the full URL.
        if (publication.UrlBlocs is not null && Environment.ProcessPath is not null && !publication.EstZip)
        {
            try
            {
                // A false return, an exception of a listed kind, or a verification failure
                // (InvalidDataException) all fall through to the full download.
                if (await ChunkedDownloader.DownloadAsync(Http, publication.UrlBlocs, publication.Url, Environment.ProcessPath, Telecharge, avancement, annulation))
                {
                    File.Move(Telecharge, Nouveau, true);
                    VerifyDownload(publication);
                    return true;
                }
            }
            catch (Exception erreur) when (erreur is HttpRequestException or InvalidDataException or IOException or JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
            {
                // Échec par blocs : le téléchargement complet prend le relais.
                ErrorReporter.Report(erreur, false);
            }
            // Partial chunked output is removed so the full download starts from clean files.
            DeleteFile(Telecharge);
            DeleteFile(Nouveau);
        }
        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering the whole file in
            // memory.
            using (HttpResponseMessage reponse = await Http.GetAsync(publication.Url, HttpCompletionOption.ResponseHeadersRead, annulation))
            {
                reponse.EnsureSuccessStatusCode();
                // ENTRETIEN : le total annoncé peut manquer ; la taille du manifeste le remplace.
                long total = reponse.Content.Headers.ContentLength ?? publication.Taille;
                using Stream flux = await reponse.Content.ReadAsStreamAsync(annulation);
                using (FileStream fichier = File.Create(Telecharge))
                {
                    // Progress is cumulative: a 200,000-byte file reports 81,920, 163,840 and then
                    // 200,000 out of the total. If neither the header nor the manifest gives a
                    // size, the total is 0.
                    byte[] bloc = new byte[81920];
                    long lu = 0;
                    for (int n; (n = await flux.ReadAsync(bloc, annulation)) > 0; )
                    {
                        await fichier.WriteAsync(bloc.AsMemory(0, n), annulation);
                        avancement.Report((lu += n, total));
                    }
                }
            }

            // An archive is unpacked to Nouveau and then deleted; a plain executable is simply
            // renamed.
            if (publication.EstZip)
            {
                ExtractExecutable(Telecharge);
                DeleteFile(Telecharge);
            }
            else
            {
                File.Move(Telecharge, Nouveau, true);
            }
            VerifyDownload(publication);
            // False tells the caller the full download was used; true above means the chunked path
            // succeeded.
            return false;
        }
        catch
        {
            // On any failure, including cancellation or a failed verification, both files are
            // removed before the exception is rethrown.
            DeleteFile(Telecharge);
            DeleteFile(Nouveau);
            throw;
        }
    }

    /// <summary>Extrait l'exécutable de l'archive vers Nouveau.</summary>
    private static void ExtractExecutable(string archive)
    {
        using ZipArchive zip = ZipFile.OpenRead(archive);
        // Matches compare the entry's file name without its folder, so nested entries count. The
        // order is aBh(), then BDX(), then the first ".exe"; with none of these,
        // InvalidDataException is thrown.
        ZipArchiveEntry item = zip.Entries.FirstOrDefault(e => e.Name.Equals(StringResources.aBh(), StringComparison.OrdinalIgnoreCase))
            ?? zip.Entries.FirstOrDefault(e => e.Name.Equals(StringResources.BDX(), StringComparison.OrdinalIgnoreCase))
            ?? zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException(StringResources.Bgj());
        item.ExtractToFile(Nouveau, true);
    }

    /// <summary>Prépare un binaire ou une archive locale comme nouvelle version et renvoie son numéro.</summary>
    public static Version PrepareInstaller(string binaire)
    {
        // Clears both paths before copying, just as a download does.
        DeleteFile(Telecharge);
        DeleteFile(Nouveau);
        try
        {
            if (binaire.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ExtractExecutable(binaire);
            }
            else
            {
                File.Copy(binaire, Nouveau, true);
            }
            // Reads the version resource of the copy at Nouveau, not of the original file.
            FileVersionInfo d = FileVersionInfo.GetVersionInfo(Nouveau);
            // ENTRETIEN : un binaire quelconque peut aussi porter un numéro de
            // version. Le nom du produit prouve que c'est bien le programme.
            if ((d.ProductName == StringResources.GetString161() || d.ProductName == StringResources.Bdc()) && ParseVersion(d.ProductVersion) is Version numero)
            {
                // The version is returned without being compared to Actuelle, so the caller
                // decides whether it is acceptable.
                return numero;
            }
            // RF() stands in when the file carries no product name.
            throw new InvalidDataException("Fichier invalide : " +
                (string.IsNullOrEmpty(d.ProductName) ? StringResources.RF() : d.ProductName + " " + d.ProductVersion) + ".");
        }
        catch
        {
            // A rejected or unreadable file is not left at Nouveau, where RestartApplication could
            // launch it.
            DeleteFile(Nouveau);
            throw;
        }
    }

    /// <summary>Version interne du binaire, ou null s'il est absent ou d'un autre produit.</summary>
    public static Version GetFileVersion(string binaire)
    {
        try
        {
            // Only a missing file is turned into null; other read errors propagate.
            FileVersionInfo i = FileVersionInfo.GetVersionInfo(binaire);
            return i.ProductName == StringResources.GetString161() || i.ProductName == StringResources.Bdc() ? ParseVersion(i.ProductVersion) : null;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Vérifie que le binaire téléchargé porte le produit et la version annoncés.</summary>
    private static void VerifyDownload(Publication publication)
    {
        FileVersionInfo d = FileVersionInfo.GetVersionInfo(Nouveau);
        // Version equality compares every component, and ParseVersion always fills the third one.
        // A manifest of 2.2.0 and a file reporting "2.2" therefore match, while a file reporting
        // 2.1.0 throws.
        if (!(d.ProductName == StringResources.GetString161() || d.ProductName == StringResources.Bdc()) || ParseVersion(d.ProductVersion) != publication.Numero)
        {
            throw new InvalidDataException($"Mise à jour {publication.Numero.ToString(3)} invalide ({d.ProductName} {d.ProductVersion}).");
        }
    }

    /// <summary>Lance la nouvelle version, qui remplacera celle-ci après sa fermeture.</summary>
    public static void RestartApplication()
    {
        string source = Environment.ProcessPath ?? throw new InvalidOperationException(StringResources.Bgl());
        string chemin = Nouveau;
        // Passes this process id and the path of the running executable; ApplyUpdateFromArgs in
        // the new process reads them in that order.
        ProcessStartInfo info = new(chemin, $"--mise-a-jour {Environment.ProcessId} \"{source}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppPaths.Dossier
        };
        // Dossier d'installation protégé en écriture : élévation demandée.
        if (!InstallManager.CanWriteToFolder(Path.GetDirectoryName(source)))
        {
            // Verb only takes effect through shell execution, hence the switch before asking for
            // elevation.
            info.UseShellExecute = true;
            info.Verb = "runas";
        }
        try
        {
            _ = Process.Start(info);
        }
        catch (Win32Exception erreur)
        {
            // A start failure such as a declined elevation prompt becomes
            // InvalidOperationException. This process keeps running, and the caller has to exit so
            // the new one can stop waiting.
            throw new InvalidOperationException("Autorisation du redémarrage refusée", erreur);
        }
    }

    /// <summary>Attend la fermeture de l'ancienne version puis se remplace et relance.</summary>
    public static bool ApplyUpdateFromArgs(string[] argv)
    {
        int position = Array.IndexOf(argv, "--mise-a-jour");
        // The flag must be followed by both a pid and a path; otherwise this is a normal start and
        // false is returned.
        if (position < 0 || position + 2 >= argv.Length)
        {
            return false;
        }
        string source = argv[position + 2];
        // An unparseable pid skips the wait, but other instances are still closed.
        if (int.TryParse(argv[position + 1], out int pid))
        {
            WaitForProcessExit(pid);
        }
        CloseRunningInstances(source);
        // Un exécutable sous l'ancien nom est remplacé sous le nouveau nom.
        string ancien = Path.GetFileName(source).Equals(StringResources.BDX(), StringComparison.OrdinalIgnoreCase) ? source : null;
        if (ancien is not null)
        {
            source = Path.Combine(Path.GetDirectoryName(ancien), StringResources.aBh());
        }
        bool remplace = false;
        // Up to 60 attempts, 500 ms apart, so about 30 seconds for the old file to be released.
        // After the last one the failure is logged and the loop ends.
        for (int essais = 1; ; essais++)
        {
            try
            {
                File.Copy(Environment.ProcessPath, source, true);
                remplace = true;
                break;
            }
            catch (Exception erreur) when (erreur is IOException or UnauthorizedAccessException)
            {
                if (essais < 60)
                {
                    Thread.Sleep(500);
                    continue;
                }
                ErrorLog.WriteLog("Remplacement de WorkbenchClaude impossible", erreur.Message, "WorkbenchClaude n'a pas pu être remplacé. Vérifiez que le fichier n'est pas ouvert ailleurs.");
            }
            break;
        }
        if (ancien is not null)
        {
            if (remplace)
            {
                // The copy under the new name succeeded; ReplaceFileWithRetry is given the old and
                // new paths.
                InstallManager.ReplaceFileWithRetry(ancien, source);
            }
            else
            {
                // The copy failed, so the untouched old executable is the one relaunched.
                source = ancien;
            }
        }

        if (InstallManager.IsAdministrator())
        {
            InstallManager.LaunchFile(source, StringResources.GetString138());
        }
        else
        {
            // The replaced-marker flag and this updater's pid are passed only after a successful
            // copy, so the relaunched program can wait for this process to end.
            Process.Start(new ProcessStartInfo(source, remplace ? $"--mise-a-jour-remplacee {Environment.ProcessId}" : StringResources.GetString138())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(source)
            });
        }
        // True tells the caller that this process acted as the updater.
        return true;
    }

    /// <summary>Note que cette session suit une mise à jour et attend la fin du processus indiqué.</summary>
    public static void HandleInstalledArg(string[] argv)
    {
        int position = Array.IndexOf(argv, "--mise-a-jour-remplacee");
        if (position < 0)
        {
            return;
        }
        VientDEtreInstallee = true;
        // The pid is the updater's own process, which this session waits up to 60 seconds to see
        // exit.
        if (position + 1 < argv.Length && int.TryParse(argv[position + 1], out int pidNouveau))
        {
            WaitForProcessExit(pidNouveau);
        }
    }

    /// <summary>
    /// Ferme les autres instances du programme, sous le nouveau comme sous l'ancien nom.
    /// Si la variable d'environnement est définie, seules celles du dossier de la source sont visées.
    /// </summary>
    private static void CloseRunningInstances(string source)
    {
        // When the variable named by BgQ() is set and non-empty, only processes running from the
        // source's folder are closed.
        string dossierAttendu = Environment.GetEnvironmentVariable(StringResources.BgQ()) is { Length: > 0 }
            ? Path.GetDirectoryName(Path.GetFullPath(source))
            : null;
        foreach (string nom in new[] { StringResources.aBh(), StringResources.BDX() })
        {
            // Process names are the file names from aBh() and BDX() without their extension; this
            // process is skipped.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(nom)))
            {
                using (p)
                {
                    if (p.Id == Environment.ProcessId || dossierAttendu is not null && !IsRunningFrom(p, dossierAttendu))
                    {
                        continue;
                    }
                    try
                    {
                        _ = p.CloseMainWindow();
                        // The main window gets 4 seconds to close before the process is killed.
                        if (!p.WaitForExit(4000))
                        {
                            p.Kill();
                        }
                    }
                    catch (Exception erreur) when (erreur is InvalidOperationException or Win32Exception or NotSupportedException)
                    {
                        // Déjà parti entre GetProcessesByName et CloseMainWindow : rien à fermer, et rien à dire.
                    }
                }
            }
        }
    }

    /// <summary>Vrai si le processus tourne depuis le dossier attendu ; faux en cas de doute.</summary>
    private static bool IsRunningFrom(Process processus, string dossierAttendu)
    {
        try
        {
            // MainModule can throw for processes this one cannot inspect; they count as "not from
            // the folder" and are left running.
            string fichier = processus.MainModule?.FileName;
            return fichier is not null && string.Equals(Path.GetDirectoryName(fichier), dossierAttendu, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception erreur) when (erreur is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return false;
        }
    }

    private static void WaitForProcessExit(int pid)
    {
        try
        {
            using Process processus = Process.GetProcessById(pid);
            // Mono's WaitForExit returns at once for a process it didn't start; HasExited follows it there too.
            _ = SpinWait.SpinUntil(() => processus.HasExited, 60_000);
        }
        catch (ArgumentException)
        {
            // Déjà fermé.
        }
    }

    /// <summary>Supprime les téléchargements en cours et les restes des versions antérieures.</summary>
    public static void CleanupDownloads()
    {
        // Cleans up the same paths that DownloadPublicationAsync and PrepareInstaller write to.
        DeleteFile(Telecharge);
        DeleteFile(Nouveau);
        foreach (string ancien in AnciensRestes)
        {
            DeleteFile(ancien);
        }
    }

    private static void DeleteFile(string fichier)
    {
        // A missing file ends the loop at once. A file that stays locked gets 5 attempts, each
        // failure followed by 300 ms, and is then silently left in place.
        for (int essais = 0; essais < 5 && File.Exists(fichier); essais++)
        {
            try
            {
                File.Delete(fichier);
            }
            catch (Exception erreur) when (erreur is IOException or UnauthorizedAccessException)
            {
                // Fichier encore verrouillé : nouvel essai un peu plus tard, en nombre borné.
                Thread.Sleep(300);
            }
        }
    }

    internal static string GetJsonString(JsonElement element, string propriete)
    {
        // A missing or non-string property gives GetString138(), so callers can chain Equals, Trim
        // or EndsWith without null checks.
        if (!element.TryGetProperty(propriete, out JsonElement valeur) || valeur.ValueKind != JsonValueKind.String)
        {
            return StringResources.GetString138();
        }
        return valeur.GetString() ?? StringResources.GetString138();
    }

    internal static bool JsonNameMatches(JsonElement element, string prefixe, string suffixe)
    {
        string nom = GetJsonString(element, "name");
        // Prefix and suffix are both compared ignoring case.
        return nom.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase) && nom.EndsWith(suffixe, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Taille is 0 when the manifest gave no size; UrlBlocs is null when no chunked download is
    /// possible.
    /// </summary>
    public sealed record Publication(Version Numero, string Notes, string Page, string Fichier, string Url, long Taille, string UrlBlocs = null)
    {
        public bool EstZip => Fichier.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

        /// <summary>Même version publiée par d'autres sources.</summary>
        public IReadOnlyList<Publication> Autres { get; init; } = Array.Empty<Publication>();
    }

    /// <summary>
    /// Le is null when the entry had no usable date; Source is the host, or Bxj() for repository
    /// lists.
    /// </summary>
    public sealed record VersionPubliee(Publication Publication, DateTimeOffset? Le, string Source);
}
