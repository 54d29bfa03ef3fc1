/*
 * Local account provider that keeps the whole tree in one JSON file under the racine directory.
 * That file is an object whose array holds every item with its id, name, mime, parents, trash flag
 * and text content. Each operation rereads the file through Charger, which first checks a state
 * file via EnsureSession, then edits the array in memory; writes go through Enregistrer, which
 * rewrites the whole file. Deleting only sets the trash flag, and listing and search skip flagged
 * items. Results are already-completed tasks, and the cancellation tokens are not read.
 */
namespace Cloud.Providers;

using ClaudeRunner;
using IdeaBoard2;
using Resources;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>Fournisseur « compte local » : arbre sur disque, sans reseau.</summary>
internal sealed class JsonFileStore : IAccountService
{
    /// <summary>
    /// Only its AccountId is read here, to flag the stored account on an expired session.
    /// </summary>
    private ProviderAccount compte;
    /// <summary>
    /// Directory holding both the data file and the state file.
    /// </summary>
    private readonly string racine;

    public const string Racine = "racine";

    /// <summary>Une instance, sauvegardee dans le repertoire donne.</summary>
    public JsonFileStore(ProviderAccount compte, string racine)
    {
        this.compte = compte;
        this.racine = racine;
    }

    public ProviderAccount Compte => this.compte;
    public string RacineId => StringResources.aAs();
    private string Fichier => Path.Combine(this.racine, StringResources.bka());

    /// <summary>
    /// Lit l'etat du compte dans un fichier de la racine : hors ligne, erreur reseau ;
    /// session expiree, compte marque en erreur sauf appel teste.
    /// </summary>
    internal void EnsureSession(bool teste = false)
    {
        // The content is trimmed, so a trailing newline does not change the comparisons below.
        string chemin = Path.Combine(this.racine, StringResources.bkB());
        string etat = File.Exists(chemin) ? File.ReadAllText(chemin).Trim() : StringResources.GetString138();
        // The offline state throws a network error whether or not teste is set.
        if (etat == StringResources.bkb())
        {
            throw new ProviderException(ErrorKind.Reseau, Translator.Translate(StringResources.bkC()));
        }
        // With teste set, an expired state returns without error and without flagging the account.
        if (etat == StringResources.zv() && !teste)
        {
            AccountStore.UpdateAccount(this.compte.AccountId, (ProviderAccount x) => x.Erreur = StringResources.zv());
            throw new ProviderException(ErrorKind.Compte, Translator.Translate(StringResources.bkc()));
        }
    }

    /// <summary>
    /// A missing file, or a missing or non-array key, yields a new empty array, so the first write
    /// creates the file; malformed JSON makes JsonNode.Parse throw.
    /// </summary>
    private JsonArray Charger()
    {
        this.EnsureSession();
        string fichier = this.Fichier;
        if (File.Exists(fichier) && JsonNode.Parse(File.ReadAllText(fichier))?[StringResources.bkD()] is JsonArray array)
        {
            return array;
        }

        return new JsonArray();
    }

    private void Enregistrer(JsonArray array)
    {
        Directory.CreateDirectory(this.racine);
        // DeepClone is needed because a JsonNode can have only one parent, and an array read by
        // Charger still belongs to its parsed document.
        var obj = new JsonObject { [StringResources.bkD()] = array.DeepClone() };
        // UTF8Encoding(false) writes no byte order mark; the file is overwritten in full.
        File.WriteAllText(this.Fichier, obj.ToJsonString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Missing fields fall back to defaults; Dossier is true only when the mime equals bkE(), and
    /// Lien is the bkF() prefix followed by the id.
    /// </summary>
    private static FileEntry VersElement(JsonNode? o) =>
        new() { Id = (string?)o?[StringResources.jw()] ?? StringResources.GetString138(), Name = (string?)o?[StringResources.Lb()] ?? StringResources.GetString138(),
            Mime = (string?)o?[StringResources.bkd()] ?? StringResources.aac(), Dossier = (string?)o?[StringResources.bkd()] == StringResources.bkE(),
            Parents = o?[StringResources.bke()] is JsonArray p ? p.Select(x => (string?)x ?? StringResources.GetString138()).ToList() : new List<string>(),
            Corbeille = (bool?)o?[StringResources.abf()] == true, Lien = StringResources.bkF() + (string?)o?[StringResources.jw()] };

    /// <summary>
    /// Trashed items are included; if an id appears twice, the first object in file order wins.
    /// </summary>
    private static JsonObject? Trouver(JsonArray array, string id) => array.OfType<JsonObject>().FirstOrDefault(x => (string?)x[StringResources.jw()] == id);

    /// <summary>
    /// The id is the bkf() prefix plus the first 24 characters of a new GUID. A null parent gives a
    /// one-element array holding null, which VersElement maps to GetString138().
    /// </summary>
    private static JsonObject Creer(string nom, string mime, string? parent, string contenu) =>
        new()
        {
            [StringResources.jw()] = StringResources.bkf() + Guid.NewGuid().ToString(StringResources.aae()).Substring(0, 24),
            [StringResources.Lb()] = nom, [StringResources.bkd()] = mime,
            [StringResources.bke()] = new JsonArray(parent), [StringResources.abf()] = false,
            [StringResources.LW()] = contenu,
        };

    public Task<List<FileEntry>> GetItem(string dossierId, CancellationToken annulation)
    {
        // Only direct children: items not trashed whose parents list contains dossierId.
        List<FileEntry> elements = Charger().OfType<JsonObject>()
            .Where(x => (bool?)x[StringResources.abf()] != true && x[StringResources.bke()] is JsonArray p
                && p.Any(y => (string?)y == dossierId))
            .Select(JsonFileStore.VersElement).ToList();
        return Task.FromResult(elements);
    }

    public Task<List<FileEntry>> SearchItems(IReadOnlyList<string> termes, bool inclureContenu, int maximum, CancellationToken annulation)
    {
        var trouves = new List<FileEntry>();
        foreach (JsonObject o in Charger().OfType<JsonObject>().Where(x => (bool?)x[StringResources.abf()] != true))
        {
            // Accents are removed from name and content but not from the terms, and Contains is
            // ordinal, so matching is case-sensitive.
            string nom = CloudPaths.RemoveAccents((string?)o[StringResources.Lb()] ?? StringResources.GetString138());
            string texte = CloudPaths.RemoveAccents((string?)o[StringResources.LW()] ?? StringResources.GetString138());
            bool parNom = termes.Any(nom.Contains);
            // ParContenu is set when the content matched, even if the name matched too.
            bool parContenu = inclureContenu && termes.Any(texte.Contains);
            if (parNom || parContenu)
            {
                FileEntry el = JsonFileStore.VersElement(o);
                el.ParContenu = parContenu;
                trouves.Add(el);
            }
        }

        // Every item is scanned, then the first maximum matches in file order are kept; zero or a
        // negative value gives an empty list.
        return Task.FromResult(trouves.Take(maximum).ToList());
    }

    public Task<FileEntry?> GetFolder(string id, CancellationToken annulation)
    {
        // The root is answered without reading the file, so EnsureSession is not called for it.
        if (id == StringResources.aAs())
        {
            return Task.FromResult<FileEntry?>(new FileEntry { Id = StringResources.aAs(), Name = StringResources.aDP(), Dossier = true, Mime = StringResources.bkE() });
        }
        JsonObject? o = JsonFileStore.Trouver(this.Charger(), id);
        // Trashed items are still found by id.
        return Task.FromResult(o == null ? null : (FileEntry?)JsonFileStore.VersElement(o));
    }

    public Task<ExportedFile> ExportItem(FileEntry element, string? format, CancellationToken annulation)
    {
        // The branch below is chosen from the caller's element.Mime, not from the stored mime.
        JsonObject o = JsonFileStore.Trouver(this.Charger(), element.Id)
            ?? throw new ProviderException(ErrorKind.Introuvable, Translator.Translate(StringResources.bkG()));
        string texte = (string?)o[StringResources.LW()] ?? StringResources.GetString138();
        // A base64 string field takes priority over the text; invalid base64 makes
        // FromBase64String throw FormatException.
        byte[] octets = (string?)o[StringResources.bkg()] is string b64 ? Convert.FromBase64String(b64) : Encoding.UTF8.GetBytes(texte);
        bool exporter = string.Equals(format, StringResources.aaF(), StringComparison.OrdinalIgnoreCase);
        ExportedFile resultat;
        // For these two mimes, a format matching aaF() returns a fixed byte string instead of the
        // item's content.
        if (element.Mime == StringResources.aAu() || element.Mime == StringResources.aAv())
        {
            resultat = exporter
                ? new ExportedFile { Octets = Encoding.ASCII.GetBytes(StringResources.bkH()), Mime = StringResources.bkh(), Export = StringResources.aaF() }
                : new ExportedFile { Octets = octets, Mime = StringResources.aac(), Export = StringResources.LW() };
        }
        else if (element.Mime == StringResources.aAV())
        {
            resultat = new ExportedFile { Octets = octets, Mime = StringResources.aAz(), Export = StringResources.aaD() };
        }
        else
        {
            // Other mimes keep the raw bytes and leave Export unset.
            resultat = new ExportedFile { Octets = octets, Mime = element.Mime };
        }
        return Task.FromResult(resultat);
    }

    public Task<FileEntry> UploadFile(string? idVersElement, string nom, byte[] contenu, string mime, CancellationToken annulation)
    {
        JsonArray array = this.Charger();
        // The bytes are stored as UTF-8 text, so invalid sequences become replacement characters;
        // idVersElement becomes the only parent.
        JsonObject o = JsonFileStore.Creer(nom, mime, idVersElement, Encoding.UTF8.GetString(contenu));
        array.Add(o);
        this.Enregistrer(array);
        return Task.FromResult(JsonFileStore.VersElement(o));
    }

    public Task<FileEntry> CreateFolder(string dossier, string nom, CancellationToken annulation)
    {
        JsonArray array = this.Charger();
        JsonObject o = JsonFileStore.Creer(nom, StringResources.bkE(), dossier, StringResources.GetString138());
        array.Add(o);
        this.Enregistrer(array);
        return Task.FromResult(JsonFileStore.VersElement(o));
    }

    /// <summary>
    /// Read-modify-write of the whole file; an unknown id throws Introuvable before anything is
    /// written, and trashed items can still be modified.
    /// </summary>
    private JsonObject MettreAJour(string id, Action<JsonObject> modifier)
    {
        JsonArray array = this.Charger();
        JsonObject o = JsonFileStore.Trouver(array, id) ?? throw new ProviderException(ErrorKind.Introuvable, Translator.Translate(StringResources.bkG()));
        modifier(o);
        this.Enregistrer(array);
        return o;
    }

    public Task<FileEntry> UploadFileContent(string id, byte[] contenu, string mime, CancellationToken annulation) =>
        Task.FromResult(JsonFileStore.VersElement(this.MettreAJour(id, o => o[StringResources.LW()] = Encoding.UTF8.GetString(contenu))));

    public Task<FileEntry> MoveItem(string id, string versDossierId, CancellationToken annulation) =>
        Task.FromResult(JsonFileStore.VersElement(this.MettreAJour(id, o => o[StringResources.bke()] = new JsonArray(versDossierId))));

    public Task<FileEntry> RenameItem(string id, string nom, CancellationToken annulation) =>
        Task.FromResult(JsonFileStore.VersElement(this.MettreAJour(id, o => o[StringResources.Lb()] = nom)));

    public Task DeleteItem(string id, CancellationToken annulation)
    {
        // The object stays in the file, so GetFolder and ExportItem still find it.
        this.MettreAJour(id, o => o[StringResources.abf()] = true);
        return Task.CompletedTask;
    }
}
