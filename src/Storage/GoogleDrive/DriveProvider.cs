/*
 * Wraps the Google Drive REST API for one account behind the AuthorizedStore operations. Every
 * request goes through SendAuthorized, and nearly every response goes through ReadResponse, which
 * parses the JSON body or turns a failure into a ProviderException built by BuildHttpError.
 * ParseItem maps each returned JSON object to a FileEntry, so listing, lookup, creation, upload,
 * rename and move all return the same shape. Listing and search share ListFiles, which follows
 * page tokens up to a cap. ExportItem reads binary bodies itself and chooses between an export
 * request and a raw download through ExportFormat.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClaudeRunner;
using Cloud.Providers;
using IdeaBoard2;
using Resources;

namespace Storage.GoogleDrive;

/// <summary>Fournisseur <b>Google Drive</b> en REST direct : corps JSON en UTF-8 avec <c>Content-Type</c> explicite. Le champ de corbeille est <c>trashed</c>.</summary>
internal sealed class DriveProvider(ProviderAccount compte) : AuthorizedStore(compte)
{
    private const string Champs = "id,name,mimeType,parents,size,modifiedTime,webViewLink,trashed";
    private const string Dossier = "application/vnd.google-apps.folder";
    /// <summary>
    /// One PATCH method instance shared by rename, move, content upload and trash.
    /// </summary>
    private static readonly HttpMethod Patch = new("PATCH");
    public override string RacineId => StringResources.aAS();
    protected override string NomFournisseur => StringResources.wq();
    protected override OAuthAuthorizer CreateTokenClient() => GoogleDriveProvider.CreateSettings();

    /// <summary>
    /// Two chained replacements applied to ids and search words before they are embedded in a
    /// query. The second runs on the output of the first, so their order is part of the result.
    /// </summary>
    internal static string EscapeQuery(string texte) => texte.Replace(StringResources.aan(), StringResources.BXJ()).Replace(StringResources.auG(), StringResources.Cgr());

    internal static FileEntry ParseItem(JsonNode? noeud)
    {
        // The MIME type is read once because both Mime and Dossier derive from it. Each missing
        // field falls back to the GetString138 value, so a null node yields an entry made only of
        // defaults.
        var mime = (string?)noeud?[StringResources.CgS()] ?? StringResources.GetString138();
        return new FileEntry
        {
            Id = (string?)noeud?[StringResources.jw()] ?? StringResources.GetString138(),
            Name = (string?)noeud?[StringResources.St()] ?? StringResources.GetString138(),
            Mime = mime,
            Dossier = mime == StringResources.bkE(),
            Lien = (string?)noeud?[StringResources.Cgs()] ?? StringResources.GetString138(),
            Parents = noeud?[StringResources.bke()] is JsonArray parents ? [.. parents.Select(parent => (string?)parent ?? StringResources.GetString138()).Where(parent => parent != StringResources.GetString138())] : [],
            Taille = long.TryParse((string?)noeud?[StringResources.BgJ()], NumberStyles.Integer, CultureInfo.InvariantCulture, out var taille) ? taille : null,
            Modifie = DateTimeOffset.TryParse((string?)noeud?[StringResources.CgT()], CultureInfo.InvariantCulture, DateTimeStyles.None, out var modifie) ? modifie : null,
            Corbeille = noeud?[StringResources.Cgt()] is JsonValue corbeille && corbeille.TryGetValue<bool>(out var supprime) && supprime,
        };
    }

    /// <summary>Toute réponse passe ici : ce qui n'est pas un succès lève, sauf un 404 quand <paramref name="introuvableNull"/> est demandé.</summary>
    private async Task<JsonNode?> ReadResponse(HttpResponseMessage reponse, CancellationToken annulation, bool introuvableNull = false)
    {
        // The using block disposes the response on every path, including the throw.
        using (reponse)
        {
            // The body is read before the status check so that BuildHttpError receives the error
            // text.
            var texte = await reponse.Content.ReadAsStringAsync(annulation);
            // A success whose body equals the default value returns null. This is what lets
            // DeleteItem accept a reply with no content.
            if (reponse.IsSuccessStatusCode) return texte == StringResources.GetString138() ? null : JsonNode.Parse(texte);
            // A 404 becomes null only when the caller asks for it. GetFolder is the only caller
            // here that does, and every other 404 throws Introuvable.
            if (introuvableNull && reponse.StatusCode == HttpStatusCode.NotFound) return null;
            throw BuildHttpError(reponse.StatusCode, texte);
        }
    }

    internal static ProviderException BuildHttpError(HttpStatusCode statut, string corps)
    {
        var raison = StringResources.GetString138();
        var message = StringResources.GetString138();
        try
        {
            var erreur = JsonNode.Parse(corps);
            // The reason comes from the first element of an array under the error object, then
            // from a fallback key. A body that is not JSON is caught below, and reason and message
            // keep their defaults.
            raison = (string?)erreur?[StringResources.aDa()]?[StringResources.CgU()]?[0]?[StringResources.Cgu()] ?? (string?)erreur?[StringResources.aDa()]?[StringResources.BFV()] ?? StringResources.GetString138();
            message = (string?)erreur?[StringResources.aDa()]?[StringResources.KA()] ?? StringResources.GetString138();
        }
        catch (JsonException) { }

        AccountService.Log(StringResources.CgV() + (int)statut + StringResources.GetString197() + raison + StringResources.di(), message, null);
        // Arm order matters. 401 and 404 are decided by status alone, whatever the reason. Reason
        // checks come before the generic Forbidden arm, so a 403 with a recognised reason gets its
        // specific message. A 429 counts as quota whatever the reason.
        return statut switch
        {
            HttpStatusCode.Unauthorized => new(ErrorKind.Compte, Translator.Translate(StringResources.Cgv())),
            HttpStatusCode.NotFound => new(ErrorKind.Introuvable, Translator.Translate(StringResources.CgW())),
            _ when raison == StringResources.Cgw() => new(ErrorKind.Quota, Translator.Translate(StringResources.CgX())),
            _ when raison == StringResources.Cgx() || raison == StringResources.CgY() || raison == StringResources.Cgy() || statut == (HttpStatusCode)429 => new(ErrorKind.Quota, Translator.Translate(StringResources.CgZ())),
            _ when raison == StringResources.Cgz() || raison == StringResources.CHA() => new(ErrorKind.Refus, GoogleDriveProvider.PorteeManquante),
            _ when raison == StringResources.CHa() || raison == StringResources.CHB() => new(ErrorKind.Refus, AccountStore.GetCredentials(StringResources.aaL()) is null ? Translator.Translate(StringResources.CHb()) : Translator.Translate(StringResources.CHC())),
            _ when raison == StringResources.CHc() => new(ErrorKind.Refus, Translator.Translate(StringResources.CHD())),
            HttpStatusCode.Forbidden => new(ErrorKind.Refus, Translator.Translate(StringResources.CHd()) + (message == StringResources.GetString138() ? StringResources.GetString138() : StringResources.GetString262() + message + StringResources.di())),
            _ => statut >= HttpStatusCode.InternalServerError
                ? new ProviderException(ErrorKind.Reseau, Translator.Translate(StringResources.CHE()))
                : new ProviderException(ErrorKind.Autre, Translator.Translate(StringResources.CHe()) + StringResources.GetString262() + (int)statut + (message == StringResources.GetString138() ? StringResources.GetString138() : StringResources.GetString235() + message) + StringResources.kC()),
        };
    }

    /// <summary>
    /// SendAuthorized takes a factory, so every invocation builds a fresh request message.
    /// </summary>
    private Task<HttpResponseMessage> SendGet(string adresse, CancellationToken annulation) => SendAuthorized(() => new HttpRequestMessage(HttpMethod.Get, adresse), annulation);
    /// <summary>
    /// The body is serialised once per factory call as UTF-8, with the content type taken from the
    /// resource.
    /// </summary>
    private Task<HttpResponseMessage> SendJson(HttpMethod methode, string adresse, JsonObject corps, CancellationToken annulation) => SendAuthorized(() => new HttpRequestMessage(methode, adresse) { Content = new StringContent(corps.ToJsonString(), Encoding.UTF8, StringResources.aaA()) }, annulation);

    /// <summary>
    /// Every path segment and query value passes through this escape before concatenation.
    /// </summary>
    private static string Encode(string texte) => Uri.EscapeDataString(texte);

    /// <summary>
    /// Returns only the sub-node under the bdA key, or null when the response has no body.
    /// </summary>
    internal async Task<JsonNode?> FetchRootInfo(CancellationToken annulation) => (await ReadResponse(await SendGet(GoogleDriveProvider.Api + StringResources.GetText11822() + Encode(StringResources.GetText11823()), annulation), annulation))?[StringResources.bdA()];

    /// <summary>Liste paginée : s'arrête à la dernière page ou à <paramref name="max"/> éléments.</summary>
    private async Task<List<FileEntry>> ListFiles(string requete, int max, string? ordre, CancellationToken annulation)
    {
        // The result accumulates across pages, and the remaining allowance is recomputed from its
        // count on every loop.
        List<FileEntry> elements = [];
        string? page = null;
        do
        {
            // Page size is max minus the count so far, clamped to 1..200. With max 1000 the first
            // request asks for 200; after 950 elements it asks for 50. The do-while always sends
            // at least one request, with a page size of 1 even when max is zero or negative.
            var adresse = GoogleDriveProvider.Api + StringResources.GetText11807() + Encode(requete) + StringResources.GetText11808() + Encode(StringResources.GetText11809()) + StringResources.GetText11810() + Math.Clamp(max - elements.Count, 1, 200) + StringResources.GetText11811() + (ordre == null ? StringResources.GetString138() : StringResources.GetText11812() + Encode(ordre)) + (page == null ? StringResources.GetString138() : StringResources.GetText11813() + Encode(page));
            var reponse = await SendGet(adresse, annulation);
            var resultat = await ReadResponse(reponse, annulation);
            // A page without a files array adds nothing, but its next-page token is still
            // followed.
            if (resultat?[StringResources.bRB()] is JsonArray fichiers) elements.AddRange(fichiers.Select(ParseItem));
            page = (string?)resultat?[StringResources.GetText11814()];
        }
        while (page != null && elements.Count < max);
        return elements;
    }

    /// <summary>
    /// Lists the entries whose query is built around the given folder id, capped at 1000, with a
    /// fixed order string.
    /// </summary>
    public override Task<List<FileEntry>> GetItem(string dossierId, CancellationToken annulation) => ListFiles(StringResources.auG() + EscapeQuery(dossierId) + StringResources.CHF(), 1000, StringResources.CHf(), annulation);

    /// <summary>Recherche par nom puis, si demandé, par contenu ; union par <see cref="FileEntry.Id"/>, les éléments trouvés par contenu sont marqués.</summary>
    public override async Task<List<FileEntry>> SearchItems(IReadOnlyList<string> mots, bool contenu, int max, CancellationToken annulation)
    {
        // An empty word list returns immediately without any request.
        if (mots.Count == 0) return [];
        // Each word is escaped and wrapped, then joined with the GetText11801 separator inside the
        // outer prefix and suffix. This is the name query.
        var trouves = await ListFiles(StringResources.GetText11800() + string.Join(StringResources.GetText11801(), mots.Select(mot => StringResources.GetText11793() + EscapeQuery(mot) + StringResources.auG())) + StringResources.di(), max, null, annulation);
        if (!contenu) return trouves;
        // The content query gets its own max, so the merged list can exceed max. For example, with
        // max 50, 40 name hits and 30 content hits of which 10 overlap, 60 entries are returned.
        foreach (var element in await ListFiles(StringResources.GetText11800() + string.Join(StringResources.GetText11801(), mots.Select(mot => StringResources.GetText11794() + EscapeQuery(mot) + StringResources.auG())) + StringResources.di(), max, null, annulation))
        {
            FileEntry? existant;
            element.ParContenu = true;
            // A content hit already present by Id marks the existing entry instead of adding a
            // duplicate. Hits found only by content are appended after the name results.
            if ((existant = trouves.FirstOrDefault(e => e.Id == element.Id)) is null) trouves.Add(element); else existant.ParContenu = true;
        }
        return trouves;
    }

    /// <summary><c>null</c> au lieu de <see cref="ErrorKind.Introuvable"/> quand l'élément n'existe pas.</summary>
    public override async Task<FileEntry?> GetFolder(string id, CancellationToken annulation) => await ReadResponse(await SendGet(GoogleDriveProvider.Api + StringResources.GetText11798() + Encode(id) + StringResources.GetText11815() + Encode(StringResources.GetText11797()) + StringResources.GetText11816(), annulation), annulation, true) is { } noeud ? ParseItem(noeud) : null;

    /// <summary>Type d'export selon le type MIME et le format demandé ; <c>null</c> si aucun export ne s'applique.</summary>
    internal static (string mime, string export)? ExportFormat(string mime, string format)
    {
        // The format match ignores case. Three MIME types export as text when that format is
        // requested and to a fixed pair otherwise. The fourth always exports as text, and any
        // other type gives null, which leads to the raw download path.
        var texte = string.Equals(format, StringResources.aaF(), StringComparison.OrdinalIgnoreCase);
        if (mime == StringResources.aAu()) return texte ? (StringResources.bkh(), StringResources.aaF()) : (StringResources.aac(), StringResources.LW());
        if (mime == StringResources.aAV()) return texte ? (StringResources.bkh(), StringResources.aaF()) : (StringResources.aAz(), StringResources.aaD());
        if (mime == StringResources.aAv()) return texte ? (StringResources.bkh(), StringResources.aaF()) : (StringResources.aac(), StringResources.LW());
        if (mime == StringResources.aAW()) return (StringResources.bkh(), StringResources.aaF());
        return null;
    }

    public override async Task<ExportedFile> ExportItem(FileEntry element, string format, CancellationToken annulation)
    {
        // Folders are refused before any request is sent.
        if (element.Dossier) throw new ProviderException(ErrorKind.Autre, Translator.Translate(StringResources.GetText11817()));
        ExportedFile fichier = new();
        string adresse;
        if (ExportFormat(element.Mime, format) is { } cible)
        {
            // For an exported file, the export target MIME replaces the source MIME in the result.
            adresse = GoogleDriveProvider.Api + StringResources.GetText11798() + Encode(element.Id) + StringResources.GetText11818() + Encode(cible.mime);
            fichier.Mime = cible.mime;
            fichier.Export = cible.export;
        }
        else
        {
            // A MIME type with the zX prefix and no export mapping cannot be downloaded raw. It is
            // refused, with the item link appended when there is one.
            if (element.Mime.StartsWith(StringResources.zX(), StringComparison.Ordinal)) throw new ProviderException(ErrorKind.Refus, Translator.Translate(StringResources.GetText11819()) + (element.Lien == StringResources.GetString138() ? StringResources.GetString138() : StringResources.GetString197() + element.Lien));
            // The limit is 60,000,000 bytes. An unknown size (null) compares false, so the
            // download proceeds.
            if (element.Taille > 60_000_000) throw new ProviderException(ErrorKind.Refus, Translator.Translate(StringResources.GetText11820()));
            adresse = GoogleDriveProvider.Api + StringResources.GetText11798() + Encode(element.Id) + StringResources.GetText11821();
            // On the raw path Export stays unset and the source MIME is kept.
            fichier.Mime = element.Mime;
        }
        using var reponse = await SendGet(adresse, annulation);
        // ReadResponse is bypassed because a success body is binary. The text is read only to
        // build the error.
        if (!reponse.IsSuccessStatusCode) throw BuildHttpError(reponse.StatusCode, await reponse.Content.ReadAsStringAsync(annulation));
        fichier.Octets = await reponse.Content.ReadAsByteArrayAsync(annulation);
        return fichier;
    }

    public override async Task<FileEntry> UploadFile(string dossierId, string nom, byte[] octets, string mime, CancellationToken annulation)
    {
        // The metadata holds the name and a single parent. Google's multipart upload expects this
        // metadata part before the bytes part.
        var meta = new JsonObject { [StringResources.St()] = nom, [StringResources.bke()] = new JsonArray(dossierId) }.ToJsonString();
        return ParseItem(await ReadResponse(await SendAuthorized(() => new HttpRequestMessage(HttpMethod.Post, GoogleDriveProvider.Envoi + StringResources.GetText11796() + Encode(StringResources.GetText11797())) { Content = new MultipartContent(StringResources.GetText11795()) { new StringContent(meta, Encoding.UTF8, StringResources.aaA()), new ByteArrayContent(octets) { Headers = { ContentType = new MediaTypeHeaderValue(mime) } } } }, annulation), annulation));
    }

    /// <summary>
    /// The folder MIME sent here is the value ParseItem compares against, so a returned folder
    /// parses with Dossier true.
    /// </summary>
    public override async Task<FileEntry> CreateFolder(string parentId, string nom, CancellationToken annulation) => ParseItem(await ReadResponse(await SendJson(HttpMethod.Post, GoogleDriveProvider.Api + StringResources.GetText11803() + Encode(StringResources.GetText11797()), new JsonObject { [StringResources.St()] = nom, [StringResources.CgS()] = StringResources.bkE(), [StringResources.bke()] = new JsonArray(parentId) }, annulation), annulation));

    public override async Task<FileEntry> MoveItem(string id, string versDossierId, CancellationToken annulation)
    {
        // The current parents are fetched first, and a missing item throws Introuvable before the
        // patch is sent.
        var element = await GetFolder(id, annulation) ?? throw new ProviderException(ErrorKind.Introuvable, Translator.Translate(StringResources.CgW()));
        // The request adds the target folder and removes every current parent, joined by the PK
        // separator, so the item ends with the target as its only parent.
        var adresse = GoogleDriveProvider.Api + StringResources.GetText11798() + Encode(id) + StringResources.GetText11804() + Encode(versDossierId) + StringResources.GetText11805() + Encode(string.Join(StringResources.PK(), element.Parents)) + StringResources.GetText11806() + Encode(StringResources.GetText11797());
        // The patch body is an empty object because the move is expressed entirely in the query.
        return ParseItem(await ReadResponse(await SendJson(Patch, adresse, new JsonObject(), annulation), annulation));
    }

    /// <summary>
    /// Only the bytes and their content type are sent to the upload endpoint; name and parents are
    /// not part of this request.
    /// </summary>
    public override async Task<FileEntry> UploadFileContent(string id, byte[] octets, string mime, CancellationToken annulation) => ParseItem(await ReadResponse(await SendAuthorized(() => new HttpRequestMessage(Patch, GoogleDriveProvider.Envoi + StringResources.GetText11798() + Encode(id) + StringResources.GetText11799() + Encode(StringResources.GetText11797())) { Content = new ByteArrayContent(octets) { Headers = { ContentType = new MediaTypeHeaderValue(mime) } } }, annulation), annulation));

    /// <summary>
    /// Only the name is sent, so the other fields of the file are left as they are.
    /// </summary>
    public override async Task<FileEntry> RenameItem(string id, string nom, CancellationToken annulation) => ParseItem(await ReadResponse(await SendJson(Patch, GoogleDriveProvider.Api + StringResources.GetText11798() + Encode(id) + StringResources.GetText11824() + Encode(StringResources.GetText11797()), new JsonObject { [StringResources.St()] = nom }, annulation), annulation));

    /// <summary>Mise à la corbeille, pas <c>DELETE</c> : l'opération reste réversible.</summary>
    public override async Task DeleteItem(string id, CancellationToken annulation) => await ReadResponse(await SendJson(Patch, GoogleDriveProvider.Api + StringResources.GetText11798() + Encode(id) + StringResources.GetText11802(), new JsonObject { [StringResources.Cgt()] = true }, annulation), annulation);
}
