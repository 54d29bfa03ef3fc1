/*
 * Keeps a project's conversation with the assistant in its log file: each turn loads the log,
 * appends lines for the user, the assistant, launched instructions or errors, saves it back and
 * raises Changee with the file path. ExecuteAsync, ContinueAsync and SubmitAsync hold one shared
 * semaphore for the whole load-edit-save cycle, so turns started through them never interleave.
 * ExecuteAsync decides for each message whether to launch the pending proposal, end the exchange
 * or ask the assistant. Launches go through LaunchInstruction, which passes the instruction plus
 * recent attachments to the caller's lancer callback. Each turn reports back as a Tour record.
 */
using App.Planning;
using IdeaBoard2;
using App.Drawing;
using Domain;
using AiSelection;
using Resources;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Animation;

internal static class ConversationHelper
{
    /// <summary>
    /// Conversation du projet, lue depuis son fichier.
    /// </summary>
    public static Conversation LoadConversation(Project projet) => LogStorage.Load(LogStorage.GetLogPath(projet));

    /// <summary>
    /// Raised with the log file path after every save through SaveConversation. Handlers run
    /// synchronously, inside the lock when the save happens during a turn.
    /// </summary>
    public static event Action<string>? Changee;

    /// <summary>
    /// Lets code outside this class raise Changee for a file it changed itself; with no subscriber
    /// nothing happens.
    /// </summary>
    public static void NotifyChanged(string fichier) => Changee?.Invoke(fichier);

    /// <summary>
    /// Transcript du projet : une paire (qui, texte) par ligne affichee,
    /// horodatee quand l'echange reprend.
    /// </summary>
    public static List<(string Qui, string Texte)> BuildMessages(Conversation conversation)
    {
        // Only these four roles reach the transcript, so blocked and error lines, and any other
        // role, are dropped.
        var lignes = conversation.Lignes
            .Where(ligne => ligne.Qui == StringResources.UserRole()
                || ligne.Qui == StringResources.AnswerRole()
                || ligne.Qui == StringResources.InstructionRole()
                || ligne.Qui == StringResources.PendingRole())
            .ToList();
        var resultat = new List<(string, string)>(lignes.Count);
        for (var index = 0; index < lignes.Count; index++)
        {
            var ligne = lignes[index];
            // The transcript has only two speakers. User lines keep their role with the attachment
            // list appended, answers get their proposed instruction appended, and pending or
            // launched instructions are shown as answers wrapped in a prefix, using Consigne when
            // set and Texte otherwise.
            var (qui, texte) = ligne.Qui switch
            {
                var role when role == StringResources.UserRole() => (StringResources.UserRole(), ligne.Texte
                    + (ligne.Pieces is { Count: > 0 }
                        ? StringResources.AttachmentsPrefix() + string.Join(StringResources.GetString305(), ligne.Pieces) + StringResources.BracketClose()
                        : StringResources.GetString138())),
                var role when role == StringResources.AnswerRole() => (StringResources.AnswerRole(), ligne.Texte
                    + (ligne.Consigne is { } consigne
                        ? StringResources.InstructionPrefix() + consigne + StringResources.BracketClose()
                        : StringResources.GetString138())),
                var role when role == StringResources.PendingRole() => (StringResources.AnswerRole(), StringResources.PendingPrefix()
                    + (ligne.Consigne ?? ligne.Texte) + StringResources.BracketClose()),
                _ => (StringResources.AnswerRole(), StringResources.SentInstructionPrefix()
                    + (ligne.Consigne ?? ligne.Texte) + StringResources.BracketClose()),
            };
            // The previous time comes from the filtered list, so the gap is measured from the last
            // displayed line, not from a dropped error line.
            DateTime? precedent = index > 0 ? lignes[index - 1].Le : null;
            resultat.Add((qui, IsNewTimestamp(precedent, ligne.Le) ? FormatTimestamp(ligne.Le) + StringResources.GetString197() + texte : texte));
        }
        return resultat;
    }

    /// <summary>
    /// A line with the default time never gets a stamp. The first line, a line after one with the
    /// default time, or a line on a new calendar day always gets one. Otherwise a stamp is added
    /// only when the gap is strictly over 30 minutes: 10:00 then 10:30 gets none, 10:00 then 10:31
    /// gets one, and 23:50 then 00:05 the next day gets one despite the 15-minute gap.
    /// </summary>
    internal static bool IsNewTimestamp(DateTime? precedent, DateTime le)
    {
        if (le == default)
            return false;
        if (precedent is not { } avant || avant == default || avant.Date != le.Date)
            return true;
        return le - avant > TimeSpan.FromMinutes(30);
    }

    /// <summary>
    /// Formats with the French culture held by TextFormatter, between the timestamp prefix and
    /// suffix.
    /// </summary>
    internal static string FormatTimestamp(DateTime le)
    {
        return StringResources.TimestampPrefix()
            + le.ToString(StringResources.TimestampFormat(), TextFormatter.Fr)
            + StringResources.TimestampSuffix();
    }

    /// <summary>
    /// Takes the first regex match, joins its groups 1 and 2 with the same separator BuildMessages
    /// puts after a stamp, and parses that exactly with the invariant culture. Returns null when
    /// nothing matches or the parse fails.
    /// </summary>
    internal static DateTime? ParseTimestamp(string texte)
    {
        var correspondance = Regex.Match(texte, StringResources.TimestampPattern());
        return correspondance.Success
            && DateTime.TryParseExact(
                correspondance.Groups[1].Value + StringResources.GetString197() + correspondance.Groups[2].Value,
                StringResources.TimestampParseFormat(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var le)
            ? le
            : null;
    }

    /// <summary>Consigne suivie des pieces jointes arrivees depuis la
    /// derniere consigne, hors celles qu'elle cite deja.</summary>
    public static string BuildInstruction(Conversation conversation, string consigne)
        => ComposeInstruction(conversation, consigne, []);

    /// <summary>
    /// Gathers attachments only from lines after the last instruction line, merges the extra
    /// pieces, removes duplicates ignoring case, and drops any name the instruction already
    /// contains. Example: lines [user with a.png, instruction, user with b.pdf, user with B.PDF]
    /// start at index 2, keep only b.pdf, and if the instruction already mentions b.pdf the
    /// instruction is returned unchanged.
    /// </summary>
    public static string ComposeInstruction(
        Conversation conversation,
        string consigne,
        IEnumerable<string> pieces)
    {
        // With no instruction line FindLastIndex gives -1, so the scan starts at 0 and covers the
        // whole conversation.
        var debut = conversation.Lignes.FindLastIndex(static ligne => ligne.Qui == StringResources.InstructionRole()) + 1;
        var jointes = conversation.Lignes
            .Skip(debut)
            .Where(static ligne => ligne.Pieces != null)
            .SelectMany(static ligne => ligne.Pieces!)
            .Concat(pieces)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(piece => !consigne.Contains(piece, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return jointes.Count == 0
            ? consigne
            : consigne.TrimEnd() + AttachmentHelper.BuildAttachmentHeader(jointes);
    }

    /// <summary>
    /// Ajoute une ligne a la conversation ; une reponse porte le nom et
    /// l'IA qui l'ont produite.
    /// </summary>
    private static void AddLine(Conversation conversation, string qui, string texte, string? consigne = null, Project? projet = null)
    {
        // Le uses local time, the same clock IsNewTimestamp compares.
        var ligne = new ChatMessage
        {
            Qui = qui,
            Texte = texte,
            Consigne = consigne,
            Le = DateTime.Now,
        };
        // Only answer lines record which assistant and name produced them; without a project the
        // current project's reply context is used.
        if (qui == StringResources.AnswerRole())
        {
            var (ia, nom) = projet is null
                ? VoiceAssistant.GetReplyContextForCurrentProject(AppSettings.LoadSettings())
                : VoiceAssistant.PrepareReplyForProject(AppSettings.LoadSettings(), projet);
            ligne.Nom = nom;
            ligne.Ia = ia.ToString();
        }
        conversation.Lignes.Add(ligne);
    }

    /// <summary>
    /// One permit and not reentrant: code running inside a turn, such as a Changee handler, must
    /// not wait on ExecuteAsync, ContinueAsync or SubmitAsync. LaunchInstruction relies on its
    /// caller already holding it.
    /// </summary>
    private static readonly SemaphoreSlim verrou = new(1, 1);

    /// <summary>
    /// Fichiers de conversation dont le tour en cours fait une recherche.
    /// </summary>
    public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool>
        EnRecherche = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every save goes through here so that Changee always follows the write.
    /// </summary>
    private static void SaveConversation(Project projet, Conversation conversation)
    {
        var fichier = LogStorage.GetLogPath(projet);
        LogStorage.Save(fichier, conversation);
        Changee?.Invoke(fichier);
    }

    /// <summary>
    /// Envoi d'un message : une confirmation lance la proposition en
    /// attente, une formule de fin clot l'echange, sinon l'assistant
    /// repond et peut lancer ou proposer une consigne.
    /// </summary>
    public static async Task<Tour> ExecuteAsync(
        Project projet,
        Config2 tache,
        string message,
        Func<string, Config2>? lancer,
        string? consigneModifiee = null)
    {
        // The lock spans the awaited assistant call as well, so a second message waits until the
        // first reply is saved.
        await verrou.WaitAsync();
        try
        {
            var conversation = LoadConversation(projet);
            // An edited proposal only replaces one that is already pending; with none pending the
            // edit is ignored.
            if (conversation.Proposition is not null && consigneModifiee is { Length: > 0 })
                conversation.Proposition = consigneModifiee.Trim();

            // derniereQuestion is set only when the newest user or answer line is an answer,
            // giving the send and closing checks the assistant's last words.
            var dernierEchange = conversation.Lignes.LastOrDefault(
                ligne => ligne.Qui == StringResources.AnswerRole() || ligne.Qui == StringResources.UserRole());
            var derniereQuestion = dernierEchange is not null && dernierEchange.Qui == StringResources.AnswerRole()
                ? dernierEchange.Texte
                : null;
            var proposition = conversation.Proposition;
            // Launch directly when a proposal is pending, a launcher is given, and the message
            // either confirms a send question with a plain statement or is recognised as a send
            // command. The user line is saved by LaunchInstruction.
            if (proposition is not null && lancer is not null
                && (conversation.QuestionEnvoi && VoiceAssistant.IsStatementWithoutQuestion(message)
                    || VoiceAssistant.IsSendCommand(message, derniereQuestion)))
            {
                AddLine(conversation, StringResources.UserRole(), message);
                return LaunchInstruction(projet, conversation, proposition, null, lancer);
            }

            var reglages = AppSettings.LoadSettings();
            // Closing is checked only with nothing pending and at least one of the two end
            // settings enabled.
            if (conversation.Proposition is null
                && (reglages.ConversationFinAuto || reglages.ConversationFermerFin)
                && VoiceAssistant.IsClosingMessage(message, derniereQuestion))
            {
                var veille = VoiceAssistant.NeedsMicStandby(reglages);
                // Mic standby takes priority over closing, and a pause request keeps the
                // conversation open; the reply text follows the same order.
                var fermer = reglages.ConversationFermerFin && !veille && !VoiceAssistant.IsPauseRequest(message);
                var reponseFin = veille
                    ? Translator.Translate(StringResources.StandbyReply())
                    : fermer
                        ? Translator.Translate(StringResources.CloseReply())
                        : Translator.Translate(StringResources.GoodbyeReply());
                AddLine(conversation, StringResources.UserRole(), message);
                AddLine(conversation, StringResources.AnswerRole(), reponseFin, projet: projet);
                // The end flag goes on the answer line just added.
                conversation.Lignes[^1].Fin = fermer;
                SaveConversation(projet, conversation);
                return new Tour(reponseFin, null, false, null, false, fermer);
            }

            // The history is built before the new message is added, which is why the message is
            // passed to ReplyAsync separately.
            var historique = BuildMessages(conversation);
            var derniereReponse = conversation.Lignes.LastOrDefault(
                ligne => ligne.Qui == StringResources.AnswerRole() || ligne.Qui == StringResources.InstructionRole())?.Texte;
            AddLine(conversation, StringResources.UserRole(), message);
            // Saved before the assistant call so the user line survives a failed reply and
            // subscribers can show it at once.
            SaveConversation(projet, conversation);
            var enAttente = conversation.Proposition;
            // The log path keys EnRecherche; the callback marks it while the assistant searches,
            // and the finally block removes it.
            var fichier = LogStorage.GetLogPath(projet);

            VoiceAssistant.Reponse reponse;
            try
            {
                // These assistant-side values are set just for this call and cleared in the
                // finally block.
                VoiceAssistant.MisesDeCote.Value = conversation.DeCote.ToList();
                VoiceAssistant.Suivi.Value = conversation.GetTracking();
                VoiceAssistant.Envoyees.Value = conversation.GetRecentContext();
                reponse = await VoiceAssistant.ReplyAsync(
                    AppSettings.LoadSettings(),
                    projet,
                    tache,
                    historique,
                    message,
                    enAttente,
                    () => EnRecherche[fichier] = true,
                    null,
                    false);
            }
            catch (VoiceAssistant.ConversationBlockedException ex)
            {
                // A blocked reply is logged under its own role, which BuildMessages leaves out,
                // and is not flagged as an error; the proposal stays as it was.
                AddLine(conversation, StringResources.BlockedRole(), ex.Message);
                SaveConversation(projet, conversation);
                return new Tour(ex.Message, conversation.Proposition, conversation.QuestionEnvoi, null, false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
                or TaskCanceledException or IOException or JsonException)
            {
                // Only the listed exception types become an error line with Erreur set; any other
                // type propagates after the finally block has run, with the user line already
                // saved.
                ErrorReporter.Report(ex, true);
                var erreur = Translator.Translate(StringResources.ReplyFailedMessage());
                AddLine(conversation, StringResources.ErrorRole(), erreur);
                SaveConversation(projet, conversation);
                return new Tour(erreur, conversation.Proposition, conversation.QuestionEnvoi, null, true);
            }

            // The assistant chose to send: launch its revised proposal if it gave one, else the
            // pending one, using its text as the reply.
            if (reponse.Envoyer && enAttente is not null && lancer is not null)
                return LaunchInstruction(projet, conversation, reponse.Proposition ?? enAttente, reponse.Texte, lancer);

            // With nothing pending, a new proposal that answers the assistant's last question is
            // launched without asking for confirmation.
            if (enAttente is null && lancer is not null
                && reponse.Proposition is { } proposee
                && VoiceAssistant.IsAnswerToLastQuestion(message, derniereReponse))
                return LaunchInstruction(projet, conversation, proposee, null, lancer);

            conversation.ApplyReply(reponse, enAttente);
            // QuestionEnvoi is set only while a proposal remains and the reply asks whether to
            // send it; the next turn reads it.
            conversation.QuestionEnvoi = conversation.Proposition is not null && VoiceAssistant.IsSendQuestion(reponse.Texte);
            // The proposal is stored as the line's Consigne, which BuildMessages appends to this
            // answer next time.
            AddLine(conversation, StringResources.AnswerRole(), reponse.Texte, reponse.Proposition, projet);
            var actuels = AppSettings.LoadSettings();
            // Settings are reloaded here, and the turn ends only with nothing pending, no mic
            // standby and no pause request.
            var fin = reponse.Ends
                && actuels.ConversationFermerFin
                && !VoiceAssistant.NeedsMicStandby(actuels)
                && conversation.Proposition is null
                && !VoiceAssistant.IsPauseRequest(message);
            conversation.Lignes[^1].Fin = fin;
            SaveConversation(projet, conversation);
            return new Tour(reponse.Texte, conversation.Proposition, conversation.QuestionEnvoi, null, false, fin);
        }
        finally
        {
            // Runs on every path, including early returns before the values were set.
            VoiceAssistant.MisesDeCote.Value = null;
            VoiceAssistant.Suivi.Value = null;
            VoiceAssistant.Envoyees.Value = null;
            EnRecherche.TryRemove(LogStorage.GetLogPath(projet), out _);
            verrou.Release();
        }
    }

    /// <summary>
    /// Lance la consigne modifiee, ou a defaut la proposition en attente.
    /// </summary>
    public static async Task<Tour> ContinueAsync(Project projet, string? consigneModifiee, Func<string, Config2> lancer)
    {
        // Edited text wins over the stored proposal; with neither, an error Tour is returned and
        // nothing is saved.
        await verrou.WaitAsync();
        try
        {
            var conversation = LoadConversation(projet);
            var consigne = consigneModifiee is { Length: > 0 }
                ? consigneModifiee.Trim()
                : conversation.Proposition;
            if (consigne is null)
                return new Tour(Translator.Translate(StringResources.NothingToLaunchMessage()), null, false, null, true);
            return LaunchInstruction(projet, conversation, consigne, null, lancer);
        }
        finally
        {
            verrou.Release();
        }
    }

    /// <summary>
    /// Keeps only the assistant choice and model and drops every line and proposal; it does not
    /// take the lock.
    /// </summary>
    public static void ResetConversation(Project projet)
    {
        var ancienne = LoadConversation(projet);
        SaveConversation(projet, new Conversation
        {
            Ia = ancienne.Ia,
            Modele = ancienne.Modele,
        });
    }

    /// <summary>
    /// Builds the instruction with pending attachments and hands it to lancer. On
    /// InvalidOperationException or IOException it logs an error line and keeps the proposal; other
    /// exceptions propagate without saving.
    /// </summary>
    private static Tour LaunchInstruction(
        Project projet,
        Conversation conversation,
        string consigne,
        string? dit,
        Func<string, Config2> lancer)
    {
        Config2 creee;
        try
        {
            creee = lancer(BuildInstruction(conversation, consigne));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            ErrorReporter.Report(ex, true);
            var erreur = Translator.Translate(StringResources.LaunchFailedMessage());
            // Proposition non acquittee : elle reste pour un nouvel essai.
            AddLine(conversation, StringResources.ErrorRole(), erreur);
            SaveConversation(projet, conversation);
            return new Tour(erreur,
                conversation.Proposition, conversation.QuestionEnvoi, null, Erreur: true);
        }

        conversation.Proposition = null;
        conversation.QuestionEnvoi = false;
        // When PromoteNextAside returns true, the proposal it sets becomes the next one to offer.
        var suivante = conversation.PromoteNextAside() ? conversation.Proposition : null;

        var active = TaskHelper.HasActivity(creee);
        // The assistant's own words win; otherwise the reply depends on whether the created task
        // already shows activity.
        var reponse = dit is { Length: > 0 }
            ? dit
            : active
                ? Translator.Translate(StringResources.TaskActiveReply())
                : Translator.Translate(StringResources.TaskStartedReply());
        var titre = (active ? Translator.Translate(StringResources.TaskActiveTitle()) : Translator.Translate(StringResources.TaskStartedTitle()))
            + StringResources.TitlePrefix() + creee.Titre + StringResources.TitleSuffix();
        // With a follow-up the instruction line comes first, so the answer carrying the next
        // proposal is the last line; otherwise the instruction line is last. Either way it is
        // added after BuildInstruction, so these attachments are not offered again.
        if (suivante is not null)
        {
            reponse = VoiceAssistant.AddFollowUpQuestion(reponse, suivante);
            AddLine(conversation, StringResources.InstructionRole(), titre, consigne);
            AddLine(conversation, StringResources.AnswerRole(), reponse, suivante, projet);
        }
        else
        {
            AddLine(conversation, StringResources.AnswerRole(), reponse, projet: projet);
            AddLine(conversation, StringResources.InstructionRole(), titre, consigne);
        }
        SaveConversation(projet, conversation);

        return new Tour(reponse, conversation.Proposition, conversation.QuestionEnvoi, creee, false);
    }

    /// <summary>
    /// Remplace la proposition en attente par la consigne modifiee et
    /// la fait avancer parmi celles mises de cote, sans rien lancer.
    /// </summary>
    public static async Task<Tour> SubmitAsync(Project projet, string? consigneModifiee)
    {
        // The edit is saved only when PromoteAside reports a change; otherwise it is discarded
        // along with the loaded conversation.
        await verrou.WaitAsync();
        try
        {
            var conversation = LoadConversation(projet);
            if (conversation.Proposition is not null && consigneModifiee is { Length: > 0 })
                conversation.Proposition = consigneModifiee.Trim();
            if (conversation.PromoteAside(conversation.Proposition))
                SaveConversation(projet, conversation);
            return new Tour(StringResources.GetString138(), conversation.Proposition, conversation.QuestionEnvoi, null, false);
        }
        finally
        {
            verrou.Release();
        }
    }

    /// <summary>
    /// Result of one turn: the text to show, the proposal pending afterwards, whether a send
    /// question is open, the task created by lancer if any, whether the turn failed, and whether it
    /// ends the conversation.
    /// </summary>
    public sealed record Tour(
        string Reponse,
        string? Proposition,
        bool QuestionEnvoi,
        Config2? Creee,
        bool Erreur,
        bool Fin = false);
}
