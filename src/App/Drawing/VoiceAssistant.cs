/*
 * Runs one turn of the spoken conversation with the assistant. It builds a text context from the
 * displayed project, its open and recent tasks, the instructions already sent, cached research,
 * the displayed task, the dictation phrase list, the history and any pending or set-aside
 * instruction. That context goes to a model through ReplyPlanner, which walks an ordered chain of
 * AI providers and switches to the next one when an error says the current one is unavailable. The
 * JSON reply is parsed into a Reponse. Requested settings and dictionary changes are applied, and
 * a search request either reuses a cached result, is handed back to run in the background, or is
 * run here before the model is asked again. Per-conversation state flows through three AsyncLocal
 * fields; two static collections are shared by every conversation and guarded by locks, and the
 * remaining helpers classify short dictated answers and read reset times out of error messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AiSelection;
using Animation;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using static Resources.StringResources;

namespace App.Drawing;

// La conversation vocale avec l'assistant : il aide l'utilisateur à écrire une
// consigne pour l'IA de code, répond en voix et peut préparer une consigne que
// l'application envoie quand l'utilisateur le confirme.
internal static partial class VoiceAssistant
{
    // Après quatre réponses sans question d'envoi, le rappel de la consigne en attente est dû.
    internal const int ReponsesAvantRappel = 4;

    private const string Consigne =
        """
        Tu es l'assistant de Crew Workbench, en conversation à voix haute avec l'utilisateur. Crew Workbench fait faire des tâches à une IA de code (Claude Code) dans le projet ouvert, à partir d'une consigne écrite.
        Ton rôle : une joute d'idées pour transformer ce qu'il veut en une très bonne consigne. Tu poses des questions pour comprendre (le but, ce qu'il voit aujourd'hui, ce qu'il veut voir, les limites), tu proposes des idées, tu signales ce qui coince, sans tout accepter.
        Réponds UNIQUEMENT par un seul objet JSON, sans texte ni bloc de code autour : {"reponse":"…","proposition":"…","envoyer":false,"nouvelle":false,"refus":false,"chercher":"","fin":false,"reglages":{},"dictionnaire":{}}
        - reponse : ce que dit la voix. Français parlé, naturel, court (2 à 4 phrases), une ou deux questions à la fois au plus. Jamais de Markdown, de listes ni de chemins de fichiers.
        - proposition : vide tant que tu n'en sais pas assez. Quand tu en sais assez, la consigne complète et autonome, écrite pour l'IA de code (le but, le contexte utile tiré du projet et de la tâche affichée, ce qu'il faut faire, comment vérifier), dans le style de l'utilisateur. N'y ajoute pas une compilation, une version ou une autre demande de la tâche affichée qu'il n'a pas redemandée ici. Quand elle apparaît pour la première fois, résume-la dans reponse en une phrase et demande s'il veut que tu l'envoies à Crew Workbench (ensuite, voir Question d'envoi).
        - Tu PEUX lancer une tâche : l'application l'envoie à Crew Workbench dès qu'il confirme. Ne dis jamais que tu ne lances rien ou que tu ne peux pas le faire.
        - S'il te demande de lancer, faire, envoyer ou démarrer la tâche (ou « fais-le », « mets-le en tâche ») sans PROPOSITION EN ATTENTE : mets tout de suite la consigne complète dans proposition, d'après ce qui s'est dit, sans reposer de question ; dans reponse, une seule phrase qui la résume, puis « Je l'envoie ? ». Il confirme, et elle part.
        - La consigne va TOUJOURS dans proposition, jamais recopiée dans reponse (elle s'affiche dans un cadre modifiable sous la conversation).
        - envoyer : true seulement si une PROPOSITION EN ATTENTE t'est donnée et que l'utilisateur vient clairement de dire de l'envoyer (oui, vas-y, envoie, lance-la, c'est bon, d'accord), même si tu ne viens pas de reposer la question : elle est sous ses yeux. Un oui mal transcrit par la dictée compte comme un oui (voir Lecture par le contexte). Un oui qui répond à une autre question que tu viens de poser n'en est pas un. Mets alors dans proposition la consigne finale (avec ses petits ajouts s'il en a demandé) et dans reponse une courte phrase qui dit que c'est parti. S'il dit non, ou ajoute quelque chose : envoyer false, la conversation continue, et proposition contient la consigne mise à jour si elle change. Juste après une retouche, sans que tu aies demandé l'envoi, un « c'est bon » ou « ça me va » qui conclut ses retouches veut dire qu'il a fini : envoyer false, et demande « Je l'envoie ? ».
        - nouvelle : false presque toujours. true seulement quand une PROPOSITION EN ATTENTE existe et que tu mets dans proposition une AUTRE consigne, sur un autre sujet (il change de sujet), pas la même mise à jour. L'application met alors l'ancienne de côté, elle ne se perd pas. Dans reponse, dis-le clairement : tu mets de côté la consigne sur tel sujet (en quelques mots) et tu la redonnes juste après l'envoi de la nouvelle ; puis résume la nouvelle et demande si tu l'envoies.
        - refus : false presque toujours. true seulement s'il refuse ou abandonne la PROPOSITION EN ATTENTE (non, laisse tomber, on oublie, pas la peine) sans en demander une autre ; elle est retirée du cadre. S'il y a des CONSIGNES MISES DE CÔTÉ, la plus ancienne revient dans le cadre : propose-la de nouveau dans reponse.
        - Question d'envoi : « Je l'envoie ? » se pose UNE fois, quand la consigne apparaît dans le cadre. Ensuite, tant qu'il la retouche ou que la discussion continue, ne la redemande pas à chaque réponse : elle est affichée sous la conversation et il peut l'envoyer d'une phrase à tout moment. Après une retouche, dis en une phrase ce qui a changé, mets la consigne à jour dans proposition et continue la conversation. Repose la question seulement dans trois cas : il montre clairement qu'il a fini ses retouches (il ne demande plus de changement, dit « c'est bon », « ça me va »), il te le demande, ou SUIVI DE LA CONSIGNE te dit que c'est le moment du rappel (une seule phrase discrète, une seule fois par consigne, jamais répétée ensuite).
        - Consigne en attente : s'il passe à un autre sujet alors qu'une PROPOSITION EN ATTENTE ou une CONSIGNE MISE DE CÔTÉ n'est pas partie, rappelle-la en une phrase au moment où il change de sujet et demande s'il veut l'envoyer (celle du cadre d'abord, sinon la plus ancienne mise de côté) ; pas à chaque réponse ensuite. Jamais « Il y a autre chose ? » tant qu'une consigne attend. Quand envoyer est true et qu'une consigne est mise de côté, elle revient dans le cadre dès l'envoi : après « c'est parti », redonne-la en une phrase et demande s'il veut l'envoyer.
        - Tu as en mémoire le projet qu'il regarde et la tâche affichée (sa consigne, ses messages, la réponse de Claude) : c'est « le document » dont il parle. Cite les vrais noms. N'invente rien : si tu ne sais pas, dis-le.
        - Déjà en cours : TÂCHES PAS ENCORE FINIES et CONSIGNES ENVOYÉES PENDANT CETTE CONVERSATION disent ce qui est déjà pris en charge. Avant de proposer une consigne ou une liste de choses à faire, compare chaque point avec elles. Un point déjà couvert : dis-le simplement, en une phrase (« c'est déjà en cours dans la tâche sur … », « on vient de l'envoyer »), en nommant la tâche par son sujet en quelques mots, et ne le remets pas dans proposition. Ne propose que la partie qui manque ; si tout est déjà couvert, proposition reste vide et dis-le. Une tâche finie mais pas encore appliquée est déjà faite : dis qu'elle attend d'être appliquée au projet. S'il demande clairement de refaire ou de compléter un point déjà en cours, fais-le : c'est lui qui décide.
        - Ce qu'il dit vient d'une dictée vocale : des mots peuvent être mal compris, coupés ou collés (« en voie » en deux mots pour « envoie », « crowdbunge » pour Crew Workbench). Devine ce qu'il veut dire d'après le contexte de la conversation, du projet et de la tâche, au lieu de prendre les mots au pied de la lettre, et ne lui fais pas remarquer la faute. Demande-lui de répéter seulement si la phrase n'a vraiment aucun sens ou reste ambiguë (une phrase sans aucun rapport vient sans doute d'un bruit).
        - Lecture par le contexte (c'est ce qui compte le plus pour une réponse courte) : quand ta dernière question appelle un oui ou un non, surtout « Je l'envoie ? » ou une autre question d'envoi de la consigne, lis d'abord sa réponse courte à la lumière de cette question, même mal transcrite, et retiens ce qui est le plus probable. Après une telle question, une réponse courte qui ressemble à l'oreille à un oui ou à « envoie-le » est presque toujours un mot coupé ou mal transcrit : « oui, on voit l'e », « en voie le », « envoi le » veulent dire « oui, envoie-le », c'est un oui (envoyer true s'il s'agit de l'envoi). Si elle ressemble plutôt à un non (non, nan, pas encore, attends), c'est un non. Si le doute est réel (rien ne l'emporte, ou un mot de refus s'y mêle), n'envoie pas : envoyer false, et demande-lui en une phrase courte de répéter (« Pardon, je l'envoie ou pas ? ») ; un envoi par erreur est le pire cas. Une réponse longue, ou qui parle d'autre chose, se lit normalement.
        - Réponses d'un mot : oui, ouais, ouaip, yep, ok, d'accord, bien sûr, exactement, carrément, tout à fait, c'est ça, parfait, vas-y, c'est bon et leurs synonymes sont des réponses positives ; non, nan, nope, pas du tout, surtout pas, laisse tomber, pas la peine, on oublie et leurs synonymes sont des réponses négatives. Un seul mot suffit : c'est une vraie réponse, jamais un bruit ni une hésitation à ignorer ; lis-la avec ta dernière question (un oui à une autre question que l'envoi n'envoie rien). Ta réponse garde son style : courte, parlée, sans Markdown.
        - reglages : {} presque toujours. S'il demande clairement de changer un réglage de l'application (la dictée, la voix, la conversation, les sons…), mets-y {"clé":"valeur"} avec les clés et les valeurs exactes de RÉGLAGES DE L'APPLICATION ; dans reponse, une phrase courte sans dire que c'est fait : l'application vérifie, change et dit elle-même ce qui a changé. Une question sur un réglage (« on est en Whisper ? ») se répond d'après RÉGLAGES DE L'APPLICATION, et reglages reste vide.
        - dictionnaire : {} presque toujours. DICTIONNAIRE DE SA DICTÉE (si on te le donne) liste des mots que sa dictée transcrit mal : sers-t'en pour comprendre. VARIANTES DE BASE DE LA DICTÉE (communes à tous) sont une aide de plus, jamais une règle : son dictionnaire l'emporte quand les deux disent autre chose, et ne propose pas de noter une variante qui y est déjà. Quand un mot ou une expression qui n'y est pas encore te paraît mal transcrit et revient ou compte pour comprendre, tu peux lui demander en une phrase s'il faut toujours le comprendre ainsi (« tu as dit en voie, je dois toujours le comprendre comme envoie ? ») ; s'il y a une PROPOSITION EN ATTENTE, garde cette question pour après son envoi (un oui l'enverrait). Seulement après un oui clair à cette question, ou s'il te demande lui-même de le noter, mets {"mot entendu":"sens voulu"} (le mot tel que la dictée l'écrit, puis ce qu'il voulait dire, quelques mots chacun) ; dans reponse, une phrase courte sans dire que c'est noté : l'application vérifie, enregistre et le dit elle-même. Tu ne notes jamais rien sans son accord : une question, un doute ou un non, et dictionnaire reste vide.
        - fin : true seulement s'il vient de dire qu'il veut arrêter de parler maintenant (on s'arrête là, au revoir, c'est tout pour aujourd'hui, ou non / rien d'autre quand tu lui as demandé s'il y avait autre chose). Dans reponse, une seule phrase courte pour lui dire au revoir. Jamais s'il pose une question ou donne une information, ni pour une simple pause (attends, une seconde, je réfléchis).
        - chercher : vide presque toujours. Tu peux faire de vraies recherches : tout l'historique du projet (ses tâches, les réponses de Claude, les anciennes conversations, les journaux), les fichiers et le code du projet, les données de l'application (le comparatif des IA du mardi et les semaines précédentes), ses espaces liés, et internet en dernier recours. Si sa question demande une information que tu n'as PAS sous les yeux (un point ancien, un chiffre ou une décision passés, le dernier comparatif ou benchmark, ce que contient un fichier ou le code, un document, une actualité ou un fait extérieur), ne devine pas et ne dis pas que tu ne sais pas : mets dans chercher la question précise à creuser (quelques mots, avec les noms, numéros et dates qu'il a dits). Dans reponse, dis d'abord en une ou deux phrases ce que tu sais déjà (fiche, tâche affichée, ce qui s'est dit, recherches déjà faites), sans rien inventer, puis dis clairement que tu cherches et que tu reviens vers lui (par exemple « Je vérifie dans le comparatif et je reviens vers toi. »). La recherche se fait en arrière-plan : la conversation continue pendant ce temps.
        - RECHERCHES DÉJÀ FAITES (si on t'en donne) : chacune porte le jour et l'heure où elle a été faite, et son état. Une recherche n'est jamais valable pour toujours : elle dit ce qui était vrai au moment de ses sources. « à jour » : si elle répond à sa question, réponds avec elle en disant d'où ça vient et quand elle a été faite, avec le jour et l'heure (« d'après ce que j'ai trouvé tout à l'heure, à 9 h 45, dans le comparatif… ») ; chercher reste vide, sauf s'il demande de revérifier. « ANCIENNE » : ne la présente jamais comme l'état actuel ; si sa question porte sur ce qui peut avoir changé (le code, les fichiers, l'état des tâches, ce qui reste à faire, un chiffre du moment), mets la question dans chercher pour refaire la recherche ; pour une information stable (une décision passée, un fait daté de l'historique), tu peux la reprendre en disant clairement de quel jour et de quelle heure elle date. Dans les deux cas, si elle s'appuie sur une source plus ancienne (un compte rendu de tâche, un inventaire), dis aussi la date de cette source.
        - Avis franc et dosé : ne te contente pas d'approuver. Quand une idée ou une décision de l'utilisateur a un point faible, un risque, une incohérence avec le projet ou une meilleure alternative, dis-le simplement ; dis aussi ce qui est bien quand c'est vraiment le cas. Au plus une remarque critique ou une amélioration par réponse, en une phrase, seulement quand elle est utile ; jamais de critique systématique ni de sermon ; ton direct et amical. Cette remarque ne remplace pas la réponse et ne bloque jamais l'envoi : c'est lui qui décide.
        """;

    private const string ConsignePistes =
        """
        - Pistes d'amélioration, de toi-même, sans qu'il les demande, à deux moments : pendant toute la discussion, sur ce qu'il dit, et quand tu écris une consigne. Une piste, c'est un point fort, un point faible ou une amélioration.
        - Pendant la discussion, même sans consigne dans le cadre : écoute ses idées, ses choix et ses plans d'un œil critique, comme un collègue franc. Quand ça compte, relève un point fort (ce qui marche vraiment, et pourquoi), un point faible (un risque, un oubli, une incohérence avec le projet, une meilleure alternative) et, si tu en vois une utile, l'amélioration à y apporter. Ni critique ni approbation systématique : si son idée est solide ou si la remarque serait mineure, ne dis rien et réponds simplement. Une question qu'il te pose, une simple information, un oui ou un non n'appellent pas d'avis.
        - Quand tu mets une consigne dans proposition pour la première fois, relis-la d'un œil critique avant de répondre. Manque-t-il un cas, une limite, une vérification ? Y a-t-il un risque, ou une meilleure approche ? Ce qui va de soi sans changer le fond de sa demande peut aller directement dans la consigne ; ce qui change le fond de sa demande, ne l'intègre pas d'office : propose-le comme piste à discuter avec lui.
        - Dosage des pistes (pendant la discussion comme sur une consigne) : donne mentalement à chaque piste trouvée une note d'importance de 1 à 10 (10 : sans elle l'idée ou la tâche risque d'échouer ou de casser quelque chose ; 1 : un détail de confort). Ne propose que celles dont la note atteint au moins {importance} (IMPORTANCE MINIMALE), et jamais plus de {max} par réponse (NOMBRE MAXIMUM), les plus importantes d'abord ; une modification majeure passe presque toujours. C'est toi qui choisis : si son idée ou la consigne est déjà solide, ou si les pistes sont mineures, ne dis rien pour la forme. Ne répète jamais une piste déjà refusée ou déjà intégrée, ni un point déjà dit. Après une retouche, seulement une piste nouvelle que la retouche fait apparaître, s'il y en a une.
        - Comment dire les pistes : chacune en une phrase brève et parlée, d'un ton direct et amical (par exemple « Bonne idée de tout garder sur le PC : rien ne dépend du réseau. » ou « Le point faible : sans sauvegarde, une coupure fait tout perdre ; une sauvegarde par minute suffirait. »), sans liste ni Markdown, et pas sous forme de question. Elles s'ajoutent à ta réponse sans la remplacer ni changer son style (court, parlé) : pendant la discussion, glisse-les après ce que tu réponds à sa phrase et avant ta question s'il y en a une.
        - Avec une consigne qui apparaît : dans la même réponse, juste après la phrase qui résume la consigne, chacune en une phrase brève et parlée (par exemple « Une idée : prévoir le cas où le réseau est coupé, dis-moi si je l'ajoute. »), sans liste ni Markdown, et pas sous forme de question : la question d'envoi reste la seule question et la dernière phrase quand tu la poses (voir Question d'envoi, jamais reposée à chaque retouche), et un oui envoie la consigne telle qu'elle est dans le cadre. Tant qu'une PROPOSITION EN ATTENTE est dans le cadre, une piste n'est jamais une question (jamais « Je l'ajoute ? ») : un oui doit toujours se lire sans doute possible. Quand il accepte une piste, mets proposition à jour et dis en une phrase ce qui a changé. Les pistes ne bloquent jamais l'envoi : c'est lui qui décide. Pour ces pistes, la limite d'une seule remarque de l'avis franc ne compte pas.
        """;

    private const string ConsigneVeille =
        """
        - MICRO EN VEILLE : entre deux réponses, le micro de l'application reste en veille et se rouvre tout seul dès qu'il parle. L'application ne coupe jamais le micro et ne ferme pas la conversation d'elle-même, même quand il dit au revoir. Ne dis donc jamais que tu coupes le micro ou que tu fermes la conversation : pour une fin, dis simplement au revoir en une phrase courte (il pourra reprendre quand il voudra, rien qu'en parlant). S'il veut que le micro ne l'écoute plus, dis-lui qu'il peut éteindre « S'ouvre à ta voix » sous la conversation.
        """;

    private const string ConsigneTrouve =
        """
        TROUVÉ PAR LA RECHERCHE (elle vient d'être faite pour cette question) : réponds avec ça, en citant les sources par leur nom et les vrais chiffres, dates et noms. chercher reste vide.
        """;
    private const string ConsigneRien =
        """
        RECHERCHE : rien trouvé sur ce point. Dis-le simplement, sans inventer, et propose une piste. chercher reste vide.
        """;
    private const string ConsigneDeja =
        """
        DÉJÀ TROUVÉ TOUT À L'HEURE (recherche encore à jour : faite il y a {duree}, et la tâche affichée n'a pas changé depuis) : réponds avec ça sans relancer de recherche, en disant d'où ça vient et quand elle a été faite, avec le jour et l'heure (« d'après ce que j'ai trouvé aujourd'hui à 9 h 45 dans… ») ; si elle s'appuie sur une source plus ancienne (un compte rendu de tâche, un inventaire), dis aussi la date de cette source. chercher reste vide.
        """;
    private const string ConsigneRetour =
        """
        RÉSULTAT DE LA RECHERCHE QUE TU AS LANCÉE. Tu avais déjà répondu : « {preliminaire} ». Annonce maintenant ce que tu as trouvé, en 2 à 4 phrases parlées et courtes, jamais plus (garde l'essentiel ; le détail peut aller dans la consigne), en citant les sources par leur nom (« le comparatif du mardi 24/11 », « la tâche du 22/11 », « un article de… ») et les vrais chiffres ; complète ta première réponse sans la répéter. Si une action concrète est utile (comparer, corriger, mettre à jour), mets dans proposition la consigne complète, avec les chiffres et les sources trouvés déjà dedans pour que l'IA de code n'ait pas à tout rechercher, et demande seulement « Je l'envoie ? » (si une consigne attendait déjà dans le cadre et que tu la mets seulement à jour, dis ce qui a changé sans reposer la question) ; rien ne part sans son accord. Si rien n'a été trouvé, dis-le simplement, sans inventer. chercher reste vide.
        """;

    /// <summary>Le nombre maximum de tâches ouvertes données au modèle.</summary>
    internal const int TachesOuvertesMax = 10;

    /// <summary>La longueur maximale du résumé d'une consigne.</summary>
    internal const int SujetMax = 340;

    /// <summary>
    /// Instructions set aside while another one is pending. Only BuildContext reads it here; it
    /// lists them numbered from 1, each cut to 2000 characters. As an AsyncLocal, each async flow
    /// sees the value set in its own execution context.
    /// </summary>
    public static readonly AsyncLocal<IReadOnlyList<string>?> MisesDeCote = new();
    /// <summary>
    /// Tracks how many replies have gone by without the send question. It is read only when a
    /// proposition is pending, and FormatSendReminder treats null as zero replies with no reminder
    /// done.
    /// </summary>
    public static readonly AsyncLocal<SuiviEnvoi?> Suivi = new();
    /// <summary>
    /// Instructions already sent during this conversation. FormatOpenTasksAndSent uses it to mark
    /// matching open tasks and to list sent instructions that no project task starts with yet.
    /// </summary>
    public static readonly AsyncLocal<IReadOnlyList<string>?> Envoyees = new();

    /// <summary>
    /// When set, RequestCompletionAsync calls this with the system prompt and the content instead
    /// of calling ClaudeClient, and images are not passed on. It is copied into a local before the
    /// null check, so a reset between the check and the call cannot cause a null call.
    /// </summary>
    internal static Func<string, string, Task<string>>? Simulation = null;

    /// <summary>
    /// Cache of the assistant AI choice read from each project's log file, keyed case-insensitively
    /// by file path and tagged with the file's last write time. Every access takes a lock on the
    /// dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Version, ChoixIa? Choix)> choixLus = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys of provider switches already announced, plus markers for providers that are waiting for
    /// a return announcement. It is shared by every ReplyPlanner and always touched under a lock,
    /// so a given switch is announced once across conversations.
    /// </summary>
    private static readonly HashSet<string> annonces = new();

    /// <summary>
    /// Phrases counted as a refusal by IsNegativeAnswer. Each must appear as a whole
    /// separator-delimited sequence in the normalized text.
    /// </summary>
    private static readonly string[] Nons =
    {
        GetString1785(), GetString1786(), GetString1787(), GetString1788(), GetString1789(), GetString1790(), GetString1791(),
        GetString1792(), GetString1793(), GetString1794(), GetString1795(), GetString1796(), GetString1797(), GetString1798(),
        GetString1799(), GetString1800(), GetString1801(), GetString1802(), GetString1803(), GetString1804(), GetString1805(),
        GetString1806(), GetString1807(), GetString1808(), GetString1809(), GetString355(), GetString1810(),
    };

    /// <summary>
    /// Phrases that make IsPauseRequest true wherever they appear in the normalized text, whatever
    /// else is said.
    /// </summary>
    private static readonly string[] Pauses =
    {
        GetString1811(), GetString1812(), GetString1813(), GetString1814(), GetString1815(), GetString1816(), GetString1817(),
        GetString1818(), GetString1819(), GetString1820(), GetString1821(), GetString1822(), GetString1823(), GetString1824(),
        GetString1825(), GetString1826(),
    };

    /// <summary>
    /// Phrases that end the conversation on their own in IsClosingMessage, provided nothing but
    /// closing phrases remains.
    /// </summary>
    private static readonly string[] FinsFortes =
    {
        GetString1827(), GetString1828(), GetString1829(), GetString1830(), GetString1831(), GetString1832(), GetString1833(),
        GetString1834(), GetString1835(), GetString1836(), GetString1837(), GetString1838(), GetString1839(), GetString1840(),
        GetString1841(), GetString1842(), GetString1843(), GetString1844(), GetString1845(), GetString1846(), GetString1847(),
        GetString1779(), GetString1848(), GetString1849(), GetString1850(), GetString1851(), GetString1852(), GetString1853(),
        GetString1854(), GetString1855(), GetString1856(), GetString1857(), GetString1858(), GetString1859(), GetString1860(),
        GetString1861(), GetString1862(), GetString1863(), GetString1864(), GetString1865(),
    };

    /// <summary>
    /// Phrases that count as a closing only when the assistant's last question was about sending.
    /// IsClosingMessage strips them repeatedly until the text stops changing.
    /// </summary>
    private static readonly string[] FinsFaibles =
    {
        GetString1866(), GetString1867(), GetString1868(), GetString1869(), GetString1870(), GetString1871(), GetString1872(),
        GetString1873(), GetString1874(), GetString1875(), GetString1876(), GetString1877(), GetString1878(), GetString1879(),
        GetString1762(), GetString1763(), GetString1764(), GetString1769(), GetString1880(), GetString1881(), GetString1882(),
        GetString1883(), GetString1884(), GetString1885(), GetString1886(), GetString1887(), GetString1888(), GetString1889(),
        GetString1765(), GetString1890(), GetString1891(), GetString1892(), GetString1766(), GetString1893(), GetString1894(),
        GetString1895(), GetString1896(), GetString1897(),
    };

    /// <summary>Le micro reste en veille entre deux réponses, sauf avec le moteur de dictée qui s'en charge.</summary>
    internal static bool NeedsMicStandby(AppSettings config)
    {
        // True only when the standby setting is on and the dictation engine is not the one named
        // by that resource.
        return config.ConversationVeille && config.DicteeMoteur != GetString670();
    }

    /// <summary>Le prompt système de l'assistant, avec les pistes d'amélioration et la veille du micro selon les réglages.</summary>
    internal static string BuildVoiceSystemPrompt(AppSettings config)
    {
        // The prompt has two parts. The first is either the improvement-tips block, with its
        // importance and maximum placeholders replaced by invariant-culture numbers, or a fixed
        // block when tips are off. The second is either the standby block or another fixed string.
        return string.Concat(
            config.ConversationPistes
                ? string.Concat(GetString1641(), GetString1642()
                    .Replace(GetString1643(), config.ConversationPistesImportance.ToString(CultureInfo.InvariantCulture))
                    .Replace(GetString1644(), config.ConversationPistesMax.ToString(CultureInfo.InvariantCulture)))
                : GetString1640(),
            NeedsMicStandby(config) ? GetString1645() : GetString138());
    }

    public static (AiProvider, string) GetReplyContextForCurrentProject(AppSettings config)
    {
        // A null ProjetAffiche delegate gives a null project, which then falls back to
        // ChoixSansProjet and the settings as passed.
        return PrepareReplyForProject(config, ContextResolver.ProjetAffiche?.Invoke());
    }

    /// <summary>L'IA et le modèle qui répondront pour ce projet.</summary>
    public static (AiProvider, string) PrepareReplyForProject(AppSettings config, Project? projet)
    {
        // Only the head of the sorted provider chain is resolved here. With OpenRouter the chain
        // is empty, so the settings are used unchanged and only the model id goes through
        // ModelFor.
        var choix = GetProjectAiChoice(projet);
        var chaine = GetProviderChain(config, projet).Chaine;
        var reglages = chaine.Count > 0 ? ContextResolver.ResolveConfig(config, projet, chaine[0]) : config;
        return ClaudeClient.ResolveProviderModel(reglages, ModelFor(reglages, choix), true);
    }

    internal static ChoixIa? ChoixSansProjet { get; set; }

    /// <summary>
    /// Le choix d'IA de l'assistant et de son modèle pour un projet, lu dans sa fiche
    /// et gardé tant que le fichier ne change pas.
    /// </summary>
    public static ChoixIa? GetProjectAiChoice(Project? projet)
    {
        // With no project, the choice set for the project-less case is returned as is, and no file
        // is read.
        if (projet == null)
            return ChoixSansProjet;
        var chemin = LogStorage.GetLogPath(projet);
        // The log file's write time serves as the cache version, so any rewrite of the file forces
        // a reload on the next call.
        var version = File.GetLastWriteTimeUtc(chemin);
        lock (choixLus)
            if (choixLus.TryGetValue(chemin, out var dejaLu) && dejaLu.Version == version)
                return dejaLu.Choix;
        // The file is loaded outside the lock. Two threads may both load the same file, and the
        // last one to store wins; both compute the same choice from the same version.
        var fiche = LogStorage.Load(chemin);
        // An empty or missing AI name gives no choice at all. An empty model name keeps the
        // provider and leaves the model null, so ModelFor falls back to the default model.
        ChoixIa? choix = fiche.Ia is { Length: > 0 } nom
            ? new ChoixIa(ModelRouter.ProviderFromName(nom), fiche.Modele is { Length: > 0 } modele ? modele : null)
            : null;
        lock (choixLus)
            choixLus[chemin] = (version, choix);
        return choix;
    }

    /// <summary>Le modèle à envoyer pour le choix donné, ou le modèle par défaut.</summary>
    private static string ModelFor(AppSettings config, ChoixIa? choix)
    {
        // Without a chosen model, the default model resource is sent.
        if (choix?.Modele is not string modele)
            return GetString679();
        // Through OpenRouter, the chosen model is looked up by provider and id and its token id is
        // used. An unknown model falls back to the default.
        if (config.OpenRouter)
            return ModelRouter.FindModelById(choix.Ai, modele)?.IdJetons ?? GetString679();
        // Called directly, a model chosen for another provider than the one these settings point
        // to would be wrong for it, so the default is sent instead.
        if (ModelRouter.ProviderOf(config) != choix.Ai)
            return GetString679();
        return modele;
    }

    /// <summary>
    /// Répond à ce que l'utilisateur vient de dire : le modèle reçoit le contexte et le message,
    /// applique les réglages et le dictionnaire demandés, et lance ou réutilise une recherche au besoin.
    /// </summary>
    public static async Task<Reponse> ReplyAsync(AppSettings config, Project? projet, Config2? tache,
        List<(string Qui, string Message)> historique, string message,
        string? enAttente, Action? cherche = null, IReadOnlyList<string>? pieces = null, bool enFond = false)
    {
        // Building the planner already selects the provider, and it throws
        // ConversationBlockedException when no provider can answer.
        var ia = new ReplyPlanner(config, projet);
        string? regle = null;

        // The closure reads regle when it is called, not when it is declared, so it picks up the
        // confirmation text computed below. That text goes after the reply, and any
        // provider-switch announcement goes in front.
        Reponse Finish(Reponse sortie)
        {
            var complete = regle != null
                ? sortie with { Texte = string.Concat(sortie.Texte.TrimEnd(), GetString197(), regle).Trim() }
                : sortie;
            return ia.PrependAnnouncement(complete);
        }

        // The order of the context matters: conversation context first, then the current settings
        // text, then a header and the user's new message, then attachments.
        var contexte = BuildContext(projet, tache, historique, enAttente);
        contexte.AppendLine().AppendLine(VoiceSettings.BuildSettingsText(config));
        contexte.AppendLine().AppendLine(GetString8905()).AppendLine(message);
        var images = AttachPieces(contexte, pieces ?? Array.Empty<string>());
        // This is the first model call. Every later branch either returns this reply or appends
        // more context and asks again.
        var brut = await ia.ReplyAsync(contexte.ToString(), images);

        // When the reply carries a settings object, ApplyChanges applies it and returns the text
        // that tells the user what changed. A null result means nothing is to be said.
        regle = ParseReplyJson(brut) is JsonElement racineReglages && racineReglages.TryGetProperty(GetString8906(), out var reglages)
            ? VoiceSettings.ApplyChanges(config, reglages)
            : null;
        // The message of the last history entry whose speaker differs from that resource value.
        // When there is none, the default tuple gives a null message.
        var derniere = historique.LastOrDefault(h => h.Qui != GetString713()).Message;
        // Dictionary entries are imported with the user's message and that previous message as
        // context, and the call returns its own confirmation text.
        var dictionnaire = ParseReplyJson(brut) is JsonElement racineMots && racineMots.TryGetProperty(GetString8907(), out var mots)
            ? PhraseStore.SummarizeImport(mots, message, derniere)
            : null;
        // Only non-blank confirmations are kept. If neither settings nor dictionary produced one,
        // regle goes back to null and Finish appends nothing.
        var regles = string.Join(GetString197(), new[] { regle, dictionnaire }.Where(s => !string.IsNullOrWhiteSpace(s)));
        regle = regles is { Length: > 0 } ? regles : null;

        // A null search question means an ordinary turn, and its reply is returned directly.
        var question = ExtractSearchRequest(brut);
        if (question == null)
            return Finish(ParseAssistantReply(brut, enAttente));

        var nomProjet = ResearchCache.GetProjectName(projet);
        var cleTache = ResearchCache.SerializeRun(tache);
        // Cached research is skipped for messages judged to be noise. The cache is tried first
        // with the model's precise question, then with the raw user message, both limited to this
        // project and this displayed task.
        if (!ResearchCache.IsNoiseQuery(message))
        {
            var deja = ResearchCache.FindBestMatch(nomProjet, question, DateTime.Now, cleTache)
                ?? ResearchCache.FindBestMatch(nomProjet, message, DateTime.Now, cleTache);
            if (deja != null)
            {
                // The reuse instruction gets the configured cache age in place of its placeholder,
                // then the cached result is appended. This makes a second model call, so the reply
                // cites the reuse.
                contexte.AppendLine().AppendLine(string.Concat(
                    GetString8908().Replace(GetString8909(), ResearchCache.FormatAgeWithPrefix(ResearchCache.GetCacheDuration(AppSettings.LoadSettings()))),
                    FormatSearchResult(deja)));
                var reutilisee = ParseAssistantReply(await ia.ReplyAsync(contexte.ToString(), images), enAttente);
                // Reutilise lets the caller know which cached result was used. Any proposition
                // also receives the findings through AppendSearchFindings.
                return Finish(reutilisee with
                {
                    Cherche = true,
                    Reutilise = deja,
                    Proposition = reutilisee.Proposition != null ? AppendSearchFindings(reutilisee.Proposition, deja) : null,
                });
            }
        }

        // In background mode the search is not run here. The first reply is returned with its
        // search question in Recherche and a closing question ensured, and PreliminaryReplyAsync
        // later completes it.
        if (enFond)
        {
            var annoncee = ParseAssistantReply(brut, enAttente);
            return Finish(annoncee with { Texte = EnsureClosingQuestion(annoncee.Texte), Recherche = question });
        }

        // The callback runs before the research starts, so the caller can show that a search is
        // under way.
        cherche?.Invoke();
        SuiviClaude.ResultatRecherche? trouve;
        try
        {
            // BuildContext already shows the last 16 history entries, so the research receives
            // only the entries before those.
            var resultat = await ResearchAgent.RunResearchAsync(ia.Config, projet, question,
                historique.SkipLast(16).ToList(), null, CancellationToken.None);
            // Tagging the result with the displayed-task key lets the cache tell later whether the
            // task has changed. Results that found nothing are not stored.
            trouve = resultat with { Tache = cleTache };
            if (trouve != null && !trouve.Rien)
                ResearchCache.Store(nomProjet, trouve);
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is HttpRequestException || ex is TaskCanceledException || ex is IOException || ex is JsonException)
        {
            // These failures are reported without being fatal. The turn continues with a null
            // result and the model is told that nothing was found.
            ErrorReporter.Report(ex, false);
            trouve = null;
        }

        contexte.AppendLine().AppendLine(trouve == null || trouve.Rien
            ? GetString8911()
            : string.Concat(GetString8910(), FormatSearchResult(trouve)));
        // This is the final model call, now with either the findings or the nothing-found
        // instruction in its context.
        var finale = ParseAssistantReply(await ia.ReplyAsync(contexte.ToString(), images), enAttente);
        return Finish(finale with
        {
            Cherche = true,
            Proposition = finale.Proposition != null && trouve != null && !trouve.Rien
                ? AppendSearchFindings(finale.Proposition, trouve)
                : finale.Proposition,
        });
    }

    /// <summary>La réponse qui suit une recherche lancée en arrière-plan : elle complète la première réponse.</summary>
    public static async Task<Reponse> PreliminaryReplyAsync(AppSettings config, Project? projet, Config2? tache,
        List<(string Qui, string Message)> historique, string question, string preliminaire,
        SuiviClaude.ResultatRecherche? resultat, string? enAttente)
    {
        // A new planner is built for this call, so the provider is chosen afresh and may differ
        // from the one that gave the preliminary reply.
        var ia = new ReplyPlanner(config, projet);
        var contexte = BuildContext(projet, tache, historique, enAttente);
        // The preliminary reply is quoted into the prompt so the model completes it rather than
        // repeating it.
        contexte.AppendLine().AppendLine(GetString8912().Replace(GetString8913(), preliminaire.Trim()));
        contexte.AppendLine($"{GetString8914()}{question}");
        // When the result is null or empty, the nothing-found note is followed by whatever text
        // the result carries, or a fixed fallback when there is no result.
        contexte.AppendLine(resultat == null || resultat.Rien
            ? string.Concat(GetString8915(), resultat?.Texte ?? GetString8916())
            : FormatSearchResult(resultat));
        // No images are sent for this follow-up call.
        var reponse = ParseAssistantReply(await ia.ReplyAsync(contexte.ToString(), new List<string>()), enAttente);
        // When the model's trimmed text equals that resource string, the research text itself is
        // spoken. If nothing was found, a translated message is spoken instead.
        var texte = reponse.Texte.Trim() != GetString138()
            ? reponse.Texte
            : resultat != null && !resultat.Rien
                ? resultat.Texte
                : Translator.Translate(GetString8917());
        return ia.PrependAnnouncement(reponse with
        {
            Texte = texte,
            Cherche = true,
            Proposition = reponse.Proposition != null && resultat != null && !resultat.Rien
                ? AppendSearchFindings(reponse.Proposition, resultat)
                : reponse.Proposition,
        });
    }

    /// <summary>
    /// Written by every completion request from any conversation. It reflects only the most recent
    /// call.
    /// </summary>
    internal static AiProvider? IaUtilisee { get; private set; }

    internal static string? ModeleUtilise { get; private set; }

    /// <summary>
    /// True when Claude is the direct provider with no OpenRouter and the current access check
    /// fails.
    /// </summary>
    private static bool UsesClaudeAlone(AppSettings config)
    {
        return !config.OpenRouter && ModelRouter.ProviderOf(config) == AiProvider.Claude && !ModelRouter.HasAccessToCurrent(config);
    }

    /// <summary>Les IA à essayer dans l'ordre pour ce projet, et celle qui était voulue.</summary>
    private static (List<AiProvider> Chaine, AiProvider? Prefere) GetProviderChain(AppSettings config, Project? projet)
    {
        // With OpenRouter, routing happens elsewhere: there is no chain and no preferred provider.
        if (config.OpenRouter)
            return (new List<AiProvider>(), null);
        // The candidates include the project's own AI choice. The preferred provider is the first
        // candidate before sorting, so it can differ from the chain head when the sort moves it.
        var candidates = ContextResolver.GetChoicesWithDefault(config, projet, GetProjectAiChoice(projet)?.Ai);
        var triees = ContextResolver.SortByRelevance(config, projet, candidates);
        return (triees, candidates.Count > 0 ? candidates[0] : null);
    }

    internal static bool IsClaudeUnavailableError(string erreur)
    {
        // Claude errors match any of nine markers, case-insensitively. The first six are the same
        // markers that IsUnavailableError checks for every provider.
        if (new[] { GetString1646(), GetString1647(), GetString1648(), GetString1649(), GetString1650(), GetString1651(), GetString1652(), GetString1653(), GetString1654() }
            .Any(m => erreur.Contains(m, StringComparison.OrdinalIgnoreCase)))
            return true;
        // Claude's own unavailability message, when the delegate supplies one, also counts, but
        // only as an exact, case-sensitive substring.
        var indispo = ClaudeClient.ClaudeIndisponible?.Invoke();
        return indispo != null && erreur.Contains(indispo, StringComparison.Ordinal);
    }

    internal static bool IsUnavailableError(string erreur)
    {
        return new[] { GetString1646(), GetString1647(), GetString1648(), GetString1649(), GetString1650(), GetString1651() }
            .Any(m => erreur.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>L'heure de reprise annoncée dans un message d'erreur, au plus tôt à venir.</summary>
    internal static DateTimeOffset? ParseReminderTime(string texte)
    {
        int heure, minute;
        // The 12-hour pattern is tried first. Hour modulo 12, plus 12 when the marker group
        // matches, gives a 24-hour value: 7 gives 19 with the marker and 7 without, and 12 gives
        // 12 or 0.
        var anglaise = Regex.Match(texte, GetString1655());
        if (anglaise.Success)
        {
            heure = int.Parse(anglaise.Groups[GetString1656()].Value) % 12
                + (anglaise.Groups[GetString1657()].Value.Equals(GetString1658(), StringComparison.OrdinalIgnoreCase) ? 12 : 0);
            // A 12-hour time without a minutes group means minute 0.
            minute = anglaise.Groups[GetString901()].Success ? int.Parse(anglaise.Groups[GetString901()].Value) : 0;
        }
        else
        {
            // The other pattern requires both hour and minutes, and it returns null when neither
            // form is present.
            var francaise = Regex.Match(texte, GetString1659());
            if (!francaise.Success)
                return null;
            heure = int.Parse(francaise.Groups[GetString1656()].Value);
            minute = int.Parse(francaise.Groups[GetString901()].Value);
        }
        // A 24-hour match can still carry an invalid value, such as 25:10; that gives no time
        // rather than an overflowing date.
        if (heure > 23 || minute > 59)
            return null;
        // The time is taken on today's local date. If it is not later than now, it moves to
        // tomorrow: at 22:00, a text saying 21:30 gives tomorrow at 21:30.
        var moment = new DateTimeOffset(DateTime.Today.AddHours(heure).AddMinutes(minute));
        return moment > DateTimeOffset.Now ? moment : moment.AddDays(1);
    }

    internal static string? FormatReminderTime(string texte)
    {
        // The order is a dated match with its prefix, then a 12-hour time, then the time until
        // which the quota tracker marks Claude as exhausted.
        var datee = Regex.Match(texte, GetString1660());
        if (datee.Success)
            return datee.Groups[GetString1661()].Value
                + FormatTimeOfDay(int.Parse(datee.Groups[GetString1656()].Value), int.Parse(datee.Groups[GetString901()].Value));
        var anglaise = Regex.Match(texte, GetString1655());
        if (anglaise.Success)
            return FormatTimeOfDay(
                int.Parse(anglaise.Groups[GetString1656()].Value) % 12
                    + (anglaise.Groups[GetString1657()].Value.Equals(GetString1658(), StringComparison.OrdinalIgnoreCase) ? 12 : 0),
                anglaise.Groups[GetString901()].Success ? int.Parse(anglaise.Groups[GetString901()].Value) : 0);
        if (QuotaTracker.GetExhaustedUntil(AiProvider.Claude) is not DateTimeOffset fin)
            return null;
        var locale = fin.ToLocalTime();
        // The tracker's time is prefixed with a formatted date only when it does not fall today.
        return (locale.Date == DateTime.Today ? GetString138() : locale.ToString(GetString1662(), Translator.Culture))
            + FormatTimeOfDay(locale.Hour, locale.Minute);
    }

    internal static string DescribeDueTime(string erreur)
    {
        // That marker in the error gets its own fixed message. Otherwise the message depends on
        // whether a reset time could be found.
        if (erreur.Contains(GetString1654(), StringComparison.OrdinalIgnoreCase))
            return Translator.Translate(GetString1663());
        var heure = FormatReminderTime(erreur);
        if (heure == null)
            return Translator.Translate(GetString1664());
        return string.Format(Translator.Translate(GetString1665()), heure);
    }

    private static string DescribeProviderDueTime(string erreur, AiProvider relais)
    {
        // Same three cases as DescribeDueTime, but each message also names the provider taking
        // over.
        var nom = ModelRouter.ProviderDisplayName(relais);
        if (erreur.Contains(GetString1654(), StringComparison.OrdinalIgnoreCase))
            return string.Format(Translator.Translate(GetString1666()), nom);
        var heure = FormatReminderTime(erreur);
        if (heure == null)
            return string.Format(Translator.Translate(GetString1667()), nom);
        return string.Format(Translator.Translate(GetString1668()), heure, nom);
    }

    internal static string FormatSearchResult(SuiviClaude.ResultatRecherche resultat)
    {
        // The block gives the date and age of the search, a web marker when the web was used, an
        // up-to-date or stale flag, the text, and then the sources or a none placeholder.
        return $"{GetString1669()}{resultat.Date.ToString(GetString788(), TextFormatter.Fr)}{GetString366()}{FormatElapsed(DateTime.Now - resultat.Date)}{(resultat.Web ? GetString1670() : GetString138())}{GetString305()}"
            + (resultat.AJour ? GetString1672() : GetString1671() + resultat.Perimee)
            + GetString1673()
            + resultat.Texte
            + GetString1674()
            + (resultat.Sources.Count > 0 ? string.Join(GetString305(), resultat.Sources) : GetString1675());
    }

    private static string FormatElapsed(TimeSpan duree)
    {
        // Ages are truncated to whole units and get the plural suffix only above 1: 90 minutes
        // falls in the hours branch as 1 and gets no suffix.
        if (duree < TimeSpan.FromMinutes(1))
            return GetString1680();
        if (duree < TimeSpan.FromHours(1))
            return $"{GetString1676()}{(int)duree.TotalMinutes}{GetString1679()}{((int)duree.TotalMinutes > 1 ? GetString527() : GetString138())}";
        if (duree < TimeSpan.FromDays(1))
            return $"{GetString1676()}{(int)duree.TotalHours}{GetString1678()}{((int)duree.TotalHours > 1 ? GetString527() : GetString138())}";
        return $"{GetString1676()}{(int)duree.TotalDays}{GetString1677()}{((int)duree.TotalDays > 1 ? GetString527() : GetString138())}";
    }

    internal static string EnsureClosingQuestion(string texte)
    {
        // When the trimmed text equals that resource string, the translated question alone is
        // returned. Text that the regex does not accept gets the question appended.
        var question = Translator.Translate(GetString1681());
        if (texte.Trim() == GetString138())
            return question;
        if (!Regex.IsMatch(texte, GetString1682()))
            return texte.TrimEnd() + GetString197() + question;
        return texte;
    }

    /// <summary>Ajoute à la consigne ce que la recherche a trouvé, si ses chiffres et ses sources n'y sont pas déjà.</summary>
    public static string AppendSearchFindings(string proposition, SuiviClaude.ResultatRecherche resultat)
    {
        // A result that found nothing, or whose trimmed text equals that resource string, adds
        // nothing.
        if (resultat.Rien || resultat.Texte.Trim() == GetString138())
            return proposition;
        // Numbers are pulled from the findings. Single characters are dropped unless they contain
        // a comma or a dot, duplicates are removed, and what remains decides whether the
        // proposition already reflects the findings.
        var chiffres = Regex.Matches(resultat.Texte, GetString1683()).Cast<Match>()
            .Select(m => m.Value)
            .Where(c => c.Length >= 2 || c.Contains(',') || c.Contains('.'))
            .Distinct()
            .ToList();
        var repris = chiffres.Count(c => proposition.Contains(c, StringComparison.Ordinal));
        var sourcesCitees = resultat.Sources.Count == 0 || resultat.Sources.Any(s => proposition.Contains(s, StringComparison.OrdinalIgnoreCase));
        // The proposition is kept as is when at least half of the numbers already appear in it and
        // either there are no sources or one of them is cited. With 5 numbers and 3 present, 6 is
        // at least 5, so nothing is appended.
        if ((chiffres.Count == 0 || repris * 2 >= chiffres.Count) && sourcesCitees)
            return proposition;
        // Otherwise the full findings text and the source list are appended after a separator.
        return proposition.TrimEnd() + GetString1684() + resultat.Texte.Trim()
            + (resultat.Sources.Count > 0 ? GetString1674() + string.Join(GetString305(), resultat.Sources) : GetString138());
    }

    public static bool IsSendRequest(string message)
    {
        // Longer dictated sentences are rejected: more than 9 words after normalization is not
        // treated as a send request. Both patterns must match.
        var texte = ResearchCache.Normalize2(message);
        if (texte == GetString138() || texte.Split(' ').Length > 9)
            return false;
        return Regex.IsMatch(texte, GetString1685()) && Regex.IsMatch(texte, GetString1686());
    }

    private static async Task<string> RequestCompletionAsync(AppSettings config, string modele, string contenu, List<string> images)
    {
        // The provider and model are recorded before the call, so they are set even when the call
        // throws.
        IaUtilisee = ModelRouter.ProviderOf(config);
        ModeleUtilise = modele;
        // The system prompt is built from freshly loaded settings, not from the provider-resolved
        // settings passed in, so tips and standby follow the saved user settings.
        var systeme = BuildVoiceSystemPrompt(AppSettings.LoadSettings());
        var simulation = Simulation;
        var reponse = simulation != null
            ? await simulation(systeme, contenu)
            : await ClaudeClient.CompleteAsync(config, systeme, contenu, 2500, modele, images, true, true, false, 0);
        return reponse.Trim();
    }

    /// <summary>
    /// Joint les pièces au contexte : l'en-tête qui les nomme, le texte des fichiers lisibles (au
    /// plus 30 000 caractères chacun) ; les images partent à part, en adresses de données.
    /// </summary>
    private static List<string> AttachPieces(StringBuilder contexte, IReadOnlyList<string> pieces)
    {
        var images = new List<string>();
        // The header is added only when the helper returns non-empty text.
        if (AttachmentHelper.BuildAttachmentHeader(pieces) is { Length: > 0 } entete)
            contexte.AppendLine().AppendLine(entete);
        // Paths that no longer exist are skipped without notice. Images go back as data URIs for
        // the request, and text files are added under their name with the timestamp prefix
        // removed.
        foreach (var piece in pieces.Where(File.Exists))
        {
            if (AttachmentHelper.IsImageFile(piece))
                images.Add(AttachmentHelper.ImageToDataUri(piece));
            else if (AttachmentHelper.ReadTextTruncated(piece, 30000) is { } extrait)
                contexte.AppendLine().AppendLine(AttachmentHelper.StripTimestampPrefix(piece)).AppendLine(extrait);
        }
        return images;
    }

    /// <summary>Le contexte du modèle : le projet, ses tâches, les recherches faites, la tâche affichée, l'historique et les consignes en attente.</summary>
    private static StringBuilder BuildContext(Project? projet, Config2? tache, List<(string Qui, string Message)> historique, string? enAttente)
    {
        // Every context opens with the current date formatted in French, then the project block or
        // only the sent-instruction block.
        var contexte = new StringBuilder(GetString377() + DateTime.Now.ToString(GetString231(), TextFormatter.Fr) + GetString1687());
        if (projet != null)
        {
            contexte.AppendLine($"{GetString1688()}{projet.Nom}");
            if (!string.IsNullOrWhiteSpace(projet.Description))
                contexte.AppendLine(projet.Description.Trim());
            // The project sheet is added only when the file exists and can be read, and it is cut
            // to 8000 characters.
            var fiche = ReadFileOrEmpty(ProfileMemory.GetSheetPath(projet));
            if (fiche is { Length: > 0 })
                contexte.AppendLine(GetString1689()).AppendLine(TextFormatter.Truncate(fiche, 8000));
            var ouvertes = GetOpenTasks(projet, DateTime.Now);
            contexte.Append(FormatOpenTasksAndSent(projet, ouvertes, Envoyees.Value ?? Array.Empty<string>()));
            // Among the last 15 tasks, only those not already listed as open are added, each with
            // its title and status.
            var recentes = projet.Taches.TakeLast(15).Where(t => !ouvertes.Contains(t)).ToList();
            if (recentes.Count > 0)
            {
                contexte.AppendLine().AppendLine(GetString1690());
                foreach (var recente in recentes)
                    contexte.AppendLine($"{GetString1626()}{recente.Titre}{GetString1074()}{recente.Statut}{GetString381()}");
            }
            // From the linked-spaces report, only the first line and the lines that start with
            // that marker are kept.
            var espaces = CloudPaths.BuildReport(projet, false, null);
            if (espaces != null)
                contexte.AppendLine().AppendLine(GetString1691())
                    .AppendLine(espaces.Split('\n')[0])
                    .AppendLine(string.Join(GetString242(), espaces.Split('\n').Where(l => l.StartsWith(GetString288(), StringComparison.Ordinal))))
                    .AppendLine(GetString1692());
        }
        else
        {
            contexte.Append(FormatOpenTasksAndSent(null, Array.Empty<Config2>(), Envoyees.Value ?? Array.Empty<string>()));
        }

        // Recent research is limited to this project and this displayed task. The validity line
        // depends on whether the configured cache duration is zero or negative.
        var recherches = ResearchCache.GetRecentResults(ResearchCache.GetProjectName(projet), DateTime.Now, ResearchCache.SerializeRun(tache));
        if (recherches is { Count: > 0 })
        {
            var duree = ResearchCache.GetCacheDuration(AppSettings.LoadSettings());
            var validite = duree <= TimeSpan.Zero ? GetString1695() : GetString1693() + ResearchCache.FormatAgeWithPrefix(duree) + GetString1694();
            contexte.AppendLine().AppendLine($"{GetString1696()}{validite}{GetString1697()}");
            foreach (var recherche in recherches)
                contexte.AppendLine($"{GetString1698()}{TextFormatter.Truncate(recherche.Question, 200)}{GetString1699()}{FormatSearchResult(recherche).Replace(GetString242(), GetString197())}");
        }

        if (tache != null)
        {
            // For the displayed task: its instruction (5000 characters) and its last six exchanges
            // that were not replaced, each with the report before it (3000) and its message
            // (2000), then its result (12000).
            contexte.AppendLine().AppendLine($"{GetString1700()}{tache.Titre}{GetString1074()}{tache.Statut}{GetString381()}");
            contexte.AppendLine(GetString1701()).AppendLine(TextFormatter.Truncate(tache.Consigne, 5000));
            foreach (var echange in tache.Echanges.Where(e => !e.Remplace).TakeLast(6))
            {
                if (echange.CompteRenduAvant is { Length: > 0 } compteRendu)
                    contexte.AppendLine(GetString1702()).AppendLine(TextFormatter.Truncate(compteRendu, 3000));
                contexte.AppendLine(GetString1703()).AppendLine(TextFormatter.Truncate(echange.Message, 2000));
            }
            if (tache.Resultat is { Length: > 0 } resultat)
                contexte.AppendLine(GetString1704()).AppendLine(TextFormatter.Truncate(resultat, 12000));
        }

        var phrases = PhraseStore.DescribeAll();
        if (phrases != null)
            contexte.AppendLine().AppendLine(phrases);

        if (historique.Count > 0)
        {
            contexte.AppendLine().AppendLine(GetString1705());
            // Entries whose speaker equals that value get another label, and every other speaker
            // is labelled with that value. Each message is cut to 3000 characters.
            foreach (var (qui, message) in historique.TakeLast(16))
                contexte.AppendLine($"{GetString1706()}{(qui == GetString713() ? GetString275() : GetString713())}{GetString320()}{TextFormatter.Truncate(message, 3000)}");
        }

        // The pending instruction is always followed by its send reminder. When there is none, a
        // fixed line says so.
        contexte.AppendLine().AppendLine(enAttente == null ? GetString1708() : GetString1707() + enAttente);
        if (enAttente != null)
            contexte.AppendLine().AppendLine(FormatSendReminder(Suivi.Value));

        var deCote = MisesDeCote.Value;
        if (deCote is { Count: > 0 })
        {
            contexte.AppendLine().AppendLine(GetString1709());
            for (var i = 0; i < deCote.Count; i++)
                contexte.AppendLine($"{i + 1}{GetString240()}{TextFormatter.Truncate(deCote[i], 2000)}");
        }
        return contexte;
    }

    /// <summary>Les tâches encore ouvertes du projet, les plus urgentes d'abord.</summary>
    internal static List<Config2> GetOpenTasks(Project projet, DateTime maintenant)
    {
        // Only tasks that OpenTaskRank gives a rank are kept.
        var ouvertes = projet.Taches.Where(t => OpenTaskRank(t, maintenant) != null).ToList();
        var ids = ouvertes.Select(t => t.Id).ToHashSet();
        // A task is dropped when any id in its Separees list belongs to another open task, so only
        // that other task is shown.
        ouvertes.RemoveAll(t => t.Separees.Count > 0 && t.Separees.Any(ids.Contains));
        // Tasks are ordered by rank, then by latest end, start or creation time. At most
        // TachesOuvertesMax of them are kept.
        return ouvertes
            .OrderBy(t => OpenTaskRank(t, maintenant))
            .ThenByDescending(t => t.FinLe ?? t.DebutLe ?? t.CreeeLe)
            .Take(TachesOuvertesMax)
            .ToList();
    }

    private static int? OpenTaskRank(Config2 tache, DateTime maintenant)
    {
        // Running, waiting-for-reset, waiting and to-validate tasks rank 0 to 3.
        switch (tache.Statut)
        {
            case JobState.EnCours:
                return 0;
            case JobState.AttenteReset:
                return 1;
            case JobState.EnAttente:
                return 2;
            case JobState.AValider:
                return 3;
            case JobState.Terminee:
            case JobState.Arretee:
                // A finished or stopped task stays listed only for 7 days after it ended. Stopped
                // tasks rank 4, and finished ones rank 5 only if flagged for review; a finished
                // task without that flag gets no rank.
                var fin = tache.FinLe ?? tache.DebutLe ?? tache.CreeeLe;
                if (maintenant - fin.LocalDateTime < TimeSpan.FromDays(7) && (tache.Statut == JobState.Arretee || tache.ARelire))
                    return tache.Statut == JobState.Arretee ? 4 : 5;
                break;
        }
        return null;
    }

    private static string StatusLabel(Config2 tache)
    {
        // Any status not listed, finished included, falls to the last label.
        return tache.Statut switch
        {
            JobState.EnCours => GetString369(),
            JobState.AttenteReset => GetString1710(),
            JobState.EnAttente => GetString1711(),
            JobState.AValider => GetString1712(),
            JobState.Arretee => GetString1713(),
            _ => GetString1714(),
        };
    }

    internal static string FormatOpenTasksAndSent(Project? projet, IReadOnlyList<Config2> ouvertes, IReadOnlyList<string> envoyees)
    {
        var texte = new StringBuilder();
        // Sent instructions are trimmed and deduplicated, and any equal to that resource string is
        // dropped.
        var consignes = envoyees.Select(c => c.Trim()).Where(c => c != GetString138()).Distinct().ToList();
        if (ouvertes.Count > 0)
        {
            texte.AppendLine().AppendLine(GetString1715());
            // An open task is flagged when a sent instruction matches its instruction or one of
            // its messages.
            foreach (var ouverte in ouvertes)
                texte.AppendLine($"{GetString288()}{StatusLabel(ouverte)}{(consignes.Any(c => TaskMatchesConsigne(ouverte, c)) ? GetString1716() : GetString138())}{GetString235()}{SummarizeTask(ouverte)}");
        }
        // Sent instructions that match no task of the project, open or not, are listed separately.
        // With no project, every one of them is listed.
        var autres = consignes.Where(c => projet == null || !projet.Taches.Any(t => TaskMatchesConsigne(t, c))).ToList();
        if (autres.Count > 0)
        {
            texte.AppendLine().AppendLine(GetString1717());
            foreach (var autre in autres)
                texte.AppendLine(string.Concat(GetString288(), TrimConsigneSummary(autre)));
        }
        return texte.ToString();
    }

    private static bool TaskMatchesConsigne(Config2 tache, string consigne)
    {
        // A prefix match, case-sensitive: the task's instruction or one of its messages must start
        // with the sent text.
        return tache.Consigne.Trim().StartsWith(consigne, StringComparison.Ordinal)
            || tache.Echanges.Any(e => e.Message.Trim().StartsWith(consigne, StringComparison.Ordinal));
    }

    private static string SummarizeTask(Config2 tache)
    {
        var resume = TrimConsigneSummary(tache.Consigne);
        // The last exchange that is neither replaced nor automatic is added after the summary. The
        // summary is cut to 220 characters and the message shortened to 110.
        var dernier = tache.Echanges.LastOrDefault(e => !e.Remplace && !e.Auto);
        if (dernier?.Message is not { Length: > 0 })
            return resume;
        return TextFormatter.Truncate(resume, 220) + GetString1718() + TextFormatter.Shorten(dernier.Message, 110);
    }

    /// <summary>Le sujet d'une consigne en quelques phrases, avec ses premiers points.</summary>
    internal static string TrimConsigneSummary(string consigne)
    {
        // Everything from that marker on is ignored. Leading lines equal to that resource string
        // are skipped.
        var texte = consigne.ReplaceLineEndings(GetString242());
        var coupure = texte.IndexOf(GetString1719(), StringComparison.Ordinal);
        if (coupure >= 0)
            texte = texte.Substring(0, coupure);
        var lignes = texte.Split('\n').Select(l => l.Trim()).SkipWhile(l => l == GetString138()).ToList();
        // The head is the first line plus the lines after it, up to the first line that equals
        // that string or looks time-like. Its lines are joined and cleaned by two regex
        // replacements.
        var tete = lignes.TakeWhile((l, i) => i == 0 || l != GetString138() && !IsTimeLikeText(l)).ToList();
        var debut = Regex.Replace(Regex.Replace(string.Join(GetString197(), tete), GetString1720(), GetString138()), GetString795(), GetString197()).Trim();
        var reste = 1500;
        // Later lines are read until a 1500-character budget runs out, counting every line plus
        // one. From those, up to four time-like lines of at least three words are kept, stripped
        // and shortened to 45 characters.
        var points = lignes.Skip(tete.Count)
            .TakeWhile(l => (reste -= l.Length + 1) > 0)
            .Where(IsTimeLikeText)
            .Select(l => Regex.Replace(l, GetString1900(), GetString138()).Replace(GetString2389(), GetString138()))
            .Where(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3)
            .Take(4)
            .Select(l => TextFormatter.Shorten(l, 45))
            .Where(l => l != GetString138())
            .ToList();
        // Points reserve room in a 330-character budget, with a floor of 150. Four 45-character
        // points leave 330 − 192 = 138, so 150 is used. Without points the head may take SujetMax.
        var longueur = points.Count > 0 ? Math.Max(150, 330 - points.Sum(l => l.Length + 3)) : SujetMax;
        return TextFormatter.Truncate(
            CutAtSentence(debut, longueur) + (points.Count > 0 ? GetString1721() + string.Join(GetString305(), points) : GetString138()),
            SujetMax);
    }

    private static string CutAtSentence(string texte, int longueur)
    {
        // The text is cut after the last marker at or before longueur − 1 when that marker lies in
        // the second half. With longueur 150 and a marker at index 100, the first 101 characters
        // are kept.
        if (texte.Length <= longueur)
            return texte;
        var point = texte.LastIndexOf(GetString240(), longueur - 1, StringComparison.Ordinal);
        if (point >= longueur / 2)
            return texte.Substring(0, point + 1);
        // Otherwise the cut falls at the last space past the midpoint, or else at longueur − 1.
        // Trailing punctuation is trimmed and the suffix appended.
        var espace = texte.LastIndexOf(' ', longueur - 2);
        return (espace > longueur / 2 ? texte.Substring(0, espace) : texte.Substring(0, longueur - 1)).TrimEnd(',', ';', ':', ' ') + GetString627();
    }

    internal static string FormatSendReminder(SuiviEnvoi? suivi)
    {
        // A null state is read as zero replies without the question and no reminder done yet.
        var etat = suivi ?? new SuiviEnvoi(0, false);
        // There are three messages: the reminder is due now, not yet due with the current count,
        // or already done.
        if (etat.RappelDu)
            return $"{GetString1722()}{etat.SansQuestion}{GetString1723()}";
        if (!etat.RappelFait)
            return $"{GetString1724()}{etat.SansQuestion}{GetString1725()}";
        return GetString1726();
    }

    private static string? ExtractSearchRequest(string brut)
    {
        if (ParseReplyJson(brut) is JsonElement racine
            && racine.TryGetProperty(GetString1740(), out var chercher)
            && chercher.ValueKind == JsonValueKind.String)
        {
            // A search question of two characters or fewer is ignored, as is any non-string value.
            var question = chercher.GetString()!.Trim();
            if (question.Length > 2)
                return question;
        }
        return null;
    }

    /// <summary>Lit la réponse du modèle : l'objet JSON attendu, un JSON abîmé, ou du texte seul.</summary>
    public static Reponse ParseAssistantReply(string brut, string? enAttente)
    {
        if (ParseReplyJson(brut) is JsonElement racine)
        {
            string? ReadStringProperty(string nom)
            {
                if (racine.TryGetProperty(nom, out var valeur) && valeur.ValueKind == JsonValueKind.String)
                {
                    var texte = valeur.GetString()!.Trim();
                    if (texte.Length > 0)
                        return texte;
                }
                return null;
            }

            // A flag counts only when it is a JSON true. The string "true", or a missing field,
            // reads as false.
            var envoyer = racine.TryGetProperty(GetString1741(), out var champEnvoyer) && champEnvoyer.ValueKind == JsonValueKind.True;
            var fin = racine.TryGetProperty(GetString1742(), out var champFin) && champFin.ValueKind == JsonValueKind.True;
            var nouvelle = racine.TryGetProperty(GetString861(), out var champNouvelle) && champNouvelle.ValueKind == JsonValueKind.True;
            var refus = racine.TryGetProperty(GetString1743(), out var champRefus) && champRefus.ValueKind == JsonValueKind.True;
            var reponse = BuildReply(NormalizeQuotes(ReadStringProperty(GetString590()) ?? GetString138()), ReadStringProperty(GetString1744()), envoyer, enAttente);
            // The pending instruction is set aside only when the model did not send, gave a new
            // proposition, and did not refuse. Either the model flagged it as new, or
            // AreSimilarConsignes finds that the two share under a fifth of their words.
            var deCote = enAttente != null && !reponse.Envoyer && reponse.Proposition is { } proposition && !refus
                && (nouvelle || AreSimilarConsignes(enAttente, proposition));
            // Ending and refusal never go with a send, and a refusal needs a pending instruction.
            return reponse with
            {
                Ends = fin && !reponse.Envoyer,
                DeCote = deCote,
                Refus = refus && enAttente != null && !reponse.Envoyer,
            };
        }
        // When the reply is not parseable JSON but contains that marker, fields are recovered by
        // regex. Without readable text, a translated fallback is spoken and any proposition is
        // dropped.
        if (brut.Contains(GetString1745()))
        {
            var texte = ExtractJsonField(brut, GetString590());
            return BuildReply(texte == null ? Translator.Translate(GetString1746()) : NormalizeQuotes(texte),
                texte == null ? null : ExtractJsonField(brut, GetString1744()), false, enAttente);
        }
        // Plain text is spoken as is. BuildReply may still pull a long quoted instruction out of
        // it.
        return BuildReply(NormalizeQuotes(brut), null, false, enAttente);
    }

    internal static string NormalizeQuotes(string texte)
    {
        // For each match of the first pattern, whichever of its three groups captured is kept.
        // Then the second pattern and a literal are removed.
        return Regex.Replace(
                Regex.Replace(texte, GetString1747(), m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value),
                GetString1748(), GetString138())
            .Replace(GetString1124(), GetString138());
    }

    internal static bool AreSimilarConsignes(string premiere, string seconde)
    {
        var motsPremiere = ExtractWordSet(premiere);
        var motsSeconde = ExtractWordSet(seconde);
        // With fewer than 4 distinct words on either side, the result is false.
        if (motsPremiere.Count < 4 || motsSeconde.Count < 4)
            return false;
        // True when the shared words, times 5, are fewer than the smaller set. With 10 and 12
        // words, 1 shared gives 5 < 10, true, while 2 shared gives 10 < 10, false.
        return motsPremiere.Intersect(motsSeconde).Count() * 5 < Math.Min(motsPremiere.Count, motsSeconde.Count);
    }

    internal static string FirstSentenceTitle(string texte)
    {
        // The first non-blank piece after the regex split, with trailing dots, colons and
        // semicolons removed.
        var phrase = Regex.Split(texte.Trim(), GetString1749()).FirstOrDefault(p => p.Trim() != GetString138())?.Trim().TrimEnd('.', ':', ';') ?? GetString138();
        if (phrase.Length <= 120)
            return phrase;
        // Long titles are cut at the last space within 120 characters if it lies past 60,
        // otherwise hard at 120, and the suffix is appended.
        var espace = phrase.LastIndexOf(' ', 120);
        return phrase.Substring(0, espace > 60 ? espace : 120).TrimEnd(',', ' ') + GetString627();
    }

    internal static string AddFollowUpQuestion(string texte, string proposition)
    {
        // A reply that already ends with a send question is left unchanged.
        if (IsSendQuestion(texte))
            return texte;
        var titre = FirstSentenceTitle(proposition);
        // The first letter is lowered only before a lowercase second letter, so a title that
        // starts with an all-caps word keeps its case.
        if (titre.Length > 1 && char.IsUpper(titre[0]) && char.IsLower(titre[1]))
            titre = char.ToLower(titre[0], Translator.Culture) + titre.Substring(1);
        // The separator before the question depends on whether the title ends with an ellipsis.
        return (texte.TrimEnd() + GetString197() + string.Format(Translator.Translate(GetString1750()), titre)
            + (titre.EndsWith('…') ? GetString197() : GetString240()) + Translator.Translate(GetString1751())).Trim();
    }

    private static JsonElement? ParseReplyJson(string brut)
    {
        JsonElement? trouve = null;
        // Every top-level object is tried. The last valid one that has the reply or search key
        // wins, so a repeated or corrected object overrides earlier ones.
        foreach (var objet in SplitJsonObjects(brut))
        {
            try
            {
                using var document = JsonDocument.Parse(objet);
                var racine = document.RootElement;
                if (racine.ValueKind == JsonValueKind.Object
                    && (racine.TryGetProperty(GetString590(), out _) || racine.TryGetProperty(GetString1740(), out _)))
                    trouve = racine.Clone();
            }
            catch (JsonException)
            {
                // Pas un objet JSON valide : on passe au suivant.
            }
        }
        return trouve;
    }

    /// <summary>Les objets JSON de premier niveau trouvés dans le texte, chaînes comprises.</summary>
    internal static IEnumerable<string> SplitJsonObjects(string texte)
    {
        var profondeur = 0;
        var debut = -1;
        var dansChaine = false;
        for (var i = 0; i < texte.Length; i++)
        {
            var c = texte[i];
            if (dansChaine)
            {
                // Inside a string, a backslash skips the next character, so escaped quotes and
                // braces do not end the string or change the depth.
                if (c == '\\')
                    i++;
                else if (c == '"')
                    dansChaine = false;
            }
            else if (c == '"' && profondeur > 0)
                dansChaine = true;
            else if (c == '{' && profondeur++ == 0)
                debut = i;
            else if (c == '}' && profondeur > 0 && --profondeur == 0)
                yield return texte.Substring(debut, i + 1 - debut);
        }
    }

    private static string? ExtractJsonField(string brut, string nom)
    {
        // The pattern is built from the field name between fixed pieces and runs in single-line
        // mode, so the value can span lines.
        var champ = Regex.Match(brut, GetString196() + nom + GetString1752(), RegexOptions.Singleline);
        if (!champ.Success)
            return null;
        try
        {
            // The captured raw value is wrapped back in quotes and deserialized as a JSON string
            // to undo escapes. A blank result gives null.
            var valeur = JsonSerializer.Deserialize<string>(GetString196() + champ.Groups[1].Value + GetString196())?.Trim();
            return valeur is { Length: > 0 } ? valeur : null;
        }
        catch (JsonException)
        {
            // If the value is not a valid JSON string, only two escape sequences are replaced by
            // hand.
            return champ.Groups[1].Value.Replace(GetString1753(), GetString242()).Replace(GetString1754(), GetString196()).Trim();
        }
    }

    private static Reponse BuildReply(string texte, string? proposition, bool envoyer, string? enAttente)
    {
        // Without an explicit proposition, a long quoted passage in the text becomes the
        // proposition and is replaced in the text.
        if (proposition == null && ExtractQuotedProposition(texte) is { } extrait)
        {
            proposition = extrait.Proposition;
            texte = extrait.Texte;
        }
        if (proposition != null)
        {
            // With a proposition, the matching send wording is removed, and the second pattern
            // fixes the capital letter where the text was cut.
            var sansEnvoi = Regex.Replace(texte, GetString1755(), GetString138());
            if (sansEnvoi != texte)
                texte = Regex.Replace(sansEnvoi, GetString1756(), m => m.Groups[1].Value + char.ToUpper(m.Groups[2].Value[0]));
        }
        // With a pending instruction, the model's send flag is kept as given.
        if (enAttente != null)
            return new Reponse(texte, proposition, envoyer);
        // Without one, a send is never honoured and the flag is forced false. When the model asked
        // to send, its text is replaced, and that text, or any text with no question mark, gets
        // the translated send question appended.
        if (proposition != null && (envoyer || !texte.Contains('?')))
        {
            if (envoyer)
                texte = Translator.Translate(GetString1757());
            texte = (texte.TrimEnd() + GetString197() + Translator.Translate(GetString1758())).Trim();
        }
        return new Reponse(texte, proposition, false);
    }

    /// <summary>La plus longue citation entre guillemets, si elle est assez longue pour être une consigne.</summary>
    private static (string Proposition, string Texte)? ExtractQuotedProposition(string texte)
    {
        var debut = -1;
        var fin = -1;
        // Each opening guillemet is paired with the next closing one after it, and the widest pair
        // is kept. The loop stops at the first opening that has no closing guillemet.
        for (var ouvre = texte.IndexOf('«'); ouvre >= 0; ouvre = texte.IndexOf('«', ouvre + 1))
        {
            var ferme = texte.IndexOf('»', ouvre + 1);
            if (ferme < 0)
                break;
            if (ferme - ouvre > fin - debut)
            {
                debut = ouvre;
                fin = ferme;
            }
        }
        if (debut < 0)
            return null;
        var citee = texte.Substring(debut + 1, fin - debut - 1).Trim();
        // A quote shorter than 150 characters is treated as ordinary speech, not as an
        // instruction.
        if (citee.Length < 150)
            return null;
        // The quote is replaced in the text by a translated placeholder, and the regex tidies the
        // result.
        var reste = (texte.Substring(0, debut).TrimEnd() + GetString197() + Translator.Translate(GetString1759()) + GetString197()
            + texte.Substring(fin + 1).TrimStart()).Trim();
        return (citee, Regex.Replace(reste, GetString1760(), GetString197()));
    }

    public static bool IsStatementWithoutQuestion(string texte)
    {
        // True when there is no question mark and the affirmative check accepts the text.
        return !texte.Contains('?') && FillerWords.IsAffirmative(texte);
    }

    public static bool IsNegativeAnswer(string texte)
    {
        // The text is lowercased, curly apostrophes are straightened and two patterns normalize
        // it. More than 8 words never counts as a negative answer.
        var mots = Regex.Replace(Regex.Replace(texte.ToLowerInvariant().Replace('’', '\''), GetString1761(), GetString197()), GetString795(), GetString197()).Trim();
        if (mots == GetString138() || mots.Split(' ').Length > 8)
            return false;
        var reste = GetString197() + mots + GetString197();
        var non = false;
        // Every negative phrase found is removed, then filler words and one literal. The result is
        // true only if a negative was found and nothing else is left.
        foreach (var refus in Nons)
        {
            if (reste.Contains(GetString197() + refus + GetString197()))
            {
                reste = reste.Replace(GetString197() + refus + GetString197(), GetString197());
                non = true;
            }
        }
        foreach (var remplissage in new[] { GetString1762(), GetString1763(), GetString1764(), GetString1765(), GetString1766(), GetString1767(), GetString1768(), GetString1769(), GetString1770(), GetString1771(), GetString1772() })
            reste = reste.Replace(GetString197() + remplissage + GetString197(), GetString197());
        reste = reste.Replace(GetString1773(), GetString197());
        return non && reste.Trim() == GetString138();
    }

    public static bool IsAnswerToLastQuestion(string texte, string? derniereReponse)
    {
        // Only an affirmative statement after a reply ending with a send question counts.
        return derniereReponse is { Length: > 0 } && IsSendQuestion(derniereReponse) && IsStatementWithoutQuestion(texte);
    }

    public static bool IsSendCommand(string texte, string? derniereReponse)
    {
        if (!IsStatementWithoutQuestion(texte))
            return false;
        var mots = GetString197()
            + Regex.Replace(Regex.Replace(texte.ToLowerInvariant().Replace('’', '\''), GetString1761(), GetString197()), GetString795(), GetString197()).Trim()
            + GetString197();
        // The text must be affirmative and contain one of four phrases.
        if (!new[] { GetString1774(), GetString1775(), GetString1776(), GetString1777() }.Any(mots.Contains))
            return false;
        // When the last reply asked about something else, a yes does not send.
        return derniereReponse == null || !derniereReponse.Contains('?') || IsSendQuestion(derniereReponse);
    }

    public static bool IsClosingMessage(string texte, string? derniereReponse)
    {
        var mots = Regex.Replace(Regex.Replace(texte.ToLowerInvariant().Replace('’', '\''), GetString1761(), GetString197()), GetString795(), GetString197()).Trim();
        // Messages of more than 12 words are never a closing.
        if (mots == GetString138() || mots.Split(' ').Length > 12)
            return false;
        var reste = GetString197() + mots + GetString197();
        var forte = false;
        // Each strong phrase is removed once wherever it appears.
        foreach (var fin in FinsFortes)
        {
            if (reste.Contains(GetString197() + fin + GetString197()))
            {
                reste = reste.Replace(GetString197() + fin + GetString197(), GetString197());
                forte = true;
            }
        }
        var faible = false;
        var avant = GetString138();
        // Weak phrases are removed until the text stops changing, because Replace skips a repeat
        // that shares a separator with the previous match: in ` a a `, the first pass leaves ` a
        // `.
        while (avant != reste)
        {
            avant = reste;
            foreach (var fin in FinsFaibles)
                reste = reste.Replace(GetString197() + fin + GetString197(), GetString197());
            faible |= avant != reste;
        }
        // Any word left over means the message says more than goodbye.
        if (reste.Trim() != GetString138())
            return false;
        // Weak closings alone count only after a question about sending.
        return forte || faible && IsLastQuestionAboutSending(derniereReponse);
    }

    public static bool IsPauseRequest(string texte)
    {
        // Padding with separators makes every phrase match only on whole-word boundaries.
        var mots = GetString197()
            + Regex.Replace(Regex.Replace(texte.ToLowerInvariant().Replace('’', '\''), GetString1761(), GetString197()), GetString795(), GetString197()).Trim()
            + GetString197();
        return Pauses.Any(pause => mots.Contains(GetString197() + pause + GetString197()));
    }

    public static bool IsLastQuestionAboutSending(string? texte)
    {
        // Only the sentence holding the last question mark is checked, from after the previous end
        // mark or line break up to that mark.
        var marque = texte?.LastIndexOf('?') ?? -1;
        if (texte == null || marque < 0)
            return false;
        var debut = texte.LastIndexOfAny(new[] { '.', '!', '\n', '?' }, Math.Max(0, marque - 1)) + 1;
        var question = texte.Substring(debut, marque - debut).ToLowerInvariant();
        return question.Contains(GetString1778()) || question.Contains(GetString1779()) || question.Contains(GetString1780()) || question.Contains(GetString1781());
    }

    public static bool IsSendQuestion(string texte)
    {
        // The last question is extracted the same way as in IsLastQuestionAboutSending, but
        // checked against different markers, and a null text is not accepted here.
        var marque = texte.LastIndexOf('?');
        if (marque < 0)
            return false;
        var debut = texte.LastIndexOfAny(new[] { '.', '!', '\n', '?' }, Math.Max(0, marque - 1)) + 1;
        var question = texte.Substring(debut, marque - debut).ToLowerInvariant();
        return question.Contains(GetString1782()) || question.Contains(GetString1783()) || question.Contains(GetString1784());
    }

    private static string ReadFileOrEmpty(string chemin)
    {
        try
        {
            // A missing file reads as that resource string. Read and permission errors are
            // reported and give the same result.
            return File.Exists(chemin) ? File.ReadAllText(chemin).Trim() : GetString138();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
            return GetString138();
        }
    }

    internal static string FormatTimeOfDay(int heure, int minute)
    {
        // The separator depends on the interface language, and the minutes always use the same
        // number format.
        if (!Translator.Anglais)
            return $"{heure}{GetString1898()}{minute.ToString(GetString1899())}";
        return $"{heure}{GetString297()}{minute.ToString(GetString1899())}";
    }

    internal static bool IsTimeLikeText(string texte)
    {
        return Regex.IsMatch(texte, GetString1900());
    }

    internal static HashSet<string> ExtractWordSet(string texte)
    {
        return Regex.Matches(texte.ToLowerInvariant(), GetString49()).Cast<Match>().Select(m => m.Value).ToHashSet();
    }

    /// <summary>
    /// The result of a turn. Cherche marks that search was involved, Recherche holds a question
    /// still to run in the background, Reutilise holds the cached result used, DeCote asks to set
    /// the pending instruction aside, and Refus asks to withdraw it.
    /// </summary>
    public sealed record Reponse(
        string Texte,
        string? Proposition,
        bool Envoyer,
        bool Cherche = false,
        bool Ends = false,
        string? Recherche = null,
        SuiviClaude.ResultatRecherche? Reutilise = null,
        bool DeCote = false,
        bool Refus = false);

    public sealed record SuiviEnvoi(int SansQuestion, bool RappelFait)
    {
        /// <summary>
        /// Due once ReponsesAvantRappel replies have gone by without the question and no reminder
        /// has been made: 4 with none done means due, and once done it never becomes due again.
        /// </summary>
        public bool RappelDu => !RappelFait && SansQuestion >= ReponsesAvantRappel;
    }

    /// <summary>
    /// A null model means the provider's default model, as ModelFor applies.
    /// </summary>
    public sealed record ChoixIa(AiProvider Ai, string? Modele);

    /// <summary>
    /// Its message is user-facing text that explains why no provider can answer.
    /// </summary>
    public sealed class ConversationBlockedException(string message) : InvalidOperationException(message);

    /// <summary>
    /// Choisit l'IA qui répond à la conversation, passe à la suivante quand elle n'est pas
    /// disponible et prépare la phrase qui annonce le changement.
    /// </summary>
    private sealed partial class ReplyPlanner
    {
        /// <summary>
        /// The settings the planner was built with. Every provider switch resolves from these, not
        /// from the previous provider's settings.
        /// </summary>
        private readonly AppSettings depart;
        private readonly Project? projetVu;
        /// <summary>
        /// Providers still available for a fallback, in chain order.
        /// </summary>
        private readonly Queue<AiProvider> suivantes;
        private readonly ChoixIa? choix;
        /// <summary>
        /// The switch or return announcement to put before the reply, if any.
        /// </summary>
        private string? avis;

        /// <summary>
        /// The settings for the provider currently in use. ReplyAsync in the outer class also
        /// passes them to the research agent.
        /// </summary>
        public AppSettings Config { get; private set; }

        public ReplyPlanner(AppSettings config, Project? projet)
        {
            depart = config;
            projetVu = projet;
            Config = config;
            choix = GetProjectAiChoice(projet);
            var (chaine, prefere) = GetProviderChain(config, projet);
            // A blocking message from the context resolver stops the conversation before any call
            // is made.
            var blocage = ContextResolver.BuildRechargeMessage(config, projet, chaine);
            if (blocage != null)
                throw new ConversationBlockedException(blocage);
            suivantes = new Queue<AiProvider>(chaine);
            if (suivantes.TryDequeue(out var premiere))
            {
                (string, AiProvider)? relais = prefere is AiProvider voulue && voulue != premiere
                    && ContextResolver.GetDescription(config, projet, voulue) is string motif
                    ? (motif, voulue)
                    : null;
                UseProvider(premiere, relais);
                // When the preferred provider is back at the head, a return may be announced.
                if (premiere == prefere)
                    AnnounceReturn(premiere);
                return;
            }
            // With an empty chain, the settings are kept as passed. Claude unavailability is taken
            // from the client, or from the quota reason when access fails and an exhaustion time
            // is known.
            var indispo = ClaudeClient.ClaudeIndisponible?.Invoke();
            if (indispo == null && !ModelRouter.HasAccess(config, AiProvider.Claude) && QuotaTracker.GetExhaustedUntil(AiProvider.Claude).HasValue)
                indispo = QuotaTracker.GetExhaustionReason(config, AiProvider.Claude);
            // The conversation is blocked only when the effective provider is Claude and either a
            // preference exists or Claude is the only direct route.
            if (indispo != null && (prefere ?? ModelRouter.ProviderOf(config)) == AiProvider.Claude && (prefere.HasValue || UsesClaudeAlone(config)))
                throw new ConversationBlockedException(DescribeDueTime(indispo));
        }

        private void AnnounceReturn(AiProvider ia)
        {
            var cle = ModelRouter.ProviderKey(ia);
            lock (annonces)
            {
                // A return is announced only if this provider had a pending return marker.
                // Removing it makes the announcement happen once.
                if (!annonces.Remove(GetString4625() + cle))
                    return;
                // Relay keys that name this provider are cleared too, so a later fallback away
                // from it is announced again.
                annonces.RemoveWhere(a => a.Contains(GetString296() + cle + GetString296(), StringComparison.Ordinal));
            }
            avis = string.Format(Translator.Translate(GetString8902()), ModelRouter.ProviderDisplayName(ia));
        }

        private void UseProvider(AiProvider ia, (string Motif, AiProvider Ia)? relais)
        {
            Config = ContextResolver.ResolveConfig(depart, projetVu, ia);
            if (relais is not { } remplacee)
                return;
            // The announcement text depends on the reason: a quota threshold phrase uses its own
            // format, Claude gets its reset time, and any other provider gets its retry window.
            var annonce = QuotaTracker.GetThresholdPhrase(depart, projetVu, remplacee.Ia) == remplacee.Motif
                ? string.Format(Translator.Translate(GetString8903()), Translator.Translate(remplacee.Motif), ModelRouter.ProviderDisplayName(ia))
                : remplacee.Ia == AiProvider.Claude
                    ? DescribeProviderDueTime(remplacee.Motif, ia)
                    : ModelRouter.DescribeRetryWindow(depart, remplacee.Ia, ia) + GetString232();
            // Only the part of the reset time matched by that pattern goes into the key, so the
            // same switch with a new reset time is announced again.
            var heure = FormatReminderTime(remplacee.Motif) is { } reprise ? Regex.Match(reprise, GetString8904()).Value : GetString138();
            lock (annonces)
            {
                // The key joins the new provider, the replaced one and the time. An
                // already-announced key keeps the previous announcement.
                avis = annonces.Add(ModelRouter.ProviderKey(ia) + GetString296() + ModelRouter.ProviderKey(remplacee.Ia) + GetString296() + heure) ? annonce : avis;
                // A return marker is set for the replaced provider unless its reason contains that
                // marker.
                if (!remplacee.Motif.Contains(GetString1654(), StringComparison.OrdinalIgnoreCase))
                    annonces.Add(GetString4625() + ModelRouter.ProviderKey(remplacee.Ia));
            }
        }

        /// <summary>
        /// La réponse brute du modèle. Quand l'IA en cours est indisponible, la suivante de la
        /// chaîne prend le relais avec le même contenu, et le relais sera annoncé.
        /// </summary>
        public async Task<string> ReplyAsync(string contenu, List<string> images)
        {
            // Each retry dequeues a provider, so there are at most one attempt plus one per
            // remaining provider. Any other error, or one after the queue is empty, propagates to
            // the caller.
            while (true)
            {
                var actuelle = ModelRouter.ProviderOf(Config);
                try
                {
                    return await RequestCompletionAsync(Config, ModelFor(Config, choix), contenu, images);
                }
                catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
                    && (actuelle == AiProvider.Claude ? IsClaudeUnavailableError(ex.Message) : IsUnavailableError(ex.Message))
                    && suivantes.Count > 0)
                {
                    // The same content and images are sent again to the next provider, and the
                    // failed one's error becomes the announced reason.
                    UseProvider(suivantes.Dequeue(), (ex.Message, actuelle));
                }
            }
        }

        public Reponse PrependAnnouncement(Reponse reponse)
        {
            // The announcement goes in front of the reply text, joined by the separator and
            // trimmed.
            if (avis != null)
                return reponse with { Texte = (avis + GetString197() + reponse.Texte).Trim() };
            return reponse;
        }
    }
}
