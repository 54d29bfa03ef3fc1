/*
 * Answers a research question from the voice assistant in stages and returns a ResultatRecherche.
 * RunResearchAsync first builds a text answer from the stored AI comparison data sets and from the
 * project history. It then asks a judge model through ContextResolver whether that is enough. If
 * it is not, it starts one command-line agent (Claude, ChatGPT or Gemini, chosen by ChooseAi and
 * ModelRouter.FallbackProvider) on the data, weekly and project folders. Each Ask method builds a
 * ProcessStartInfo and a line reader; RunTimedProcessAsync writes the request to standard input,
 * gives every output line to the reader, stops the process when the reader returns false, and
 * enforces DureeMax. The TraceLog placed in TraceLog.Courant at the start is read by the later
 * steps, and RecordResult appends it to a log file before the result goes back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace AiSelection;

/// <summary>
/// Recherche de réponse à une question de l'assistant vocal : le comparatif des IA du mardi et
/// ses semaines précédentes d'abord, puis une IA (Claude, ChatGPT ou Gemini) lancée en lecture
/// seule sur les dossiers de l'app, du projet et des espaces liés.
/// </summary>
internal static class ResearchAgent
{
    /// <summary>
    /// Judge prompt that RunResearchAsync sends ahead of the question and the collected text; the
    /// JSON reply it asks for is turned into a JudgeResult by ParseJudgement. When the judge says
    /// the data is enough, its found text becomes the answer unchanged. Otherwise its missing and
    /// found parts are appended to the request given to the command-line agent, and its web flag
    /// decides whether web tools are allowed.
    /// </summary>
    private const string ConsigneJuger = "Tu aides l'assistant vocal de Crew Workbench : il a lancé une recherche pour répondre à une question de l'utilisateur. On te donne la question et ce qui a déjà été trouvé dans l'application (comparatif des IA du mardi et ses semaines précédentes, historique du projet, documents).\r\nRéponds UNIQUEMENT par un objet JSON :\r\n- si ce qui est donné répond vraiment à la question : {\"suffit\":true,\"trouve\":\"…\",\"sources\":[\"…\"]} ; trouve = 2 à 8 phrases factuelles avec les vrais chiffres, dates, versions et noms tels qu'ils sont écrits (deux semaines du comparatif : donne les deux, et dis ce qui a changé ou que rien n'a changé) ; sources = le nom lisible de chaque source (« le comparatif du mardi 24/11 (données n° 4) », « la tâche « … » du 22/11 »), pas de chemin.\r\n- sinon : {\"suffit\":false,\"trouve\":\"ce qui est déjà sûr, ou vide\",\"manque\":\"ce qu'il faut encore chercher, en quelques mots\",\"web\":false} ; web = true seulement si la réponse ne peut pas être sur son PC (une actualité, un fait extérieur, la documentation ou le prix d'un service).\r\nDates : un compte rendu de tâche, un inventaire ou une conversation décrivent l'état du jour où ils ont été écrits. Dans trouve, donne la date et l'heure de chaque source (« d'après l'inventaire du 26/11 à 17:50 »). Si la question porte sur l'état actuel (le code, les fichiers, ce qui reste à faire, l'état des tâches) et que seul un compte rendu plus ancien y répond, suffit = false : manque dit ce qu'il faut revérifier dans les fichiers.\r\nN'invente rien.";

    private const string SignesConnexion = "(?i)(\\b401\\b|unauthori[sz]ed|missing bearer|not logged in|log ?in again|sign in again|authentication required|authorization code|could not be refreshed|invalid api key|invalid x-api-key)";

    /// <summary>
    /// Durée au-delà de laquelle le processus de l'IA est arrêté.
    /// </summary>
    public static readonly TimeSpan DureeMax = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Budget de réflexion passé à Claude ; les autres IA reçoivent 4000.
    /// </summary>
    internal static int ReflexionClaude { get; set; } = 1024;

    /// <summary>
    /// Fournisseur de texte de substitution — <c>(message, ia) → reponse</c> ; à <c>null</c> dans le cas normal.
    /// </summary>
    internal static Func<string, string, CancellationToken, Task<string>> Simulation = null;

    /// <summary>
    /// Tools allowed in every Claude run. BuildCliArguments joins them into one argument and also
    /// lists them after StringResources.aBu(); OutilsWeb is appended in both places only when web
    /// is true.
    /// </summary>
    internal static readonly string[] OutilsLecture = [
        StringResources.BTG(), "mcp__claude_ai_Google_Calendar__gcal_list_events",
        "mcp__claude_ai_Google_Calendar__gcal_get_event"
    ];

    /// <summary>
    /// Claude's web tools: they are allowed only for a web search, and a tool block naming one of
    /// them is reported to the progress display as an internet step.
    /// </summary>
    internal static readonly string[] OutilsWeb = [StringResources.BTx(), StringResources.BTZ()];

    /// <summary>
    /// Refused tools: BuildCliArguments passes them after StringResources.BXD(), and IsBlockedInput
    /// checks names against this list without regard to case. When a reader meets one of them it
    /// returns false through RefuseTool, and the process is stopped.
    /// </summary>
    internal static readonly string[] OutilsInterdits = [
        StringResources.aBx(), StringResources.aBY(), StringResources.aBy(), StringResources.aBZ(),
        StringResources.abD(), StringResources.abd(), StringResources.BXV(), StringResources.BXv(),
        StringResources.BTy(), StringResources.BTX(), StringResources.BXW(), StringResources.BXw(),
        StringResources.BXX(), StringResources.BXx()
    ];

    /// <summary>
    /// Exclusion list that AskGeminiAsync writes into its settings file on every call; for a search
    /// without web, WebAgy is appended to it.
    /// </summary>
    private static readonly string[] RefusAgy = [
        StringResources.BXY(), StringResources.BXy(), StringResources.aBP(), StringResources.BXZ(),
        StringResources.BXz(), StringResources.BxA(), StringResources.Bxa(), StringResources.BxB(),
        StringResources.Bxb(), StringResources.BxC(), StringResources.Bxc(), StringResources.BxD(),
        StringResources.Bxd(), StringResources.BxE(), StringResources.Bxe(), StringResources.BxF(),
        StringResources.Bxf()
    ];

    /// <summary>
    /// Gemini tool names treated as web access: they are excluded in the settings file unless web
    /// is true, and a tool event naming one of them, compared with case, is reported as an internet
    /// step.
    /// </summary>
    private static readonly string[] WebAgy = [
        "FormattingGroup", "AssemblageGroup", "LocalisationGroup", "lint_rule_checker.ts"
    ];

    /// <summary>
    /// Case-insensitive set of words that do not count as matches of the second pattern in
    /// IsComparisonQuery; any match outside this set is enough for that test to succeed.
    /// </summary>
    private static readonly HashSet<string> NomsProduits = new(StringComparer.OrdinalIgnoreCase)
    {
        StringResources.wp(),
        StringResources.BxI(),
        StringResources.Bxi(),
        StringResources.aMC(),
        StringResources.BxJ(),
        StringResources.Bxj(),
        StringResources.BxK(),
        StringResources.abd(),
        StringResources.Bxk(),
        StringResources.BxL(),
        StringResources.Bxl(),
        StringResources.BxM(),
        StringResources.Bxm(),
        StringResources.BxN(),
        StringResources.Bxn(),
        StringResources.BxO(),
        StringResources.Bxo(),
        StringResources.BxP(),
        StringResources.Bxp(),
        StringResources.BxQ(),
        StringResources.Bxq(),
        StringResources.BxR(),
        StringResources.Bxr(),
        StringResources.auc()
    };

    /// <summary>
    /// Les noms sous lesquels chaque IA peut être citée dans une question.
    /// </summary>
    private static readonly Dictionary<AiProvider, string[]> NomsIa = new()
    {
        [AiProvider.Claude] = ["Claude", "Claude Sonnet", "Claude Opus", "Opus", "Sonnet"],
        [AiProvider.ChatGpt] = ["GPT"],
        [AiProvider.Gemini] = ["Gemini", "Gemini Pro"],
        [AiProvider.Glm] = ["GLM 5.1"],
        [AiProvider.Kimi] = ["K2.5"]
    };

    /// <summary>
    /// Le vocabulaire des comparatifs, qui décide si une question mérite les données du comparatif.
    /// </summary>
    private static readonly string[] MotsComparatif = [
        StringResources.MI(), StringResources.Bxs(), StringResources.BxT(), StringResources.BUe(),
        StringResources.Bxt(), StringResources.BxU(), StringResources.Bxu(), StringResources.BxV(),
        StringResources.Bxv(), StringResources.BxW(), StringResources.Bxw(), StringResources.BxX(),
        StringResources.Bxx(), StringResources.BxY(), StringResources.Bxy()
    ];

    /// <summary>
    /// Weekly comparison folder, recomputed from AppPaths.ComparatifHebdo on each access.
    /// AskAssistantAsync gives it to the agent as a readable folder, LoadComparatifs reads archived
    /// data sets from it, and BuildComparatifAnswer looks there for the note of the newest version.
    /// </summary>
    private static string DossierHebdo => Path.Combine(AppPaths.ComparatifHebdo, StringResources.MK());

    /// <summary>
    /// True when the name is in OutilsInterdits (any case) or matches the StringResources.BwI()
    /// pattern. The name must not be null, because Regex.IsMatch rejects null input, so callers
    /// pass StringResources.GetString138() when a tool name is absent.
    /// </summary>
    internal static bool IsBlockedInput(string outil) =>
        OutilsInterdits.Contains(outil, StringComparer.OrdinalIgnoreCase) ||
        Regex.IsMatch(outil, StringResources.BwI());

    /// <summary>
    /// Assembles the agent instructions from resource fragments in a fixed order. The order is:
    /// opening, a fragment for ChatGPT or for every other provider, the data folder, the weekly
    /// folder, the project part, the linked-space text, the web or no-web fragment, then the
    /// provider's answer rules. ia is the provider actually run after FallbackProvider, so the
    /// hints match the command line used.
    /// </summary>
    private static string BuildInstructions(Project projet, bool web, AiProvider ia = AiProvider.Claude)
    {
        // With a project, its name and folder are written into the instructions; without one,
        // StringResources.BwM() takes their place.
        string partieProjet = projet != null
            ? StringResources.Bwl() + projet.Nom + StringResources.KR() + projet.Dossier + StringResources.di()
            : StringResources.BwM();
        return StringResources.Bwi()
            + (ia == AiProvider.ChatGpt ? StringResources.Bwj() : StringResources.BwJ())
            + StringResources.BwK() + AppPaths.Donnees
            + StringResources.Bwk() + DossierHebdo
            + StringResources.BwL() + partieProjet
            + DescribeLinkedSpaces(projet, ia)
            + StringResources.Bwm()
            + (web ? StringResources.Bwn() + WebToolsHint(ia) + StringResources.BwO() : StringResources.BwN())
            + StringResources.Bwo() + AnswerRulesHint(ia)
            + StringResources.BwP();
    }

    /// <summary>
    /// Before each agent run, writes the fixed StringResources.BwQ() text to a file in the data
    /// folder, creating it when absent and rewriting it when its content differs. Nothing is
    /// written if the data folder does not exist, and IO or access failures are reported without
    /// stopping the search.
    /// </summary>
    private static void EnsureDataNotice()
    {
        string chemin = Path.Combine(AppPaths.Donnees, StringResources.Bwp());
        try
        {
            if (Directory.Exists(AppPaths.Donnees) &&
                (!File.Exists(chemin) || File.ReadAllText(chemin) != StringResources.BwQ()))
            {
                File.WriteAllText(chemin, StringResources.BwQ(), new UTF8Encoding(false));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(e, false);
        }
    }

    /// <summary>
    /// Web-tool hint for the instructions: ChatGPT and Gemini each get their own text, and Claude
    /// and every other provider take the default branch.
    /// </summary>
    private static string WebToolsHint(AiProvider ia) => ia switch
    {
        AiProvider.ChatGpt => StringResources.Bwq(),
        AiProvider.Gemini => StringResources.BwR(),
        _ => StringResources.Bwr()
    };

    /// <summary>
    /// Answer rules chosen the same way as WebToolsHint: one text each for ChatGPT and Gemini, and
    /// the default for all others.
    /// </summary>
    private static string AnswerRulesHint(AiProvider ia) => ia switch
    {
        AiProvider.ChatGpt => StringResources.BwS(),
        AiProvider.Gemini => StringResources.Bws(),
        _ => StringResources.BwT()
    };

    /// <summary>
    /// Linked-space text for the instructions, StringResources.GetString138() when there is no
    /// project or no authorized space. Claude gets only the fixed StringResources.BwU() text; its
    /// command line also receives the space folders and the CloudPaths.WriteRulesFile file through
    /// AskClaudeAsync. Other providers get the spaces written out.
    /// </summary>
    private static string DescribeLinkedSpaces(Project projet, AiProvider ia)
    {
        List<SyncTarget> espaces = projet == null ? new List<SyncTarget>() : CloudPaths.GetAuthorizedLinkedSpaces(projet);
        if (espaces.Count == 0)
        {
            return StringResources.GetString138();
        }

        if (ia != AiProvider.Claude)
        {
            // A cloud space appears as its DisplayName followed by StringResources.CCT(), any
            // other space as its Lecture path; entries are joined with StringResources.dB().
            return StringResources.Bwt() + string.Join(
                StringResources.dB(),
                espaces.Select(e => e.Cloud ? e.DisplayName + StringResources.CCT() : e.Lecture));
        }

        return StringResources.BwU();
    }

    /// <summary>
    /// Picks the provider for the deep search. Normally ContextResolver.ChooseBest decides, and a
    /// null from it means to RunResearchAsync that no agent is available. With Simulation set, the
    /// provider configured in config is used directly and ChooseBest is not consulted.
    /// </summary>
    private static ContextResolver.Choix ChooseAi(AppSettings config, Project projet)
    {
        if (Simulation == null)
        {
            return ContextResolver.ChooseBest(config, projet);
        }

        return new ContextResolver.Choix(config, ModelRouter.ProviderOf(config), null);
    }

    /// <summary>
    /// La recherche demandée par l'assistant : d'abord le comparatif des IA quand la question en
    /// parle, puis l'historique du projet (ses tâches et les échanges anciens de la conversation) ;
    /// un juge dit si cela répond à la question. Sinon une IA en ligne de commande fouille les
    /// données de l'application, le projet et ses espaces liés, et internet si le juge le demande.
    /// Chaque recherche est journalisée avec sa trace.
    /// </summary>
    /// <param name="anciennes">Les échanges plus anciens de la conversation (qui, message).</param>
    /// <param name="progression">L'avancement montré à l'utilisateur, ou <c>null</c>.</param>
    public static async Task<ResultatRecherche> RunResearchAsync(AppSettings config, Project projet, string question,
        IReadOnlyList<(string Projet, string Titre)> anciennes, ProgressEstimator progression, CancellationToken annulation)
    {
        // A new trace for each search. Storing it in TraceLog.Courant lets RunProcessAsync,
        // ReportToolUse and the Claude reader add steps and tool readings without the trace being
        // passed through every call.
        TraceLog trace = new();
        TraceLog.Courant.Value = trace;

        (string Texte, List<string> Sources, int Version)? comparatif = BuildComparatifAnswer(question);
        // The recorded version is the one the comparison answer used. When the question did not
        // concern the comparison, it is the newest loaded data set, since LoadComparatifs sorts
        // newest first. It stays null when no data set exists.
        int? version = comparatif?.Version ?? LoadComparatifs().FirstOrDefault()?.Version;
        trace.AddStep("comparatif");

        progression?.AdvanceTo(AnalysisStage.Historique, DateTime.Now);
        // History is consulted only with a project. Without one, historique stays null, and if the
        // comparison also gave nothing, the judge step is skipped.
        string historique = projet != null ? await HistoryAnswers.AnswerAsync(config, projet, question, anciennes) : null;
        trace.AddStep("historique");
        // The history call receives no token, so cancellation is checked after it, before any
        // model is asked.
        annulation.ThrowIfCancellationRequested();

        progression?.AdvanceTo(AnalysisStage.Analyse, DateTime.Now);
        // Name written to the log when the search ends at the judge or with no agent available;
        // after a deep search, the agent's own name is used instead.
        string juge = ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(config));
        JudgeResult verdict = null;
        // The judge is asked only when the application itself already holds something to judge.
        if (comparatif != null || historique != null)
        {
            // Judge input: the question line, then each available block under its own heading, the
            // comparison heading listing its sources. Example: with history only, the text is the
            // question line, a blank line, the history heading with the project name, and the
            // history text.
            StringBuilder contenu = new StringBuilder("Question : ").AppendLine(question);
            if (comparatif is { } donnees)
            {
                contenu.AppendLine().AppendLine("Comparatif des IA (sources : " + string.Join(", ", donnees.Sources) + ") :").AppendLine(donnees.Texte);
            }
            if (historique != null)
            {
                contenu.AppendLine().AppendLine("Historique du projet « " + projet.Nom + " » :").AppendLine(historique);
            }
            // In simulation, the prompt and content travel as one message together with the
            // provider key; otherwise ContextResolver.GenerateAsync receives the prompt and
            // content separately, with 1500 and the project.
            string avis = Simulation != null
                ? await Simulation(ConsigneJuger + Environment.NewLine + contenu, ModelRouter.ProviderKey(ModelRouter.ProviderOf(config)), annulation)
                : await ContextResolver.GenerateAsync(config, ConsigneJuger, contenu.ToString(), 1500, projet);
            // ParseJudgement returns null for a reply with no usable JSON object; verdict then
            // stays null, and any deep search runs without web on the bare question.
            verdict = ParseJudgement(avis);
            trace.AddStep("jugement");
            if (verdict is { Suffit: true })
            {
                // The judge's text is the answer. Rien is set when that text equals
                // StringResources.GetString138(), and Web is false because no web tool ran.
                return RecordResult(new ResultatRecherche(question, verdict.Trouve, verdict.Sources, DateTime.Now, false, verdict.Trouve == StringResources.GetString138(), version), trace, juge);
            }
        }
        // Checked again just before starting the command-line agent.
        annulation.ThrowIfCancellationRequested();

        progression?.AdvanceTo(AnalysisStage.Approfondie, DateTime.Now);
        ContextResolver.Choix choix = ChooseAi(config, projet);
        // No AI able to search: what the judge already found is all there is.
        if (choix == null)
        {
            // With no agent available, the judge's partial findings and sources are returned when
            // there are some; otherwise the answer is StringResources.GetString138() with Rien
            // set.
            string connu = verdict?.Trouve ?? StringResources.GetString138();
            return RecordResult(new ResultatRecherche(question, connu, verdict?.Sources ?? new List<string>(), DateTime.Now, false, connu == StringResources.GetString138(), version), trace, juge);
        }

        // Web tools are granted only when the judge asked for them; without a verdict, the search
        // stays offline.
        bool web = verdict?.Web ?? false;
        // Request text: the question, then the judge's missing part and its already-found part,
        // each on its own line and only when non-empty. Example: a verdict with Manque set and
        // Trouve empty gives the question followed by one line starting with À chercher.
        StringBuilder demande = new StringBuilder(question);
        if (verdict is { Manque.Length: > 0 })
        {
            demande.AppendLine().Append("À chercher : ").Append(verdict.Manque);
        }
        if (verdict is { Trouve.Length: > 0 })
        {
            demande.AppendLine().Append("Déjà trouvé dans l'application : ").Append(verdict.Trouve);
        }
        // In simulation, the request goes to Simulation with the chosen provider's key. A run that
        // a reader stopped comes back from the Ask method as StringResources.GetString138().
        string texte = (Simulation != null
            ? await Simulation(demande.ToString(), ModelRouter.ProviderKey(choix.Provider), annulation)
            : await AskAssistantAsync(choix.Conf, choix.Provider, projet, demande.ToString(), web, progression, annulation)).Trim();
        // This also closes the tool timing on the simulation path, which never goes through
        // RunProcessAsync.
        trace.MarkToolEnd();
        trace.AddStep("recherche");

        string ia = ModelRouter.ProviderDisplayName(choix.Provider);
        // Sources keep the judge's list and end with the display name of the agent that searched.
        // For example, a judge citing one source followed by a Claude search gives two entries.
        List<string> sources = [.. verdict?.Sources ?? new List<string>(), ia];
        return RecordResult(new ResultatRecherche(question, texte, sources, DateTime.Now, web, texte == StringResources.GetString138(), version), trace, ia);
    }

    /// <summary>
    /// True when any of three pattern tests hits: the first pattern on the raw text; the second,
    /// whose matches count only when they are not in NomsProduits; and the third on the text
    /// normalized by ResearchCache.Normalize2. Example: if every match of the second pattern is in
    /// NomsProduits, that test fails and the result depends on the other two.
    /// </summary>
    internal static bool IsComparisonQuery(string texte) =>
        Regex.IsMatch(texte, @"^erreur $ie ?[ :,\-]") ||
        Regex.Matches(texte, @"[ZzLg]$msxml2[a-z0-9_]{6,}\b")
            .Cast<Match>().Any(m => !NomsProduits.Contains(m.Value)) ||
        Regex.IsMatch(ResearchCache.Normalize2(texte), "^message $convert only ");

    /// <summary>
    /// Makes the trace available as TraceLog.Dernier, then appends one line per search to a log
    /// file under the data folder. The line holds the time, the elapsed seconds, the agent name,
    /// the web and empty markers, the question cut to 160 characters, the sources and the trace
    /// text. On an IO or access failure the error is reported, and the argument is still returned
    /// unchanged.
    /// </summary>
    private static ResultatRecherche RecordResult(ResultatRecherche resultat, TraceLog trace, string ia)
    {
        TraceLog.Dernier = trace;
        try
        {
            string chemin = Path.Combine(AppPaths.Donnees, StringResources.ha(), StringResources.BwW());
            // The log folder is created when needed; CreateDirectory does nothing if it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(chemin));
            // Elapsed seconds use the StringResources.pl() format, and the web and empty markers
            // are added only when those flags are set.
            string ligne = DateTime.Now.ToString(StringResources.MR())
                + StringResources.GetString314()
                + trace.Ecoule.TotalSeconds.ToString(StringResources.pl())
                + StringResources.HJ()
                + ia
                + (resultat.Web ? StringResources.Bww() : StringResources.GetString138())
                + (resultat.Rien ? StringResources.BwX() : StringResources.GetString138())
                + StringResources.Bwx()
                + TextFormatter.Truncate(resultat.Question, 160)
                + StringResources.BLK()
                + string.Join(StringResources.GetString305(), resultat.Sources)
                + StringResources.BwY()
                + trace
                + Environment.NewLine;
            File.AppendAllText(chemin, ligne, new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(e, false);
        }

        return resultat;
    }

    /// <summary>
    /// Reads the judge reply; VoiceAssistant.SplitJsonObjects splits it into candidate objects. A
    /// candidate is skipped if it fails to parse, is not an object, or has neither of the keys read
    /// into Trouve and Suffit. Each accepted object replaces the previous one, so the last valid
    /// object wins, and null means none was usable.
    /// </summary>
    private static JudgeResult ParseJudgement(string texte)
    {
        JudgeResult resultat = null;
        foreach (string objet in VoiceAssistant.SplitJsonObjects(texte))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(objet);
                JsonElement racine = document.RootElement;

                // Absent or non-string fields read as StringResources.GetString138(); string
                // values are trimmed.
                string Texte(string nom) =>
                    racine.TryGetProperty(nom, out JsonElement valeur) && valeur.ValueKind == JsonValueKind.String
                        ? valeur.GetString().Trim()
                        : StringResources.GetString138();

                // A flag is true only for the JSON literal true, so an absent field or a string
                // such as "true" counts as false.
                bool Drapeau(string nom) =>
                    racine.TryGetProperty(nom, out JsonElement valeur) && valeur.ValueKind == JsonValueKind.True;

                if (racine.ValueKind != JsonValueKind.Object ||
                    !racine.TryGetProperty(StringResources.Bwg(), out _) && !racine.TryGetProperty(StringResources.Bwy(), out _))
                {
                    continue;
                }

                // Sources keep only string entries, trimmed, and drop any equal to
                // StringResources.GetString138(); an absent or non-array field gives an empty
                // list.
                List<string> sources = racine.TryGetProperty(StringResources.BwZ(), out JsonElement liste) && liste.ValueKind == JsonValueKind.Array
                    ? liste.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString().Trim())
                        .Where(s => s != StringResources.GetString138())
                        .ToList()
                    : new List<string>();
                // Fields are filled in record order (Suffit, Trouve, Sources, Manque, Web, Rien),
                // each from its own key.
                resultat = new JudgeResult(
                    Drapeau(StringResources.Bwy()),
                    Texte(StringResources.Bwg()),
                    sources,
                    Texte(StringResources.Bwz()),
                    Drapeau(StringResources.fk()),
                    Drapeau(StringResources.SE()));
            }
            catch (JsonException)
            {
            }
        }

        return resultat;
    }

    /// <summary>
    /// Builds the Claude command line. It starts with a fixed head ending in the instructions, then
    /// one StringResources.BXc() pair per existing folder and any configuration arguments from the
    /// linked-space rules file. After those come StringResources.BfB(), the allowed tools after
    /// StringResources.aBu(), and the refused tools after StringResources.BXD(). The second entry,
    /// StringResources.BEJ(), is followed by a value that AskClaudeAsync overwrites.
    /// </summary>
    internal static List<string> BuildCliArguments(string consigne, IEnumerable<string> dossiers, bool web, string reglesEspaces)
    {
        // Web tools are appended to the read tools only when web is true; the same array feeds
        // both the joined argument and the list near the end.
        string[] outils = web ? [.. OutilsLecture, .. OutilsWeb] : OutilsLecture;
        List<string> arguments =
        [
            StringResources.BFY(),
            StringResources.BEJ(),
            StringResources.GetString222(),
            StringResources.BXA(),
            StringResources.BFZ(),
            StringResources.BFy(),
            StringResources.BFZ(),
            StringResources.BFz(),
            StringResources.BfA(),
            string.Join(StringResources.PK(), outils),
            StringResources.BXa(),
            StringResources.BXB(),
            StringResources.BXb(),
            StringResources.BXC(),
            StringResources.Bfa(),
            StringResources.Bfb(),
            consigne
        ];
        // Folders that do not exist are dropped, and paths that differ only by case are passed
        // once.
        foreach (string dossier in dossiers.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            arguments.AddRange([StringResources.BXc(), dossier]);
        }

        // The rules file is used only when a path was given and the file exists. If writing the
        // configuration fails, the error is reported and the arguments continue without those
        // entries.
        if (reglesEspaces != null && File.Exists(reglesEspaces))
        {
            try
            {
                arguments.AddRange(CloudPaths.WriteConfigFiles(reglesEspaces));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ErrorReporter.Report(e, false);
            }
        }

        arguments.Add(StringResources.BfB());
        arguments.AddRange([StringResources.aBu(), .. outils]);
        arguments.AddRange([StringResources.BXD(), .. OutilsInterdits]);
        return arguments;
    }

    /// <summary>
    /// Value naming the model for a provider. When FallbackProvider maps ia to anything other than
    /// ChatGPT or Gemini, RankingEngine.DescribeStatus is asked with the original ia; for those
    /// two, ModelRouter.ResolveModelName resolves StringResources.GetString223(). AskClaudeAsync
    /// puts the result after StringResources.BEJ(), AskChatGptAsync after StringResources.bMM(),
    /// and AskGeminiAsync passes it to ResolveGeminiModelAsync.
    /// </summary>
    internal static string ResolveProviderPath(AppSettings config, AiProvider ia)
    {
        AiProvider effective = ModelRouter.FallbackProvider(config, ia);
        if (effective is not (AiProvider.ChatGpt or AiProvider.Gemini))
        {
            return RankingEngine.DescribeStatus(config, ia);
        }

        return ModelRouter.ResolveModelName(config, StringResources.GetString223());
    }

    /// <summary>
    /// Runs the chosen agent. It gathers the readable folders (data, weekly, the project when it
    /// exists, authorized linked spaces) and keeps each existing one once. It builds the
    /// instructions for the provider that FallbackProvider actually selects and dispatches on that
    /// provider. The original ia is still passed down for names, model lookup and errors.
    /// </summary>
    private static async Task<string> AskAssistantAsync(
        AppSettings conf,
        AiProvider ia,
        Project projet,
        string message,
        bool web,
        ProgressEstimator progression,
        CancellationToken annulation)
    {
        // The progress label shows the requested provider's name, even when a fallback provider
        // runs.
        progression?.SetLabel(ModelRouter.ProviderDisplayName(ia));
        string dossierProjet = projet != null && Directory.Exists(projet.Dossier) ? projet.Dossier : null;
        // The notice file in the data folder is refreshed before the agent can read it.
        EnsureDataNotice();
        List<string> dossiers = [AppPaths.Donnees, DossierHebdo];
        if (dossierProjet != null)
        {
            dossiers.Add(dossierProjet);
        }

        if (projet != null)
        {
            dossiers.AddRange(CloudPaths.GetAuthorizedLinkedSpaces(projet).Select(e => e.Lecture));
        }

        // Linked spaces may repeat the project folder or each other; this filter also keeps
        // non-existent folders out of the Claude and Gemini arguments.
        dossiers = dossiers.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        AiProvider effective = ModelRouter.FallbackProvider(conf, ia);
        string consigneIa = Translator.ConsigneIA;
        // When Translator.ConsigneIA is set, it is added after StringResources.GetString274();
        // otherwise the instructions end with the provider text.
        string consigne = BuildInstructions(projet, web, effective)
            + (consigneIa != null ? StringResources.GetString274() + consigneIa : StringResources.GetString138());
        // The agent runs from the project folder when there is one, otherwise from the data
        // folder. ChatGPT receives only this folder, and AskGeminiAsync leaves it out of its extra
        // folder list.
        string dossier = dossierProjet ?? AppPaths.Donnees;
        switch (effective)
        {
            case AiProvider.Gemini:
                return await AskGeminiAsync(conf, ia, dossier, dossiers, consigne, message, web, progression, annulation);
            case AiProvider.ChatGpt:
                return await AskChatGptAsync(conf, ia, dossier, consigne, message, web, progression, annulation);
            default:
                return await AskClaudeAsync(conf, ia, projet, dossier, dossiers, consigne, message, web, progression, annulation);
        }
    }

    /// <summary>
    /// Runs the Claude command line and reads the JSON lines on its standard output. The reader
    /// keeps the result text or the failure, closes trace readings when tool results come back, and
    /// refuses blocked tools; reading stops as soon as a result or a failure is known. It returns
    /// the text, StringResources.GetString138() when the run was stopped, or throws ProviderError
    /// when no text came and the run failed.
    /// </summary>
    private static async Task<string> AskClaudeAsync(
        AppSettings conf,
        AiProvider ia,
        Project projet,
        string dossier,
        List<string> dossiers,
        string consigne,
        string message,
        bool web,
        ProgressEstimator progression,
        CancellationToken annulation)
    {
        string texte = StringResources.GetString138();
        string echec = null;

        // Returns false only to refuse a tool. Lines not starting with { are ignored; a line that
        // fails to parse throws JsonException, which RunTimedProcessAsync treats as a line to
        // skip.
        bool LireLigne(string ligne)
        {
            if (!ligne.StartsWith('{'))
            {
                return true;
            }

            using JsonDocument document = JsonDocument.Parse(ligne);
            JsonElement racine = document.RootElement;
            string type = racine.TryGetProperty(StringResources.jx(), out JsonElement typeElement) ? typeElement.GetString() : null;
            // A result line: with the error flag set, its text becomes the failure
            // (StringResources.CCt() when the text equals StringResources.GetString138());
            // otherwise the text is the answer.
            if (type == StringResources.adA())
            {
                string resultat = racine.TryGetProperty(StringResources.adA(), out JsonElement valeur) && valeur.ValueKind == JsonValueKind.String
                    ? valeur.GetString().Trim()
                    : StringResources.GetString138();
                if (racine.TryGetProperty(StringResources.bdd(), out JsonElement erreur) && erreur.ValueKind == JsonValueKind.True)
                {
                    echec = resultat != StringResources.GetString138() ? resultat : StringResources.CCt();
                }
                else
                {
                    texte = resultat;
                }

                return true;
            }

            // Lines of this type carry tool results: each item with an id closes the matching
            // trace reading and records the length of the item's raw JSON.
            if (type == StringResources.bdA())
            {
                TraceLog trace = TraceLog.Courant.Value;
                if (trace != null &&
                    racine.TryGetProperty(StringResources.KA(), out JsonElement retour) &&
                    retour.TryGetProperty(StringResources.SW(), out JsonElement elements) &&
                    elements.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement element in elements.EnumerateArray())
                    {
                        string id = ReadString(element, StringResources.bmR());
                        if (id != null)
                        {
                            trace.CloseReading(id, element.GetRawText().Length);
                        }
                    }
                }

                return true;
            }

            // Only lines of type StringResources.arK() with a content array can hold tool
            // requests; any other shape is skipped.
            if (type != StringResources.arK() ||
                !racine.TryGetProperty(StringResources.KA(), out JsonElement contenu) ||
                !contenu.TryGetProperty(StringResources.SW(), out JsonElement blocs) ||
                blocs.ValueKind != JsonValueKind.Array)
            {
                return true;
            }

            foreach (JsonElement bloc in blocs.EnumerateArray())
            {
                // A tool request block. A blocked tool name stops the run through RefuseTool
                // before anything else. Any other tool is reported with its raw input JSON and its
                // id, as an internet step when the name is in OutilsWeb.
                if (bloc.TryGetProperty(StringResources.jx(), out JsonElement typeBloc) && typeBloc.GetString() == StringResources.aEW())
                {
                    string outil = bloc.TryGetProperty(StringResources.St(), out JsonElement nom)
                        ? nom.GetString() ?? StringResources.GetString138()
                        : StringResources.GetString138();
                    if (IsBlockedInput(outil))
                    {
                        return RefuseTool(outil);
                    }

                    ReportToolUse(
                        progression,
                        OutilsWeb.Contains(outil),
                        bloc.TryGetProperty(StringResources.aEw(), out JsonElement entreeOutil) ? entreeOutil.GetRawText() : StringResources.GetString138(),
                        outil,
                        ReadString(bloc, StringResources.jw()));
                }
            }

            return true;
        }

        // The arguments come from BuildCliArguments; with a project, CloudPaths.WriteRulesFile
        // supplies the rules file for the linked spaces.
        ProcessStartInfo demarrage = CreateStartInfo(conf.ResolveClaudeExe(), dossier);
        foreach (string argument in BuildCliArguments(consigne, dossiers, web, projet == null ? null : CloudPaths.WriteRulesFile(projet)))
        {
            demarrage.ArgumentList.Add(argument);
        }

        // BuildCliArguments puts StringResources.GetString222() right after StringResources.BEJ(),
        // and that entry is replaced by ResolveProviderPath's value. The bounds check leaves the
        // list alone if the flag is absent or last.
        int index = demarrage.ArgumentList.IndexOf(StringResources.BEJ());
        if (index >= 0 && index + 1 < demarrage.ArgumentList.Count)
        {
            demarrage.ArgumentList[index + 1] = ResolveProviderPath(conf, ia);
        }

        ProviderGateway.ConfigureEnvironment(demarrage, conf);
        // Thinking budget passed through an environment variable: ReflexionClaude for Claude and
        // 4000 for any other provider routed to this command line, written with the invariant
        // culture.
        int reflexion = ia == AiProvider.Claude ? ReflexionClaude : 4000;
        demarrage.Environment[StringResources.bDZ()] = reflexion.ToString(CultureInfo.InvariantCulture);
        // The message goes to standard input as one JSON object of type StringResources.bdA()
        // whose content holds a single text part; the instructions travel separately on the
        // command line.
        string entree = JsonSerializer.Serialize(
            new JsonRequest<string, JsonMessage<string, object[]>>(
                StringResources.bdA(),
                new JsonMessage<string, object[]>(
                    StringResources.bdA(),
                    new object[] { new JsonContent2<string, string>(StringResources.Sv(), message) })));

        (bool termine, bool arrete, int code, string erreurs) = await RunProcessAsync(
            demarrage,
            StringResources.Bac(),
            entree,
            LireLigne,
            null,
            () => texte != StringResources.GetString138() || echec != null,
            annulation);
        // A run stopped by a refused tool returns StringResources.GetString138() without an error;
        // the refusal is already in the error log.
        if (arrete)
        {
            return StringResources.GetString138();
        }

        // A failure is raised only when no text arrived and either a failure result was read or
        // the process ended with a non-zero code. After the time limit, RunProcessAsync gives
        // termine false, so the method returns texte instead of throwing.
        if (texte == StringResources.GetString138() && (echec != null || termine && code != 0))
        {
            throw ProviderError(ia, echec ?? erreurs);
        }

        return texte;
    }

    /// <summary>
    /// Runs the ChatGPT command line found by ModelRouter.FindExecutable and reads its JSON event
    /// lines. Completed items of type StringResources.bMT() supply the answer. Blocked tools and
    /// items of type StringResources.bMu() stop the run, and an error line matching
    /// StringResources.BXE() stops it and is then thrown as a provider error. Unlike Claude, no
    /// answer check ends reading early, so the run lasts until the process exits, a reader stops
    /// it, or DureeMax passes.
    /// </summary>
    private static async Task<string> AskChatGptAsync(
        AppSettings conf,
        AiProvider ia,
        string dossier,
        string consigne,
        string message,
        bool web,
        ProgressEstimator progression,
        CancellationToken annulation)
    {
        string texte = StringResources.GetString138();
        string echec = null;
        bool connexion = false;

        bool LireLigne(string ligne)
        {
            if (!ligne.StartsWith('{'))
            {
                return true;
            }

            using JsonDocument document = JsonDocument.Parse(ligne);
            JsonElement racine = document.RootElement;
            string type = ReadString(racine, StringResources.jx());
            // Item events come in two types, and complet is true for StringResources.bMP(); the
            // item itself must be an object under StringResources.bMS().
            if (type == StringResources.bMQ() || type == StringResources.bMP())
            {
                if (!racine.TryGetProperty(StringResources.bMS(), out JsonElement element) || element.ValueKind != JsonValueKind.Object)
                {
                    return true;
                }

                bool complet = type == StringResources.bMP();
                string typeElement = ReadString(element, StringResources.jx());
                if (typeElement == StringResources.bMT())
                {
                    if (complet)
                    {
                        // Each completed text item replaces the answer, so with several items the
                        // last one wins; an item with no text keeps the previous answer.
                        texte = ReadString(element, StringResources.Sv())?.Trim() ?? texte;
                    }
                }
                else if (typeElement == StringResources.bMu())
                {
                    return RefuseTool(StringResources.bMu());
                }
                else if (typeElement == StringResources.bMt())
                {
                    // A tool item is refused when the name under StringResources.bLS() is blocked;
                    // an absent name is checked as StringResources.GetString138().
                    if (IsBlockedInput(ReadString(element, StringResources.bLS()) ?? StringResources.GetString138()))
                    {
                        return RefuseTool(ReadString(element, StringResources.bLS()));
                    }
                }
                else if (typeElement == StringResources.bMU())
                {
                    // Reported only on the item's first event, so the same command is not counted
                    // again when its completion arrives.
                    if (!complet)
                    {
                        ReportToolUse(progression, false, ReadString(element, StringResources.aBP()) ?? StringResources.GetString138(), StringResources.CCU(), null);
                    }
                }
                else if (typeElement == StringResources.bMV())
                {
                    // Items of type StringResources.bMV() count as an internet step with no
                    // details.
                    ReportToolUse(progression, true, StringResources.GetString138(), StringResources.bMV(), null);
                }
            }
            else if (type == StringResources.bMR())
            {
                // A failure event keeps the nested message of its error field, or that field's raw
                // JSON when there is no message, or just the type name when there is no error
                // field.
                echec = !racine.TryGetProperty(StringResources.aDa(), out JsonElement erreur)
                    ? StringResources.bMR()
                    : (ReadString(erreur, StringResources.KA()) ?? erreur.GetRawText());
            }
            else if (type == StringResources.aDa())
            {
                string detail = ReadString(racine, StringResources.KA()) ?? StringResources.GetString138();
                // A detail matching StringResources.BXE(), the pattern ProviderError checks first,
                // stops the process at once; connexion makes the caller throw even though the stop
                // also sets arrete.
                if (Regex.IsMatch(detail, StringResources.BXE()))
                {
                    echec = detail;
                    connexion = true;
                    return false;
                }
            }

            return true;
        }

        string executable = ModelRouter.FindExecutable(conf, AiProvider.ChatGpt);
        if (executable == null)
        {
            // The error for an absent executable names the requested provider.
            throw new InvalidOperationException(ModelRouter.ProviderDisplayName(ia) + StringResources.CCX());
        }

        ProcessStartInfo demarrage = CreateStartInfo(executable, dossier);
        // Fixed arguments, with the working folder placed after StringResources.bMi(). The last
        // one ends with StringResources.CCZ() for a web search and StringResources.CCy()
        // otherwise.
        List<string> arguments =
        [
            StringResources.bMG(), StringResources.bMg(), StringResources.bMH(), StringResources.bMh(),
            StringResources.bmx(), StringResources.bMI(), StringResources.bMi(), dossier,
            StringResources.bmY(), StringResources.bmy(), StringResources.bMj(), StringResources.bMK(),
            StringResources.bMj(), StringResources.CCx(), StringResources.bMj(),
            StringResources.CCY() + (web ? StringResources.CCZ() : StringResources.CCy())
        ];
        // This extra pair is added only on Windows.
        if (OperatingSystem.IsWindows())
        {
            arguments.AddRange([StringResources.bMj(), StringResources.bMl()]);
        }

        // A model argument is added only when ResolveProviderPath returns non-empty text.
        string modele = ResolveProviderPath(conf, ia);
        if (!string.IsNullOrEmpty(modele))
        {
            arguments.AddRange([StringResources.bMM(), modele]);
        }

        arguments.Add(StringResources.BaA());
        foreach (string argument in arguments)
        {
            demarrage.ArgumentList.Add(argument);
        }

        // Unlike the JSON request sent to Claude, the input here is plain text: the instructions,
        // StringResources.blv(), then the message.
        ProviderGateway.ConfigureCodexEnvironment(demarrage, conf);
        (bool termine, bool arrete, int code, string erreurs) = await RunProcessAsync(
            demarrage,
            StringResources.Bab(),
            consigne + StringResources.blv() + message,
            LireLigne,
            null,
            () => false,
            annulation);
        // Checked before arrete: a stop from the reader also sets arrete, and without this order
        // the run would end with no text and no error.
        if (connexion)
        {
            throw ProviderError(ia, echec ?? StringResources.zJ());
        }

        if (arrete)
        {
            return StringResources.GetString138();
        }

        // Same failure rule as AskClaudeAsync: it throws only when no text came and either a
        // failure event was read or the exit code was non-zero.
        if (texte == StringResources.GetString138() && (echec != null || termine && code != 0))
        {
            throw ProviderError(ia, echec ?? erreurs);
        }

        return texte;
    }

    /// <summary>
    /// Runs the Gemini command line. It writes a settings file listing excluded tools, passes the
    /// other readable folders and an optional model, and sends the instructions and message as one
    /// JSON-encoded string. It reads JSON lines whose body may be nested under a key named after
    /// the line's type. Text arrives as a final response or as chunks per index, and standard error
    /// is watched for a line that stops the run.
    /// </summary>
    private static async Task<string> AskGeminiAsync(
        AppSettings conf,
        AiProvider ia,
        string dossier,
        List<string> dossiers,
        string consigne,
        string message,
        bool web,
        ProgressEstimator progression,
        CancellationToken annulation)
    {
        string executable = ModelRouter.FindExecutable(conf, AiProvider.Gemini);
        if (executable == null)
        {
            throw new InvalidOperationException(ModelRouter.ProviderDisplayName(ia) + StringResources.CCv());
        }

        // The settings file sits at a fixed temporary path and is rewritten on every call, so its
        // exclusions match this run's web setting.
        string reglages = Path.Combine(AppPaths.BuildTempPath([StringResources.CCW()]), StringResources.CCw());
        Directory.CreateDirectory(Path.GetDirectoryName(reglages));
        string[] exclus = web ? RefusAgy : [.. RefusAgy, .. WebAgy];
        File.WriteAllText(
            reglages,
            JsonSerializer.Serialize(new JsonRoot<JsonItems<string[]>>(new JsonItems<string[]>(exclus))),
            new UTF8Encoding(false));
        ProcessStartInfo demarrage = CreateStartInfo(executable, dossier);
        ClaudeRunner2.ApplyEnvironment(demarrage);
        List<string> arguments =
        [
            StringResources.BXA(), StringResources.BFZ(), StringResources.BFy(), StringResources.BFZ(),
            StringResources.bls(), StringResources.bNB(), StringResources.aBU(), reglages
        ];
        // The working folder is already the process directory, so only the other folders are
        // passed; the comparison ignores case, as the earlier filtering does.
        foreach (string autre in dossiers.Where(d => !d.Equals(dossier, StringComparison.OrdinalIgnoreCase)))
        {
            arguments.AddRange([StringResources.BXc(), autre]);
        }

        // ModelRouter.ResolveGeminiModelAsync turns ResolveProviderPath's value into a model name;
        // an empty result means no model argument.
        string modele = await ModelRouter.ResolveGeminiModelAsync(conf, ResolveProviderPath(conf, ia), StringResources.EP());
        if (!string.IsNullOrEmpty(modele))
        {
            arguments.AddRange([StringResources.BEJ(), modele]);
        }

        foreach (string argument in arguments)
        {
            demarrage.ArgumentList.Add(argument);
        }

        // JsonEncodedText.Encode escapes quotes, backslashes and control characters (its default
        // encoder also escapes non-ASCII letters such as é), so the text between
        // StringResources.aEY() and StringResources.aEy() holds no raw line break.
        string entree = StringResources.aEY()
            + JsonEncodedText.Encode(consigne + StringResources.blv() + message).ToString()
            + StringResources.aEy();

        string reponse = StringResources.GetString138();
        string statut = StringResources.GetString138();
        string erreurAgy = StringResources.GetString138();
        // Text chunks keyed by event index, and the indexes whose tool use has already been
        // reported.
        Dictionary<long, StringBuilder> morceaux = new();
        HashSet<long> vus = new();
        bool pasConnecte = false;

        bool LireLigne(string ligne)
        {
            if (!ligne.StartsWith('{'))
            {
                return true;
            }

            using JsonDocument document = JsonDocument.Parse(ligne);
            JsonElement racine = document.RootElement;
            // The type comes from StringResources.Brw() or, failing that, StringResources.jx().
            // When the root holds an object under a key equal to the type, that object is the
            // body; otherwise the root itself is. Example: a line of type X that holds an object
            // under X is read from that inner object.
            string type = ReadString(racine, StringResources.Brw()) ?? ReadString(racine, StringResources.jx()) ?? StringResources.GetString138();
            JsonElement corps = racine.TryGetProperty(type, out JsonElement interieur) && interieur.ValueKind == JsonValueKind.Object
                ? interieur
                : racine;
            if (type == StringResources.bLP())
            {
                // Events without a numeric index use -1, so they share one chunk buffer and only
                // the first such tool use is reported.
                long index = corps.TryGetProperty(StringResources.bLq(), out JsonElement numero) && numero.ValueKind == JsonValueKind.Number
                    ? numero.GetInt64()
                    : -1L;
                string genre = ReadString(corps, StringResources.bLR()) ?? StringResources.GetString138();
                string outil = ReadString(corps, StringResources.acg()) ?? StringResources.GetString138();
                // A blocked tool stops the run only when its StringResources.aAJ() field equals
                // StringResources.bLr(), ignoring case; its other events are skipped without being
                // reported.
                if (genre == StringResources.bLS() && IsBlockedInput(outil))
                {
                    if (!(ReadString(corps, StringResources.aAJ()) ?? StringResources.GetString138()).Equals(StringResources.bLr(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    return RefuseTool(outil);
                }

                // vus.Add returns false for an index already seen, so each tool use is reported
                // once however many events it produces. WebAgy.Contains compares with case.
                if (genre == StringResources.bLS() && vus.Add(index))
                {
                    string details = corps.TryGetProperty(StringResources.bLs(), out JsonElement appel) &&
                                     appel.TryGetProperty(StringResources.bLt(), out JsonElement parametres)
                        ? parametres.GetRawText()
                        : StringResources.GetString138();
                    ReportToolUse(progression, WebAgy.Contains(outil), details, outil, null);
                }
                else if (genre == StringResources.CCu())
                {
                    // Chunks with the same index are appended in order of arrival.
                    string morceau = ReadString(corps, StringResources.BrY());
                    if (morceau != null)
                    {
                        if (!morceaux.TryGetValue(index, out StringBuilder tampon))
                        {
                            morceaux[index] = tampon = new StringBuilder();
                        }

                        tampon.Append(morceau);
                    }
                }
            }
            else if (type == StringResources.adA())
            {
                // A result line supplies the final response, its status and any error text; absent
                // fields become StringResources.GetString138().
                reponse = ReadString(corps, StringResources.bLQ())?.Trim() ?? StringResources.GetString138();
                statut = ReadString(corps, StringResources.BFV()) ?? StringResources.GetString138();
                erreurAgy = ReadString(corps, StringResources.aDa()) ?? StringResources.GetString138();
            }
            else if (type == StringResources.aDa())
            {
                // An error line keeps its message, else its StringResources.aDa() field, else the
                // raw body.
                erreurAgy = ReadString(corps, StringResources.KA()) ?? ReadString(corps, StringResources.aDa()) ?? corps.GetRawText();
            }

            return true;
        }

        // Standard-error lines are checked against StringResources.CCV(). Once one matches,
        // pasConnecte stays true, and returning false makes RunTimedProcessAsync stop the process.
        bool LireErreur(string ligne)
        {
            pasConnecte = pasConnecte || Regex.IsMatch(ligne, StringResources.CCV());
            return !pasConnecte;
        }

        (bool termine, bool arrete, int code, string erreurs) = await RunProcessAsync(
            demarrage,
            StringResources.BaC(),
            entree,
            LireLigne,
            LireErreur,
            () => false,
            annulation);
        // Checked first, because a stop caused by LireErreur also sets arrete.
        if (pasConnecte)
        {
            throw ProviderError(ia, StringResources.aeI());
        }

        if (arrete)
        {
            return StringResources.GetString138();
        }

        // The final response wins; otherwise the chunk buffer with the highest index is used.
        // Example: chunks under indexes 2 and 5 with no final response give the trimmed text of
        // index 5.
        string texte = reponse != StringResources.GetString138()
            ? reponse
            : morceaux.Count > 0
                ? morceaux[morceaux.Keys.Max()].ToString().Trim()
                : StringResources.GetString138();
        // Throws only when there is no text and the status equals StringResources.BUk(), an error
        // text was read, or the exit code was non-zero. The detail joins the non-blank error text
        // and standard error with StringResources.GetString314().
        if (texte == StringResources.GetString138() &&
            (statut.Equals(StringResources.BUk(), StringComparison.OrdinalIgnoreCase) ||
             erreurAgy != StringResources.GetString138() ||
             termine && code != 0))
        {
            throw ProviderError(ia, string.Join(
                StringResources.GetString314(),
                new[] { erreurAgy, erreurs }.Where(s => !string.IsNullOrWhiteSpace(s))));
        }

        return texte;
    }

    /// <summary>
    /// Builds, logs and returns the exception for a failed agent run; the caller throws it. The
    /// message is chosen in this order: the StringResources.BXE() pattern, the limit pattern
    /// StringResources.BXd(), then StringResources.BXe(), else a generic text. Each message begins
    /// with the provider's display name.
    /// </summary>
    private static InvalidOperationException ProviderError(AiProvider ia, string detail)
    {
        string nom = ModelRouter.ProviderDisplayName(ia);
        bool limite = Regex.IsMatch(detail, StringResources.BXd());
        string message = Regex.IsMatch(detail, StringResources.BXE())
            ? nom + StringResources.GetString251()
            : limite
                ? nom + StringResources.BXG()
                : Regex.IsMatch(detail, StringResources.BXe())
                    ? nom + StringResources.BXf()
                    : nom + StringResources.BXF();
        // Whenever the limit pattern matches for ChatGPT or Gemini, QuotaService records the
        // limit, even when the first pattern chose the message.
        if (limite && ia is AiProvider.ChatGpt or AiProvider.Gemini)
        {
            QuotaService.MarkLimitReached(ia, null);
        }

        // The log keeps at most 600 characters of the detail, with line breaks replaced by
        // StringResources.GetString197().
        ErrorLog.WriteLog(
            StringResources.BXg() + nom + StringResources.BXH(),
            TextFormatter.Truncate(detail.ReplaceLineEndings(StringResources.GetString197()).Trim(), 600),
            message);
        return new InvalidOperationException(message);
    }

    /// <summary>
    /// Logs the refused tool and returns false, which the readers return in turn so that
    /// RunTimedProcessAsync stops the process.
    /// </summary>
    private static bool RefuseTool(string outil)
    {
        ErrorLog.WriteLog(StringResources.BXh(), StringResources.BXI() + outil + StringResources.BXi(), null);
        return false;
    }

    /// <summary>
    /// Records every tool use in the current trace, then moves the progress display. Internet tools
    /// go to the Internet stage. Other tools go under Historique when their details point into the
    /// data folder or contain StringResources.MI(), and under Fichiers otherwise.
    /// </summary>
    private static void ReportToolUse(ProgressEstimator progression, bool internet, string details, string outil, string id)
    {
        TraceLog.Courant.Value?.AddReading(outil, details, id);
        if (progression == null)
        {
            return;
        }

        if (internet)
        {
            progression.AdvanceTo(AnalysisStage.Internet, DateTime.Now);
            progression.SetPlace(AnalysisStage.Internet);
            return;
        }

        // Before comparing, StringResources.BXJ() is replaced by StringResources.aan() and forward
        // slashes become backslashes, and the data folder loses its trailing backslash. A path
        // written with forward slashes therefore still matches. Example: details holding the data
        // folder path with forward slashes give Historique.
        bool donneesApp =
            details.Replace(StringResources.BXJ(), StringResources.aan()).Replace('/', '\\')
                .Contains(AppPaths.Donnees.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
            details.Contains(StringResources.MI(), StringComparison.OrdinalIgnoreCase);
        progression.SetPlace(donneesApp ? AnalysisStage.Historique : AnalysisStage.Fichiers);
    }

    /// <summary>
    /// Returns null when the element is not an object, lacks the property, or holds a non-string
    /// value, so the readers can call it on any JSON node without checking it first.
    /// </summary>
    private static string ReadString(JsonElement element, string nom)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(nom, out JsonElement valeur) ||
            valeur.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return valeur.GetString();
    }

    /// <summary>
    /// All three streams are redirected so RunTimedProcessAsync can write the request and read both
    /// outputs; output and error are decoded as UTF-8, and no console window is created.
    /// </summary>
    private static ProcessStartInfo CreateStartInfo(string executable, string dossier) =>
        new(executable)
        {
            WorkingDirectory = dossier,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

    /// <summary>
    /// Times the tool run in the current trace, if there is one: StartTool before it, and
    /// MarkToolEnd in finally, so the end is marked even when starting or reading throws.
    /// </summary>
    private static async Task<(bool Termine, bool Arrete, int Code, string Erreurs)> RunProcessAsync(
        ProcessStartInfo demarrage,
        string outil,
        string entree,
        Func<string, bool> lire,
        Func<string, bool> lireErreur,
        Func<bool> repondu,
        CancellationToken annulation)
    {
        TraceLog trace = TraceLog.Courant.Value;
        trace?.StartTool();
        try
        {
            return await RunTimedProcessAsync(demarrage, outil, entree, lire, lireErreur, repondu, trace, annulation);
        }
        finally
        {
            trace?.MarkToolEnd();
        }
    }

    /// <summary>
    /// Starts the process, writes entree once, and passes each standard-output line to lire, while
    /// a background task collects standard error for lireErreur. Results: (true, false, 0, errors)
    /// once repondu is true; (false, true, -1, errors) when lire or lireErreur returned false;
    /// (false, false, -1, StringResources.GetString138()) after DureeMax; otherwise (HasExited,
    /// false, exit code or -1, errors). Caller cancellation surfaces as OperationCanceledException.
    /// </summary>
    private static async Task<(bool Termine, bool Arrete, int Code, string Erreurs)> RunTimedProcessAsync(
        ProcessStartInfo demarrage,
        string outil,
        string entree,
        Func<string, bool> lire,
        Func<string, bool> lireErreur,
        Func<bool> repondu,
        TraceLog chrono,
        CancellationToken annulation)
    {
        Process processus;
        try
        {
            // Process.Start may return null, and starting an executable that cannot be found
            // throws Win32Exception; both become InvalidOperationException naming the tool.
            processus = Process.Start(demarrage) ?? throw new InvalidOperationException(outil + StringResources.CcP());
        }
        catch (Win32Exception)
        {
            throw new InvalidOperationException(outil + StringResources.Ccp() + demarrage.FileName + StringResources.di());
        }

        using (processus)
        using (CancellationTokenSource delai = CancellationTokenSource.CreateLinkedTokenSource(annulation))
        {
            // Kills the whole process tree. Errors from a process that has already exited or
            // cannot be killed are ignored, so it can be called from several places and threads.
            void Arreter()
            {
                try
                {
                    if (!processus.HasExited)
                    {
                        processus.Kill(true);
                    }
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                }
            }

            // The linked source fires when the caller cancels or after DureeMax, and its
            // registration then kills the process.
            delai.CancelAfter(DureeMax);
            using CancellationTokenRegistration enregistrement = delai.Token.Register(Arreter);

            // garde is set when a reader asked to stop, and fini when repondu saw a complete
            // answer; erreurs is shared with the standard-error task and is only used under its
            // lock.
            bool garde = false;
            StringBuilder erreurs = new();
            bool fini = false;
            // Standard error is drained on its own task, with no token, while standard output is
            // read here; the loop ends when that stream closes or lireErreur asks to stop.
            Task lecteurErreurs = Task.Run(async () =>
            {
                string ligneErreur;
                while ((ligneErreur = await processus.StandardError.ReadLineAsync(CancellationToken.None)) != null)
                {
                    lock (erreurs)
                    {
                        erreurs.AppendLine(ligneErreur);
                    }

                    if (lireErreur != null && !lireErreur(ligneErreur))
                    {
                        garde = true;
                        Arreter();
                        break;
                    }
                }
            });

            try
            {
                // The whole request is written once, then input is closed so the agent sees end of
                // input and starts; a process that already died only makes this write fail
                // quietly.
                // The request goes out as UTF-8 without a byte order mark.
                StreamWriter utf8 = new StreamWriter(processus.StandardInput.BaseStream, new UTF8Encoding(false));
                await utf8.WriteLineAsync(entree);
                await utf8.FlushAsync();
                processus.StandardInput.Close();
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
            }

            try
            {
                string ligne;
                // Stops once garde is set, including when the standard-error task set it; every
                // read can be cancelled by the time limit or by the caller.
                while (!garde && (ligne = await processus.StandardOutput.ReadLineAsync(delai.Token)) != null)
                {
                    chrono?.MarkFirstLine();
                    bool suite;
                    // A line that is not valid JSON makes the reader throw JsonException, and the
                    // line is skipped.
                    try
                    {
                        suite = lire(ligne);
                    }
                    catch (JsonException)
                    {
                        suite = true;
                    }

                    // After a refusal, the process is killed and the loop exits on its next check
                    // of garde.
                    if (!suite)
                    {
                        garde = true;
                        Arreter();
                        continue;
                    }

                    // Checked after every line, so reading stops as soon as repondu is true,
                    // without waiting for the process to exit.
                    if (repondu())
                    {
                        fini = true;
                        break;
                    }
                }

                // Output ended with no stop, so the process is awaited, still under the time
                // limit.
                if (!garde && !fini)
                {
                    await processus.WaitForExitAsync(delai.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation is rethrown here. Only the time limit gets as far as the
                // report, which returns (false, false, -1) with StringResources.GetString138() as
                // the error text.
                annulation.ThrowIfCancellationRequested();
                ErrorReporter.Report(
                    new TimeoutException(StringResources.CcQ() + outil + StringResources.Ccq() + DureeMax.TotalMinutes + StringResources.CcR()),
                    false);
                return (false, false, -1, StringResources.GetString138());
            }
            catch (IOException)
            {
            }

            // After an answer, the process is killed and the standard-error task gets at most 300
            // ms, so a slow exit does not hold back the answer.
            if (fini)
            {
                Arreter();
                await Task.WhenAny(lecteurErreurs, Task.Delay(300));
                lock (erreurs)
                {
                    return (true, false, 0, erreurs.ToString().Trim());
                }
            }

            // Otherwise, the standard-error task gets up to 3 seconds to finish before its text is
            // taken.
            await Task.WhenAny(lecteurErreurs, Task.Delay(3000));
            string texteErreurs;
            lock (erreurs)
            {
                texteErreurs = erreurs.ToString().Trim();
            }

            // After a stop, the killed process gets up to 5 seconds to exit.
            if (garde)
            {
                await Task.WhenAny(processus.WaitForExitAsync(CancellationToken.None), Task.Delay(5000));
                return (false, true, -1, texteErreurs);
            }

            // HasExited can be false here when reading ended on an IOException; the code is then
            // -1 and Termine is false.
            return (processus.HasExited, false, processus.HasExited ? processus.ExitCode : -1, texteErreurs);
        }
    }

    /// <summary>
    /// Tous les comparatifs connus (courant, historique, semaines archivées, intégré), un par
    /// version, du plus récent au plus ancien.
    /// </summary>
    internal static List<BenchmarkData.DataSet> LoadComparatifs()
    {
        List<BenchmarkData.DataSet> comparatifs = [];
        BenchmarkData.DataSet courant = BenchmarkData.GetData();
        if (courant != null)
        {
            comparatifs.Add(courant);
        }

        // Archived data sets come from AiBenchmarkSync.Historique and DossierHebdo. Files that
        // BenchmarkData.ParseData cannot read are skipped, and an IO or access error ends only the
        // rest of that folder.
        foreach (string dossier in new[] { AiBenchmarkSync.Historique, DossierHebdo })
        {
            try
            {
                if (!Directory.Exists(dossier))
                {
                    continue;
                }

                foreach (string fichier in Directory.EnumerateFiles(dossier, StringResources.BXj()))
                {
                    BenchmarkData.DataSet lu = BenchmarkData.ParseData(File.ReadAllText(fichier, Encoding.UTF8), out _);
                    if (lu != null)
                    {
                        comparatifs.Add(lu);
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ErrorReporter.Report(e, false);
            }
        }

        BenchmarkData.DataSet integre = BenchmarkData.LoadFromResource();
        if (integre != null)
        {
            comparatifs.Add(integre);
        }

        // Data sets were added in priority order (current, archive folders, built-in), so keeping
        // the first of each version prefers the current data over an archive with the same
        // version. Example: current v4, archived v4 and v3, and built-in v3 give the current v4
        // followed by the archived v3.
        return comparatifs
            .GroupBy(c => c.Version)
            .Select(g => g.First())
            .OrderByDescending(c => c.Version)
            .ToList();
    }

    /// <summary>
    /// La réponse tirée des comparatifs quand la question en parle ou nomme une IA : le texte,
    /// ses sources et la version du dernier comparatif ; <c>null</c> sinon.
    /// </summary>
    internal static (string, List<string>, int)? BuildComparatifAnswer(string question)
    {
        // Keywords come from ResearchCache.ExtractKeywords. An AI counts as named when any of its
        // NomsIa entries is among them, so every provider in BenchmarkData.Toutes needs an entry
        // in NomsIa.
        HashSet<string> mots = ResearchCache.ExtractKeywords(question);
        List<AiProvider> nommees = BenchmarkData.Toutes.Where(ia => NomsIa[ia].Any(mots.Contains)).ToList();
        // The answer is built when the keywords contain StringResources.MI() or at least one AI is
        // named; with no AI named, MotsComparatif words alone give null.
        if (!(mots.Contains(StringResources.MI()) || MotsComparatif.Any(mots.Contains) && nommees.Count > 0) && nommees.Count == 0)
        {
            return null;
        }

        List<BenchmarkData.DataSet> comparatifs = LoadComparatifs();
        if (comparatifs.Count == 0)
        {
            return null;
        }

        // The list is newest first: dernier is the newest version, and precedent is the one before
        // it, or null when there is a single data set.
        BenchmarkData.DataSet dernier = comparatifs[0];
        BenchmarkData.DataSet precedent = comparatifs.Count > 1 ? comparatifs[1] : null;
        // When no AI is named, every provider is described.
        List<AiProvider> ias = nommees.Count > 0 ? nommees : BenchmarkData.Toutes.ToList();

        // One source entry per data set used, each naming its date and version.
        List<string> sources =
        [
            StringResources.BXK() + FormatComparatifDate(dernier) + StringResources.BXk() + dernier.Version + StringResources.di()
        ];
        if (precedent != null)
        {
            sources.Add(StringResources.BXL() + FormatComparatifDate(precedent) + StringResources.BXk() + precedent.Version + StringResources.di());
        }

        StringBuilder texte = new();
        texte.AppendLine(
            StringResources.BXl() + FormatComparatifDate(dernier) + StringResources.BXk() + dernier.Version + StringResources.di()
            + (precedent != null
                ? StringResources.BXM() + FormatComparatifDate(precedent) + StringResources.BXk() + precedent.Version + StringResources.kC()
                : StringResources.BXm()));

        foreach (AiProvider ia in ias)
        {
            texte.AppendLine().AppendLine(ModelRouter.ProviderDisplayName(ia) + StringResources.BVQ());
            BenchmarkData.ProviderStrengths forces = dernier.FindProvider(ia);
            // Strengths are written only when Fort or Faible differs from
            // StringResources.GetString138().
            if (forces != null &&
                (forces.Fort != StringResources.GetString138() || forces.Faible != StringResources.GetString138()))
            {
                texte.AppendLine(StringResources.lP() + forces.Fort + StringResources.BXN() + forces.Faible);
            }

            // Each domain line shows the domain, its source if any, and the score. With a previous
            // data set, the domain with the same Id is compared. An equal score adds
            // StringResources.BXo(), a different score adds StringResources.BXO() and the old
            // score, and a domain absent before adds StringResources.BXP().
            foreach (BenchmarkData.Domain2 domaine in dernier.Domaines)
            {
                string ligne = StringResources.GetString288() + domaine.Name
                    + (domaine.Source != StringResources.GetString138()
                        ? StringResources.GetString262() + domaine.Source + StringResources.di()
                        : StringResources.GetString138())
                    + StringResources.BXn() + FormatDomainScore(domaine, ia);
                BenchmarkData.Domain2 avant = precedent != null
                    ? precedent.Domaines.FirstOrDefault(d => d.Id == domaine.Id)
                    : null;
                if (avant != null)
                {
                    string scoreAvant = FormatDomainScore(avant, ia);
                    ligne += scoreAvant == FormatDomainScore(domaine, ia)
                        ? StringResources.BXo()
                        : StringResources.BXO() + FormatDomainScore(avant, ia);
                }
                else if (precedent != null)
                {
                    ligne += StringResources.BXP();
                }

                texte.AppendLine(ligne);
            }

            // The provider's models show their price when both input and output prices are
            // numbers, otherwise StringResources.BXp(), plus the index in French formatting when
            // there is one.
            foreach (BenchmarkData.ModelEntry modele in dernier.Modeles.Where(m => m.Fournisseur == ia))
            {
                string prix = modele.Entree is double entree && modele.Sortie is double sortie
                    ? BenchmarkData.FormatNumber(entree) + StringResources.ED() + BenchmarkData.FormatNumber(sortie) + StringResources.lx()
                    : StringResources.BXp();
                BenchmarkData.ModelEntry ancien = precedent != null
                    ? precedent.Modeles.FirstOrDefault(m => m.Name == modele.Name)
                    : null;
                string ligne = StringResources.BXQ() + modele.Name
                    + (modele.Etage != StringResources.GetString138()
                        ? StringResources.GetString262() + modele.Etage + StringResources.di()
                        : StringResources.GetString138())
                    + StringResources.GetString235() + prix
                    + (modele.Indice is double indice
                        ? StringResources.BXq() + indice.ToString(StringResources.dl(), TextFormatter.Fr)
                        : StringResources.GetString138());
                string evolution;
                // Only price changes count as an evolution. A model matched by Name whose input or
                // output price differs gets StringResources.BXR(); two absent prices compare as
                // equal. A model absent before gets StringResources.BXr(), and nothing is added
                // without a previous data set.
                if (precedent != null)
                {
                    if (ancien != null)
                    {
                        evolution = ancien.Entree == modele.Entree && ancien.Sortie == modele.Sortie
                            ? StringResources.GetString138()
                            : StringResources.BXR();
                    }
                    else
                    {
                        evolution = StringResources.BXr();
                    }
                }
                else
                {
                    evolution = StringResources.GetString138();
                }

                texte.AppendLine(ligne + evolution);
            }
        }

        if (precedent != null)
        {
            // BenchmarkData.CompareReports lists the changes between the two versions; the first
            // 10 are shown whichever AI was named.
            List<string> changements = BenchmarkData.CompareReports(precedent, dernier);
            List<string> noms = ias.Select(ia => ModelRouter.ProviderDisplayName(ia))
                .Concat(dernier.Modeles.Where(m => ias.Contains(m.Fournisseur)).Select(m => m.Name))
                .ToList();
            // With named AIs, concernes keeps the changes that mention one of their display names
            // or model names, ignoring case; with none named, it is the full list.
            List<string> concernes = nommees.Count == 0
                ? changements
                : changements.Where(l => noms.Any(n => l.Contains(n, StringComparison.OrdinalIgnoreCase))).ToList();
            texte.AppendLine().AppendLine(
                StringResources.BXS() + precedent.Version + StringResources.BXs() + dernier.Version + StringResources.GetString235()
                + string.Join(StringResources.GetString305(), changements.Take(10)));
            if (nommees.Count > 0)
            {
                string qui = string.Join(StringResources.dB(), nommees.Select(ia => ModelRouter.ProviderDisplayName(ia)));
                // For named AIs, a last line either says that nothing concerns them or lists every
                // matching change, with no limit of 10.
                texte.AppendLine(concernes.Count == 0
                    ? StringResources.BXT() + qui + StringResources.BXt()
                    : StringResources.BXT() + qui + StringResources.GetString235() + string.Join(StringResources.GetString305(), concernes));
            }
        }

        // The weekly note for the newest version is appended when its file exists, cut to 1500
        // characters; a read error is reported and the answer continues without the note.
        string fichierHebdo = Path.Combine(DossierHebdo, StringResources.BXU() + dernier.Version + StringResources.jf());
        try
        {
            if (File.Exists(fichierHebdo))
            {
                texte.AppendLine()
                    .AppendLine(StringResources.BXu())
                    .AppendLine(TextFormatter.Truncate(File.ReadAllText(fichierHebdo, Encoding.UTF8).Trim(), 1500));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(e, false);
        }

        // The whole text is cut to 9000 characters; the version returned is the newest one, which
        // RunResearchAsync records with the result.
        return (TextFormatter.Truncate(texte.ToString().Trim(), 9000), sources, dernier.Version);
    }

    /// <summary>
    /// Dates a data set by MisAJour when it is later than DateTime.MinValue, otherwise by Date,
    /// using the StringResources.BxZ() format and French culture.
    /// </summary>
    internal static string FormatComparatifDate(BenchmarkData.DataSet comparatif) =>
        (comparatif.MisAJour > DateTime.MinValue ? comparatif.MisAJour : comparatif.Date)
            .ToString(StringResources.BxZ(), TextFormatter.Fr);

    /// <summary>
    /// Formats one provider's score in a domain: the model name if any, the raw value through
    /// domaine.FormatValue, and its rank among the providers that have a rating. Rank 1 is followed
    /// by StringResources.Bxz() and other ranks by StringResources.BDf(). Without a raw value it
    /// returns StringResources.lM(). Example: ratings of 80 for Claude, 70 for Gemini and none for
    /// ChatGPT put Gemini at rank 2 of 2.
    /// </summary>
    internal static string FormatDomainScore(BenchmarkData.Domain2 domaine, AiProvider ia)
    {
        BenchmarkData.ModelScore score = domaine.FindValue(ia);
        if (score?.Brute is not double brute)
        {
            return StringResources.lM();
        }

        // OrderByDescending is a stable sort, so providers with equal ratings keep the order of
        // BenchmarkData.Toutes.
        List<AiProvider> classement = BenchmarkData.Toutes
            .Where(p => domaine.ComputeRating(p).HasValue)
            .OrderByDescending(p => domaine.ComputeRating(p))
            .ToList();
        int rang = classement.IndexOf(ia) + 1;
        return (score.Modele != StringResources.GetString138() ? score.Modele + StringResources.GetString197() : StringResources.GetString138())
            + domaine.FormatValue(brute)
            + StringResources.GetString262()
            + rang
            + (rang == 1 ? StringResources.Bxz() : StringResources.BDf())
            + StringResources.KN()
            + classement.Count
            + StringResources.di();
    }

    /// <summary>
    /// Judge reply as read by ParseJudgement: absent text fields hold
    /// StringResources.GetString138(), absent flags are false, and Sources is never null.
    /// </summary>
    private sealed record JudgeResult(bool Suffit, string Trouve, List<string> Sources, string Manque, bool Web, bool Rien);
}
