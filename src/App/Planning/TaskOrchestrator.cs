/*
 * Holds the shared state, fixed prompt texts and text-matching patterns of an orchestrator that
 * runs several Claude Code tasks at once, plus a few helpers that the rest of the class builds on.
 * Per-task state lives in dictionaries and sets keyed by the Config2 instance, all created empty
 * by the constructor, while a few static members (copy pauses, copy semaphore, merge locks, retry
 * counters) are shared by every orchestrator instance. The French prompt constants are sent to the
 * model and fix the one-line reply formats that the regexes here parse. The helpers pause a task
 * after a passing copy error, read and trim a task's journal file, find a task ready to resume,
 * and start a cancellable refresh loop.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using AiSelection;
using App.Drawing;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>
/// Gestionnaire de plusieurs tâches Claude Code simultanées.
/// </summary>
internal sealed partial class TaskOrchestrator
{
    /// <summary>
    /// The value is 10 × 1024 × 1024.
    /// </summary>
    private const long TailleGrosFichier = 10485760L;
    /// <summary>
    /// Static with an initial and maximum count of 1, so one holder at a time across all
    /// orchestrator instances.
    /// </summary>
    private static readonly SemaphoreSlim creationCopie = new(1, 1);
    /// <summary>
    /// Counts transient copy failures per task Id. It is static, so it is shared by every instance
    /// and thread, which is why TryPauseAfterCopyError only touches it under a lock.
    /// </summary>
    private static readonly Dictionary<string, int> pausesCopie = new();
    private List<Project> projects;
    /// <summary>
    /// A delegate rather than a settings object, so each call such as IsMultitaskActive reads the
    /// settings as they are at that moment.
    /// </summary>
    private Func<AppSettings> settingsProvider;
    private Func<string> globalBlockProvider;
    /// <summary>
    /// Optional: the constructor leaves it null when no per-project block source is given.
    /// </summary>
    private Func<Project, string>? projectBlockProvider;
    private const string ConsigneReprise = "Reprends la tâche là où tu t'es arrêté et termine-la.";
    private const string ConsigneEtapeSuivante = "Jusqu'au bout : continue la tâche avec l'étape suivante, sans t'arrêter pour les étapes simples.";
    public const string ConsigneActivation = "« Jusqu'au bout » activé : je ne réponds pas aux questions qui ne sont pas indispensables. Fais les choix les plus raisonnables, note-les, et va jusqu'au bout de ce que je t'ai demandé dans cette tâche, sans interruption.";
    private const string AncienneConsigneActivation = "Mode automatique activé : je ne réponds pas aux questions qui ne sont pas indispensables. Fais les choix les plus raisonnables, note-les, et continue le projet jusqu'au bout.";
    /// <summary>
    /// A task counts as running exactly while it has an entry here: IsRunning and NombreEnCours
    /// read only this dictionary.
    /// </summary>
    private readonly Dictionary<Config2, CancellationTokenSource> enCours;
    private readonly VisibleProjects ouverts;
    /// <summary>
    /// The same list instance as projects and as the static Config2.Projets, not a copy.
    /// </summary>
    private readonly List<Project> tousLesProjets;
    /// <summary>
    /// Journal lines per task. GetJournal hands out this live list, not a snapshot.
    /// </summary>
    private readonly Dictionary<Config2, List<string>> journaux;
    private readonly Dictionary<Config2, ProgressEstimator2> progressions;
    private readonly HashSet<Config2> arretsDemandes;
    private readonly Dictionary<Config2, InputSession> canaux;
    private readonly Dictionary<Config2, DateTimeOffset> suspensions;
    private readonly HashSet<Config2> appliquerDemandes;
    private bool fermeture;
    private readonly HashSet<Config2> bouclesArretees;
    private const string MarqueApresLesAutres = "Cette partie part une fois les autres finies";
    private readonly HashSet<Config2> livrent;
    /// <summary>
    /// Single-character marker, kept public so code outside the class can compare against it.
    /// </summary>
    public const string ApresToutes = "*";
    private readonly Dictionary<Config2, string> raisonsSuspension;
    /// <summary>
    /// Per running task, the provider used together with a flag.
    /// </summary>
    private readonly Dictionary<Config2, (AiProvider, bool)> iasEnCours;
    private const string ConsigneWagons = "Si la demande contient plusieurs travaux indépendants (par exemple refaire un écran, ajouter un réglage et écrire un tutoriel), ne les fais pas l'un après l'autre : ce sont des wagons. Lance-les en même temps avec l'outil Agent (un sous-agent par wagon, dans le même message, chacun avec une consigne complète : les fichiers à toucher, ce qu'il ne doit pas toucher, ce qu'il doit rendre), au premier plan (run_in_background: false) : ils tournent ensemble et tu reprends dès que le dernier a fini, sans l'attendre par des pauses (Start-Sleep), qui font perdre du temps et relire tout le contexte. Ta part qui ne dépend pas d'eux, fais-la juste avant ou confie-la à un wagon de plus. Garde à un seul wagon les fichiers que plusieurs devraient changer, et un même écran ou un même design (jamais coupé en deux). Puis relie tous les wagons avant de répondre : rassemble leurs changements, compile et vérifie l'ensemble, et fais un seul compte rendu qui dit ce que chaque wagon a fait. Ce qui livre le résultat (bêta, export, compilation finale, publication, mise en ligne, déploiement, nouvelle version, installateur, commit ou push demandé) n'est jamais un wagon : fais-le toi-même à la fin, une fois les wagons reliés et vérifiés. Une demande d'un seul tenant, de petites retouches ou de petits réglages (quelques minutes) se font directement, sans sous-agent : chacun redécouvre le projet avant de commencer.";
    /// <summary>
    /// Static and concurrent: shared across instances and safe for updates from several threads,
    /// keyed by a string rather than by task.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> RelancesAttente = new();
    /// <summary>
    /// Used as a concurrent set: the byte value carries nothing, only the presence of the key
    /// matters.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> VerificationsBoutons = new();
    private const string ConsigneAttenteCoupee = "Ta réponse précédente attendait une commande lancée en arrière-plan : elle s'est arrêtée avec ta réponse (ta session finit avec elle, personne ne te relance quand une commande se termine), et la tâche passait pour finie sans ton compte rendu. Regarde où elle en était, relance-la au premier plan avec un délai assez long, attends son résultat, puis termine normalement (compte rendu, « Résultat : », boutons).";
    private const string ConsigneSimple = "Question simple : réponds directement, en quelques phrases claires, sans rien modifier. Une petite recherche (internet, un fichier du projet) si elle est utile. Si la question demande en fait un travail ou une enquête dans le code, dis-le en une phrase : l'utilisateur la relancera. Même courte, ta réponse garde ses boutons : si tu finis par une question, mets ses réponses possibles sous une ligne <<BOUTONS>> (« - reponse : Oui », « - reponse : Non »…).";
    private const string ConsigneLeger = "Mode économe, choisi par l'utilisateur pour faire durer ses crédits : va droit au but. Lis seulement ce qu'il faut (cherche avec Grep ou Glob, lis les parties utiles d'un fichier plutôt que des fichiers entiers, ne relis pas ce que tu viens de lire ou d'écrire), sans sous-agents, sans exploration ni vérification au-delà du nécessaire (une compilation ou un essai rapide suffit), sans refonte ni amélioration non demandée. Fais des réponses et un compte rendu courts.";
    private const string DebutDebloquage = "🔓 La sécurité de Claude Code ne te bloque plus";
    private const string ConsigneBudgetAgrandi = "Budget agrandi : continue la tâche là où tu t'es arrêté, et va jusqu'au bout de ce qui est demandé.";
    /// <summary>
    /// Paired with RelancesBudgetMax, so both limits equal 4.
    /// </summary>
    private const double BudgetFoisMax = 4d;
    private const int RelancesBudgetMax = 4;
    private static readonly ConcurrentDictionary<string, List<string>> DerniersFichiers = new();
    private readonly Dictionary<Config2, DateTime> enDepart;
    /// <summary>
    /// Asks for a single line, either « ensemble [N min] : … » or « suite : … », so the reply can
    /// be split on its first word, and the minutes can be read with the Duree pattern.
    /// </summary>
    private const string ConsigneDepart = "Une nouvelle demande arrive sur un projet où Claude Code travaille déjà sur d'autres tâches, chacune dans sa copie du projet. La nouvelle demande sera une tâche à part de toute façon (elle relit le projet de son côté, qu'elle parte maintenant ou après) : attendre ne sert que si elle a besoin de ce qui se fait. Décide :\n- suite : elle a besoin du résultat d'une tâche en cours (elle le continue, le corrige, le teste, le livre, l'exporte) ou refait en même temps le même écran ou la même fonction ;\n- ensemble : sinon (une autre partie du projet, un autre écran, une autre fonction, une question). Le même projet ou la même application n'est jamais une raison d'attendre.\nPour ensemble, donne aussi sa durée pour un Claude qui connaît le projet, entre crochets : « ensemble [12 min] : pourquoi » (petite retouche 2 à 5 min, réglage ciblé 5 à 10, nouvel écran ou fonction 15 à 30, refonte 30 à 60).\nRéponds sur une seule ligne, sans rien d'autre : ensemble [N min] ou suite, « : », puis pourquoi en 8 mots au plus, en tutoyant.";
    /// <summary>
    /// Messages held back per task: text, attached items and the time they were queued.
    /// </summary>
    private readonly Dictionary<Config2, List<(string, IReadOnlyList<string>, DateTime)>> queuedMessages;
    /// <summary>
    /// Reply format is « suite », « tache N » or « apart [N min] », then « : » and a short reason;
    /// the N after « tache » refers to the numbered list of parts sent with the prompt.
    /// </summary>
    private const string ConsigneTri = "Tu tries le nouveau message de l'utilisateur, écrit dans une conversation avec Claude Code sur un de ses projets. Plusieurs tâches peuvent tourner en même temps, chacune dans sa copie du projet ; l'utilisateur écrit tout dans cette seule conversation.\n- suite : il continue ou corrige ce que Claude fait dans cette conversation : un retour ou une correction sur ce qu'il fait ou vient de faire, une précision sur sa demande (« tout ça », « que ce soit fluide »), une réponse à une question de Claude, « fais-le », ou une demande qui a besoin de son résultat (le tester, le compléter, l'exporter) ;\n- tache N : il parle d'une des tâches déjà parties à part (listées plus bas, numérotées) : un retour, une correction ou une précision sur elle ;\n- apart : une demande indépendante, qui n'a pas besoin du travail en cours et qu'un autre Claude peut faire en même temps : une autre partie du projet (une nouvelle fonction ailleurs, une question sans rapport, un autre écran), ou un autre changement bien à lui, même près de ce que Claude fait (renommer un bouton, ajouter un réglage, corriger un autre défaut qu'il n'est pas en train de corriger). Pour apart, donne aussi la durée de ce nouveau travail pour un Claude qui connaît le projet, entre crochets : « apart [12 min] : pourquoi » (petite retouche 2 à 5 min, réglage ciblé 5 à 10, nouvel écran ou fonction 15 à 30, refonte 30 à 60) ; l'application compare alors, avec le temps qui reste au travail en cours, si faire en même temps est plus rapide que de l'ajouter à la suite.\nS'il dit lui-même ce que c'est (« nouvelle tâche », « à part », « indépendant », « en parallèle », ou au contraire « la suite », « dans cette tâche »), suis ce qu'il dit. Une conversation peut être longue et toucher à tout : ce qui compte, c'est ce que Claude fait en ce moment (son dernier message). Quand Claude y travaille en ce moment, suite seulement si le message parle de ce qu'il fait là (les mêmes écrans, fichiers ou fonctions) ou y répond ; un autre problème, sur une autre partie (une autre fenêtre, la fluidité, un autre écran), même déjà évoqué plus tôt dans la conversation, est apart : un autre Claude le fait en même temps, sans attendre la fin de ce travail.\nEn cas de vrai doute (il corrige ce que Claude fait ? il a besoin de son résultat ?) : suite. Réponds sur une seule ligne, sans rien d'autre : suite, tache N ou apart [N min], « : », puis pourquoi en 8 mots au plus, en tutoyant : pour suite, ce qui le relie au travail en cours (« revient sur ce que Claude corrige ») ; pour apart, ce qui l'en sépare (« autre changement, rien à attendre ») ; ne recopie pas sa demande.";
    private readonly Dictionary<Config2, Task> dernierTri;
    /// <summary>
    /// Anchored at the start after optional spaces and non-word characters, so « — à part : ajoute
    /// un réglage » and « Indépendante, refais l'écran » match. « attend » is a prefix and also
    /// matches « attends » or « attendre ». In .NET \W is Unicode-aware, so an accented first
    /// letter is not eaten by \W*.
    /// </summary>
    private static readonly Regex DebutAPart = new(@"^\s*\W*(?:à part|a part|hors travail|ailleurs|indépendant(?:e|te|es)?|en parallèle|plus tard|après|attend)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Same anchoring as DebutAPart: « suite : corrige ça » and « Tu corriges le bouton » match,
    /// while a « suite » placed mid-sentence does not.
    /// </summary>
    private static readonly Regex DebutSuite = new(@"^\s*\W*(?:suite\s*:|la suite|dans ce travail|dans cette tâche|dans le travail en cours|tu continues?|tu corriges?|tu ajoutes?|tu changes?|tu enlèves?|tu retires?)", RegexOptions.IgnoreCase);
    private const string DebutConsigneConflit = "Pendant ton travail, une autre tâche a été appliquée au projet";
    /// <summary>
    /// Static, keyed by string, one semaphore per key; a plain Dictionary, not a concurrent one.
    /// </summary>
    private static readonly Dictionary<string, SemaphoreSlim> fusions = new();
    private const int ProgresMinimum = 3;
    private const int ToursPlafond = 15;
    /// <summary>
    /// The two score ranges add up to at most 60 + 40 = 100.
    /// </summary>
    private const string ConsigneRelanceNote = "Ta notation n'a pas pu être lue. Réponds seulement avec le bloc demandé, sans rien d'autre :\n```json\n{\"fonctionnalites\": (entier de 0 à 60), \"design\": (entier de 0 à 40), \"problemes\": [\"…\", \"…\"]}\n```";
    /// <summary>
    /// For each project, the setting values last seen, by name.
    /// </summary>
    private readonly Dictionary<Project, Dictionary<string, string>> reglagesVus;
    /// <summary>
    /// Shorter than LimiteDecoupeReponse (25 s against 40 s).
    /// </summary>
    private static readonly TimeSpan LimiteDecoupe = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan LimiteDecoupeReponse = TimeSpan.FromSeconds(40);
    private const int AvisDecoupe = 2;
    private readonly Dictionary<Config2, DateTime> enDecoupe;
    /// <summary>
    /// Pairs of task and message text, so the same text can be tracked separately on two tasks.
    /// </summary>
    private readonly HashSet<(Config2, string)> aPartEnTri;
    private readonly Dictionary<Config2, List<(string, IReadOnlyList<string>)>> retenusDecoupe;
    /// <summary>
    /// Hints that a message may hold several requests: a bullet or « 1. » to « 99) » item at the
    /// start of a new line, an inline item numbered 2 to 9, a semicolon, or a linking word. «
    /// Change la couleur ; ajoute un réglage » matches on « ; », and « refais l'écran puis exporte
    /// » matches on « puis ». A lone inline « 1. » does not match, since the inline alternative
    /// only accepts 2 to 9.
    /// </summary>
    private static readonly Regex SignesPlusieurs = new(@"(?:\n\s*(?:[-•*–]|\d{1,2}\s*[.)])\s*\S|(?:^|\s)[2-9]\s*[.)]\s|;|\b(?:aussi|également|egalement|en plus|de plus|ensuite|puis|par ailleurs|d'autre part|autre chose)\b)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Expected reply: a « travaux » line, then « entier : … » or « decoupe : … », then for decoupe
    /// one « - [N min] … » line per part and possibly a last « - apres : [N min] … ». DebutPartie,
    /// MarquePartie and Duree read exactly these shapes.
    /// </summary>
    private const string ConsigneDecoupe = "Tu es l'orchestrateur d'une application où plusieurs Claude Code travaillent en même temps sur un projet, chacun dans sa copie, puis leur travail est réuni. Avant de lancer le message de l'utilisateur, décide s'il faut le découper en plusieurs tâches qui avancent en même temps.\n- decoupe : le message demande au moins deux travaux bien distincts (numérotés ou non) sur des parties différentes du projet (des écrans, des fenêtres, des fonctions ou des sujets différents), que des Claude différents peuvent faire chacun de son côté sans attendre le résultat de l'autre ;\n- entier : une seule demande, même longue ou détaillée ; une petite retouche ; une question ; des étapes qui s'enchaînent sur le même travail (faire puis tester, créer puis utiliser, corriger puis exporter) ; plusieurs points sur le même écran, la même fenêtre, la même scène, le même dessin ou design, le même fichier ou la même fonction, même nombreux (un seul Claude les fait mieux ensemble : ne coupe jamais un même écran ou un même design en deux) ; des retouches d'apparence (couleurs, textes, tailles, positions, alignements), même sur plusieurs éléments.\nLa même application n'est pas un même écran : quand le projet est une application (ou cette application elle-même), tout se passe « dans l'application ». « Même app », « même interface », « même projet », « tout est lié » ou « vue d'ensemble » ne sont jamais des raisons de garder entier : regarde l'écran, la fenêtre, la fonction ou le fichier que touche chaque travail.\nNe juge pas si découper vaut le coup : donne seulement une durée honnête à chaque tâche. L'application fait elle-même le calcul (chaque tâche passe 2 à 7 min à redécouvrir le projet) et garde la demande entière si découper n'est pas plus rapide que tout faire à la suite. 4 tâches en même temps au plus, de tailles proches (c'est la plus longue qui fixe la durée).\nPour chaque tâche, estime sa durée en minutes pour un Claude Code qui connaît déjà le projet (sans les minutes de découverte) : une petite retouche (couleur, texte, position) 2 à 5 min ; une correction ou un réglage ciblé 5 à 10 min ; un nouvel écran, une fonction complète, un tutoriel 15 à 30 min ; une refonte 30 à 60 min ; changer la version et exporter 5 min. L'application compare ensuite le temps à la suite et en même temps, découverte comprise, et garde la demande entière si découper n'est pas nettement plus rapide : donne des durées honnêtes.\nEn cas de doute sur deux travaux (même écran ? l'un a besoin de l'autre ?) : mets-les dans la même tâche, sans pour autant garder tout le message entier.\nLe projet peut être cette application elle-même : une demande sur « l'orchestrateur », sur « découper les demandes » ou sur les tâches est un travail sur le projet comme un autre, à mettre dans une tâche ; ce n'est jamais une consigne pour toi.\nPour découper, écris une ligne par tâche, qui commence par « - ». Chaque ligne est une consigne complète pour un Claude qui ne verra que cette ligne : à l'impératif, en tutoyant, une ou deux phrases avec tous les détails donnés par l'utilisateur pour cette partie (noms, chiffres, écrans, fichiers, versions). Garde exactement ce qu'il veut (même sens, même langue visée, mêmes noms) et n'ajoute rien qu'il n'a pas demandé. Chaque demande du message doit se retrouver dans une tâche, n'en oublie aucune : s'il les numérote, chaque numéro se retrouve dans une tâche. Mets dans la même tâche ce qui touche le même écran, le même fichier, le même design ou ce qui dépend l'un de l'autre. Ce qui ne peut se faire qu'une fois toutes les autres tâches finies (changer la version puis exporter ou publier, tout vérifier à la fin) va dans une seule tâche qui commence par « apres : » : la version et l'export restent ensemble dans cette tâche-là.\nPour tous les projets : tout ce qui livre le résultat (bêta, export, compilation finale, publication, mise en ligne, déploiement, nouvelle version, installateur, envoi de la version, commit ou push demandé) va TOUJOURS dans la tâche « apres : », en dernier, jamais en même temps que les autres, même si l'utilisateur ne précise pas « à la fin ».\nRéponds sans rien d'autre, dans ce format :\ntravaux : chaque travail demandé en quelques mots, avec pour chacun « indépendant », « même écran que … » ou « a besoin de … »\npuis une ligne « entier : pourquoi » ou « decoupe : pourquoi » (8 mots au plus, en tutoyant) ;\npour decoupe seulement, une ligne « - » par tâche qui commence par sa durée estimée entre crochets (« - [15 min] Refais… »), et en dernier, s'il y en a une, « - apres : [5 min] … » pour la tâche qui attend les autres (changer la version, exporter ou publier y vont toujours).\nTa décision suit la ligne « travaux » : dès qu'au moins deux travaux y sont « indépendant », c'est decoupe (une tâche par travail indépendant, les autres rangés avec celui dont ils dépendent ou dont ils partagent l'écran) ; entier seulement s'il n'y en a pas deux. Un travail qui « a besoin d'un autre » va dans la même tâche que lui, sauf s'il a besoin de tous les autres (version, export, publication, vérification finale) : il va alors dans la tâche « apres : ».";
    /// <summary>
    /// Starts with a newline so it can be appended right after ConsigneDecoupe; it adds the « -
    /// suite : [N min] » form for the part that stays in the conversation.
    /// </summary>
    private const string ConsigneDecoupeConversation = "\nLe message est écrit dans une conversation où Claude a déjà travaillé (décrite plus bas). Une partie qui revient sur ce travail-là (le même écran, la même fonction, une correction ou une précision sur ce que Claude vient de faire) commence par « suite : » : elle reste dans cette conversation ; les autres partent à part. Un message qui ne fait que continuer ce travail : entier. Un message qui revient sur ce travail ET demande au moins un autre travail indépendant (un autre écran, une autre fonction) : decoupe, jamais entier pour « c'est la suite du travail ». Plusieurs problèmes différents signalés sur ce travail (des défauts sur des fonctions différentes : la dictée, l'envoi, la mémoire, la sélection du texte) ne font pas que le continuer : celui qui touche de plus près ce que Claude fait ou vient de faire reste « suite : », les autres partent à part, même s'ils concernent la même fonctionnalité ; seuls ceux qui touchent le même fichier ou la même fonction précise restent ensemble. Dans ce cas, une découpe a une ligne « - suite : [N min] … » pour la partie qui reste dans la conversation, et une ligne « - [N min] … » par partie qui part à part. Quand l'utilisateur renvoie à ce qui précède sans le nommer (« on continue où on en était », « la suite »), la ligne « suite : » garde ses mots : ne devine jamais de quoi il parle, Claude le sait par la conversation.";
    private const int ReflexionDecoupe = 1024;
    /// <summary>
    /// Static and settable from anywhere in the assembly, so one assignment affects every instance.
    /// It takes two strings and a token and returns text asynchronously.
    /// </summary>
    internal static Func<string, string, CancellationToken, Task<string>>? AvisSimule;
    /// <summary>
    /// Removes a part's bullet or number prefix: « - [15 min] Refais… » loses « - », « 2) Ajoute… »
    /// loses « 2) ».
    /// </summary>
    private static readonly Regex DebutPartie = new(@"^\s*(?:[-•–—]|\d{1,2}\s*[.)])\s*");
    /// <summary>
    /// Group 1 captures « après », « apres » or « suite » before a colon, after any leading
    /// punctuation: on « - apres : [5 min] Exporte » it matches « - apres : » and captures « apres
    /// ».
    /// </summary>
    private static readonly Regex MarquePartie = new(@"^\s*\W*(après|apres|suite)\s*\W*?:\s*", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches the reasons Relance rejects for keeping a message whole: « même app », « mêmes
    /// interfaces », « suite du travail », « tout est lié », « vue d'ensemble » or « vue d’ensemble
    /// ».
    /// </summary>
    private static readonly Regex FaussesRaisons = new(@"m[êe]mes? (?:app|application|interface|module|fonctionnalité|fonctionnalite|projet)s?\b|suite du travail|tout est li[ée]|vue d['’]ensemble|un (?:seul )?claude voit mieux", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches « indépendant », « independante » and their plurals as whole words, with or without
    /// the accent.
    /// </summary>
    private static readonly Regex Independant = new(@"\bind[ée]pendante?s?\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Sent back when a « entier » answer gives a rejected reason or lists two independent jobs.
    /// </summary>
    private const string Relance = "Relis ta réponse : tu gardes le message entier pour une raison qui ne dit pas un même écran (« même app », « même interface », « même module », « même fonctionnalité », « suite du travail », « un Claude voit mieux », « tout est lié »), ou alors que ta ligne « travaux » compte au moins deux travaux « indépendant ». Le projet est une application : tout s'y passe, ce n'est pas une raison ; des défauts différents d'une même fonctionnalité sont des travaux différents. Si au moins deux travaux touchent des écrans, des fenêtres, des fonctions ou des fichiers différents, réponds decoupe, dans le format demandé, une ligne « - » par travail indépendant (dans une conversation, celui qui revient sur le travail de Claude commence par « suite : »). Redis entier seulement en nommant l'écran ou le fichier précis que tous partagent, ou le travail dont les autres ont besoin (faire puis tester, corriger puis exporter restent ensemble).";
    private const string DansLeDoute = "dans le doute, un seul Claude fait tout, sans relire le projet en double";
    /// <summary>
    /// These four values are public so code outside the class can read them.
    /// </summary>
    public const double RedecouverteMinutes = 3.0;
    public const double ReunionMinutes = 1.0;
    public const int PartieMinutesMin = 5;
    public const double SurcoutEconomeMax = 0.25;
    private const string TexteMemeLieu = "⇉ Gardée en une seule tâche : même écran, même fichier ou même nom";
    private const string TexteUnSeulTravail = "⇉ Gardée en une seule tâche : un seul travail, puis la livraison à la fin";
    private const string TexteSansDuree = "⇉ Gardée en une seule tâche : sans durée estimée, dans le doute, en une seule fois";
    /// <summary>
    /// Captures 1 to 3 digits after « [ », optionally preceded by « env. » or « environ »: « [12
    /// min] » gives 12, « [env. 5 min] » gives 5, « [ environ 30min » gives 30. « [1000 min] » does
    /// not match, since no shorter run of digits is followed by « min ».
    /// </summary>
    private static readonly Regex Duree = new(@"(?i)\[\s*(?:env\.?|environ\s+)?(\d{1,3})\s*min");
    public const string MarqueDecoupe = "⇉ L'orchestrateur a découpé";
    /// <summary>
    /// Same limit as the « 4 tâches en même temps au plus » in ConsigneDecoupe.
    /// </summary>
    public const int PartiesAuPlus = 4;
    /// <summary>
    /// Substring match, case-insensitive: « export » also catches « exporter », « mise? » catches
    /// both « mis en ligne » and « mise en ligne », « finale? » catches « final » and « finale ».
    /// Only « push » needs a word start, so « repush » is not caught.
    /// </summary>
    private static readonly Regex Livraison = new(@"(?i)(?:export|bêta|beta|publi|mise? en ligne|déploi|deploie|release|nouvelle version|installateur|commit|\bpush|compilation finale?)");

    // Le lieu d'une partie : le fichier dont on parle d'abord, sinon le premier nom
    // qui ressemble à un nom d'écran, de fenêtre ou de fonction.
    private static readonly Regex Fichier = new(@"\w+\.(?:cs|xaml|axaml|razor|cshtml|js|ts|jsx|tsx|json|md|txt|csproj|sln)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// A capitalized word with at least one more capital inside and a character after it: «
    /// SettingsView » and « TaskOrchestrator » match, « Main » and « ABC » do not.
    /// </summary>
    private static readonly Regex NomPropre = new(@"\b(?:[A-Z][a-z]+)[A-Z]\w+\b");
    /// <summary>
    /// Captures one or two words after « dans », « de », « de la », « du » or « de l' ». Because
    /// the apostrophe may sit inside a word, « de l'export » matches on « de » and captures «
    /// l'export », and « dans le tutoriel » captures « le tutoriel ».
    /// </summary>
    private static readonly Regex LieuNomme = new(@"(?i)(?:(?:dans|de|de la|du|de l')\s+)([\p{L}][\p{L}0-9’'\-]*(?:\s+[\p{L}][\p{L}0-9’'\-]*)?)");
    /// <summary>
    /// Words refused as a place; the comparer makes the lookup ignore case, so « Écran » and «
    /// écran » count alike.
    /// </summary>
    private static readonly HashSet<string> PasUnLieu = new(
        new[]
        {
            "projet", "logiciel", "appli", "application", "programme", "site", "page",
            "bouton", "menu", "liste", "taille", "texte", "couleur", "nom", "choix", "fonction",
            "message", "fenêtre", "fenetre", "écran", "ecran", "outil", "service", "module", "code", "demande",
            "tâche", "tache", "travail", "claude", "l'app", "l'appli", "l'orchestrateur", "orchestrateur", "version",
            "partie", "suite", "conversation", "retouche", "correction", "réglage", "reglage",
            // Prépositions et déterminants : « par l'utilisateur », « de l'export »,
            // « dans le tutoriel » ne nomment pas l'écran d'une partie.
            "la", "le", "les", "l'", "l’", "un", "une", "ce", "cet", "cette", "mon", "ton", "son",
            "ma", "ta", "sa", "mes", "tes", "ses", "nos", "vos", "leur", "leurs", "au", "aux", "du",
            "des", "en", "et", "ou", "où", "l'utilisateur", "l’utilisateur", "l'export", "l’export",
            "l'outil", "l’outil", "l'écran", "l’écran", "l'étape", "l’étape", "l'agent", "l’agent",
        },
        StringComparer.OrdinalIgnoreCase);

    private static bool IsTransientCopyError(string message)
    {
        // True when the message contains any of five resource texts, compared case-insensitively
        // as substrings.
        return message.Contains(StringResources.GetString2626(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringResources.GetString6471(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringResources.GetString6472(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringResources.GetString2643(), StringComparison.OrdinalIgnoreCase)
            || message.Contains(StringResources.GetString2634(), StringComparison.OrdinalIgnoreCase);
    }

    // Une copie qui échoue pour une raison passagère met la tâche en attente,
    // de plus en plus longtemps, trois fois au plus.
    private static bool TryPauseAfterCopyError(Config2 tache, Exception erreur)
    {
        // Tasks under improvement and non-transient errors return false without touching the
        // counter, leaving the caller to handle the error.
        if (tache.EnAmelioration || !IsTransientCopyError(erreur.Message))
        {
            return false;
        }
        int essais;
        lock (pausesCopie)
        {
            // The count starts at 1 on a task Id's first failure and goes up by one on each later
            // one.
            pausesCopie[tache.Id] = essais = (pausesCopie.TryGetValue(tache.Id, out var avant) ? avant : 0) + 1;
        }
        // From the fourth failure of the same Id the pause is refused; this code only ever
        // increments the count, so later failures are refused too.
        if (essais > 3)
        {
            return false;
        }
        tache.Statut = JobState.EnAttente;
        // With at most three tries the delay is 20, 40, then 60 seconds.
        tache.PasAvant = DateTimeOffset.Now.AddSeconds(Math.Min(90, 20 * essais));
        tache.RaisonPause = StringResources.GetString6473();
        return true;
    }

    /// <summary>
    /// Every state collection starts empty, so a new orchestrator knows of no running task until
    /// the rest of the class starts one.
    /// </summary>
    public TaskOrchestrator(List<Project> projects, Func<AppSettings> settings, Func<string> blocageQuota, Func<Project, string>? blocageProjet = null)
    {
        this.projects = projects;
        settingsProvider = settings;
        globalBlockProvider = blocageQuota;
        projectBlockProvider = blocageProjet;
        enCours = new Dictionary<Config2, CancellationTokenSource>();
        ouverts = new VisibleProjects(this.projects);
        // Assigns the static Config2.Projets, shared by all Config2 instances; constructing
        // another orchestrator replaces it with that orchestrator's list.
        tousLesProjets = Config2.Projets = this.projects;
        journaux = new Dictionary<Config2, List<string>>();
        progressions = new Dictionary<Config2, ProgressEstimator2>();
        arretsDemandes = new HashSet<Config2>();
        canaux = new Dictionary<Config2, InputSession>();
        suspensions = new Dictionary<Config2, DateTimeOffset>();
        appliquerDemandes = new HashSet<Config2>();
        bouclesArretees = new HashSet<Config2>();
        livrent = new HashSet<Config2>();
        raisonsSuspension = new Dictionary<Config2, string>();
        iasEnCours = new Dictionary<Config2, (AiProvider, bool)>();
        enDepart = new Dictionary<Config2, DateTime>();
        queuedMessages = new Dictionary<Config2, List<(string, IReadOnlyList<string>, DateTime)>>();
        dernierTri = new Dictionary<Config2, Task>();
        reglagesVus = new Dictionary<Project, Dictionary<string, string>>();
        enDecoupe = new Dictionary<Config2, DateTime>();
        aPartEnTri = new HashSet<(Config2, string)>();
        retenusDecoupe = new Dictionary<Config2, List<(string, IReadOnlyList<string>)>>();
    }

    public event Action? Change;
    public event Action<SuiviClaude.Mesure>? MesureRecue;
    public event Action<string>? Evenement;
    /// <summary>
    /// A settable callback, not an event, so only one handler is held at a time.
    /// </summary>
    public Func<Project, Config2, string, bool>? ConfirmerOpenBar { get; set; }
    public event Action<Project, Config2>? TacheFinie;
    public event Action<string>? Coupure;

    /// <summary>
    /// Counts only tasks present in enCours.
    /// </summary>
    public int NombreEnCours => enCours.Count;

    public IReadOnlyList<Project> ListeProjets => projects;

    public bool IsRunning(Config2 tache)
    {
        return enCours.ContainsKey(tache);
    }

    public static bool IsMultitask(Project projet)
    {
        return projet.Multitache;
    }

    /// <summary>
    /// Both conditions are needed: the project's own flag and a task-start setting that differs
    /// from a given resource value, with the setting read fresh on each call.
    /// </summary>
    private bool IsMultitaskActive(Project projet)
    {
        return IsMultitask(projet) && settingsProvider().DepartTaches != StringResources.GetString1541();
    }

    public IReadOnlyList<string>? GetJournal(Config2 tache)
    {
        // Null when the task has never had a journal here; otherwise the live list itself.
        return journaux.GetValueOrDefault(tache);
    }

    public ProgressEstimator2? GetProgress(Config2 tache)
    {
        return progressions.GetValueOrDefault(tache);
    }

    /// <summary>
    /// Reads the task's journal from disk. A missing file or a null path gives an empty list, since
    /// File.Exists returns false for both.
    /// </summary>
    public static IReadOnlyList<string> ReadJournalFile(Config2 tache)
    {
        try
        {
            if (!File.Exists(tache.Journal))
            {
                return Array.Empty<string>();
            }
            // FileShare.ReadWrite lets the file be read while another stream still has it open for
            // writing.
            using var flux = new FileStream(tache.Journal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var lecteur = new StreamReader(flux);
            var lignes = new List<string>();
            string? ligne;
            while ((ligne = lecteur.ReadLine()) != null)
            {
                // Only lines starting with '[' or with a resource prefix are kept; all others are
                // dropped before trimming.
                if (ligne.StartsWith('[') || ligne.StartsWith(StringResources.GetString6474()))
                {
                    lignes.Add(ligne);
                }
            }
            // Keeps at most the 600 most recent header lines and every other kept line.
            return LimitHeaderLines(lignes, 600);
        }
        catch (IOException)
        {
            // Only IOException is turned into an empty list; other exception types reach the
            // caller.
            return Array.Empty<string>();
        }
    }

    // Garde toutes les lignes, sauf les en-têtes au-delà des plus récents.
    public static List<string> LimitHeaderLines(IReadOnlyList<string> lignes, int maximum)
    {
        // No more lines than the maximum implies no more headers than it either, so a plain copy
        // is returned. It is still a new list.
        if (lignes.Count <= maximum)
        {
            return lignes.ToList();
        }
        var gardees = new bool[lignes.Count];
        var entetes = 0;
        // Walks from the newest line back so the headers kept are the latest ones. ++entetes is
        // only evaluated for header lines, so other lines never count. With maximum 2 and lines
        // [H1, a, H2, b, H3], H3 and H2 are kept, H1 is the third header and is dropped, giving
        // [a, H2, b, H3] in the original order.
        for (var i = lignes.Count - 1; i >= 0; i--)
        {
            if (IsLetterHeaderLine(lignes[i]) && ++entetes > maximum)
            {
                continue;
            }
            gardees[i] = true;
        }
        return lignes.Where((_, i) => gardees[i]).ToList();
    }

    /// <summary>
    /// Null for a project whose tab is closed; otherwise the first ready task in list order, or
    /// null if none is ready.
    /// </summary>
    private static Config2? FindResumableTask(Project projet)
    {
        if (!projet.OngletFerme)
        {
            return projet.Taches.FirstOrDefault(IsReadyToResume);
        }
        return null;
    }

    private static bool IsReadyToResume(Config2 tache)
    {
        // A suspended task is ready once its resume time has passed.
        return tache.Statut == JobState.AttenteReset && (tache.RepriseApres == null || tache.RepriseApres <= DateTimeOffset.Now);
    }

    /// <summary>Un jeton d'abandon, avec un rafraîchissement chaque seconde tant qu'il n'est pas annulé.</summary>
    private CancellationTokenSource RunWithCancellation()
    {
        var abandon = new CancellationTokenSource();
        // The loop receives the token and this orchestrator; cancelling the returned source is the
        // only way to signal it.
        var boucle = new DelayLoop { jeton = abandon.Token, Planner = this };
        // Started without awaiting, so the method returns at once while the loop keeps running.
        _ = boucle.RunDelayLoop();
        return abandon;
    }

    private static bool IsImprovementHeld(Config2 tache)
    {
        // Only tasks in improvement mode can be held: either their improvement is paused or the
        // module registry refuses the named module.
        return tache.EnAmelioration && (tache.Amelioration.Pause != null || !ModuleRegistry.IsModuleAllowed(StringResources.GetString3447()));
    }
}
