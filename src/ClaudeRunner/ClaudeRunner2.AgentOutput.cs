using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace ClaudeRunner;

/// <summary>
/// Pilote les agents en ligne de commande : lecture de leur sortie (quotas, pannes, détails,
/// heures de reprise), journal, et arrêt des processus en marche.
/// </summary>
internal static partial class ClaudeRunner2
{
    /// <summary>Signes, dans la sortie, d'une connexion manquante chez Codex.</summary>
    private static readonly string[] SignesConnexionCodex = new[] { StringResources.aed(), StringResources.aeE(), StringResources.aee(), StringResources.zK(), StringResources.aeF(), StringResources.aef(), StringResources.aeG(), StringResources.aeg(), StringResources.aeH(), StringResources.aeh(), StringResources.aeI(), StringResources.aei() };

    /// <summary>Signes, dans la sortie, d'une limite de compte atteinte chez Codex.</summary>
    private static readonly string[] SignesLimiteCodex = new[] { StringResources.pr(), StringResources.pR(), StringResources.zG(), StringResources.aeJ(), StringResources.aej(), StringResources.aeK(), StringResources.aek(), StringResources.aeL() };

    /// <summary>Signes, dans la sortie, d'une panne réseau chez Codex.</summary>
    private static readonly string[] SignesReseauCodex = new[] { StringResources.ael(), StringResources.aeM(), StringResources.aem(), StringResources.aeN(), StringResources.aen(), StringResources.aeO(), StringResources.aeo(), StringResources.aeP(), StringResources.aep(), StringResources.aeQ(), StringResources.aeq(), StringResources.aeR(), StringResources.aer() };

    /// <summary>Clés lues, dans l'ordre, pour le texte de détail d'un objet d'avancement.</summary>
    private static readonly string[] ClesDetail =
        new[] { StringResources.aBz(), StringResources.aba(), StringResources.aBP(), StringResources.aeS(), StringResources.fL(), StringResources.acK() };

    /// <summary>Signes, dans la sortie, d'une connexion manquante.</summary>
    private static readonly string[] SignesConnexion = new[]
        { StringResources.zK(), StringResources.aes(), StringResources.zk(), StringResources.aeT(), StringResources.aet(), StringResources.aeU(), StringResources.aeu() };

    /// <summary>Signes, dans la sortie, d'une panne réseau.</summary>
    private static readonly string[] SignesReseau = new[]
        { StringResources.aeV(), StringResources.aev(), StringResources.aeW(), StringResources.aew(), StringResources.aeX(), StringResources.aex(), StringResources.aeY(), StringResources.aey(), StringResources.aeZ(), StringResources.zE(), StringResources.zD(), StringResources.zg(), StringResources.aez() };

    /// <summary>Signes (insensible à la casse), dans la sortie, d'un quota épuisé.</summary>
    private static readonly string[] SignesQuotaLabo = new[] {
        StringResources.pr(), StringResources.aFA(), StringResources.aFa(), StringResources.aFB(), StringResources.aFb(),
        StringResources.aEt(), StringResources.aEU(), StringResources.aEu(), StringResources.aEV(), StringResources.aFC(),
    };

    /// <summary>Les processus en marche, repérés par leur clé — pour les arrêter sur demande.</summary>
    private static readonly ConcurrentDictionary<string, Process> enMarche = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Les écrivains tenus ouverts pour les fichiers de journal, un par fichier.</summary>
    private static readonly ConcurrentDictionary<string, StreamWriter> ecrivains = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Version minimale attendue de l'agent Antigravity.</summary>
    private static readonly System.Version VersionAgyMinimale = new(1, 1, 1);

    /// <summary>Signes d'une connexion manquante chez Gemini.</summary>
    private static readonly string[] SignesConnexionGemini = new[] { StringResources.aeI(), StringResources.aFc(), StringResources.zK(), StringResources.aFD(), StringResources.aFd(), StringResources.aFE(), StringResources.aFe(), StringResources.aFF(), StringResources.aFf(), StringResources.aFG(), StringResources.aeE(), StringResources.aFg() };

    /// <summary>Signes d'une limite de compte atteinte chez Gemini.</summary>
    private static readonly string[] SignesLimiteGemini = new[] { StringResources.aFA(), StringResources.aFH(), StringResources.aFh(), StringResources.zG(), StringResources.aFI(), StringResources.aFi(), StringResources.aeK(), StringResources.aET(), StringResources.pr(), StringResources.pS(), StringResources.aek(), StringResources.aFJ(), StringResources.aFj(), StringResources.aFK() };

    /// <summary>Signes d'une panne réseau chez Gemini.</summary>
    private static readonly string[] SignesReseauGemini = new[] { StringResources.aFk(), StringResources.aFL(), StringResources.aFl(), StringResources.aFM(), StringResources.zE(), StringResources.aFm(), StringResources.aFN(), StringResources.zD(), StringResources.zd(), StringResources.aFn(), StringResources.aFO(), StringResources.aeP(), StringResources.aep(), StringResources.aeQ(), StringResources.aFo() };

    /// <summary>Clés lues, dans l'ordre, pour le détail d'un résultat Gemini.</summary>
    private static readonly string[] ClesDetailAgy = new[] { StringResources.aFP(), StringResources.aFp(), StringResources.aFQ(), StringResources.aFq(), StringResources.aFR(), StringResources.aEZ(), StringResources.aEz(), StringResources.aFr(), StringResources.aFS(), StringResources.aFs(), StringResources.aFT(), StringResources.aFt(), StringResources.aFU() };

    private sealed class ActionDisposable : IDisposable
    {
        private readonly Action disposeAction;

        public ActionDisposable(Action action) => disposeAction = action;

        public void Dispose() => disposeAction();
    }

    /// <summary>Résultat d'une exécution d'agent, rempli au fil du flux.</summary>
    private sealed class AgentRunResult
    {
        public string? DernierMessage;
        public string Texte = StringResources.GetString138();
        public string? Id;
        public string? Statut;
        public string? Erreur;
        public bool ResultatVu;
        public readonly StringBuilder Erreurs = new();
        public long Contexte;
        public volatile bool PasConnecte;
        public volatile bool ConversationPerdue;
        public int Code;

        /// <summary>Les erreurs accumulées, lues sous verrou.</summary>
        public string GetErrorsText()
        {
            lock (Erreurs) { return Erreurs.ToString(); }
        }
    }

    /// <summary>Lit, ligne à ligne, le flux JSON d'un agent et en remplit le résultat.</summary>
    private sealed partial class StreamEventParser
    {
        private AgentRunResult Session;
        private Action<string> OnMessage;
        private Action<string>? idVuAction;
        private Action<string>? OnText;
        private readonly Dictionary<long, StringBuilder> textes;
        private readonly HashSet<long> notees;
        private long numero;
        private readonly string cleJetons;

        public StreamEventParser(AgentRunResult session, Action<string> noter, Action<string>? idVu, Action<string>? partiel = null)
        {
            Session = session;
            OnMessage = noter;
            idVuAction = idVu;
            OnText = partiel;
            textes = new Dictionary<long, StringBuilder>();
            notees = new HashSet<long>();
            cleJetons = StringResources.bLO() + Guid.NewGuid().ToString(StringResources.aae());
        }

        /// <summary>Traite une ligne du flux ; une ligne qui n'est pas du JSON est ignorée.</summary>
        public void ProcessEvent(string ligne)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(ligne);
            }
            catch (JsonException)
            {
                return;
            }

            using (document)
            {
                var racine = document.RootElement;
                if (racine.ValueKind != JsonValueKind.Object)
                {
                    return;
                }

                var type = GetStringProperty(racine, StringResources.Brw())
                    ?? GetStringProperty(racine, StringResources.jx())
                    ?? StringResources.GetString138();
                // When the event type names a nested object, that object is the body; otherwise
                // the root itself is read.
                var corps = type != StringResources.GetString138()
                    && racine.TryGetProperty(type, out var interieur)
                    && interieur.ValueKind == JsonValueKind.Object
                    ? interieur
                    : racine;

                // The id is read from the body first and then from the root, so either shape
                // reports the session id.
                var id = ReadLabel(corps) ?? ReadLabel(racine);
                if (!string.IsNullOrEmpty(id))
                {
                    Session.Id = id;
                    idVuAction?.Invoke(id);
                }

                // This event type only carries the id, so it stops here after the id is recorded.
                if (type == StringResources.bLo())
                {
                    return;
                }

                if (type == StringResources.bLP() || type == StringResources.bLp())
                {
                    ProcessEntry(corps);
                }
                else if (type == StringResources.adA())
                {
                    ProcessResult(corps);
                }
                else if (type == StringResources.aDa())
                {
                    // An event of this type with no readable error keeps the earlier error rather
                    // than clearing it.
                    Session.Erreur = ReadError(corps) ?? Session.Erreur;
                }
                else if (corps.TryGetProperty(StringResources.BFV(), out _)
                         && corps.TryGetProperty(StringResources.bLQ(), out _))
                {
                    ProcessResult(corps);
                }
            }
        }
    }

    /// <summary>
    /// Détecte, dans la sortie, un quota épuisé et, si elle la donne, l'heure de reprise.
    /// </summary>
    public static (bool changementReconnu, DateTimeOffset? repriseSignifiée) DetectQuotaLimit(string texte)
    {
        // A quota is reported only when a quota sign is present and, in addition, either the
        // ordinal marker or one of this narrower subset of signs is also present; the broad list
        // alone is not enough.
        if (!MatchesAnySign(texte, SignesQuotaLabo)
            || (!texte.Contains(StringResources.aET(), StringComparison.Ordinal)
                && !MatchesAnySign(texte, new[] { StringResources.pr(), StringResources.aEt(), StringResources.aEU(), StringResources.aEu(), StringResources.aEV() })))
        {
            return (false, null);
        }
        // The reset time is optional: a quota hit with no readable time still returns true, with a
        // null time, so callers must not treat a null time as "no quota".
        var correspondant = System.Text.RegularExpressions.Regex.Match(texte, StringResources.aEv());
        // The captured text is read with the invariant culture and taken as local time, so the
        // offset attached is the machine's own, not one from the message.
        return (true, correspondant.Success
                      && DateTime.TryParse(correspondant.Groups[1].Value, CultureInfo.InvariantCulture,
                          DateTimeStyles.AssumeLocal, out var dateHeure)
            ? new DateTimeOffset(dateHeure)
            : null);
    }

    /// <summary>Vrai si le texte contient l'un des signes (casse ignorée).</summary>
    private static bool MatchesAnySign(string texte, string[] signes)
    {
        return signes.Any(signe => texte.Contains(signe, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Écrit une ligne dans un fichier de journal : par l'écrivain tenu ouvert s'il existe,
    /// sous son verrou ; sinon, ou s'il a été fermé, par ajout direct au fichier.</summary>
    public static void WriteJournalLine(string fichier, string ligne)
    {
        // Writers are keyed case-insensitively, so two spellings of the same path share one writer
        // and one lock.
        if (ecrivains.TryGetValue(fichier, out var ecrivain))
        {
            try
            {
                // The lock is the writer itself, so every other writer of this file must lock on
                // the same instance or lines can interleave.
                lock (ecrivain) { ecrivain.WriteLine(ligne); }
                return;
            }
            catch (ObjectDisposedException) { /* retombe sur l'ouverture directe ci-dessous */ }
        }
        // This direct append takes no lock, so it may interleave with a writer that is still open
        // on the same file.
        File.AppendAllText(fichier, ligne + Environment.NewLine);
    }

    /// <summary>Arrête le processus en marche sous cette clé ; faux s'il n'y en a pas.</summary>
    public static bool StopRunningProcess(string cle)
    {
        // The process is left in the table; removing it is up to whoever registered it, so a
        // second stop on the same key kills again.
        if (!enMarche.TryGetValue(cle, out var processus))
        {
            return false;
        }
        KillProcessTree(processus);
        return true;
    }

    /// <summary>
    /// Arrête un processus et son arbre de sous-processus, puis attend sa fin en arrière-plan.
    /// </summary>
    private static void KillProcessTree(Process processus)
    {
        try
        {
            // Passing true also kills the child processes, since an agent CLI may start helpers
            // that would otherwise keep running.
            processus.Kill(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or AggregateException)
        {
        }

        // Waiting is pushed to the thread pool so the caller is not blocked while the tree winds
        // down.
        _ = System.Threading.Tasks.Task.Run(processus.WaitForExit);
    }

    /// <summary>Parcourt l'arbre d'un JsonElement et remonte dans l'ordre les textes trouvés dans les champs de texte.</summary>
    private static IEnumerable<string> EnumerateTextFields(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var propriete in element.EnumerateObject())
            {
                // A text field is returned and its value is still walked below, so a string value
                // only yields itself while nested objects and arrays are searched too.
                if ((propriete.Name == StringResources.acK() || propriete.Name == StringResources.aeW()
                     || propriete.Name == StringResources.aFV() || propriete.Name == StringResources.BFP())
                    && propriete.Value.ValueKind == JsonValueKind.String)
                {
                    var valeur = propriete.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(valeur))
                    {
                        yield return valeur;
                    }
                }

                foreach (var texte in EnumerateTextFields(propriete.Value))
                {
                    yield return texte;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var enfant in element.EnumerateArray())
            {
                foreach (var texte in EnumerateTextFields(enfant))
                {
                    yield return texte;
                }
            }
        }
    }

    /// <summary>Parcourt un JsonElement et renvoie, dans l'ordre d'apparition, chaque paire (outil, fichier) trouvée.</summary>
    private static IEnumerable<(string Outil, string Fichier)> EnumerateNamedValues(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty(StringResources.BFQ(), out var outilBrut)
                && outilBrut.ValueKind == JsonValueKind.String)
            {
                var outil = outilBrut.GetString()!;
                if (!string.IsNullOrWhiteSpace(outil))
                {
                    // Only the first key supplies the file; when it is missing the second lookup
                    // gives default either way, so the pair is skipped.
                    var cibleBrute = (element.TryGetProperty(StringResources.aDb(), out var trouvee) ? trouvee :
                              element.TryGetProperty(StringResources.aES(), out _) ? default : default);
                    if (cibleBrute.ValueKind == JsonValueKind.String)
                    {
                        var fichier = cibleBrute.GetString()!;
                        if (!string.IsNullOrWhiteSpace(fichier))
                        {
                            yield return (outil, fichier);
                        }
                    }
                }
            }

            // The object's own pair comes first, then pairs found in every child, which keeps
            // document order.
            foreach (var propriete in element.EnumerateObject())
            {
                foreach (var paire in EnumerateNamedValues(propriete.Value))
                {
                    yield return paire;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var enfant in element.EnumerateArray())
            {
                foreach (var paire in EnumerateNamedValues(enfant))
                {
                    yield return paire;
                }
            }
        }
    }

    /// <summary>Le texte de détail d'un objet d'avancement, mis en forme à la longueur donnée ;
    /// à défaut d'un champ connu, l'objet brut.</summary>
    private static string ExtractDetailText(JsonElement element, int longueur)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return StringResources.GetString138();
        }

        // Keys are tried in the order of ClesDetail; the first non-empty one wins, even if a later
        // key holds richer text.
        foreach (var cle in ClesDetail)
        {
            var valeur = GetStringProperty(element, cle);
            if (valeur is { Length: > 0 })
            {
                return TextFormatter.Truncate(valeur.Trim(), longueur);
            }
        }

        // With no known field, the raw JSON is shown so the entry is never blank.
        return TextFormatter.Truncate(element.GetRawText(), longueur);
    }

    /// <summary>Lit le tableau de tâches d'un message ; renvoie null si aucun tableau n'est reconnu.</summary>
    private static List<SuiviClaude.EtapeTodo>? ParseTodoSteps(JsonElement evenement)
    {
        if (!evenement.TryGetProperty(StringResources.KA(), out var message)
            || !message.TryGetProperty(StringResources.SW(), out var contenu)
            || contenu.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        List<SuiviClaude.EtapeTodo>? etapes = null;
        foreach (var bloc in contenu.EnumerateArray())
        {
            // Only blocks of the expected type carrying a task array count; anything else is
            // skipped without failing the whole message.
            if (GetStringProperty(bloc, StringResources.jx()) != StringResources.aEW()
                || !bloc.TryGetProperty(StringResources.aEw(), out var entree)
                || !entree.TryGetProperty(StringResources.aEX(), out var taches)
                || taches.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            // Each matching block replaces the list, so with several such blocks only the last one
            // is kept. A missing status counts as pending and a missing text as empty.
            etapes = taches.EnumerateArray()
                .Select(DelegateCache.Instance.ToStepTuple)
                .Select(DelegateCache.Instance.ToStep)
                .ToList();
        }

        // Null means no task array was found, which differs from an empty list, the result of a
        // task array with no items.
        return etapes;
    }

    /// <summary>La valeur texte d'une propriété d'un objet JSON, ou null si elle manque ou n'est pas du texte.</summary>
    private static string? GetStringProperty(JsonElement element, string cle)
    {
        // A non-object element returns null instead of throwing, so callers can pass any element,
        // including array items.
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(cle, out var valeur)
            && valeur.ValueKind == JsonValueKind.String
            ? valeur.GetString()
            : null;
    }

    /// <summary>Lance l'agent avec l'exécutable du fournisseur Gemini.</summary>
    private static Task<SuiviClaude.FinClaude> RunAgentWithProvider(AppSettings config, string modele, string effort, string dossier,
        string consigne, string sessionAReprendre, string? consignesApp, IReadOnlyList<string> dossiers,
        string journal, IProgress<SuiviClaude.Avancement>? progression, CancellationToken annulation,
        InputSession? canal)
    {
        return StartClaudeAsync(config, ModelRouter.FindExecutable(config, AiProvider.Gemini), modele, effort, dossier,
            consigne, sessionAReprendre, consignesApp, dossiers, journal, progression, annulation, canal);
    }

    /// <summary>Vrai si le texte correspond au motif attendu (casse ignorée).</summary>
    private static bool IsMatchIgnoreCase(string texte)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(texte, StringResources.aEx(),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>Le texte encodé en JSON, entre ses délimiteurs.</summary>
    private static string JsonEncodeQuoted(string texte)
    {
        return StringResources.aEY() + JsonEncodedText.Encode(texte).ToString() + StringResources.aEy();
    }

    /// <summary>Le détail le plus utile d'un résultat : le premier champ connu non vide (réduit au nom
    /// de fichier pour un chemin), sinon l'objet brut.</summary>
    private static string ExtractGeminiDetail(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return StringResources.GetString138();
        }

        // The outer loop runs over keys, so key priority beats the order of properties in the
        // object.
        foreach (var cle in ClesDetailAgy)
        {
            foreach (var propriete in element.EnumerateObject())
            {
                // Property names are compared after removing one substring and ignoring case, so
                // spelling variants of a name match the same key.
                if (propriete.Name.Replace(StringResources.jQ(), StringResources.GetString138()).Equals(cle, StringComparison.OrdinalIgnoreCase)
                    && propriete.Value.ValueKind == JsonValueKind.String
                    && propriete.Value.GetString() is { Length: > 0 } valeur)
                {
                    // Keys with these endings hold paths; only the file name is shown, trailing
                    // separators trimmed first so a folder path still gives its last name. If that
                    // leaves nothing, the full value is kept.
                    return cle.EndsWith(StringResources.aEZ(), StringComparison.Ordinal)
                        || cle.EndsWith(StringResources.aEz(), StringComparison.Ordinal)
                        ? Path.GetFileName(valeur.TrimEnd('\\', '/')) is { Length: > 0 } nomFichier ? nomFichier : valeur
                        : valeur.ReplaceLineEndings(StringResources.GetString197());
                }
            }
        }

        return element.GetRawText();
    }

    /// <summary>Remet en forme un texte ligne à ligne, sans les lignes vides.</summary>
    private static string NormalizeLines(string texte)
    {
        // Line endings are unified first so the split on '\n' works for any platform's text; empty
        // pieces and blank lines are then dropped.
        return string.Join(StringResources.GetString197(), texte.ReplaceLineEndings(StringResources.GetString242()).Split('\n')
            .Select(ligne => string.Join(StringResources.GetString19(), ligne.Split(new[] { StringResources.BjW(), StringResources.Bfb(), StringResources.aFu(), StringResources.BjX(), StringResources.aFv() }, StringSplitOptions.None).Where(morceau =>
                morceau.Length > 0))).Where(resultat => resultat.Length > 0));
    }

    /// <summary>L'heure de reprise annoncée dans un message : instant écrit en clair, date locale,
    /// ou durée restante ; null si aucune n'est trouvée ou si elle est déjà passée.</summary>
    private static System.DateTimeOffset? ParseResetTime(string texte)
    {
        var mPar = System.Text.RegularExpressions.Regex.Match(texte,
            StringResources.aeA());
        // An explicit instant is read as UTC when it has no offset; a time already past is ignored
        // so a stale message does not delay work.
        if (mPar.Success && DateTimeOffset.TryParse(mPar.Value,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var instant)
            && instant > DateTimeOffset.Now)
        {
            return instant;
        }

        var mAgy = System.Text.RegularExpressions.Regex.Match(texte,
            StringResources.aea());
        // This form is parsed with a fixed culture so its day and month order does not depend on
        // the machine's settings.
        if (mAgy.Success && DateTime.TryParse(mAgy.Groups[1].Value,
                CultureInfo.GetCultureInfo(StringResources.Uk()),
                DateTimeStyles.AssumeLocal, out var dateHeure) && dateHeure > DateTime.Now)
        {
            return new DateTimeOffset(dateHeure);
        }

        var duree = System.Text.RegularExpressions.Regex.Match(texte,
            StringResources.aeB(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!duree.Success)
        {
            return null;
        }

        // Parts add up, so "1h 30m" gives 1.5 hours; any unit not starting with h or m counts as
        // seconds.
        var ecart = TimeSpan.Zero;
        var parties = System.Text.RegularExpressions.Regex.Matches(duree.Groups[1].Value,
            StringResources.aeb(),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        foreach (System.Text.RegularExpressions.Match partie in parties)
        {
            // A comma decimal is turned into a dot before invariant parsing, so "1,5" reads as
            // 1.5.
            var nombre = double.Parse(partie.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            var unite = partie.Groups[2].Value.ToLowerInvariant();
            ecart += unite.StartsWith('h') ? TimeSpan.FromHours(nombre) : unite.StartsWith('m') ? TimeSpan.FromMinutes(nombre) : TimeSpan.FromSeconds(nombre);
        }

        // A zero total means no usable duration, so null is returned rather than the present
        // moment.
        return ecart > TimeSpan.Zero ? DateTimeOffset.Now + ecart : null;
    }

    /// <summary>Pose, dans l'environnement du processus à lancer, la variable attendue par la CLI.</summary>
    internal static void ApplyEnvironment(ProcessStartInfo infos)
    {
        infos.Environment[StringResources.aeC()] = StringResources.GetString217();
    }

    /// <summary>Lit une liste d'éléments distincts : un tableau JSON (de textes ou d'objets nommés)
    /// ou, à défaut, le premier mot retenu de chaque ligne.</summary>
    private static List<string> ParseDistinctItems(string texte)
    {
        var elements = new List<string>();
        var brut = texte.Trim();
        // JSON is tried only when the text starts like an array or object; invalid JSON falls
        // through to line parsing below.
        if (brut.StartsWith('[') || brut.StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(brut);
                var liste = document.RootElement.ValueKind == JsonValueKind.Array
                    ? document.RootElement
                    : document.RootElement.TryGetProperty(StringResources.aec(), out var propriete) ? propriete : default;
                if (liste.ValueKind == JsonValueKind.Array)
                {
                    foreach (var element in liste.EnumerateArray())
                    {
                        // Array items are either plain strings or objects; for objects the name
                        // fields are tried in this fixed order.
                        var valeur = element.ValueKind == JsonValueKind.String
                            ? element.GetString()
                            : GetStringProperty(element, StringResources.jw()) ?? GetStringProperty(element, StringResources.aeD())
                              ?? GetStringProperty(element, StringResources.ads()) ?? GetStringProperty(element, StringResources.St());
                        if (valeur is { Length: > 0 })
                        {
                            elements.Add(valeur);
                        }
                    }
                }

                // Once JSON parses, its result is returned even when empty; line parsing is not
                // tried as a backup.
                return elements.Distinct().ToList();
            }
            catch (JsonException)
            {
            }
        }

        foreach (var ligne in brut.ReplaceLineEndings(StringResources.GetString242()).Split('\n'))
        {
            // Per line, only the first token that starts with a letter or digit after trimming
            // quote, backtick and star marks is kept, so list bullets and table pipes are skipped.
            var nom = ligne.Split(new[] { ' ', '\t', '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(mot => mot.Trim('`', '"', '\'', '*'))
                .FirstOrDefault(mot => mot.Length > 0 && char.IsLetterOrDigit(mot[0]));
            // Duplicates are dropped here, as with Distinct in the JSON path, and first-seen order
            // is kept.
            if (nom != null && !elements.Contains(nom))
            {
                elements.Add(nom);
            }
        }

        return elements;
    }

    /// <summary>Envoie une demande rapide au modèle donné.</summary>
    public static Task<string> RunQuickPromptAsync(string chemin, string modele, string consigne, string contenu,
        TimeSpan delai, CancellationToken jeton)
    {
        return SendQuickRequestAsync(chemin, consigne, contenu, delai, jeton,
            new SuiviClaude.DemandeRapide(modele, null, null, null));
    }
}
