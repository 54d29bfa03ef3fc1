/*
 * Collects a project's community feedback, has a language model sort it, and keeps the results as
 * CommunityPost entries in projet.Communaute. AnalyseCommunityAsync reads the Nexus bugs and posts
 * tabs, or the project's own address, plus any extra pages, through LirePage, and puts them into
 * one prompt. It sends that prompt with the Consigne instructions, parses the JSON reply in
 * ParseAnalysisJson, and merges everything through Integrer. Integrer first runs
 * MergeCommunityDuplicates so that each Cle names a single post. Other methods build reply, note
 * and batch prompts from stored posts, find a task's per-post answer by the id from
 * ComputeFeedbackId, and write a report file. Two static collections track translations in
 * progress and failed ones between CanTranslate and TranslateFeedbackAsync.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Animation;
using App.Planning;
using Domain;
using IdeaBoard2;
using Textes = Resources.StringResources;

namespace App.Drawing;

/// <summary>
/// Le cerveau de la communauté : on lit sa page Nexus (bugs, liens vers ses autres pages), on le fait résumer et classer
/// par Claude, et on en sort une fenêtre locale et son rapport.
/// </summary>
internal static partial class Feedback
{
    /// <summary>La consigne donnée à Claude : une page de retours en entrée, un JSON en sortie, rubriques choisies par Claude.</summary>
    private const string Consigne = """
        Tu fais la veille des retours des utilisateurs d'un projet (un mod de jeu, une application, un site…) pour son auteur. On te donne, selon le projet : les bugs signalés sur Nexus Mods (une ligne par bug), les commentaires de sa page Nexus (« @nom » = auteur du message, suivi de sa date ; les réponses sont en retrait sous le message d'origine), et le texte d'autres pages de retours (issues GitHub, fil de forum, avis…), chacune sous « === PAGE n ».
        Réponds UNIQUEMENT par un objet JSON de cette forme :
        {"synthese":"…","rubriques":["…"],"commentaires":[{"source":"posts","id":"","auteur":"…","date":"…","rubrique":"…","type":"bug|demande|question|compatibilite","titre":"…","resume":"…","extrait":"…","message":"…","lien":"","resolu":false}],"bugs":[{"titre":"…","rubrique":"…","resume":"…"}]}
        - synthese : 3 à 5 phrases : ce dont les gens ont besoin, ce qui revient, ce qui semble le plus urgent (bugs compris).
        - rubriques : 2 à 6 rubriques courtes pour ranger ces retours, adaptées à ce que tu lis et à la précision de l'auteur s'il en donne une (sans précision : Bugs, Demandes, Questions, Compatibilité, seulement celles qui servent). Elles forment le menu de sa fenêtre : choisis-les pour qu'il s'y retrouve d'un coup d'œil.
        - commentaires : une entrée par message ou fil qui signale un problème, demande quelque chose ou pose une question. Ignore les remerciements, les avis sans demande, les menus du site et les messages de l'auteur du projet ; sers-toi de ses réponses seulement pour savoir si c'est résolu. Ignore aussi les auteurs qu'on te demande d'ignorer.
        - source : « posts » pour un commentaire de la page Nexus, « page:1 », « page:2 »… pour un message de la PAGE 1, 2…
        - id : pour une page, un repère stable du fil (un numéro d'issue comme « #12 », sinon les huit premiers mots du message recopiés exactement) ; vide pour Nexus.
        - auteur et date : recopiés exactement depuis le message d'origine du fil (pas depuis une réponse) ; la date telle qu'affichée, « ? » s'il n'y en a pas.
        - rubrique : l'une de tes rubriques. titre : 12 mots au plus. resume : 1 à 3 phrases, avec la version, les autres mods ou logiciels cités, ce que la personne a essayé et ce que l'auteur a répondu. extrait : ses mots à elle, recopiés (200 caractères au plus, dans sa langue). message : tout son message d'origine (celui qui ouvre le fil), recopié exactement dans sa langue, sans le traduire ni le corriger, retours à la ligne compris (1 200 caractères au plus, « … » au bout s'il est plus long).
        - lien : l'adresse exacte du message ou du fil si elle figure dans le texte (« …/issues/12 », « …#comment-123 »), sinon vide.
        - resolu : vrai seulement si l'auteur ou la personne dit que c'est corrigé ou réglé, ou si le fil est fermé.
        - bugs : pour chaque bug de la liste Nexus, son titre recopié exactement, sa rubrique, et un résumé d'une phrase si tu en sais plus par les commentaires ; ne le répète pas dans commentaires.
        N'invente rien.
        """;

    /// <summary>L'identifiant du jeu et du mod dans une adresse « nexusmods.com/jeu/mods/1234 ».</summary>
    private static Regex? adresseNexusRegexCache;
    /// <summary>
    /// Built on first use and cached. The pattern is anchored at the start only, so anything after
    /// the numeric id, such as a tab path or a query, is ignored. Group 1 is the game segment and
    /// group 2 is the mod number.
    /// </summary>
    private static Regex AdresseNexusRegex() => adresseNexusRegexCache ??= new Regex(@"^https?://(?:www\.)?nexusmods\.com/([^/?#]+)/mods/(\d+)", RegexOptions.IgnoreCase);

    /// <summary>Le titre d'un bug dans sa cellule de tableau (« [Titre](javascript:;) »).</summary>
    private static Regex? ligneDeBugRegexCache;
    /// <summary>
    /// The lazy `.+?` stops at the first `](javascript:;)`, so group 1 is the bracketed title
    /// without the link target.
    /// </summary>
    private static Regex LigneDeBugRegex() => ligneDeBugRegexCache ??= new Regex(@"^\s*\[(.+?)\]\(javascript:;\)");

    /// <summary>Le numéro de version collé à la fin de la colonne « Mod » d'un bug (« Version 1.3.0 »).</summary>
    private static Regex? versionRegexCache;
    /// <summary>
    /// Takes the last run of non-space characters after "Version" at the very end of the cell, so
    /// text that follows the version makes the match fail.
    /// </summary>
    private static Regex VersionRegex() => versionRegexCache ??= new Regex(@"Version\s+(\S+)\s*$");

    /// <summary>Une date comme « 7 May 2026, 12:38PM », telle qu'affichée sur Nexus.</summary>
    private static Regex? dateNexusRegexCache;
    /// <summary>
    /// Used twice: LirePage uses it to decide that the posts tab has loaded, and
    /// ExtraitCommentaires uses it to find where the comments begin.
    /// </summary>
    private static Regex DateNexusRegex() => dateNexusRegexCache ??= new Regex(@"\d{1,2} [A-Z][a-z]{2} \d{4}, \d{1,2}:\d{2}[AP]M");

    /// <summary>Le texte alternatif d'une image liée (« [![Image 2: un mod](url)](page) » : « un mod »), pour que la colonne ne soit pas muette.</summary>
    private static Regex? altImageRegexCache;
    /// <summary>
    /// Group 1 holds only the alt text, so the replacement can keep it while dropping both the
    /// image address and the link address.
    /// </summary>
    private static Regex AltImageRegex() => altImageRegexCache ??= new Regex(@"\[!\[Image \d+: ([^\]]*)\]\([^)]*\)\]\([^)]*\)");

    /// <summary>Un lien vide (« [](url) »), qu'on retire du texte d'une page.</summary>
    private static Regex? lienVideRegexCache;
    /// <summary>
    /// Empty-text links carry nothing readable, so they are stripped to save prompt space.
    /// </summary>
    private static Regex LienVideRegex() => lienVideRegexCache ??= new Regex(@"\[\]\([^)]*\)");

    /// <summary>Un titre « ## #1a2b3 … » qui ouvre, dans la réponse d'une tâche, la partie d'un retour.</summary>
    private static Regex? marqueDeCommentaireRegexCache;
    /// <summary>
    /// Group 1 must have the same form as ComputeFeedbackId's output, because FindReplyForProblem
    /// compares the two case-insensitively. Multiline lets `^` and `$` match at each line of a task
    /// reply.
    /// </summary>
    private static Regex MarqueDeCommentaireRegex() => marqueDeCommentaireRegexCache ??= new Regex(@"^[ \t]*#{2,4}[ \t]*(#[0-9a-f]{5})\b[^\n]*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Shared by every page read. A request that runs past the 120-second timeout surfaces as
    /// TaskCanceledException, which the callers catch.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>
    /// These are the same literals that CategoryLabel returns.
    /// </summary>
    public static readonly string[] RubriquesDeBase = ["Bugs", "Demandes", "Questions", "Compatibilité"];

    // Les messages en cours de traduction, et ceux qu'on a tenté de traduire en vain (pour la bulle d'explication).
    private static readonly HashSet<CommunityPost> traductionsEnCours = [];
    /// <summary>
    /// Both collections are static and in memory, so they are shared by all projects and forgotten
    /// when the process ends. A failure entry blocks CanTranslate, but a direct call to
    /// TranslateFeedbackAsync clears it and tries again.
    /// </summary>
    private static readonly Dictionary<CommunityPost, string> traductionsRatees = [];

    /// <summary>L'adresse d'une page de mod Nexus ramenée à sa forme de base, ou null si ce n'en est pas une.</summary>
    public static string? NormalizeNexusModUrl(string? valeur)
    {
        // The value is trimmed before matching. A null input yields no match and therefore a null
        // result.
        var m = valeur is null ? null : AdresseNexusRegex().Match(valeur.Trim());
        // Only the game segment is lowercased. The numeric id is kept as written, and everything
        // after it is dropped, so a link to any tab of a mod normalizes to the same base address.
        return m is { Success: true } ? Textes.GetString989() + m.Groups[1].Value.ToLowerInvariant() + "/mods/" + m.Groups[2].Value : null;
    }

    /// <summary>Une adresse Nexus normalisée, sinon toute adresse http(s) absolue telle quelle, ou null.</summary>
    public static string? NormalizeProjectUrl(string? valeur)
    {
        // A Nexus match takes priority. Otherwise only an absolute http or https address is
        // accepted, in Uri's own string form; relative text or another scheme gives null.
        var absolue = NormalizeNexusModUrl(valeur);
        return absolue
            ?? (Uri.TryCreate(valeur?.Trim(), UriKind.Absolute, out var uri)
                && uri.Scheme is "https" or "http"
                    ? uri.ToString()
                    : null);
    }

    /// <summary>Si le projet pointe vers une page de mod Nexus.</summary>
    public static bool HasNexusUrl(Project p) => NormalizeNexusModUrl(p.NexusUrl) is not null;

    /// <summary>Le nom du site où se trouvent les retours du projet.</summary>
    public static string ProjectSiteName(Project projet)
    {
        // A Nexus project gets a fixed site label. Any other absolute address gets its host with
        // one resource substring removed, and text that does not parse gets a fallback label.
        if (HasNexusUrl(projet))
            return Textes.GetString995();
        return Uri.TryCreate(projet.NexusUrl, UriKind.Absolute, out var uri)
            ? uri.Host.Replace(Textes.GetString994(), "")
            : Textes.GetString993();
    }

    /// <summary>Le nom d'hôte d'une adresse, ou l'adresse elle-même si elle n'en est pas une.</summary>
    public static string UrlHostName(string adresse) =>
        Uri.TryCreate(adresse, UriKind.Absolute, out var uri) ? uri.Host.Replace(Textes.GetString994(), "") : adresse;

    /// <summary>
    /// The mod name wins whenever it is set.
    /// </summary>
    public static string ProjectDisplayName(Project projet) => projet.NomMod ?? projet.Nom;

    /// <summary>
    /// For a non-Nexus address the normalized part is null, and string concatenation treats it as
    /// empty. Callers check HasNexusUrl before building these links.
    /// </summary>
    public static string BuildAuthorLink(Project projet, string onglet) =>
        NormalizeNexusModUrl(projet.NexusUrl) + Textes.GetString996() + onglet;

    /// <summary>Le fichier du rapport : dans le dossier de livraison d'un mod, sinon dans les données de l'application.</summary>
    public static string ProjectFilePath(Project projet)
    {
        // Non-mod projects save under the app data folder. Splitting on the invalid file-name
        // characters and concatenating the pieces removes those characters from the project name.
        if (!projet.EstMod)
            return Path.Combine(AppPaths.Donnees, Textes.GetString997(),
                Textes.GetString998() + string.Concat(projet.Nom.Split(Path.GetInvalidFileNameChars())) + Textes.GetString999());
        return Path.Combine(projet.DossierLivraison, Textes.GetString998() + projet.NomMod + Textes.GetString999());
    }

    public static bool HasProjectUrl(Project projet) => NormalizeProjectUrl(projet.NexusUrl) is not null;

    /// <summary>
    /// Counts both fresh and to-handle posts, whatever their type.
    /// </summary>
    public static int CountCommunityComments(Project projet) =>
        projet.Communaute.Count(p => p.Etat is ItemStatus.Nouveau or ItemStatus.ATraiter);

    /// <summary>
    /// Counts every post still in state Nouveau, not only those from the bugs tab.
    /// </summary>
    public static int CountCommunityBugs(Project projet) =>
        projet.Communaute.Count(p => p.Etat == ItemStatus.Nouveau);

    /// <summary>
    /// Any other state, Ecarte included, falls to the default label.
    /// </summary>
    public static string StatusLabel(ItemStatus etat) => etat switch
    {
        ItemStatus.Nouveau => Textes.GetString1000(),
        ItemStatus.ATraiter => Textes.GetString1001(),
        ItemStatus.EnCours => Textes.GetString1002(),
        ItemStatus.Corrige => Textes.GetString1003(),
        _ => Textes.GetString1004(),
    };

    /// <summary>Un retour nouveau, vu lors de la dernière analyse.</summary>
    public static bool IsRecentlyAnalysed(Project projet, CommunityPost p) =>
        p.Etat == ItemStatus.Nouveau && projet.AnalyseCommunauteLe is { } le && p.VuLe >= le.AddMinutes(-1);

    /// <summary>
    /// The block list holds canonical names, because BlockAuthor adds them that way. Both sides are
    /// compared case-insensitively after the leading '@' is stripped, and a null author is never
    /// blocked.
    /// </summary>
    public static bool IsAuthorBlocked(Project projet, string? auteur) =>
        auteur != null && projet.AuteursBloques.Any(a => string.Equals(a, AuteurCanonique(auteur), StringComparison.OrdinalIgnoreCase));

    /// <summary>On n'écoute plus un auteur : ses retours encore ouverts sont écartés.</summary>
    public static void BlockAuthor(Project projet, string auteur)
    {
        // Adding the same name twice is avoided. The sweep below runs anyway, so it also sets
        // aside open posts of authors who were blocked earlier.
        if (!IsAuthorBlocked(projet, auteur))
            projet.AuteursBloques.Add(AuteurCanonique(auteur));
        // Only Nouveau and ATraiter posts move to Ecarte. Posts already EnCours or closed keep
        // their state.
        foreach (var p in projet.Communaute.Where(p => IsAuthorBlocked(projet, p.Auteur) && p.Etat is ItemStatus.Nouveau or ItemStatus.ATraiter))
            p.Etat = ItemStatus.Ecarte;
    }

    /// <summary>Les rubriques du projet, complétées par celles de ses retours.</summary>
    public static List<string> GetBlockedAuthorsList(Project projet)
    {
        // The list is copied so that appending below leaves projet.RubriquesCommunaute unchanged.
        // The project's rubrics come first, then the categories of the posts in order of first
        // appearance.
        var rubriques = projet.RubriquesCommunaute.Count > 0 ? projet.RubriquesCommunaute.ToList() : new List<string>();
        foreach (var rubrique in projet.Communaute.Select(GetCategory).Distinct())
        {
            // The comparison ignores case, so a post filed under "bugs" does not add a second
            // entry beside "Bugs".
            if (!rubriques.Contains(rubrique, StringComparer.OrdinalIgnoreCase))
                rubriques.Add(rubrique);
        }
        return rubriques;
    }

    /// <summary>
    /// Maps the model's type word, compared exactly, to a base rubric. A null or unknown type gets
    /// the fallback label.
    /// </summary>
    public static string CategoryLabel(string? type)
    {
        if (type == Textes.GetString1005())
            return "Bugs";
        if (type == Textes.GetString1006())
            return "Demandes";
        if (type == Textes.GetString1007())
            return "Questions";
        if (type == Textes.GetString1008())
            return "Compatibilité";
        return Textes.GetString1013();
    }

    /// <summary>
    /// A rubric the model chose wins over one derived from the type.
    /// </summary>
    public static string GetCategory(CommunityPost p) => p.Rubrique ?? CategoryLabel(p.Type);

    /// <summary>Le lien d'un retour : le sien, sinon l'onglet Nexus ou la page d'où il vient, sinon l'adresse du projet.</summary>
    public static string? GetFeedbackLink(Project projet, CommunityPost p)
    {
        // Checks run from the most precise link to the least: the post's own link, its Nexus tab,
        // its source page, then the project address.
        if (p.Lien is { Length: > 0 } lien)
            return lien;
        if (p.Source == Textes.GetString1014() && HasNexusUrl(projet))
            return BuildAuthorLink(projet, Textes.GetString1014());
        if (p.Source == Textes.GetString1015() && HasNexusUrl(projet))
            return BuildAuthorLink(projet, Textes.GetString1015());
        // Sources without the page prefix, including the project address read as page 1, fall back
        // to the project address.
        if (!p.Source.StartsWith(Textes.GetString1016(), StringComparison.Ordinal))
            return projet.NexusUrl;
        // The page is found by prefix plus name. If the page has since been renamed or removed,
        // the project address is used instead.
        return projet.PagesCommunaute.FirstOrDefault(page => Textes.GetString1016() + page.Nom == p.Source)?.Url ?? projet.NexusUrl;
    }

    /// <summary>Le message entier s'il est connu, son extrait sinon.</summary>
    public static string? GetFeedbackText(CommunityPost probleme) => probleme.Message ?? probleme.Extrait;

    /// <summary>
    /// True only while TranslateFeedbackAsync is awaiting the model for this post.
    /// </summary>
    public static bool IsBeingTranslated(CommunityPost probleme) => traductionsEnCours.Contains(probleme);

    /// <summary>
    /// Returns null when there was no failure, or when it was cleared by a later attempt.
    /// </summary>
    public static string? GetTranslationFailure(CommunityPost probleme) => traductionsRatees.GetValueOrDefault(probleme);

    /// <summary>Le message d'un commentaire, qu'on n'a jamais traduit vers la langue de l'interface : à demander.</summary>
    public static bool CanTranslate(CommunityPost probleme) =>
        GetFeedbackText(probleme) is not null && probleme.TraduitEn != Translator.Code && !traductionsEnCours.Contains(probleme)
        && !traductionsRatees.ContainsKey(probleme);

    /// <summary>
    /// Fait traduire le message d'un retour dans la langue de l'interface ; un échec est noté pour ne pas redemander.
    /// </summary>
    public static async Task<bool> TranslateFeedbackAsync(AppSettings? config, Project projet, CommunityPost probleme)
    {
        // HashSet.Add returns false when the post is already being translated, so a second
        // concurrent call returns false instead of sending a duplicate request. A post already
        // translated into the interface language is also refused.
        if (GetFeedbackText(probleme) is not { } texte || probleme.TraduitEn == Translator.Code || !traductionsEnCours.Add(probleme))
            return false;
        // Failed posts are not refused here, so an explicit retry is possible. The old failure
        // note is cleared before the new attempt.
        traductionsRatees.Remove(probleme);

        // The target language follows Translator.Anglais, and the instruction is built around it.
        var vers = Translator.Anglais ? "en anglais" : "en français";
        try
        {
            // The reply is capped at 2500 and trimmed before it is checked.
            var traduction = (await ContextResolver.GenerateAsync(config,
                Textes.GetString8807() + vers + Textes.GetString8808() + vers + Textes.GetString8809(),
                texte, 2500, projet, null, true, null, null, true)).Trim();
            // An empty reply becomes an exception so that it takes the same failure path as a
            // network error.
            if (string.IsNullOrWhiteSpace(traduction))
                throw new InvalidOperationException("une réponse vide");

            // When the reply equals a resource marker, or is just the original text back, no
            // translation is stored and the original is shown. TraduitEn is still set, so
            // CanTranslate will not ask again.
            probleme.Traduction = traduction == Textes.GetString8198() || traduction == texte.Trim() ? null : traduction;
            probleme.TraduitEn = Translator.Code;
            return true;
        }
        catch (Exception x) when (x is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // Only these three exception types are recorded. Any other exception propagates, but
            // the finally block still clears the in-progress mark.
            traductionsRatees[probleme] = Translator.Translate("Translation failed");
            ErrorLog.WriteLog(Textes.GetString8812() + probleme.Titre + Textes.GetString614(), x.Message, "ia");
            return false;
        }
        finally
        {
            // Runs on every path, so a post is never left marked as being translated.
            traductionsEnCours.Remove(probleme);
        }
    }

    /// <summary>
    /// On lit la page Nexus du projet (bugs + commentaires) et ses autres pages de retours, on les passe à Claude,
    /// et on range ce qu'il en tire dans les retours du projet. Rend le nombre de nouveaux retours ouverts.
    /// </summary>
    public static async Task<int> AnalyseCommunityAsync(Project projet, AppSettings config, Action<double, string>? avancer = null)
    {
        // The timestamp is taken before any reading. Posts added later by Integrer get a VuLe at
        // or after it, which IsRecentlyAnalysed checks with one minute of slack.
        projet.AnalyseCommunauteLe = DateTimeOffset.Now;
        var erreurs = new List<string>();
        var lus = new List<(CommunityPost Probleme, bool Resolu)>();
        // This is the user message, built in stages: project line, Nexus bugs and comments, other
        // pages, the author's precision, then blocked authors.
        var demande = new StringBuilder(Textes.GetString309() + ProjectDisplayName(projet) + Textes.GetString232());
        if (!string.IsNullOrWhiteSpace(projet.Description))
            demande.Append($"{Textes.GetString8814()}{projet.Description.Trim()}");
        demande.AppendLine().AppendLine();
        var pages = new List<(string Source, string Nom, string Url)>();
        // A Nexus project has its two tabs read straight into the prompt. Any other project has
        // its own address treated as page 1.
        if (HasNexusUrl(projet))
        {
            avancer?.Invoke(0.08, Textes.GetString8815());
            // The bugs tab counts as loaded once at least one bug row parses. A mod with no bugs
            // therefore uses all three tries.
            var pageBugs = await LirePage(BuildAuthorLink(projet, Textes.GetString1014()) + Textes.GetString8816(), texte => LireBugs(texte).Bugs.Count > 0);
            avancer?.Invoke(0.25, Textes.GetString8817());
            var pagePosts = await LirePage(BuildAuthorLink(projet, Textes.GetString1015()) + Textes.GetString8816(), texte => DateNexusRegex().IsMatch(texte));
            // Table bugs enter with resolu set to false; whether they are closed is decided later
            // from StatutNexus in Integrer.
            var (bugs, illisibles) = LireBugs(pageBugs);
            lus.AddRange(bugs.Select(b => (b, false)));
            // The message is pluralised when more than one row had an unreadable title.
            if (illisibles > 0)
                erreurs.Add(TextFormatter.FormatCount(illisibles, Textes.GetString8818()) + Textes.GetString8819() + (illisibles > 1 ? Textes.GetString527() : "") + Textes.GetString8820());
            // Falls back to a resource text when the marker is not on the posts page.
            demande.AppendLine($"{Textes.GetString8821()}{LigneApresMarque(pagePosts) ?? Textes.GetString382()}{Textes.GetString232()}").AppendLine();
            demande.AppendLine(Textes.GetString8822());
            // One line per bug: title, Nexus status and reply count, joined by the same separator.
            foreach (var bug in bugs)
                demande.AppendLine($"{bug.Titre}{Textes.GetString597()}{bug.StatutNexus}{Textes.GetString597()}{bug.Reponses}");
            // The comment text is capped at 30,000 characters.
            demande.AppendLine().AppendLine(Textes.GetString8823()).AppendLine(ExtraitCommentaires(pagePosts, 30000)).AppendLine();
        }
        else
        {
            pages.Add((Textes.GetString1032(), Textes.GetString8824(), projet.NexusUrl.Trim()));
        }
        // Only extra pages with a valid http(s) address are read. Their order in this list fixes
        // the "PAGE n" numbering that ParseAnalysisJson resolves from "page:n".
        pages.AddRange(projet.PagesCommunaute.Where(p => NormalizeProjectUrl(p.Url) is not null)
            .Select(p => (Textes.GetString1016() + p.Nom, p.Nom, p.Url.Trim())));

        // The 40,000-character budget is shared among the pages, with at least 8,000 each. With 2
        // pages each gets 20,000; with 10 pages, 4,000 is raised to 8,000, so the total reaches
        // 80,000.
        var parPage = Math.Max(8000, 40000 / Math.Max(1, pages.Count));
        for (var i = 0; i < pages.Count; i++)
        {
            // Progress runs from 0.12 to 0.52 across the pages. With 2 pages the reported values
            // are 0.22 and 0.42.
            avancer?.Invoke(0.12 + 0.4 * (i + 0.5) / pages.Count, Textes.GetString8825() + pages[i].Nom + Textes.GetString614());
            try
            {
                // The predicate accepts any text, so a page is read once. An error status throws
                // and is caught below, so that page is skipped while the others are still read.
                var texte = await LirePage(pages[i].Url, _ => true);
                // The header carries the 1-based index, the page name and its address. This lets
                // the model fill "source" and "lien" for posts on that page.
                demande.AppendLine($"{Textes.GetString8826()}{i + 1}{Textes.GetString235()}{pages[i].Nom}{Textes.GetString262()}{pages[i].Url}{Textes.GetString8827()}")
                    .AppendLine(TextFormatter.Truncate(LienVideRegex().Replace(AltImageRegex().Replace(texte, Textes.GetString1025()), ""), parPage))
                    .AppendLine();
            }
            catch (Exception x) when (x is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                erreurs.Add($"{Textes.GetString2176()}{pages[i].Nom}{Textes.GetString8828()}{x.Message}{Textes.GetString1096()}");
            }
        }

        // The author's precision is passed on, and the instructions tell the model to use it when
        // choosing rubrics.
        if (!string.IsNullOrWhiteSpace(projet.PrecisionCommunaute))
            demande.AppendLine(Textes.GetString8829()).AppendLine(projet.PrecisionCommunaute.Trim()).AppendLine();
        // Blocked authors are named so the model skips them. ParseAnalysisJson and Integrer filter
        // them again in case it does not.
        if (projet.AuteursBloques.Count > 0)
            demande.AppendLine(Textes.GetString8830() + string.Join(Textes.GetString366(), projet.AuteursBloques) + Textes.GetString232());

        // The provider is chosen here only to name it in the progress message.
        var ia = ContextResolver.ChooseBest(config, projet)?.Provider ?? ModelRouter.ActiveProviderFor(config, projet);
        avancer?.Invoke(0.62, string.Format(Translator.Translate(Textes.GetString8831()), ModelRouter.ProviderDisplayName(ia)));
        try
        {
            // The model's reply is capped at 12,000. The pages list is passed so that "page:n"
            // sources map back to the pages read above.
            var (posts, bugsLus, synthese, rubriques) = ParseAnalysisJson(
                await ContextResolver.GenerateAsync(config, Consigne, demande.ToString(), 12000, projet, null, false, null, null, true),
                projet, pages);
            lus.AddRange(posts);
            // Only the bugs read from the Nexus table are enriched here; comment posts came back
            // whole from the parse.
            foreach (var (bug, _) in lus.Where(l => l.Probleme.Source == Textes.GetString1014()))
            {
                // The title match ignores case. When nothing matches, the default tuple has a null
                // Titre.
                var lu = bugsLus.FirstOrDefault(b => string.Equals(b.Titre, bug.Titre, StringComparison.OrdinalIgnoreCase));
                if (lu.Titre is not null)
                {
                    // The rubric is taken from the model as given, while the summary is filled in
                    // only when the bug has none.
                    bug.Rubrique = lu.Rubrique;
                    bug.Resume ??= lu.Resume;
                }
            }
            // A reply without a synthesis or rubrics keeps the values from the previous analysis.
            if (!string.IsNullOrWhiteSpace(synthese))
                projet.NexusSynthese = synthese;
            if (rubriques.Count > 0)
                projet.RubriquesCommunaute = rubriques;
        }
        catch (Exception x) when (x is InvalidOperationException or JsonException)
        {
            erreurs.Add(Textes.GetString8833() + x.Message + (HasNexusUrl(projet) ? Textes.GetString8834() : ""));
        }

        // A clean run clears an earlier error.
        projet.NexusErreur = erreurs.Count == 0 ? null : string.Join(Textes.GetString197(), erreurs);
        avancer?.Invoke(0.95, Textes.GetString8835());
        // Returns Integrer's count of newly added posts that are still open.
        return Integrer(projet, lus);
    }

    /// <summary>Lit une page par le service de lecture, jusqu'à trois fois (quatre secondes d'écart) tant qu'elle n'est pas complète.</summary>
    private static async Task<string> LirePage(string url, Func<string, bool> complete)
    {
        // After three incomplete reads the last text is returned anyway.
        var texte = "";
        for (var essai = 1; essai <= 3; essai++)
        {
            // The target address is appended to a fixed service prefix, so the page is fetched
            // through that reader and not directly.
            using var requete = new HttpRequestMessage(HttpMethod.Get, Textes.GetString8804() + url);
            requete.Headers.Add(Textes.GetString8805(), Textes.GetString217());
            using var reponse = await Http.SendAsync(requete);
            // The body is read before the status is checked. An error status throws at once, with
            // no retry.
            texte = await reponse.Content.ReadAsStringAsync();
            if (!reponse.IsSuccessStatusCode)
                throw new InvalidOperationException($"{Textes.GetString8806()}{(int)reponse.StatusCode}{Textes.GetString2957()}{url}");
            // A complete page stops the loop. Otherwise the code waits four seconds and tries
            // again.
            if (complete(texte))
                break;
            await Task.Delay(TimeSpan.FromSeconds(4));
        }
        return texte;
    }

    /// <summary>Les bugs du tableau de la page Nexus, et le nombre de lignes dont on n'a pas pu lire le titre.</summary>
    private static (List<CommunityPost> Bugs, int Illisibles) LireBugs(string texte)
    {
        // Walks the page line by line. A header marker switches table mode on, any line not
        // starting with '|' switches it off, and pipe rows are kept unless they start with an
        // excluded marker.
        var bugs = new List<CommunityPost>();
        var illisibles = 0;
        var dansTableau = false;
        foreach (var brute in texte.Split('\n'))
        {
            var ligne = brute.Trim();
            if (ligne.StartsWith(Textes.GetString1017(), StringComparison.OrdinalIgnoreCase))
                dansTableau = true;
            else if (!ligne.StartsWith('|'))
                dansTableau = false;
            else if ((dansTableau || ligne.StartsWith(Textes.GetString1018())) && !ligne.StartsWith(Textes.GetString1019()))
            {
                // The leading '|' makes cell 0 empty. That leaves 1 as title, 2 as Nexus status, 3
                // as replies, 4 as the mod column and 6 as the date, so at least 7 parts are
                // needed.
                var colonnes = ligne.Split('|');
                var titre = colonnes.Length >= 7 ? TitreDeBug(colonnes[1]) : "";
                // Short rows and empty titles are counted as unreadable. A repeated title is
                // skipped silently and does not count.
                if (titre == "")
                    illisibles++;
                else if (!bugs.Any(b => b.Titre == titre))
                {
                    // A resource substring is removed from the mod cell before the trailing
                    // version is matched.
                    var version = VersionRegex().Match(colonnes[4].Replace(Textes.GetString1020(), "").Trim());
                    // The key is a prefix plus the title, so the same bug maps to the same post
                    // across analyses. A non-numeric reply cell becomes 0.
                    bugs.Add(new CommunityPost
                    {
                        Cle = Textes.GetString1021() + titre,
                        Source = Textes.GetString1014(),
                        Type = Textes.GetString1005(),
                        Rubrique = "Bugs",
                        Titre = titre,
                        StatutNexus = colonnes[2].Trim(),
                        Reponses = int.TryParse(colonnes[3].Trim(), out var nombre) ? nombre : 0,
                        VersionMod = version.Success ? version.Groups[1].Value : null,
                        Date = colonnes[6].Trim(),
                    });
                }
            }
        }
        return (bugs, illisibles);
    }

    private static string TitreDeBug(string cellule)
    {
        // The link form is tried first. Failing that, the cell is cut at the last occurrence of a
        // marker, but only when the marker is not at position 0.
        var lien = LigneDeBugRegex().Match(cellule);
        if (lien.Success)
            return lien.Groups[1].Value.Trim();
        var texte = cellule.Trim();
        var crochet = texte.LastIndexOf(Textes.GetString1022(), StringComparison.Ordinal);
        return (crochet > 0 ? texte[..crochet] : texte).Trim();
    }

    /// <summary>La première ligne non vide après le repère cherché, ou null s'il n'y est pas.</summary>
    private static string? LigneApresMarque(string texte)
    {
        // The search is ordinal and case-sensitive.
        var i = texte.IndexOf(Textes.GetString1023(), StringComparison.Ordinal);
        if (i >= 0)
            return texte[(i + 14)..].Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l != "");
        return null;
    }

    /// <summary>Les commentaires de la page, à partir d'un peu avant la première date, nettoyés et raccourcis.</summary>
    private static string ExtraitCommentaires(string texte, int max)
    {
        // Without any Nexus-style date, the tab is taken to hold no comments, and a resource text
        // is returned instead.
        var date = DateNexusRegex().Match(texte);
        if (!date.Success)
            return Textes.GetString1024();
        // LastIndexOf searches backward from 400 characters before the first date, so the excerpt
        // starts at the start of that line. A date at 1,000 searches back from 600; a date before
        // 400 searches from 0, and the excerpt usually starts at the beginning.
        var debut = texte.LastIndexOf('\n', Math.Max(0, date.Index - 400)) + 1;
        return TextFormatter.Truncate(LienVideRegex().Replace(AltImageRegex().Replace(texte[debut..], Textes.GetString1025()), ""), max);
    }

    /// <summary>
    /// La réponse de Claude : les retours qu'il a relevés (avec s'ils sont résolus), ses précisions sur les bugs,
    /// sa synthèse et ses rubriques.
    /// </summary>
    internal static (List<(CommunityPost Probleme, bool Resolu)> Posts, List<(string? Titre, string? Rubrique, string? Resume)> Bugs, string? Synthese, List<string> Rubriques) ParseAnalysisJson(
        string texte, Project projet, IReadOnlyList<(string Source, string Nom, string Url)> pages)
    {
        // Keeping only the span from the first '{' to the last '}' drops any prose or code fences
        // around the JSON. Malformed JSON inside that span throws JsonException from Parse.
        var d = texte.IndexOf('{');
        var f = texte.LastIndexOf('}');
        if (d < 0 || f <= d)
            throw new InvalidOperationException("non, le JSON attendu");
        using var doc = JsonDocument.Parse(texte[d..(f + 1)]);
        var racine = doc.RootElement;
        // Only string entries are kept; they are trimmed, and empty ones are dropped. Duplicates
        // are removed case-sensitively, and at most 8 rubrics are kept.
        var rubriques = racine.TryGetProperty("rubriques", out var rub) && rub.ValueKind == JsonValueKind.Array
            ? rub.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.String).Select(r => r.GetString()!.Trim()).Where(r => r != "").Distinct().Take(8).ToList()
            : [];
        var posts = new List<(CommunityPost Probleme, bool Resolu)>();
        if (racine.TryGetProperty("commentaires", out var commentaires) && commentaires.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in commentaires.EnumerateArray())
            {
                var auteur = AuteurCanonique(GetJsonString(c, "auteur") ?? "");
                var date = GetJsonString(c, "date");
                var source = GetJsonString(c, "source") ?? "";
                // A post belongs to a page when its source has the page prefix, or when the
                // project is not on Nexus at all. With no pages and no Nexus address, the post is
                // dropped.
                var surPage = pages.Count > 0 && (source.StartsWith(Textes.GetString1032(), StringComparison.OrdinalIgnoreCase) || !HasNexusUrl(projet));
                var surNexus = !surPage && HasNexusUrl(projet);
                if (!surPage && !surNexus)
                    continue;
                // Le numéro après « : » désigne la page ; sans numéro valable, c'est la première.
                var page = surPage && int.TryParse(source.AsSpan(source.IndexOf(':') + 1), out var indice) && indice >= 1 && indice <= pages.Count
                    ? pages[indice - 1]
                    : surPage ? pages[0] : default;
                // Page posts are identified by the model's id when it has one, otherwise by the
                // date. Nexus posts always use the date.
                var repere = !surNexus && GetJsonString(c, Textes.GetString1033()) is { Length: > 0 } id ? id : date;
                // Posts with no author, no identifier, or a blocked author are dropped.
                if (auteur == "" || string.IsNullOrEmpty(repere) || IsAuthorBlocked(projet, auteur))
                    continue;
                // A link that is not an absolute http(s) address becomes null.
                var lien = GetJsonString(c, Textes.GetString587()) is { } brut ? NormalizeProjectUrl(brut) : null;
                var rubrique = GetJsonString(c, "rubrique");
                var extrait = GetJsonString(c, "extrait");
                var message = GetJsonString(c, "message");
                // Même clé = même fil, d'une analyse à l'autre.
                posts.Add((new CommunityPost
                {
                    Cle = surNexus
                        ? ClePour(auteur, repere)
                        : page.Source == Textes.GetString1032()
                            ? Textes.GetString1034() + auteur.ToLowerInvariant() + Textes.GetString296() + repere.ToLowerInvariant()
                            : $"{page.Source.ToLowerInvariant()}{Textes.GetString296()}{auteur.ToLowerInvariant()}{Textes.GetString296()}{repere.ToLowerInvariant()}",
                    Source = surNexus ? Textes.GetString1015() : page.Source,
                    Type = GetJsonString(c, "type") ?? Textes.GetString1036(),
                    Rubrique = rubrique is { Length: > 0 } ? rubrique : null,
                    Titre = GetJsonString(c, "titre") ?? Textes.GetString1038(),
                    Resume = GetJsonString(c, "resume"),
                    Extrait = extrait is { Length: > 0 } ? TextFormatter.Truncate(extrait, 240) : null,
                    Message = message is { Length: > 0 } ? TextFormatter.Truncate(message, 1500) : null,
                    Lien = lien,
                    Auteur = auteur,
                    Date = date,
                }, c.TryGetProperty("resolu", out var resolu) && resolu.ValueKind == JsonValueKind.True));
            }
        }
        // The bug list is looked up under the same resource key as the bugs source. Its fields may
        // each be null.
        var bugs = racine.TryGetProperty(Textes.GetString1014(), out var listeBugs) && listeBugs.ValueKind == JsonValueKind.Array
            ? listeBugs.EnumerateArray().Select(b => (GetJsonString(b, "titre"), GetJsonString(b, "rubrique"), GetJsonString(b, "resume"))).ToList()
            : [];
        return (posts, bugs, GetJsonString(racine, "synthese"), rubriques);
    }

    private static string AuteurCanonique(string auteur) => auteur.Trim().TrimStart('@').Trim();

    /// <summary>
    /// The author is lowercased but the date keeps its case, so two dates that differ only in case
    /// give different keys.
    /// </summary>
    private static string ClePour(string auteur, string date) =>
        Textes.GetString1043() + AuteurCanonique(auteur).ToLowerInvariant() + Textes.GetString296() + date.Trim();

    /// <summary>
    /// Recalcule la clé des commentaires Nexus et ne garde qu'un retour par fil : le plus ancien, avec l'état et la tâche
    /// du premier qui a été traité.
    /// </summary>
    public static bool MergeCommunityDuplicates(Project projet)
    {
        // The first pass rebuilds Nexus comment keys and author spellings with the current rules.
        // After that, posts saved under older keys group together with newer ones.
        var change = false;
        foreach (var probleme in projet.Communaute.Where(p => p.Source == Textes.GetString1015() && p.Auteur != null && p.Date != null))
        {
            var cle = ClePour(probleme.Auteur!, probleme.Date!);
            if (cle != probleme.Cle || probleme.Auteur != AuteurCanonique(probleme.Auteur!))
            {
                probleme.Cle = cle;
                probleme.Auteur = AuteurCanonique(probleme.Auteur!);
                change = true;
            }
        }

        var posts = new List<CommunityPost>();
        foreach (var fil in projet.Communaute.GroupBy(p => p.Cle))
        {
            // Groups follow the order in which each key first appears. Within a group the earliest
            // VuLe survives.
            var premier = fil.OrderBy(p => p.VuLe).First();
            // The first post in the group that is no longer Nouveau passes on its state and, if it
            // has one, its task.
            var traite = fil.Where(p => p.Etat != ItemStatus.Nouveau).OrderBy(p => p.VuLe).FirstOrDefault();
            if (traite is not null)
            {
                premier.Etat = traite.Etat;
                premier.TacheId = traite.TacheId ?? premier.TacheId;
            }
            // A missing summary is filled from the first non-null one in list order, not in VuLe
            // order.
            premier.Resume ??= fil.Select(p => p.Resume).FirstOrDefault(r => r is not null);
            posts.Add(premier);
        }

        // When no duplicates were found, the list is left alone, and the result reports only
        // whether keys or authors changed.
        if (posts.Count == projet.Communaute.Count)
            return change;

        projet.Communaute.Clear();
        projet.Communaute.AddRange(posts);
        return true;
    }

    /// <summary>
    /// Closed when the status contains any of five resource markers, ignoring case. A null status
    /// is never closed.
    /// </summary>
    private static bool StatutFerme(string? statut) =>
        statut != null && new[] { Textes.GetString1044(), Textes.GetString1045(), Textes.GetString1046(), Textes.GetString1047(), Textes.GetString1048() }
            .Any(s => statut.Contains(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>Range les retours lus dans ceux du projet : ajoute les nouveaux, met à jour les connus. Rend le nombre de nouveaux ouverts.</summary>
    private static int Integrer(Project projet, List<(CommunityPost Probleme, bool Resolu)> lus)
    {
        // Merging first makes each key unique, so the lookup below finds at most one known post.
        MergeCommunityDuplicates(projet);
        var nouveaux = 0;
        foreach (var (lu, resolu) in lus)
        {
            if (IsAuthorBlocked(projet, lu.Auteur))
                continue;
            var ferme = resolu || StatutFerme(lu.StatutNexus);
            // With no Nexus status, closing means the model said resolved, so the post becomes
            // Corrige. A Nexus status counts as Corrige only if it contains the first closed
            // marker; other closed statuses become Ecarte.
            var etatFerme = lu.StatutNexus == null || lu.StatutNexus.Contains(Textes.GetString1044(), StringComparison.OrdinalIgnoreCase)
                ? ItemStatus.Corrige
                : ItemStatus.Ecarte;
            var connu = projet.Communaute.FirstOrDefault(p => p.Cle == lu.Cle);
            if (connu == null)
            {
                // New posts get VuLe now, and only open ones are counted in the return value.
                lu.Etat = ferme ? etatFerme : ItemStatus.Nouveau;
                lu.VuLe = DateTimeOffset.Now;
                projet.Communaute.Add(lu);
                if (!ferme)
                    nouveaux++;
            }
            else
            {
                connu.StatutNexus = lu.StatutNexus ?? connu.StatutNexus;
                // Reply counts only grow. Other fields are replaced only when the new value is
                // non-null.
                connu.Reponses = Math.Max(connu.Reponses, lu.Reponses);
                connu.VersionMod = lu.VersionMod ?? connu.VersionMod;
                connu.Resume = lu.Resume ?? connu.Resume;
                connu.Rubrique = lu.Rubrique ?? connu.Rubrique;
                connu.Extrait = lu.Extrait ?? connu.Extrait;
                // A changed message invalidates the stored translation, so CanTranslate offers it
                // again.
                if (lu.Message is { } message && message != connu.Message)
                {
                    connu.Message = message;
                    connu.Traduction = connu.TraduitEn = null;
                }
                connu.Lien = lu.Lien ?? connu.Lien;
                // Only bugs take the new date. For comments the date is part of the key, so it
                // stays as first seen.
                if (lu.Source == Textes.GetString1014())
                    connu.Date = lu.Date;
                // Closing applies only to open states. A post that is already closed or set aside
                // is never reopened by a later analysis.
                if (ferme && connu.Etat is ItemStatus.Nouveau or ItemStatus.ATraiter or ItemStatus.EnCours)
                    connu.Etat = etatFerme;
            }
        }
        return nouveaux;
    }

    /// <summary>La demande à confier pour un retour : d'où il vient, ce qu'il dit, et ce qu'on attend en réponse.</summary>
    public static string BuildFeedbackPrompt(Project projet, CommunityPost p)
    {
        // Bugs get a fixed origin line. Other posts name author and date, and for non-Nexus
        // projects also the link.
        var site = ProjectSiteName(projet);
        string origine;
        if (p.Source == Textes.GetString1014())
            origine = Textes.GetString1049();
        else
        {
            var lien = GetFeedbackLink(projet, p);
            // A date that is null or equals the GetString1050 value is left out.
            origine = Textes.GetString1051() + p.Auteur
                + (p.Date == null || p.Date == Textes.GetString1050() ? "" : Textes.GetString1052() + p.Date)
                + (lien != null && !HasNexusUrl(projet) ? Textes.GetString262() + lien + Textes.GetString381() : "");
        }
        var texte = new StringBuilder($"{Textes.GetString1053()}{site}{Textes.GetString366()}{origine}{Textes.GetString1054()}{p.Titre}{Textes.GetString1055()}");
        if (p.Resume != null)
            texte.AppendLine(p.Resume);
        if (GetFeedbackText(p) is { } message)
            texte.AppendLine($"{Textes.GetString1056()}{message}{Textes.GetString614()}");
        if (p.StatutNexus != null)
            texte.AppendLine($"{Textes.GetString1057()}{p.StatutNexus}{Textes.GetString262()}{p.Reponses}{Textes.GetString1058()}");
        if (p.VersionMod != null)
            texte.AppendLine($"{Textes.GetString1059()}{p.VersionMod}{Textes.GetString232()}");
        // The closing instructions differ for Nexus and non-Nexus projects.
        var ou = HasNexusUrl(projet) ? Textes.GetString1061() : Textes.GetString1060();
        texte.AppendLine().Append(Textes.GetString1062()).Append(Textes.GetString1063())
            .Append($"{Textes.GetString1064()}{p.Auteur ?? Textes.GetString1065()}{Textes.GetString1066()}{site}{Textes.GetString366()}{ou}{Textes.GetString1067()}");
        return texte.ToString();
    }

    /// <summary>Les retours nouveaux sans tâche, du plus récent au plus ancien.</summary>
    public static List<CommunityPost> GetRecentFeedback(Project projet) =>
        projet.Communaute.Where(p => p.Etat == ItemStatus.Nouveau && p.TacheId == null).OrderByDescending(p => p.VuLe).ToList();

    /// <summary>Les retours ouverts sans tâche ni auteur ignoré, du plus récent au plus ancien.</summary>
    public static List<CommunityPost> GetUnhandledFeedback(Project projet) =>
        projet.Communaute
            .Where(p => p.Etat is ItemStatus.Nouveau or ItemStatus.ATraiter && p.TacheId == null && !IsAuthorBlocked(projet, p.Auteur))
            .OrderByDescending(p => p.VuLe)
            .ToList();

    /// <summary>Un repère court et stable d'un retour, tiré de sa clé.</summary>
    public static string ComputeFeedbackId(CommunityPost p)
    {
        // This is 32-bit FNV-1a over the key's UTF-16 characters, and the multiply wraps modulo
        // 2^32. For the key "a" the hash is 0xE40C292C.
        var empreinte = 2166136261u;
        foreach (var caractere in p.Cle)
        {
            empreinte ^= caractere;
            empreinte *= 16777619u;
        }
        // Only the low 20 bits are kept, so ids range from 0 to 0xFFFFF (for "a", 0xC292C). Two
        // keys can share an id, and FindReplyForProblem then takes the first matching heading.
        return Textes.GetString313() + (empreinte & 0xFFFFFu).ToString(Textes.GetString1068());
    }

    /// <summary>La demande à confier pour plusieurs retours à la fois, chacun sous son repère.</summary>
    public static string BuildFeedbackReport(Project projet, IReadOnlyList<CommunityPost> liste)
    {
        var site = ProjectSiteName(projet);
        // Each post below is introduced by its computed id, so a reply can be split back up with
        // MarqueDeCommentaireRegex.
        var texte = new StringBuilder($"{liste.Count}{Textes.GetString1069()}{site}{Textes.GetString1070()}");
        foreach (var p in liste)
        {
            var origine = p.Source == Textes.GetString1014()
                ? Textes.GetString1071()
                : Textes.GetString1051() + (p.Auteur ?? Textes.GetString1050())
                    + (p.Date == null || p.Date == Textes.GetString1050() ? "" : Textes.GetString1052() + p.Date);
            // One heading per post: id, title, category and origin. The fields after it follow the
            // same order as BuildFeedbackPrompt.
            texte.AppendLine().AppendLine($"{Textes.GetString1072()}{ComputeFeedbackId(p)}{Textes.GetString1073()}{p.Titre}{Textes.GetString1074()}{GetCategory(p)}{Textes.GetString366()}{origine}{Textes.GetString381()}");
            if (p.Resume != null)
                texte.AppendLine(p.Resume);
            if (GetFeedbackText(p) is { } message)
                texte.AppendLine($"{Textes.GetString1056()}{message}{Textes.GetString614()}");
            if (p.StatutNexus != null)
                texte.AppendLine($"{Textes.GetString1057()}{p.StatutNexus}{Textes.GetString262()}{p.Reponses}{Textes.GetString1058()}");
            if (p.VersionMod != null)
                texte.AppendLine($"{Textes.GetString1059()}{p.VersionMod}{Textes.GetString232()}");
            var lien = GetFeedbackLink(projet, p);
            // Links are written only for non-Nexus projects, as in BuildFeedbackPrompt.
            if (lien != null && !HasNexusUrl(projet))
                texte.AppendLine($"{Textes.GetString1075()}{lien}");
        }
        var ou = HasNexusUrl(projet) ? Textes.GetString1061() : Textes.GetString1060();
        // The first post's id is used in the closing instructions, so the list must not be empty;
        // an empty list throws at liste[0].
        texte.AppendLine().Append(Textes.GetString1076()).Append(Textes.GetString1077()).Append(Textes.GetString1078())
            .Append($"{Textes.GetString1079()}{ComputeFeedbackId(liste[0])}{Textes.GetString1080()}{site}{Textes.GetString366()}{ou}{Textes.GetString235()}")
            .Append(Textes.GetString1081());
        return texte.ToString();
    }

    /// <summary>La partie de la réponse d'une tâche qui concerne ce retour (toute la réponse si elle n'est pas découpée).</summary>
    public static string? FindReplyForProblem(Config2? tache, CommunityPost probleme)
    {
        var reponse = tache?.ReponseCommunaute;
        if (reponse == null)
            return null;
        // A reply without headings is treated as an answer to every post of the task.
        var marques = MarqueDeCommentaireRegex().Matches(reponse);
        if (marques.Count == 0)
            return reponse;
        // Each section runs from the end of its heading to the next heading or the end of the
        // text. A matched but empty section gives null, and so does a reply with no heading for
        // this post.
        for (var i = 0; i < marques.Count; i++)
        {
            if (string.Equals(marques[i].Groups[1].Value, ComputeFeedbackId(probleme), StringComparison.OrdinalIgnoreCase))
            {
                var debut = marques[i].Index + marques[i].Length;
                var fin = i + 1 < marques.Count ? marques[i + 1].Index : reponse.Length;
                var partie = reponse[debut..fin].Trim();
                return partie == "" ? null : partie;
            }
        }
        return null;
    }

    /// <summary>
    /// The default template depends on whether the project is on Nexus.
    /// </summary>
    public static string DefaultReplyTemplate(Project projet) =>
        HasNexusUrl(projet) ? Textes.GetString1083() : Textes.GetString1082();

    /// <summary>La réponse à un retour, tirée du modèle du projet.</summary>
    public static string BuildReplyText(Project projet, CommunityPost p, Config2? tache = null)
    {
        // A blank project template falls back to the default.
        var modele = string.IsNullOrWhiteSpace(projet.ModeleReponse) ? DefaultReplyTemplate(projet) : projet.ModeleReponse;
        // The task's section for this post comes first, then the post's own Reponse, then an empty
        // string.
        var reponse = FindReplyForProblem(tache, p) ?? p.Reponse ?? "";
        // Only mods look up a version; for other projects the version placeholder becomes empty.
        var version = projet.EstMod ? ModLocator.GetLatestVersion(projet.DossierLivraison) ?? "" : "";
        // Each placeholder is replaced in turn. The last replacement swaps one resource string for
        // another before the result is trimmed.
        return modele.Replace(Textes.GetString1084(), p.Auteur ?? "")
            .Replace(Textes.GetString1085(), p.Titre)
            .Replace(Textes.GetString1086(), version)
            .Replace(Textes.GetString1087(), reponse)
            .Replace(Textes.GetString933(), Textes.GetString197())
            .Trim();
    }

    /// <summary>Ce qu'il faut savoir pour répondre à un retour : le projet, ses dernières tâches, le retour et sa tâche.</summary>
    private static string Contexte(Project projet, CommunityPost p, Config2? tache)
    {
        var texte = new StringBuilder(Textes.GetString309() + ProjectDisplayName(projet));
        if (!string.IsNullOrWhiteSpace(projet.Description))
            texte.Append($"{Textes.GetString1088()}{projet.Description.Trim()}");
        texte.AppendLine();
        if (projet.EstMod && ModLocator.GetLatestVersion(projet.DossierLivraison) is { } version)
            texte.AppendLine($"{Textes.GetString1089()}{version}");
        // The five most recently finished tasks give the model recent changes it can mention in a
        // reply.
        var faites = projet.Taches
            .Where(t => t.FinLe is not null)
            .OrderByDescending(t => t.FinLe)
            .Take(5)
            .Select(t => $"{Textes.GetString2176()}{t.Titre}{Textes.GetString1074()}{t.FinLe!.Value.ToLocalTime().ToString(Textes.GetString315())}{Textes.GetString381()}")
            .ToList();
        if (faites.Count > 0)
            texte.AppendLine(Textes.GetString1090() + string.Join(Textes.GetString366(), faites));
        if (!string.IsNullOrWhiteSpace(projet.NexusSynthese))
            texte.AppendLine($"{Textes.GetString1091()}{projet.NexusSynthese.Trim()}");
        var date = p.Date == null || p.Date == Textes.GetString1050() ? "" : Textes.GetString262() + p.Date + Textes.GetString381();
        texte.AppendLine().AppendLine($"{Textes.GetString1092()}{ProjectSiteName(projet)}{Textes.GetString1093()}{p.Auteur ?? Textes.GetString1050()}{date}{Textes.GetString235()}{p.Titre}");
        if (p.Resume != null)
            texte.AppendLine(p.Resume);
        if (GetFeedbackText(p) is { } message)
            texte.AppendLine($"{Textes.GetString1056()}{message}{Textes.GetString614()}");
        if (p.VersionMod != null)
            texte.AppendLine($"{Textes.GetString1094()}{p.VersionMod}");
        if (tache != null)
        {
            texte.AppendLine().AppendLine($"{Textes.GetString1095()}{tache.Titre}{Textes.GetString1074()}{tache.Statut}{Textes.GetString1096()}");
            // The task result has its line endings rewritten and is capped at 1,500 characters.
            if (tache.Resultat is { } resultat)
                texte.AppendLine(Textes.GetString1097() + TextFormatter.Truncate(resultat.ReplaceLineEndings(Textes.GetString197()), 1500));
            // Uses the same per-post section that BuildReplyText inserts.
            if (FindReplyForProblem(tache, p) is { } reponse)
                texte.AppendLine($"{Textes.GetString1098()}{reponse}");
        }
        return texte.ToString();
    }

    private static string SourcesDuProjet(Project projet) =>
        Textes.GetString1099() + (HasNexusUrl(projet) ? Textes.GetString1101() : Textes.GetString1100()) + Textes.GetString381();

    /// <summary>
    /// A short reply, capped at 600, built from the shared context.
    /// </summary>
    public static Task<string> PostFeedbackReplyAsync(AppSettings config, Project projet, CommunityPost p, Config2? tache) =>
        ContextResolver.GenerateAsync(config, Textes.GetString1102() + SourcesDuProjet(projet) + Textes.GetString1103(),
            Contexte(projet, p, tache), 600, projet, null, true, null, null, true);

    /// <summary>
    /// Same context and cap as the reply, with the caller's instruction appended at the end.
    /// </summary>
    public static Task<string> PostFeedbackNoteAsync(AppSettings config, Project projet, CommunityPost p, string consigne, Config2? tache = null) =>
        ContextResolver.GenerateAsync(config, Textes.GetString1104() + SourcesDuProjet(projet) + Textes.GetString1105(),
            Contexte(projet, p, tache) + Textes.GetString1106() + consigne, 600, projet, null, true, null, null, true);

    /// <summary>
    /// Null becomes empty; one resource string is replaced by another and line breaks are
    /// flattened, so each post stays on a single report line.
    /// </summary>
    private static string Cellule(string? texte) =>
        (texte ?? "").Replace(Textes.GetString296(), Textes.GetString846()).ReplaceLineEndings(Textes.GetString197());

    /// <summary>
    /// Le rapport des retours du projet : ses pages, la synthèse, puis les retours ouverts et les autres, une ligne chacun.
    /// </summary>
    public static void WriteProjectReport(Project projet)
    {
        var texte = new StringBuilder();
        texte.AppendLine($"{Textes.GetString1107()}{ProjectDisplayName(projet)}").AppendLine();
        texte.AppendLine(HasNexusUrl(projet)
            ? Textes.GetString1109() + NormalizeNexusModUrl(projet.NexusUrl) + Textes.GetString1110()
            : Textes.GetString1108() + projet.NexusUrl);
        foreach (var page in projet.PagesCommunaute)
            texte.AppendLine($"{Textes.GetString1111()}{page.Nom}{Textes.GetString262()}{page.Url}{Textes.GetString381()}");
        if (!string.IsNullOrWhiteSpace(projet.PrecisionCommunaute))
            texte.AppendLine($"{Textes.GetString1112()}{projet.PrecisionCommunaute.Trim()}");
        // Shows the last check time, or a resource text when there has been no check yet.
        texte.AppendLine($"{Textes.GetString1113()}{(projet.NexusVerifieLe is { } verifie ? verifie.ToLocalTime().ToString(Textes.GetString791()) : Textes.GetString1114())}");
        if (projet.NexusErreur != null)
            texte.AppendLine($"{Textes.GetString1115()}{projet.NexusErreur}");
        texte.AppendLine().AppendLine(Textes.GetString1116()).AppendLine().AppendLine(projet.NexusSynthese ?? Textes.GetString1117());

        // EnCours counts as open in the report, unlike in CountCommunityComments.
        var ouverts = projet.Communaute.Where(p => p.Etat is ItemStatus.Nouveau or ItemStatus.ATraiter or ItemStatus.EnCours).ToList();
        // Except uses set semantics, so everything not open goes here, with any duplicates merged.
        var autres = projet.Communaute.Except(ouverts).ToList();
        foreach (var (titre, fils) in new[] { (Textes.GetString1118(), ouverts), (Textes.GetString1119(), autres) })
        {
            texte.AppendLine().AppendLine($"{Textes.GetString389()}{titre}{Textes.GetString262()}{fils.Count}{Textes.GetString381()}").AppendLine();
            if (fils.Count == 0)
                continue;
            texte.AppendLine(Textes.GetString1120()).AppendLine(Textes.GetString1121());
            // Rows sort by the enum order of their state, then newest first.
            foreach (var p in fils.OrderBy(p => p.Etat).ThenByDescending(p => p.VuLe))
                texte.AppendLine($"{Textes.GetString1122()}{StatusLabel(p.Etat)}{(p.TacheId == null ? "" : Textes.GetString262() + p.TacheId + Textes.GetString381())}"
                    + $"{Textes.GetString597()}{Cellule(GetCategory(p))}{Textes.GetString1123()}{Cellule(p.Titre)}{Textes.GetString1124()}"
                    + $"{(p.Resume == null ? "" : Textes.GetString1088() + Cellule(p.Resume))}{Textes.GetString597()}{Cellule(p.Auteur)}"
                    + $"{Textes.GetString597()}{Cellule(p.Date)}{Textes.GetString597()}{Cellule(p.StatutNexus)}"
                    + $"{Textes.GetString597()}{p.VuLe.ToLocalTime().ToString(Textes.GetString980())}{Textes.GetString1125()}");
        }

        // The target folder is created first, because a new project's delivery or data folder may
        // not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(ProjectFilePath(projet))!);
        FileWriter.WriteAtomic(ProjectFilePath(projet), texte.ToString());
    }

    /// <summary>
    /// Returns a trimmed string, or null when the property is missing or is not a JSON string. A
    /// number or a boolean also gives null.
    /// </summary>
    internal static string? GetJsonString(JsonElement element, string nom)
    {
        if (!element.TryGetProperty(nom, out var valeur) || valeur.ValueKind != JsonValueKind.String)
            return null;
        return valeur.GetString()?.Trim();
    }
}
