using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace ClaudeRunner;

/// <summary>
/// Les pièces des espaces liés que les autres parties appellent : adresses et résultats, lecture
/// des fichiers exportés, repérage des dossiers synchronisés, et leurs petits filtres.
/// </summary>
internal static partial class CloudPaths
{
    /// <summary>Les processus des clients de synchronisation connus.</summary>
    public static readonly HashSet<string> ProcessusConnus = new(StringComparer.OrdinalIgnoreCase)
    {
        StringResources.GetString2791(), StringResources.GetString2371(), StringResources.GetString2372(),
        StringResources.GetString2787(), StringResources.GetString2792(), StringResources.GetString2790(),
        StringResources.GetString2782(),
    };

    /// <summary>Les noms que prend le dossier « Mon Drive » d'un lecteur Google Drive.</summary>
    private static readonly string[] NomsMonDrive = ["My Drive", "Mon Drive", "Meine Ablage", "Mi unidad", "Il mio Drive"];

    /// <summary>Raccourcis que Google Drive pose à la place de ses documents : leur contenu n'est pas local.</summary>
    private static readonly HashSet<string> ExtensionsGoogle = new(StringComparer.OrdinalIgnoreCase) { ".gdoc", ".gsheet", ".gslides", ".gdraw", ".gform" };

    private static readonly HashSet<string> ExtensionsTexte = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".csv", ".tsv", ".json", ".xml", ".html", ".htm", ".log", ".ini", ".cfg", ".yml", ".yaml",
        ".cs", ".py", ".js", ".ts", ".css", ".lua", ".bat", ".ps1", ".sql", ".rtf",
    };

    private static readonly HashSet<string> ExtensionsOffice = new(StringComparer.OrdinalIgnoreCase) { ".docx", ".xlsx", ".pptx" };

    private sealed partial class SelectionMatcher
    {
        public List<ProviderInfo> choisis = [];
    }

    /// <summary>Les règles dont une cible de commande est comparée.</summary>
    private struct RuleHolder
    {
        public List<SpaceEntry> regles;
    }

    /// <summary>Les paramètres d'un outil, dont on lit les champs texte.</summary>
    private struct InputHolder
    {
        public JsonElement entree;
    }

    /// <summary>Les valeurs partagées d'un classeur, que ses cellules désignent par leur rang.</summary>
    private sealed class ElementResolver
    {
        public List<string> partages = [];

        internal string ResolveElement(XElement cellule)
        {
            string type = (string?)cellule.Attribute("t") ?? StringResources.GetString138();
            if (type == "inlineStr")
                return string.Concat(cellule.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
            string valeur = cellule.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value ?? StringResources.GetString138();
            return type == "s" && int.TryParse(valeur, out int rang) && rang >= 0 && rang < partages.Count ? partages[rang] : valeur;
        }
    }

    /// <summary>Les petits filtres et sélecteurs des recherches et des lectures de documents.</summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache SharedInstance = new();

        private static int TrailingNumber(string nom) =>
            Regex.Match(nom, @"(\d+)\.xml$", RegexOptions.IgnoreCase) is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0;

        /// <summary>Un préfixe /c/ devient la lettre de lecteur c:/.</summary>
        internal string AppendSuffix(Match m) => m.Groups[1].Value + ":/";

        /// <summary>Un jeton de commande qui peut désigner un chemin : ni option ni mot seul.</summary>
        internal bool MatchesPattern(string jeton) =>
            !jeton.StartsWith('-') && (jeton.Contains('\\') || jeton.Contains('/') || jeton.Contains(':'));

        internal int GetScore(SearchHit trouvaille) => trouvaille.Score;

        /// <summary>Une trouvaille qui est un fichier assez petit pour en tirer un extrait.</summary>
        internal bool IsSmallTextContent(SearchHit trouvaille) =>
            trouvaille.Element is { Dossier: false } element && (element.Taille ?? 0) <= 3_000_000;

        internal bool HasReadDirectory(SpaceEntry espace) => Directory.Exists(espace.Lecture);

        /// <summary>Les dossiers cachés et ceux des dépendances ne sont pas parcourus.</summary>
        internal bool IsNotSkippedFolder(string dossier)
        {
            string nom = Path.GetFileName(dossier);
            return !nom.StartsWith('.') && !nom.Equals("node_modules", StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsTitleElement(XElement element) => element.Name.LocalName == "p";

        internal string GetDescendantText(XElement element) =>
            string.Concat(element.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));

        internal bool IsSectionTag(XElement element) => element.Name.LocalName == "si";

        internal string GetNestedText(XElement element) => GetDescendantText(element);

        internal bool IsSpanTag(XElement element) => element.Name.LocalName == "sheet";

        internal string GetAttributeOrEmpty(XElement element) => (string?)element.Attribute("name") ?? StringResources.GetString138();

        internal bool MatchesSheetPattern(ZipArchiveEntry entree) =>
            Regex.IsMatch(entree.FullName, @"^xl/worksheets/sheet\d+\.xml$", RegexOptions.IgnoreCase);

        internal int GetSheetIndex(ZipArchiveEntry entree) => TrailingNumber(entree.FullName);

        internal bool IsRowTag(XElement element) => element.Name.LocalName == "row";

        internal bool IsCellTag(XElement element) => element.Name.LocalName == "c";

        internal bool MatchesContentPattern(ZipArchiveEntry entree) =>
            Regex.IsMatch(entree.FullName, @"^ppt/slides/slide\d+\.xml$", RegexOptions.IgnoreCase);

        internal int GetEntryIndex(ZipArchiveEntry entree) => TrailingNumber(entree.FullName);

        internal bool IsTitleTag(XElement element) => element.Name.LocalName == "p";

        internal bool IsValueTag(XElement element) => element.Name.LocalName == "t";

        internal string GetValueText(XElement element) => element.Value;
    }

    private static bool SegmentMatches(string[] parts, string segment, int index) =>
        new SegmentComparer { segments = parts }.Matches(segment, index);

    /// <summary>L'espace que nomme le préfixe d'une adresse : sa clé, sans égard à la casse.</summary>
    private static bool MatchesKey(SpaceEntry espace, Match adresse) =>
        string.Equals(espace.MatchKey, adresse.Groups[1].Value, StringComparison.OrdinalIgnoreCase);

    /// <summary>Les noms qui remontent ou restent sur place dans un chemin.</summary>
    private static bool IsSpecialFolderName(string segment) => segment is "." or "..";

    private static bool HasMultipleChars(string mot) => mot.Length >= 2;

    private static bool HasCloudProvider(SpaceEntry espace) => !string.IsNullOrEmpty(espace.Cloud);

    private static Task<List<SearchHit>> SearchAsync(SpaceEntry espace, List<string> mots, bool contenu, int max, bool extraits, CancellationToken annulation) =>
        new SearchRunner { espace = espace, Options = new SearchOptions { mots = mots, contenu = contenu, max = max, extraits = extraits } }.SearchAsync(annulation);

    private static Task<string> DescribeAsync(AddressInfo adresse, SpaceEntry espace, int max, string format, CancellationToken annulation) =>
        new ItemDescriber { adresse = adresse, espace = espace, max = max, format = format }.DescribeAsync(annulation);

    private static Task<string> PreviewAsync(AddressInfo adresse, SpaceEntry espace, string contenu, string refus, CancellationToken annulation) =>
        new ContentPreviewer { adresse = adresse, espace = espace, contenu = contenu, refus = refus }.PreviewAsync(annulation);

    private static Task<string> RunAtAddressAsync(AddressInfo adresse, SpaceEntry espace, CancellationToken annulation) =>
        new ItemDeleter { adresse = adresse, espace = espace }.DeleteAsync(annulation);

    private static Task<string> TransferAddressAsync(List<SpaceEntry> regles, AddressInfo adresse, SpaceEntry espace, string vers, CancellationToken annulation) =>
        new ItemMover { regles = regles, adresse = adresse, espace = espace, vers = vers }.MoveAsync(annulation);

    /// <summary>Un lecteur dont le nom de volume est celui de Google Drive.</summary>
    private static bool ContainsMarker((string Sel, string Chemin) lecteur) =>
        lecteur.Chemin.Contains(StringResources.GetString2373(), StringComparison.OrdinalIgnoreCase);

    private static bool ContainsMarkerAlt((string Sel, string Chemin) lecteur) => ContainsMarker(lecteur);

    /// <summary>Ajoute un dossier trouvé, s'il existe et n'est pas déjà dans la liste.</summary>
    private static void TryAddFolder(string fournisseur, string? chemin, EnvironmentInfo environnement, List<ProviderInfo> trouves)
    {
        if (string.IsNullOrWhiteSpace(chemin) || !Directory.Exists(chemin) || trouves.Any(new ProviderRootFilter { chemin = chemin }.Matches))
            return;
        trouves.Add(new ProviderInfo { Fournisseur = fournisseur, Racine = chemin, Synchro = IsProviderRunning(fournisseur, environnement) });
    }

    private static IEnumerable<string> EnumerateSubfolders(string dossier)
    {
        try
        {
            return Directory.Exists(dossier) ? Directory.GetDirectories(dossier) : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static bool MatchesDetected(SyncTarget lie, ProviderInfo detecte) => new DetectedRootFilter { detecte = detecte }.Matches(lie);

    private static bool MatchesAnyRule(string jeton, ref RuleHolder contexte) =>
        SafeFullPath(jeton.Trim('\'')) is { } chemin && contexte.regles.Any(new WriteExcludedFilter { chemin = chemin }.Matches);

    private static string? ReadJsonString(string cle, ref InputHolder donnees) =>
        donnees.entree.ValueKind == JsonValueKind.Object && donnees.entree.TryGetProperty(cle, out JsonElement valeur) && valeur.ValueKind == JsonValueKind.String
            ? valeur.GetString()
            : null;

    private static string? Telecharger(string adresse) => FetchPageText(adresse);

    /// <summary>
    /// Le texte d'un fichier exporté : les documents de la suite bureautique sont dépouillés, le
    /// texte est lu en UTF-8 ; null pour tout autre contenu.
    /// </summary>
    private static string? ExtractText(FileEntry element, ExportedFile fichier)
    {
        string extension = Path.GetExtension(element.Name);
        string mime = fichier.Mime;
        try
        {
            if (ExtensionsOffice.Contains(extension) || mime.Contains("officedocument", StringComparison.OrdinalIgnoreCase))
            {
                using var archive = new ZipArchive(new MemoryStream(fichier.Octets), ZipArchiveMode.Read);
                if (archive.GetEntry("word/document.xml") is not null)
                    return ExtractDocxText(archive);
                if (archive.GetEntry("xl/workbook.xml") is not null)
                    return ExtractXlsxText(archive);
                return ExtractPptxText(archive);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException)
        {
            return null;
        }
        if (mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || mime.Contains("json", StringComparison.OrdinalIgnoreCase)
            || mime.Contains("xml", StringComparison.OrdinalIgnoreCase) || ExtensionsTexte.Contains(extension))
            return new UTF8Encoding(false).GetString(fichier.Octets);
        return null;
    }

    /// <summary>La couleur du fournisseur d'un espace ; grise pour un fournisseur inconnu.</summary>
    public static Color ColorForProvider(string fournisseur) => AccountService.FindProvider(fournisseur)?.Couleur ?? Color.Gray;

    /// <summary>
    /// Le résumé des espaces actifs d'un projet, chacun avec son état, noté quand les espaces liés
    /// viennent d'être permis ; null s'il n'y en a aucun.
    /// </summary>
    public static string? BuildProjectSummary(IWin32Window proprietaire, Project projet)
    {
        List<SyncTarget> espaces = projet.EspacesLies.Where(l => l.Actif).ToList();
        if (espaces.Count == 0)
            return null;
        var collecteur = new ProcessCollector { processus = EnvironmentInfo.RunningKnownProcesses() };
        return StringResources.GetString2851() + Translator.Translate(StringResources.GetString2852()) + StringResources.GetString235()
            + string.Join(StringResources.GetString314(), espaces.Select(collecteur.Describe));
    }
}

/// <summary>Une adresse d'espace lié résolue : l'espace, et un identifiant ou un chemin.</summary>
internal sealed class AddressInfo
{
    public SpaceEntry Espace = null!;
    public string Brut = StringResources.GetString138();
    public string? Chemin;
    public string? LinkId;
}

/// <summary>Un fichier trouvé par une recherche dans les espaces.</summary>
internal sealed class SearchHit
{
    public string Chemin = StringResources.GetString138();
    public string Espace = StringResources.GetString138();
    public int Score;
    public string Note = StringResources.GetString138();
    public string Extrait = StringResources.GetString138();
    public string Affiche = StringResources.GetString138();
    public FileEntry? Element;
}
