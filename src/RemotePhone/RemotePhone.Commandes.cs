using System.Globalization;
using System.Text.Json;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using SuiviClaude;
using Txt = global::Resources.StringResources;

namespace RemotePhone;

internal sealed partial class PhoneBridge
{
    // -----------------------------------------------------------------------------------------
    // Commandes envoyées par le téléphone
    // -----------------------------------------------------------------------------------------

    /// <summary>
    /// Exécute une commande du téléphone ; le corps de la demande porte ses paramètres :
    /// <c>tache</c> (projet, texte, photos, dépôts) ajoute et lance une tâche ;
    /// <c>conversation</c> (action, projet, tache, message, consigne) mène la conversation du projet ;
    /// <c>chat</c> / <c>libre</c> (texte, voix, modele pour le libre, photos, dépôts) et
    /// <c>chat-effacer</c> / <c>libre-effacer</c> pour les deux chats ; <c>fichiers</c> dépose des
    /// fichiers ; <c>dictee</c> (audio : WAV en base64) transcrit ; <c>ia</c> (projet, cle),
    /// <c>effort</c> (projet, effort), <c>multitache</c> (projet, actif) et <c>depart</c> (cle)
    /// règlent l'IA, l'effort, le multitâche et le mode de départ.
    /// </summary>
    public async Task<ReponseTelephone> SendCommand(string commande, JsonElement parametres)
    {
        TaskOrchestrator? orch = orchestrateur;
        if (orch is null)
            return new ReponseTelephone(false, Txt.bTd(), null, null);
        string Texte(string nom) => parametres.ValueKind == JsonValueKind.Object && parametres.TryGetProperty(nom, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : Txt.GetString138();
        bool Oui(string nom) => parametres.ValueKind == JsonValueKind.Object && parametres.TryGetProperty(nom, out JsonElement v) && v.ValueKind == JsonValueKind.True;
        try
        {
            switch (commande)
            {
                case "tache":
                    return await AddTaskAsync(orch, Texte("projet"), Texte("texte"), Pieces()).ConfigureAwait(false);
                case "conversation":
                    return await ConverseAsync(Texte("action"), Texte("projet"), Texte("tache"), Texte("message"), Texte("consigne")).ConfigureAwait(false);
                case "chat":
                {
                    List<string> images = Pieces();
                    return await OnUi(() => AskChat(Texte("texte"), images, Oui("voix"))).ConfigureAwait(false);
                }
                case "chat-effacer":
                    return await OnUi(ClearChat).ConfigureAwait(false);
                case "libre":
                {
                    List<string> images = Pieces();
                    return await OnUi(() => AskFree(Texte("texte"), images, Texte("modele"), Oui("voix"))).ConfigureAwait(false);
                }
                case "libre-effacer":
                    return await OnUi(ClearFree).ConfigureAwait(false);
                case "fichiers":
                    return SaveUploads(parametres);
                case "dictee":
                    return await TranscribeAsync(Texte("audio")).ConfigureAwait(false);
                case "ia":
                    return await OnProjectAsync(orch, Texte("projet"), projet => AiSelector.SelectChoice(projet, Texte("cle"))
                        ? new ReponseTelephone(true, ProviderNameFor(projet), null, null)
                        : new ReponseTelephone(false, Txt.GetString138(), null, null)).ConfigureAwait(false);
                case "effort":
                    return await OnProjectAsync(orch, Texte("projet"), projet => SetEffort(projet, Texte("effort"))).ConfigureAwait(false);
                case "multitache":
                    return await OnProjectAsync(orch, Texte("projet"), projet =>
                    {
                        MultitaskToggle.SetMultitask(projet, Oui("actif"));
                        return new ReponseTelephone(true, Txt.GetString138(), null, null);
                    }).ConfigureAwait(false);
                case "depart":
                    return StartupChoice.Choisir(Texte("cle"))
                        ? new ReponseTelephone(true, Txt.GetString138(), null, null)
                        : new ReponseTelephone(false, Texte("cle"), null, null);
                default:
                    return new ReponseTelephone(false, Txt.PhoneUnknownCommand() + commande, null, null);
            }
        } catch (Exception ex) when (ex is InvalidOperationException or FormatException or IOException or UnauthorizedAccessException or TimeoutException)
        {
            // Invalid photos, unreadable base64 or a window that no longer answers fail only this
            // command; the bridge keeps serving.
            return new ReponseTelephone(false, ex.Message, null, null);
        }

        // Photos sent with the request, then files deposited earlier and named by their ids.
        List<string> Pieces() => SavePhotos(parametres).Concat(DepotImages(parametres)).ToList();
    }

    /// <summary>Ajoute une tâche au projet désigné et la lance (sur le fil de l'interface).</summary>
    private static async Task<ReponseTelephone> AddTaskAsync(TaskOrchestrator orch, string cleProjet, string texte, List<string> pieces)
    {
        if (texte.Trim() == Txt.GetString138())
            return new ReponseTelephone(false, Txt.GetText11724(), null, null);
        if (WriteGate.EcritureFermee)
            return new ReponseTelephone(false, WriteGate.TexteFerme, null, null);
        return await OnUi(() =>
        {
            Project? projet = OpenProjects(orch).FirstOrDefault(p => ProjectKey(p) == cleProjet);
            if (projet is null)
                return new ReponseTelephone(false, Txt.GetText11670(), null, null);
            Config2 tache = CreateTask(orch, projet, texte.Trim(), pieces);
            rafraichir?.Invoke();
            return new ReponseTelephone(true, tache.Titre, tache.Id, null);
        }).ConfigureAwait(false);
    }

    /// <summary>Applique un réglage à un projet ouvert, sur le fil de l'interface.</summary>
    private static Task<ReponseTelephone> OnProjectAsync(TaskOrchestrator orch, string cleProjet, Func<Project, ReponseTelephone> regler)
    {
        return OnUi(() =>
        {
            Project? projet = OpenProjects(orch).FirstOrDefault(p => ProjectKey(p) == cleProjet);
            if (projet is null)
                return new ReponseTelephone(false, Txt.GetText11670(), null, null);
            ReponseTelephone reponse = regler(projet);
            rafraichir?.Invoke();
            return reponse;
        });
    }

    /// <summary>
    /// La tâche regardée sur le téléphone : son état, sa consigne, ses échanges, son résultat, les
    /// lignes de journal et le texte en direct que le téléphone n'a pas encore.
    /// </summary>
    private static void WriteTaskDetail(Utf8JsonWriter x, TaskOrchestrator orch, Project projet, Config2 tache, VueTelephone vue)
    {
        x.WritePropertyName("tache");
        WriteTask(x, orch, projet, tache);
        x.WriteStartObject("detail");
        x.WriteString(Txt.jw(), tache.Id);
        x.WriteString("consigne", tache.Consigne);
        if (tache.Erreur is { } erreur)
            x.WriteString("erreur", erreur);
        if (tache.Bilan is { } bilan)
            x.WriteString("bilan", bilan);
        x.WriteStartArray("echanges");
        foreach (Exchange2 echange in tache.Echanges.TakeLast(40))
        {
            x.WriteStartObject();
            x.WriteString(Txt.LW(), echange.Message);
            x.WriteString(Txt.GetString336(), echange.Timestamp.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            x.WriteEndObject();
        }
        x.WriteEndArray();

        // The result is sent again only when it differs from the version the phone already has.
        string version = $"{tache.Resultat?.Length ?? -1}:{tache.FinLe?.UtcTicks ?? 0}";
        x.WriteString("resultatVersion", version);
        if (tache.Resultat is { } resultat && vue.Resultat != version)
            x.WriteString("resultat", resultat);

        // Log lines: when the phone's last line is still at the same place, only the lines after
        // it are sent; otherwise the last 300 lines are sent again from scratch.
        IReadOnlyList<string> lignes = ReadLog(orch, tache);
        bool suite = vue.Lignes > 0 && vue.Lignes <= lignes.Count && lignes[vue.Lignes - 1] == vue.DerniereLigne;
        int depuis = suite ? vue.Lignes : Math.Max(0, lignes.Count - 300);
        x.WriteBoolean("lignesSuite", suite);
        x.WriteNumber("lignesDepuis", depuis);
        x.WriteNumber("lignesTotal", lignes.Count);
        x.WriteStartArray("lignes");
        for (int i = depuis; i < lignes.Count; i++)
            x.WriteStringValue(lignes[i]);
        x.WriteEndArray();

        // Live text of the running answer: only the new end of the same stream, or all of it when
        // the stream restarted (new sequence number) or shrank.
        if (TextBuffer.GetSnapshot(tache.Journal) is { } direct)
        {
            bool meme = direct.Seq == vue.DirectNumero && vue.DirectLongueur <= direct.Texte.Length;
            x.WriteStartObject("direct");
            x.WriteNumber("numero", direct.Seq);
            x.WriteNumber("longueur", direct.Texte.Length);
            x.WriteBoolean("suite", meme);
            x.WriteString(Txt.LW(), meme ? direct.Texte.Substring(vue.DirectLongueur) : direct.Texte);
            x.WriteEndObject();
        }

        List<(Config2 Tache, TaskSummary.TaskState Etat)> equipe = TeamOf(orch, projet, tache);
        if (equipe.Count > 0)
            WriteTeam(x, orch, projet, tache, equipe, true);
        x.WriteEndObject();
    }
}
