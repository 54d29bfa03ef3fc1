/*
 * Turns model replies and task state into text and decisions for the orchestrator. It summarises
 * improvement rounds, pulls two bounded numbers and a list out of the last JSON object in a reply,
 * recognises plans that split a request into parts, and builds status and elapsed-time lines. It
 * also keeps per-task state that the rest of the class shares: enDecoupe marks tasks being split,
 * retenusDecoupe holds instruction corrections received meanwhile until FlushSplitMessages applies
 * them, and reglagesVus keeps each project's last settings so RefreshAll can log changes into task
 * journals. Stop saves running tasks as waiting before cancelling their token sources.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Animation;
using App.Drawing;
using AiSelection;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    /// <summary>Résumé d'un tour d'amélioration : étape de correction, ou dernière version avec ses fichiers et ses corrections.</summary>
    private static string BuildProjectSummary(Improvement amelioration)
    {
        // In the correction step the summary lists the items under correction, numbered, plus the
        // count of versions so far; every other step describes the last version instead.
        if (amelioration.Etape == ReviewStep.Correction)
        {
            // Zero or one item uses a single fixed text; otherwise the count sits between two
            // texts, so three items give prefix, "3", suffix.
            string enCorrection = amelioration.EnCorrection.Count <= 1
                ? StringResources.GetString6620()
                : $"{StringResources.GetString6621()}{amelioration.EnCorrection.Count}{StringResources.GetString6622()}";
            return string.Concat(
                $"{StringResources.GetString6617()}{amelioration.Tour}{StringResources.GetString6618()}{StringResources.GetString6619()}{enCorrection}{StringResources.GetString197()}",
                StringResources.GetString6623(),
                string.Join(StringResources.GetString242(), amelioration.EnCorrection.Select(Lookups.Instance.FormatNumberedItem)),
                StringResources.GetString6624(),
                $"{StringResources.GetString6625()}{amelioration.Versions.Count}{StringResources.GetString6626()}",
                StringResources.GetString6627());
        }
        // Outside the correction step at least one version must exist, because indexing with [^1]
        // throws on an empty list.
        Attempt derniere = amelioration.Versions[^1];
        // With a file list present, at most 40 files are shown indented, then the last version's
        // fixes with a marker; without one, only the fixes are shown, dash-prefixed. Both forms
        // end with Reference.
        if (amelioration.Fichiers != null)
        {
            return string.Concat(
                $"{StringResources.GetString6617()}{amelioration.Tour}{StringResources.GetString6628()}{derniere.Numero}{StringResources.GetString6629()}",
                StringResources.GetString6630(),
                amelioration.Fichiers.Count > 0
                    ? StringResources.GetString6631() + string.Join(StringResources.GetString242(), amelioration.Fichiers.Take(40).Select(Lookups.Instance.PrefixWithIndent)) + StringResources.GetString242()
                    : StringResources.GetString138(),
                StringResources.GetString6632(),
                derniere.Corriges.Count > 0
                    ? StringResources.GetString6633() + string.Join(StringResources.GetString242(), derniere.Corriges.Select(Lookups.Instance.PrefixWithMarker)) + StringResources.GetString242()
                    : StringResources.GetString138(),
                StringResources.GetString6634(),
                amelioration.Reference);
        }
        return string.Concat(
            $"{StringResources.GetString6617()}{amelioration.Tour}{StringResources.GetString6628()}{derniere.Numero}{StringResources.GetString1687()}",
            StringResources.GetString6635(),
            derniere.Corriges.Count > 0
                ? StringResources.GetString6636() + string.Join(StringResources.GetString242(), derniere.Corriges.Select(Lookups.Instance.PrefixWithDash)) + StringResources.GetString242()
                : StringResources.GetString138(),
            StringResources.GetString6637(),
            amelioration.Reference);
    }

    /// <summary>Cherche, en partant de la fin de la réponse, le dernier objet JSON qui porte les deux limites chiffrées et la liste associée.</summary>
    private static (int, int, List<string>)? ParseJsonLimits(string texte)
    {
        // Only the tail is searched: a 50000-character reply is cut to its last 30000 characters,
        // starting at offset 20000.
        if (texte.Length > 30000)
        {
            texte = texte.Substring(texte.Length - 30000);
        }
        // Opening braces are tried from last to first; the ternary ends the loop after index 0
        // instead of searching backwards from -1.
        for (int debut = texte.LastIndexOf('{'); debut >= 0; debut = debut == 0 ? -1 : texte.LastIndexOf('{', debut - 1))
        {
            string suite = texte.Substring(debut);
            // A tail that does not contain the key text cannot hold the object, so it is skipped
            // before any parsing.
            if (!suite.Contains(StringResources.GetString6638(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Closing braces are also tried from last to first, so trailing prose after the object
            // is cut away; the longest slice that parses wins.
            for (int fin = suite.LastIndexOf('}'); fin > 0; fin = suite.LastIndexOf('}', fin - 1))
            {
                JsonDocument document;
                try
                {
                    document = JsonDocument.Parse(suite.Substring(0, fin + 1));
                }
                catch (JsonException)
                {
                    // A slice that does not parse is retried with a shorter one that ends at an
                    // earlier closing brace.
                    continue;
                }
                using (document)
                {
                    JsonElement racine = document.RootElement;
                    if (racine.ValueKind != JsonValueKind.Object)
                    {
                        // A parsed root that is not an object, or that lacks either number,
                        // abandons this opening brace entirely and moves to the previous one
                        // rather than trying shorter slices.
                        break;
                    }
                    // The first number may sit under either of two keys; both numbers must convert
                    // through ToNullableInt or the candidate is rejected.
                    if (ToNullableInt(FindJsonProperty(racine, [StringResources.GetString6639(), StringResources.GetString6640()])) is not { } premiere
                        || ToNullableInt(FindJsonProperty(racine, [StringResources.GetString6641()])) is not { } seconde)
                    {
                        break;
                    }
                    List<string> liste = [];
                    // The list is read from either of two keys and only when it is an array.
                    // Strings are kept as they are, objects contribute their string properties
                    // joined together, other kinds and blank values are dropped, and every kept
                    // value is trimmed. A missing list gives an empty one, not a failure.
                    if (FindJsonProperty(racine, [StringResources.GetString6642(), StringResources.GetString850()]) is { ValueKind: JsonValueKind.Array } tableau)
                    {
                        foreach (JsonElement element in tableau.EnumerateArray())
                        {
                            string? valeur = element.ValueKind == JsonValueKind.String
                                ? element.GetString()
                                : element.ValueKind == JsonValueKind.Object
                                    ? string.Join(StringResources.GetString235(), element.EnumerateObject().Where(Lookups.Instance.IsStringProperty).Select(Lookups.Instance.GetStringValue))
                                    : null;
                            if (!string.IsNullOrWhiteSpace(valeur))
                            {
                                liste.Add(valeur.Trim());
                            }
                        }
                    }
                    // Both numbers are clamped, the first to 0..60 and the second to 0..40, so 90
                    // becomes 60 and -5 becomes 0.
                    return (Math.Clamp(premiere, 0, 60), Math.Clamp(seconde, 0, 40), liste);
                }
            }
        }
        // Null means no opening brace led to an object carrying both numbers.
        return null;
    }

    /// <summary>
    /// Normalises line endings and cleans each line, then takes the last line accepted by
    /// IsLabelLine and keeps what follows its first colon. With no colon, IndexOf gives -1 and the
    /// whole line is kept. With no such line, the first two non-empty lines are joined. The result
    /// is truncated to 300 characters.
    /// </summary>
    private static string ExtractSummaryLine(string texte)
    {
        List<string> lignes = texte.ReplaceLineEndings(StringResources.GetString242()).Split('\n').Select(Lookups.Instance.CleanListItem).ToList();
        string? ligne = lignes.LastOrDefault(Lookups.Instance.IsLabelLine);
        return TextFormatter.Truncate(ligne != null
            ? ligne.Substring(ligne.IndexOf(':') + 1).Trim()
            : string.Join(StringResources.GetString197(), lignes.Where(Lookups.Instance.IsNotEmptyText).Take(2)), 300);
    }

    public static string BuildStatusMessage(string texte)
    {
        // Lines starting with a tab are reduced to file names; at most eight distinct non-empty
        // names are kept, in order of first appearance.
        List<string> fichiers = texte.Replace(StringResources.GetString324(), StringResources.GetString138()).Split('\n')
            .Where(Lookups.Instance.StartsWithTab).Select(Lookups.Instance.GetFileNameTrimmed).Where(Lookups.Instance.IsNotEmptyCheck).Distinct().Take(8).ToList();
        // The same three cases exist in each language. The first marker text wins, and only that
        // case lists the collected files, when there are any.
        if (Translator.Anglais)
        {
            if (texte.Contains(StringResources.GetString6643(), StringComparison.OrdinalIgnoreCase))
            {
                return StringResources.GetString6644()
                    + (fichiers.Count > 0 ? StringResources.GetString6645() + string.Join(StringResources.GetString366(), fichiers) + StringResources.GetString381() : StringResources.GetString138())
                    + StringResources.GetString6646();
            }
            if (texte.Contains(StringResources.GetString6647(), StringComparison.OrdinalIgnoreCase))
            {
                return StringResources.GetString6648();
            }
            return StringResources.GetString6649();
        }
        if (texte.Contains(StringResources.GetString6643(), StringComparison.OrdinalIgnoreCase))
        {
            return StringResources.GetString6650()
                + (fichiers.Count > 0 ? StringResources.GetString6651() + string.Join(StringResources.GetString366(), fichiers) + StringResources.GetString381() : StringResources.GetString138())
                + StringResources.GetString6652();
        }
        if (texte.Contains(StringResources.GetString6647(), StringComparison.OrdinalIgnoreCase))
        {
            return StringResources.GetString6653();
        }
        return StringResources.GetString6654();
    }

    /// <summary>Arrêt immédiat de toutes les conversations en cours, à la clôture de l'app.</summary>
    public void Stop()
    {
        // The closing flag is set first, and running tasks are marked waiting and saved before
        // their cancellation, so the stored projects show them as waiting. Cancellation runs over
        // a copy of the token sources, so changes to enCours during it do not disturb the loop.
        fermeture = true;
        foreach (Config2 tache in enCours.Keys)
        {
            tache.Statut = JobState.EnAttente;
        }
        ProjectStore.SaveProjects(projects);
        foreach (CancellationTokenSource cts in enCours.Values.ToList())
        {
            cts.Cancel();
        }
    }

    /// <summary>
    /// Order matters: setting changes are logged against the previous snapshot, projects are saved,
    /// listeners are told, and ready tasks are dispatched last.
    /// </summary>
    public void RefreshAll()
    {
        LogSettingChanges();
        ProjectStore.SaveProjects(projects);
        Change?.Invoke();
        DispatchReadyTasks();
    }

    /// <summary>Réglages dont un changement mérite une mention dans le journal des tâches du projet.</summary>
    private static Dictionary<string, string> BuildSettingsMap(Project projet, AppSettings configuration) => new()
    {
        [StringResources.GetString6655()] = Autonomy.IsLedgerMode(projet, configuration) ? StringResources.GetString6657() : StringResources.GetString6656(),
        [StringResources.GetString2313()] = StringResources.GetString6658() + (Autonomy.IsAutoAutonomy(projet) ? StringResources.GetString2202() : Autonomy.AutonomyLevelOf(projet).Icone + StringResources.GetString197() + Autonomy.AutonomyLevelOf(projet).Nom),
        [StringResources.GetString3447()] = AutomationHelper.IsAutoImprovementOn(projet) ? StringResources.GetString6660() : StringResources.GetString6659(),
        [StringResources.GetString5308()] = StringResources.GetString6661() + (SkillManager.IsAutoSkillsEnabled(projet, configuration) ? StringResources.GetString6663() : StringResources.GetString6662()) + (projet.SkillsToujours.Count > 0 ? StringResources.GetString6664() + string.Join(StringResources.GetString366(), projet.SkillsToujours) + StringResources.GetString381() : StringResources.GetString138()),
        [StringResources.GetString6665()] = Autonomy.UsesSimpleAnswers(projet) ? StringResources.GetString6667() : StringResources.GetString6666()
    };

    /// <summary>
    /// Reloads the settings and compares each project's settings map with the one seen before. A
    /// key that is missing from the previous map counts as changed. Each journaled task that is not
    /// being improved gets a timestamped mention in its in-memory journal, which requires an entry
    /// in journaux for that task, and in its journal file. The wording depends on whether the
    /// task's input session accepted a quiet notice. File errors are reported without stopping the
    /// loop.
    /// </summary>
    private void LogSettingChanges()
    {
        AppSettings configuration = AppSettings.LoadSettings();
        foreach (Project projet in projects)
        {
            Dictionary<string, string> maintenant = BuildSettingsMap(projet, configuration);
            if (!reglagesVus.TryGetValue(projet, out Dictionary<string, string>? avant))
            {
                reglagesVus[projet] = maintenant; // première ouverture : rien à signaler du passé
                continue;
            }
            // Only the new values are gathered, so each value text stands for its change on its
            // own.
            List<string> changements = maintenant.Where(pair => avant.GetValueOrDefault(pair.Key) != pair.Value).Select(pair => pair.Value).ToList();
            if (changements.Count > 0)
            {
                foreach (Config2 tache in projet.Taches.Where(IsJournaledNotImproved))
                {
                    string resume = string.Join(StringResources.GetString366(), changements);
                    bool silencieux = canaux.TryGetValue(tache, out InputSession? canal) && canal.SendQuiet(StringResources.GetString6668() + resume + StringResources.GetString6669());
                    string mention = $"{StringResources.GetString1706()}{DateTime.Now.ToString(StringResources.GetString4994())}{StringResources.GetString6670()}" + (silencieux ? StringResources.GetString6673() + resume : StringResources.GetString6671() + resume + StringResources.GetString6672());
                    journaux[tache].Add(mention);
                    try
                    {
                        ClaudeRunner2.WriteJournalLine(tache.Journal, mention);
                    }
                    catch (IOException ex)
                    {
                        ErrorReporter.Report(ex, false);
                    }
                }
            }
            // The snapshot is replaced even when nothing changed, so the next call compares
            // against the current state.
            reglagesVus[projet] = maintenant;
        }
    }

    /// <summary>Retient une correction de consigne proposée pendant un découpage, pour l'appliquer une fois le découpage terminé.</summary>
    private bool QueueSplitMessage(Config2 tache, string message, IReadOnlyList<string> lignes)
    {
        // False tells the caller the task is not being split and the message should take its
        // normal path.
        if (!enDecoupe.ContainsKey(tache))
        {
            return false;
        }
        if (!retenusDecoupe.TryGetValue(tache, out List<(string Message, IReadOnlyList<string> Lignes)>? reportes))
        {
            retenusDecoupe[tache] = reportes = [];
        }
        // A message already held with the same text is not added twice, but Change is still raised
        // and true returned.
        if (!reportes.Any(p => p.Message == message))
        {
            reportes.Add((message, lignes));
        }
        Change?.Invoke();
        return true;
    }

    private void FlushSplitMessages(Config2 tache)
    {
        // Remove both reads and clears the held messages, so a second flush does nothing.
        if (!retenusDecoupe.Remove(tache, out List<(string Message, IReadOnlyList<string> Lignes)>? reportes))
        {
            return;
        }
        foreach ((string message, IReadOnlyList<string> lignes) in reportes)
        {
            // Each held message is appended to the instruction after a separator, and its lines
            // join Pieces only when they are not already there.
            tache.Consigne = tache.Consigne.TrimEnd() + StringResources.GetString863() + message;
            tache.Pieces.AddRange(lignes.Where(p => !tache.Pieces.Contains(p)));
        }
        // MinutesPrevues is reset once after all messages, and only when something was held.
        tache.MinutesPrevues = null;
    }

    /// <summary>Corrections retenues pendant le découpage, en attente d'application.</summary>
    public IReadOnlyList<string> GetSplitMessages(Config2 tache) => retenusDecoupe.TryGetValue(tache, out List<(string Message, IReadOnlyList<string> Lignes)>? reportes) ? reportes.Select(p => p.Message).ToList() : [];

    /// <summary>
    /// Whole seconds since the split started, truncated; null when the task is not being split.
    /// </summary>
    public int? GetSplitElapsedSeconds(Config2 tache) => enDecoupe.TryGetValue(tache, out DateTime debut) ? (int)(DateTime.Now - debut).TotalSeconds : null;

    /// <summary>Ligne de temps écoulé pour l'affichage de la tâche.</summary>
    public string? DescribeTaskTime(Config2 tache)
    {
        // Priority is splitting time first, then the task's elapsed time, then the other elapsed
        // count when sorted messages exist; otherwise there is no line.
        int? secondes = GetSplitElapsedSeconds(tache);
        if (secondes is { } decoupe)
        {
            return $"{Translator.Translate(StringResources.GetString6677())}{StringResources.GetString6675()}{decoupe}{StringResources.GetString2189()}";
        }
        secondes = GetElapsedSeconds(tache);
        if (secondes is { } en)
        {
            return $"{Translator.Translate(StringResources.GetString6676())}{StringResources.GetString6675()}{en}{StringResources.GetString2189()}";
        }
        return GetSortedMessages(tache).Count > 0 ? $"{Translator.Translate(StringResources.GetString6674())}{StringResources.GetString6675()}{GetElapsedSeconds2(tache)}{StringResources.GetString2189()}" : null;
    }

    private bool ShouldSplitReply(Project projet, string message, Config2? conversation)
    {
        // Every condition must hold: multitasking on, a task limit of at least 2, a trimmed
        // message of at least 100 characters, no conversation or one not under improvement, and a
        // match of SignesPlusieurs. The regex is checked last, so the cheap tests skip it.
        return IsMultitaskActive(projet) && GetTaskLimit(projet) >= 2 && message.Trim().Length >= 100
            && (conversation is null || !conversation.EnAmelioration)
            && HasMultipleSigns(message);
    }

    public static bool HasMultipleSigns(string texte) => SignesPlusieurs.IsMatch(texte.Trim());

    /// <summary>Dernière demande de la conversation, ou à défaut la consigne.</summary>
    private static string GetLastMessageText(Config2 tache)
    {
        // Takes the last exchange accepted by IsManualActive and falls back to the instruction
        // when there is none.
        string texte = tache.Echanges.LastOrDefault(Lookups.Instance.IsManualActive)?.Message ?? tache.Consigne;
        return texte.Trim();
    }

    /// <summary>Un appel au modèle : réponse simulée, OpenRouter ou fournisseur du projet, selon les réglages.</summary>
    private static Task<string> CallModelAsync(AppSettings configuration, Project projet, string consigne, string contenu, int maxTokens, TimeSpan delai, CancellationToken jeton)
    {
        // The call's parameters are carried by an AiCallRunner, whose RunAi performs the call.
        var appel = new AiCallRunner { conf = configuration, projet = projet, consigne = consigne, contenu = contenu, maxTokens = maxTokens, delai = delai, jeton = jeton };
        return appel.RunAi();
    }

    private static Task<string> CallModelWithTimeoutAsync(AppSettings configuration, Project projet, string consigne, string contenu, int maxTokens, TimeSpan delai)
    {
        // Passes CancellationToken.None, leaving the limit on the call to the delai value given to
        // AiCallRunner.
        return CallModelAsync(configuration, projet, consigne, contenu, maxTokens, delai, CancellationToken.None);
    }

    public static WorkEstimate? ParsePlan(string? texte, bool suitesPermises)
    {
        if (texte == null)
        {
            return null;
        }
        List<string> lignes = texte.Replace(StringResources.GetString324(), StringResources.GetString138()).Split('\n').Select(Lookups.Instance.TrimStars).Where(Lookups.Instance.HasText).ToList();
        int entete = lignes.FindIndex(Lookups.Instance.IsTaskLine);
        // A plan needs a header line found by IsTaskLine whose key before the colon passes
        // HasOtherPrefix; otherwise there is no plan.
        if (entete < 0 || !HasOtherPrefix(GetKeyBeforeColon(lignes[entete])))
        {
            return null;
        }
        string ligneEntete = lignes[entete];
        int deuxPoints = ligneEntete.IndexOf(':');
        // The title is the text after the first colon, trimmed, with trailing dots dropped and one
        // pattern removed case-insensitively. A colon at index 0, or none at all, gives the
        // resource text.
        string titre = Regex.Replace(deuxPoints > 0 ? ligneEntete.Substring(deuxPoints + 1).Trim().TrimEnd('.') : StringResources.GetString138(), StringResources.GetString6678(), StringResources.GetString138(), RegexOptions.IgnoreCase);
        List<TaskPart> parties = [];
        foreach (string ligne in lignes.Skip(entete + 1))
        {
            // Only lines after the header that match DebutPartie become parts, and the matched
            // start is stripped.
            Match debut = DebutPartie.Match(ligne);
            if (!debut.Success)
            {
                continue;
            }
            string textePartie = ligne.Substring(debut.Length).Trim().Trim('*').Trim();
            bool autreGenre = false;
            bool suite = false;
            // The duration is tried before and after the kind mark, so it may stand on either side
            // of it.
            int? minutes = ExtractDuration(ref textePartie);
            Match marque = MarquePartie.Match(textePartie);
            if (marque.Success)
            {
                // A normalised kind that starts with either of two prefixes marks a continuation,
                // but only when suitesPermises allows it; any other kind sets autreGenre.
                string genre = NormalizeText(marque.Groups[1].Value);
                if (genre.StartsWith(StringResources.GetString1541(), StringComparison.Ordinal) || genre.StartsWith(StringResources.GetString6679(), StringComparison.Ordinal))
                {
                    suite = suitesPermises;
                }
                else
                {
                    autreGenre = true;
                }
                textePartie = textePartie.Substring(marque.Length).Trim();
            }
            if (minutes is null)
            {
                minutes = ExtractDuration(ref textePartie);
            }
            textePartie = textePartie.Trim('*', '`', '"', '«', '»', ' ');
            // After stripping quotes, asterisks and backticks, parts shorter than 8 characters are
            // dropped.
            if (textePartie.Length >= 8)
            {
                parties.Add(new TaskPart(textePartie, autreGenre, suite, minutes));
            }
        }
        List<TaskPart> retenues = parties.Where(Lookups.Instance.IsNotSplit).ToList();
        // At least two parts must pass IsNotSplit, and they must not all be continuations. The
        // estimate still carries every parsed part, including the ones filtered here.
        if (retenues.Count < 2 || retenues.All(Lookups.Instance.IsContinuation))
        {
            return null;
        }
        return new WorkEstimate(titre, parties, null);
    }

    internal static bool IsIndependentSplit(string? texte)
    {
        // A null text is replaced by a resource text before splitting, and the block runs from the
        // first line accepted by StartsWithEnd for as long as lines stay allowed.
        List<string> lignes = (texte ?? StringResources.GetString138()).Replace(StringResources.GetString324(), StringResources.GetString138()).Split('\n').Select(Lookups.Instance.TrimStarsAndTicks).ToList();
        int debut = lignes.FindIndex(Lookups.Instance.StartsWithEnd);
        string bloc = debut < 0
            ? StringResources.GetString138()
            : string.Join(StringResources.GetString305(), lignes.Skip(debut).TakeWhile(Lookups.Instance.IsAllowedLine).Select(Lookups.Instance.StripLeadingMarker).Where(Lookups.Instance.HasContent));
        // Two matches of Independant are enough on their own.
        if (Independant.Matches(bloc).Count >= 2)
        {
            return true;
        }
        // Otherwise the block needs two pieces split on ';' or '+', or two matches of the resource
        // pattern, and the answer line must also match FaussesRaisons.
        return (bloc.Split(new[] { ';', '+' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2 || Regex.Matches(bloc, StringResources.GetString1580()).Count >= 2)
            && FaussesRaisons.IsMatch(ExtractAnswerLine(texte));
    }
}
