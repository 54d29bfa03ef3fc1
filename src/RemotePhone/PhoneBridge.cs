/*
 * Connects the desktop task orchestrator to a paired phone page server and answers the phone's
 * requests. Start stores the UI hooks. When the setting is on, StartBridge builds a PhoneBridge
 * instance and a PairedPageServer, then subscribes that instance to orchestrator and UI events so
 * each one is re-raised as Change. All partial parts share the static fields: the running server,
 * the latest usage measure, two chat histories with their busy flags, the conversation turn per
 * project key, and the uploaded files. Anything that touches UI objects goes through OnUi.
 * Background work (chat replies, task-finished notifications, conversation turns) runs off the UI
 * thread and re-enters it through OnUi. Start must run before StartBridge, because StartBridge
 * refuses to run while the orchestrator is unset.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using SuiviClaude;
using Txt = global::Resources.StringResources;

namespace RemotePhone;

/// <summary>La source côté ordi : tout ce qu'il faut pour répondre au téléphone.</summary>
internal sealed partial class PhoneBridge : ITelephoneService
{
    private const string EffortDefaut = "defaut";
    /// <summary>
    /// Limits checked by SaveUploads and SavePhotos against the decoded request. Too many files or
    /// an oversized file makes SaveUploads return a failure, while the same limits on photos make
    /// SavePhotos throw.
    /// </summary>
    private const int FichiersMax = 10;
    private const int TailleFichierMax = 26214400;
    private const int PhotosMax = 6;
    private const int TaillePhotoMax = 8388608;

    /// <summary>
    /// Static state shared by every partial part and by background tasks. Start assigns the UI
    /// hooks, and StartBridge and StopBridge swap the server and its PhoneBridge instance.
    /// </summary>
    private static Control? fenetre;
    private static TaskOrchestrator? orchestrateur;
    private static Action? rafraichir;
    private static Action<string>? noter;
    private static PhoneBridge? source;
    private static PairedPageServer? pont;
    /// <summary>
    /// mesureLue means a disk load has already been attempted, so LatestMeasure reads the file at
    /// most once, even when that read leaves mesure null.
    /// </summary>
    private static Mesure? mesure;
    private static bool mesureLue;
    /// <summary>
    /// Lazily loaded chat histories. Each busy flag is set when a question is accepted and cleared
    /// when its reply is recorded, and while it is set further questions and clears are refused.
    /// </summary>
    private static List<MessageChat>? chat;
    private static bool chatEnCours;
    private static List<MessageChat>? libre;
    private static bool libreEnCours;

    /// <summary>
    /// Keys of quota alerts already sent (window name plus a bucket of its reset time), so each
    /// alert goes out once. Always accessed under its own lock.
    /// </summary>
    private static readonly HashSet<string> quotasPrevenus = new();
    /// <summary>
    /// Latest conversation turn per project key. A project has a running turn while its stored task
    /// is incomplete. Reads and writes happen under a lock on the dictionary.
    /// </summary>
    private static readonly Dictionary<string, Task<ConversationHelper.Tour>> toursConversation = new();
    /// <summary>
    /// How long ConverseAsync waits for a turn before answering with the current state instead of
    /// the turn's result.
    /// </summary>
    private static readonly TimeSpan AttenteTour = TimeSpan.FromSeconds(40);
    /// <summary>
    /// Journal cache keyed by task id: last write time, file length and the lines read. ReadLog
    /// reuses the lines while both the time and the length still match the file.
    /// </summary>
    private static readonly Dictionary<string, (DateTime, long, IReadOnlyList<string>)> journauxLus = new();
    /// <summary>
    /// Files uploaded by the phone, oldest first. SaveUploads trims the list to 40 entries, and
    /// access is under a lock on the list.
    /// </summary>
    private static readonly List<Depot> depots = new();

    /// <summary>
    /// Static event for the bridge being switched on or off or given a new token. The instance
    /// event Change signals that data shown on the phone has moved.
    /// </summary>
    public static event Action? EtatChange;

    public event Action? Change;

    public static bool Allume => pont is not null;

    /// <summary>
    /// The live server's port while running, otherwise the port from the configuration file.
    /// </summary>
    public static int Port => pont?.Port ?? LoadSettings().Port;

    /// <summary>
    /// Null when no server is running.
    /// </summary>
    public static (string raison, DateTime depuis)? GetTokenInfo()
    {
        return pont?.GetPairingCode();
    }

    // -----------------------------------------------------------------------------------------
    // Démarrage / arrêt
    // -----------------------------------------------------------------------------------------

    /// <summary>Branche la source d'informations et lance l'écoute selon le réglage.</summary>
    public static void Start(Control fenetreUi, TaskOrchestrator orch, Action rafraichirUi, Action<string> noterUi)
    {
        fenetre = fenetreUi;
        orchestrateur = orch;
        rafraichir = rafraichirUi;
        noter = noterUi;
        // With the setting off, no server is created and only the background monitoring task is
        // started.
        if (!LoadSettings().Actif)
        {
            _ = Task.Run(MainForm2.WaitForStopAsync);
            return;
        }
        // Passing false keeps startup from rewriting the enabled setting it has just read.
        string? erreur = StartBridge(false);
        if (erreur is not null)
        {
            noter(Txt.bTb() + erreur);
            return;
        }
        _ = Task.Run(MainForm2.MonitorAsync);
    }

    /// <summary>Lit les réglages du téléphone (actif, port, jeton) dans le fichier de configuration.</summary>
    public static ReglagesTelephone LoadSettings()
    {
        // Defaults stay in effect when the file is missing or a line is invalid.
        bool actif = false;
        int port = 47800;
        string jeton = Txt.GetString138();
        try
        {
            // Parses trimmed key=value lines. Lines starting with ';' or '#', or without '=', are
            // skipped. Keys are compared in lower case, and a later valid line overrides an
            // earlier one. An invalid value is ignored and the previous value kept: "port = 80"
            // leaves the port at 47800.
            foreach (string ligne in File.ReadAllLines(AppPaths.Config))
            {
                string ac = ligne.Trim();
                int ae = ac.IndexOf('=');
                if (ac.StartsWith(';') || ac.StartsWith('#') || ae < 0)
                    continue;
                string valeur = ac.Substring(ae + 1).Trim();
                string cle = ac.Substring(0, ae).Trim().ToLowerInvariant();
                if (cle == Txt.bTC())
                {
                    if (!bool.TryParse(valeur, out bool ag))
                        continue;
                    actif = ag;
                }
                else if (cle == Txt.bTc())
                {
                    // Only ports 1025 to 65535 are accepted, since 1024 and 65536 both fail the
                    // test.
                    if (!int.TryParse(valeur, out int ah) || ah <= 1024 || ah >= 65536)
                        continue;
                    port = ah;
                }
                else if (cle == Txt.bTD())
                    jeton = valeur;
            }
        } catch (IOException) { }
        return new ReglagesTelephone(actif, port, jeton);
    }

    /// <summary>Lance l'écoute ; renvoie la raison si elle n'a pas pu démarrer.</summary>
    public static string? StartBridge(bool enregistrer = true)
    {
        // Start has not run yet, so there is nothing to serve.
        if (orchestrateur is null)
        {
            return Txt.bTd();
        }
        // Disposes any previous server first, without persisting the off state, so a restart never
        // holds two listeners.
        StopBridge(false);
        ReglagesTelephone reglages = LoadSettings();
        string jeton = reglages.Jeton;
        // A token shorter than 24 characters is replaced by a generated one, which is saved before
        // the server uses it.
        if (jeton.Length < 24)
        {
            jeton = PairedPageServer.GenerateUrlSafeToken();
            AppSettings.SaveOverrides(new Dictionary<string, string> { [Txt.bTD()] = jeton });
        }
        try
        {
            source = new PhoneBridge();
            // A SocketException while constructing the server (for example when the port cannot be
            // bound) leaves both fields null and reports the port.
            pont = new PairedPageServer(source, reglages.Port, jeton);
        } catch (SocketException)
        {
            source = null;
            pont = null;
            return $"{Txt.bTE()}{reglages.Port}{Txt.bTe()}";
        }
        // Push notifications keep their file next to the configuration file.
        PushService.Fichier = Path.Combine(Path.GetDirectoryName(AppPaths.Config)!, Txt.BSj());
        // Events are hooked only once the server exists, so Change has a listener.
        source.Subscribe();
        TextBuffer.Actif = true;
        if (enregistrer)
            AppSettings.SaveOverrides(new Dictionary<string, string> { [Txt.bTC()] = Txt.GetString217() });
        EtatChange?.Invoke();
        return null;
    }

    /// <summary>Arrête l'écoute du téléphone (le réglage est gardé sauf demande contraire)</summary>
    public static void StopBridge(bool enregistrer = true)
    {
        // Tolerates being called while stopped: every step is null-conditional, and the fields end
        // up null either way.
        TextBuffer.Actif = false;
        source?.Unsubscribe();
        pont?.Dispose();
        pont = null;
        source = null;
        if (enregistrer)
            AppSettings.SaveOverrides(new Dictionary<string, string> { [Txt.bTC()] = Txt.GetString216() });
        EtatChange?.Invoke();
    }

    /// <summary>Génère un jeton neuf pour jumeler un autre téléphone.</summary>
    public static void RegenerateToken()
    {
        // The new token is saved first. A running server is then restarted, because StartBridge
        // rereads the settings and raises EtatChange itself.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [Txt.bTD()] = PairedPageServer.GenerateUrlSafeToken() });
        if (Allume)
        {
            StartBridge(false);
            return;
        }
        EtatChange?.Invoke();
    }

    // -----------------------------------------------------------------------------------------
    // Abonnements aux changements du PC
    // -----------------------------------------------------------------------------------------

    private void Subscribe()
    {
        // Handlers are instance methods, so Unsubscribe on the same instance removes exactly
        // these. StopBridge calls it before dropping the instance.
        if (orchestrateur is null) return;
        orchestrateur.Change += OnChanged;
        orchestrateur.MesureRecue += OnMeasure;
        orchestrateur.TacheFinie += OnTaskFinished;
        MultitaskToggle.Change += OnMultitaskChanged;
        Animation.StartupChoice.Relu += OnChanged;
        ConversationHelper.Changee += OnConversationChanged;
    }

    private void Unsubscribe()
    {
        if (orchestrateur is null) return;
        orchestrateur.Change -= OnChanged;
        orchestrateur.MesureRecue -= OnMeasure;
        orchestrateur.TacheFinie -= OnTaskFinished;
        MultitaskToggle.Change -= OnMultitaskChanged;
        Animation.StartupChoice.Relu -= OnChanged;
        ConversationHelper.Changee -= OnConversationChanged;
    }

    /// <summary>
    /// These handlers ignore their arguments and only tell the server that something visible
    /// changed.
    /// </summary>
    private void OnChanged()
    {
        Change?.Invoke();
    }

    private void OnMultitaskChanged(Project projet, bool actif)
    {
        Change?.Invoke();
    }

    private void OnConversationChanged(string chemin)
    {
        Change?.Invoke();
    }

    /// <summary>Une tâche vient de finir : prévient le téléphone une fois que tout s'est posé.</summary>
    private static void OnTaskFinished(Project projet, Config2 tache)
    {
        // Captures the orchestrator once. Closed projects, removed tasks, tasks under improvement
        // and tasks no longer in the project produce no notification.
        TaskOrchestrator? orch = orchestrateur;
        if (orch is null || projet.OngletFerme || tache.Retiree || tache.EnAmelioration || !projet.Taches.Contains(tache)) return;
        _ = Task.Run(() => NotifyWhenSettledAsync(orch, projet, tache));
    }

    private static async Task NotifyWhenSettledAsync(TaskOrchestrator orch, Project projet, Config2 tache)
    {
        // Waits 6 s, then polls every 2 s, up to 180 times (about 6 minutes), while the root task
        // still needs a summary. An InvalidOperationException from OnUi (window gone) counts as no
        // summary needed.
        await Task.Delay(6000).ConfigureAwait(false);
        for (int essai = 0; essai < 180; essai++)
        {
            bool resume;
            try
            {
                resume = await OnUi(() => SessionDigest.NeedsSummary(orch, projet, TaskOrchestrator.FindRoot(projet, tache))).ConfigureAwait(false);
            } catch (InvalidOperationException)
            {
                resume = false;
            }
            if (!resume)
                break;
            await Task.Delay(2000).ConfigureAwait(false);
        }
        // Then polls every 250 ms, up to 60 times (15 s), for the root's remaining solo time. It
        // stops at zero, or once the value is null from the ninth poll on (after about 2 s).
        for (int essai = 0; essai < 60; essai++)
        {
            TimeSpan? reste;
            try
            {
                reste = await OnUi(() => PanelBase.GetRemainingSoloTime(TaskOrchestrator.FindRoot(projet, tache).Id)).ConfigureAwait(false);
            } catch (InvalidOperationException)
            {
                reste = TimeSpan.Zero;
            }
            if (reste == TimeSpan.Zero || (!reste.HasValue && essai >= 8))
                break;
            await Task.Delay(250).ConfigureAwait(false);
        }

        // CheckStatus may redirect the notification to the root task, so the target is kept apart
        // from the finished task.
        Config2 cible = tache;

        (bool, string, string) CheckStatus()
        {
            // Runs on the UI thread. No notification while the task is queued, running, removed or
            // no longer in the project, or when it is not stopped and has a separated match. A
            // finished part of a team notifies about its root. Otherwise failure is checked first,
            // then reset-waiting or stopped, then review pending, and the remaining case uses the
            // generic finished state.
            bool occupee = orch.IsRunning(tache) || tache.Statut is JobState.EnAttente or JobState.EnCours;
            if (occupee || !projet.Taches.Contains(tache) || tache.Retiree)
                return (false, Txt.GetString138(), Txt.GetString138());
            bool arretee = tache.Statut is JobState.Echec or JobState.AttenteReset or JobState.Arretee;
            if (!arretee && orch.HasSeparatedMatch(projet, tache))
                return (false, Txt.GetString138(), Txt.GetString138());
            if (!arretee)
            {
                Config2 racine = TaskOrchestrator.FindRoot(projet, tache);
                if (!ReferenceEquals(racine, tache))
                {
                    cible = racine;
                    return (true, Txt.Ih(), Txt.ChT());
                }
            }
            if (tache.Statut == JobState.Echec)
                return (true, Txt.BSk(), Txt.Cht());
            if (tache.Statut is JobState.AttenteReset or JobState.Arretee)
                return (true, Txt.Rv(), Txt.ChU());
            if (tache.ARelire && !tache.Finie)
                return (true, Txt.BSK(), Txt.Chu());
            return (true, Txt.Ih(), Txt.ChV());
        }

        (bool envoyer, string couleur, string etat) = await OnUi(CheckStatus).ConfigureAwait(false);
        if (!envoyer)
            return;
        // Title is the state plus the project name, body is the target's title. Both action
        // strings end with the target id, so the phone opens the task the notification is about.
        await PushService.SendNotificationAsync(etat + Txt.GetString314() + projet.Nom,
                                                cible.Titre,
                                                Txt.GetText11825() + cible.Id,
                                                Txt.GetText11826() + cible.Id,
                                                couleur).ConfigureAwait(false);
    }

    // -----------------------------------------------------------------------------------------
    // Suivi de l'usage
    // -----------------------------------------------------------------------------------------

    /// <summary>Prévient le téléphone quand une fenêtre de quota dépasse 90 %.</summary>
    private static void NotifyQuota(Mesure x)
    {
        // Checks both quota windows. A window only alerts when active and at or above 90 percent.
        foreach ((string nom, Fenetre? fenetreQuota) in new[] {
                (Txt.ahA(), x.CinqHeures),
                (Txt.aHx(), x.SeptJours),
            })
        {
            if (fenetreQuota is null || !fenetreQuota.Active || fenetreQuota.Pourcentage < 90) continue;
            // Dividing the reset time in Unix seconds by 600 groups resets into 10-minute buckets.
            // A reset at 1,000,000,200 s gives bucket 1,666,667, and a slightly shifted reset in
            // the same bucket reuses the key, so it does not alert twice.
            string cle = nom
                         + (fenetreQuota.Reset.ToUnixTimeSeconds() / 600);
            lock (quotasPrevenus)
            {
                // Add returns false for a key already present, which skips the duplicate alert.
                if (!quotasPrevenus.Add(cle)) continue;
            }
            string titre = Txt.bTF()
                           + fenetreQuota.Pourcentage.ToString(Txt.GetString236())
                           + Txt.dj();
            // The second window's body also gets a date in another format appended. The send is
            // fire-and-forget.
            string corps = nom
                           + Txt.bTf()
                           + fenetreQuota.Reset.ToLocalTime().ToString(Txt.FZ())
                           + (nom == Txt.aHx()
                               ? Txt.KG() + fenetreQuota.Reset.ToLocalTime().ToString(Txt.GetString315())
                               : Txt.GetString138())
                           + Txt.GetString232();
            _ = PushService.SendNotificationAsync(titre, corps, Txt.bTG(), Txt.bTg() + nom, Txt.aFA());
        }
    }

    /// <summary>Nom de cet ordi présenté au téléphone (réglage, sinon le nom de l'ordinateur)</summary>
    private static string ComputerName()
    {
        // Reads the configuration on each call. The first line whose key matches
        // case-insensitively and whose value is non-empty wins. Unlike LoadSettings, comment
        // prefixes are not skipped here.
        try
        {
            foreach (string chaine in File.ReadAllLines(AppPaths.Config))
            {
                int zt = chaine.IndexOf('=');
                if (zt > 0 && chaine[..zt].Trim().Equals(Txt.bTH(), StringComparison.OrdinalIgnoreCase))
                {
                    string ice = chaine.Substring(zt + 1).Trim();
                    if (ice is { Length: > 0 })
                        return ice;
                }
            }
        } catch (IOException) { }
        return Environment.MachineName;
    }

    /// <summary>Garde la dernière mesure reçue et prévient les quotas.</summary>
    private void OnMeasure(Mesure x)
    {
        // Stores the measure and marks it loaded, so LatestMeasure never reloads older data from
        // disk over it.
        mesure = x;
        mesureLue = true;
        NotifyQuota(x);
        Change?.Invoke();
    }

    /// <summary>La dernière mesure : en mémoire, sinon relue du disque.</summary>
    private static Mesure? LatestMeasure()
    {
        // Only the first call touches the disk. ??= keeps a measure that OnMeasure already
        // delivered, and a read error leaves mesure null for good.
        if (!mesureLue)
        {
            mesureLue = true;
            try
            {
                mesure ??= MonitorState.Load().Derniere;
            } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return mesure;
    }

    /// <summary>
    /// Écrit l'usage : les deux fenêtres de quota, les dossiers et tâches les plus chargés.
    /// </summary>
    private static void WriteUsage(Utf8JsonWriter x)
    {
        // Writes nothing at all until some measure exists. Otherwise it writes both quota windows,
        // then three usage lists, then the blocked flag and the timestamp.
        Mesure? z = LatestMeasure();
        if (z is null) return;
        x.WriteStartObject(Txt.bTh());
        (string cle, Fenetre? fenetreQuota, TimeSpan duree)[] t = {
            (Txt.bTI(), z.CinqHeures, TimeSpan.FromHours(5)),
            (Txt.BUe(), z.SeptJours, TimeSpan.FromDays(7)),
        };
        foreach ((string cle, Fenetre? fenetreQuota, TimeSpan longueur) in t)
        {
            if (fenetreQuota is null) continue;
            x.WriteStartObject(cle);
            // Inactive windows report 0. Active ones are rounded to one decimal, for example 87.46
            // becomes 87.5.
            x.WriteNumber(Txt.bTi(), Math.Round(fenetreQuota.Active ? fenetreQuota.Pourcentage : 0.0, 1));
            x.WriteString(Txt.awb(), fenetreQuota.Reset.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            if (fenetreQuota.Active)
            {
                // If BuildDisplay throws, only these three fields are missing. The window object
                // is still closed below.
                try
                {
                    (string du, string gon, _, double pourcentage) = UsageCalculator.BuildDisplay(fenetreQuota, longueur, z.Timestamp);
                    x.WriteString(Txt.bTJ(), du);
                    x.WriteString(Txt.bTj(), gon);
                    x.WriteNumber(Txt.bTK(), Math.Round(pourcentage));
                } catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException or ArgumentException) { }
            }
            x.WriteEndObject();
        }
        try
        {
            x.WriteStartArray(Txt.bTk());
            // Top eight entries of the tracker's breakdown, with points rounded to one decimal.
            foreach ((_, string libelle, double points) in UsageTracker.GetBreakdown().Take(8))
            {
                x.WriteStartObject();
                x.WriteString(Txt.Lb(), libelle == Txt.GetString138() ? Txt.bTL() : libelle);
                x.WriteNumber(Txt.bgy(), Math.Round(points, 1));
                x.WriteEndObject();
            }
            x.WriteEndArray();
            // Materialized once, so the folder ranking and the recent task list read the same
            // snapshot of the last seven days.
            List<TaskRecord> taches = UsageTracker.RecordsSince(DateTimeOffset.Now.AddDays(-7)).ToList();
            x.WriteStartArray(Txt.bTl());
            // Records are grouped by folder ignoring case, ranked by total points, and the top
            // eight kept. The label comes from the group's last record.
            foreach (IGrouping<string, TaskRecord> dossier in taches
                         .GroupBy(e => e.Dossier, StringComparer.OrdinalIgnoreCase)
                         .OrderByDescending(g => g.Sum(e => e.Points))
                         .Take(8))
            {
                x.WriteStartObject();
                x.WriteString(Txt.Lb(), dossier.Key == Txt.GetString138() ? Txt.bTL() : dossier.Last().DisplayName);
                x.WriteNumber(Txt.bgy(), Math.Round(dossier.Sum(e => e.Points), 1));
                x.WriteEndObject();
            }
            x.WriteEndArray();
            x.WriteStartArray(Txt.bTM());
            // Only records tied to a task, newest end first, at most eight.
            foreach (TaskRecord tache in taches
                         .Where(e => e.Tache is not null)
                         .OrderByDescending(e => e.End)
                         .Take(8))
            {
                x.WriteStartObject();
                x.WriteString(Txt.GetString326(), tache.Titre ?? Txt.GetString138());
                x.WriteString(Txt.Lb(), tache.DisplayName);
                x.WriteNumber(Txt.bgy(), Math.Round(tache.Points, 1));
                x.WriteString(Txt.GetString336(), tache.End.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
                if (tache.Tache is { } puce)
                    x.WriteString(Txt.jw(), puce);
                x.WriteEndObject();
            }
            x.WriteEndArray();
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        x.WriteBoolean(Txt.bTm(), z.Bloque);
        x.WriteString(Txt.GetString336(), z.Timestamp.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
        x.WriteEndObject();
    }

    // -----------------------------------------------------------------------------------------
    // Chat direct : question générale à l'assistant, hors tâche
    // -----------------------------------------------------------------------------------------

    private static string FichierChat
        => Path.Combine(Path.GetDirectoryName(AppPaths.Config)!, Txt.bTN());

    /// <summary>
    /// After the first call, the same list instance is always returned, so LoadChat().Add changes
    /// the cache directly. A missing file, a JSON null or a read error starts an empty history.
    /// </summary>
    private static List<MessageChat> LoadChat()
    {
        if (chat is not null) return chat;
        try
        {
            chat = File.Exists(FichierChat)
                       ? JsonSerializer.Deserialize<List<MessageChat>>(File.ReadAllText(FichierChat)) ?? new()
                       : new();
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            chat = new();
        }
        return chat;
    }

    /// <summary>
    /// Only the last 200 messages are written, so a reload after restart starts from those. Write
    /// errors are ignored.
    /// </summary>
    private static void SaveChat()
    {
        try
        {
            File.WriteAllText(FichierChat,
                              JsonSerializer
                                  .Serialize(LoadChat().TakeLast(200).ToList()));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Sends the busy flag and the last 60 messages, each text cut to 20,000 characters.
    /// </summary>
    private static void WriteChat(Utf8JsonWriter x)
    {
        x.WriteStartObject(Txt.aqP());
        x.WriteBoolean(Txt.bTn(), chatEnCours);
        x.WriteStartArray(Txt.GetString330());
        foreach (MessageChat o in LoadChat().TakeLast(60))
        {
            x.WriteStartObject();
            x.WriteString(Txt.bTO(), o.Role);
            x.WriteString(Txt.LW(), TextFormatter.Truncate(o.Texte, 20000));
            x.WriteString(Txt.GetString336(), o.Le.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            x.WriteEndObject();
        }
        x.WriteEndArray();
        x.WriteEndObject();
    }

    /// <summary>Pose une question à la suite du fil du chat direct.</summary>
    private ReponseTelephone AskChat(string texte, List<string> images, bool voix = false)
    {
        // Refused while a reply is pending or while writing is closed. The prior history is copied
        // before the new message is added, so it goes to the assistant separately from the
        // question. The message is saved and the flag set before the background run starts. A
        // voice question gets a suffix on the text sent, but the stored message keeps the plain
        // text.
        string ia = ContextResolver.GetLabel(AppSettings.LoadSettings(), ContextResolver.Affiche);
        if (chatEnCours)
            return new ReponseTelephone(false, ia + Txt.bTo(), null, null);
        if (WriteGate.EcritureFermee)
            return new ReponseTelephone(false, WriteGate.TexteFerme, null, null);
        List<MessageChat> avant = LoadChat().ToList();
        LoadChat().Add(new MessageChat(Txt.gs(), texte, DateTimeOffset.Now, images.Count > 0 ? images : null));
        chatEnCours = true;
        SaveChat();
        _ = RunChatAsync(voix ? texte + Txt.bTP() : texte, images, avant);
        return new ReponseTelephone(true, Txt.bTp() + ia + Txt.GetString232(), null, null);
    }

    /// <summary>
    /// Gathers settings, open projects and monitor state on the UI thread. The send call is also
    /// started there and returns a task, hence the double await.
    /// </summary>
    private async Task RunChatAsync(string texte, List<string> pieces, List<MessageChat> historique)
    {
        TaskOrchestrator orch = orchestrateur!;
        string reponse;
        try
        {
            var (config, projets, etat) = await OnUi(() => (AppSettings.LoadSettings(),
                                                            (IReadOnlyList<Project>)OpenProjects(orch).ToList(),
                                                            MonitorState.Load())).ConfigureAwait(false);
            (string texteReponse, List<(Project, string)> taches, _, _) =
                await (await OnUi(() => AssistantService.SendChatMessageAsync(config, texte, pieces, historique, projets, etat)).ConfigureAwait(false)).ConfigureAwait(false);
            reponse = texteReponse;
            // Each task the assistant asks for is queued on the UI thread, the orchestrator
            // dispatches them, and their titles are appended to the reply.
            if (taches.Count > 0)
            {
                List<string> creees = await OnUi(() => {
                    List<string> lignes = new();
                    foreach ((Project projet, string consigne) in taches)
                    {
                        orch.EnableQueue(projet);
                        Config2 tache = orch.AddTask(projet, consigne, pieces, null, null, null);
                        lignes.Add(projet.Nom + Txt.acc() + tache.Titre + Txt.fV());
                    }
                    orch.DispatchReadyTasks();
                    rafraichir?.Invoke();
                    noter?.Invoke($"{Txt.Chv()}{lignes.Count}{Txt.ChW()}");
                    return lignes;
                }).ConfigureAwait(false);
                reponse = reponse + Txt.CHZ() + string.Join(Txt.CHz(), creees);
            }
        } catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            reponse = Txt.bQq() + ex.Message;
        }
        try
        {
            // Recording happens on the UI thread so it does not race with LoadChat from the page
            // builder.
            await OnUi(() => {
                LoadChat().Add(new MessageChat(Txt.arK(), reponse, DateTimeOffset.Now, null));
                chatEnCours = false;
                SaveChat();
                return true;
            }).ConfigureAwait(false);
        } catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            // Without a reachable window the reply is lost, but clearing the flag keeps the chat
            // usable.
            chatEnCours = false;
        }
        Change?.Invoke();
    }

    // -----------------------------------------------------------------------------------------
    // Chat libre : hors tâche et hors projet
    // -----------------------------------------------------------------------------------------

    private static string FichierLibre
        => Path.Combine(Path.GetDirectoryName(AppPaths.Config)!, Txt.bTQ());

    /// <summary>
    /// Same lazy cache as LoadChat, for the free chat file.
    /// </summary>
    private static List<MessageChat> LoadFree()
    {
        if (libre is not null) return libre;
        try
        {
            libre = File.Exists(FichierLibre)
                        ? JsonSerializer.Deserialize<List<MessageChat>>(File.ReadAllText(FichierLibre)) ?? new()
                        : new();
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            libre = new();
        }
        return libre;
    }

    private static void SaveFree()
    {
        try
        {
            File.WriteAllText(FichierLibre,
                              JsonSerializer
                                  .Serialize(LoadFree().TakeLast(200).ToList()));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void WriteFree(Utf8JsonWriter x)
    {
        // Same shape as WriteChat, with texts cut to 30,000 characters.
        x.WriteStartObject(Txt.lg());
        x.WriteBoolean(Txt.bTn(), libreEnCours);
        x.WriteStartArray(Txt.GetString330());
        foreach (MessageChat o in LoadFree().TakeLast(60))
        {
            x.WriteStartObject();
            x.WriteString(Txt.bTO(), o.Role);
            x.WriteString(Txt.LW(), TextFormatter.Truncate(o.Texte, 30000));
            x.WriteString(Txt.GetString336(), o.Le.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
            x.WriteEndObject();
        }
        x.WriteEndArray();
        x.WriteEndObject();
    }

    /// <summary>Envoie une question au chat libre, avec le modèle demandé (ou celui par défaut).</summary>
    private ReponseTelephone AskFree(string texte, List<string> images, string modele, bool voix = false)
    {
        // Only the last 20 prior messages are sent. Only two model values pass through as given,
        // and any other value is replaced by the default model.
        if (libreEnCours)
            return new ReponseTelephone(false, Txt.bTq(), null, null);
        if (WriteGate.EcritureFermee)
            return new ReponseTelephone(false, WriteGate.TexteFerme, null, null);
        List<MessageChat> avant = LoadFree().TakeLast(20).ToList();
        LoadFree().Add(new MessageChat(Txt.gs(), texte, DateTimeOffset.Now, images.Count > 0 ? images : null));
        libreEnCours = true;
        SaveFree();
        _ = RunFreeAsync(voix ? texte + Txt.bTP() : texte,
                         images,
                         avant,
                         modele == Txt.GetString223() || modele == Txt.GetString220() ? modele : Txt.GetString222());
        return new ReponseTelephone(true, Txt.bTR(), null, null);
    }

    private async Task RunFreeAsync(string texte,
                                    List<string> pieces,
                                    List<MessageChat> historique,
                                    string modele)
    {
        // Flattens the history into one prompt: a role label before each message, a blank line
        // between messages, and the new text last.
        string reponse;
        try
        {
            AppSettings config = await OnUi(() => AppSettings.LoadSettings()).ConfigureAwait(false);
            StringBuilder contenu = new();
            foreach (MessageChat msg in historique)
            {
                contenu.Append(msg.Role == Txt.gs() ? Txt.GetText11743() : Txt.GetText11742()).AppendLine(msg.Texte).AppendLine();
            }
            contenu.Append(Txt.GetText11743()).Append(texte);
            // Only image attachments are sent. Each is read in full and turned into a data URL.
            List<string> images = pieces.Where(IsImageFile).Select(ToDataUrl).ToList();
            reponse = await ContextResolver.RunAsync<string>(config,
                                                             null,
                                                             (cfg, ia) => ClaudeClient.CompleteAsync(cfg, FormatEditor(ia), contenu.ToString(), 4000, Txt.Chw() + modele, images, false, true, false, null),
                                                             default).ConfigureAwait(false);
        } catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            reponse = Txt.bQq() + ex.Message;
        }
        try
        {
            await OnUi(() => {
                LoadFree().Add(new MessageChat(Txt.arK(), reponse, DateTimeOffset.Now, null));
                libreEnCours = false;
                SaveFree();
                return true;
            }).ConfigureAwait(false);
        } catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            libreEnCours = false;
        }
        Change?.Invoke();
    }

    /// <summary>
    /// Compares the lowercased extension with the five accepted image extensions.
    /// </summary>
    private static bool IsImageFile(string chemin)
    {
        string ext = Path.GetExtension(chemin).ToLowerInvariant();
        return ext == Txt.aEL() || ext == Txt.BCD() || ext == Txt.aEN() || ext == Txt.aEM() || ext == Txt.aEl();
    }

    /// <summary>
    /// Two extensions share one subtype string. Any other extension is used without its dot, so
    /// "photo.PNG" gives "png".
    /// </summary>
    private static string ToDataUrl(string chemin)
    {
        string ext = Path.GetExtension(chemin).ToLowerInvariant();
        bool jpeg = ext == Txt.aEL() || ext == Txt.BCD();
        return Txt.BRZ()
               + (jpeg ? Txt.BrA() : Path.GetExtension(chemin).Substring(1).ToLowerInvariant())
               + Txt.Bra()
               + Convert.ToBase64String(File.ReadAllBytes(chemin));
    }

    /// <summary>
    /// Clearing is refused while a reply is pending, so that reply cannot land in a history just
    /// emptied.
    /// </summary>
    private ReponseTelephone ClearFree()
    {
        if (libreEnCours)
            return new ReponseTelephone(false, Txt.bTr(), null, null);
        LoadFree().Clear();
        SaveFree();
        return new ReponseTelephone(true, Txt.bTS(), null, null);
    }

    private ReponseTelephone ClearChat()
    {
        if (chatEnCours)
            return new ReponseTelephone(false, Txt.bTr(), null, null);
        LoadChat().Clear();
        SaveChat();
        return new ReponseTelephone(true, Txt.bTs(), null, null);
    }

    // -----------------------------------------------------------------------------------------
    // Conversation d'un projet et tâches
    // -----------------------------------------------------------------------------------------

    /// <summary>Ajoute une tâche au projet et la lance si possible.</summary>
    private static Config2 CreateTask(TaskOrchestrator orch, Project projet, string texte, List<string> pieces)
    {
        // Must run on the UI thread. Both callers reach it through OnUi.
        orch.EnableQueue(projet);
        Config2 t = orch.AddTask(projet, texte, pieces, null, null, null);
        orch.DispatchReadyTasks();
        noter?.Invoke($"{Txt.bTT()}{t.Titre}{Txt.KR()}{projet.Nom}{Txt.kC()}");
        return t;
    }

    /// <summary>Un tour de conversation est-il en cours pour ce projet ?</summary>
    private static bool IsTurnRunning(string cle)
    {
        // A missing or completed turn counts as not running.
        lock (toursConversation)
            return toursConversation.TryGetValue(cle, out Task<ConversationHelper.Tour>? t) && !t.IsCompleted;
    }

    /// <summary>Version de la conversation d'un projet : date du journal, tour en cours, recherche.</summary>
    private static string ConversationVersion(Project x)
    {
        // The version string changes whenever the journal is rewritten, a turn starts or ends, or
        // a search begins or ends, so the phone can tell when to refetch. A missing journal counts
        // as 0 ticks.
        string journal = LogStorage.GetLogPath(x);
        long m = File.Exists(journal) ? File.GetLastWriteTimeUtc(journal).Ticks : 0;
        return m.ToString(CultureInfo.InvariantCulture)
               + Txt.BaA()
               + (IsTurnRunning(ProjectKey(x)) ? 1 : 0)
               + (ConversationHelper.EnRecherche.ContainsKey(journal) ? Txt.bTt() : Txt.GetString138());
    }

    /// <summary>Traite une action de conversation de projet envoyée par le téléphone.</summary>
    private async Task<ReponseTelephone> ConverseAsync(string action,
                                                        string cleProjet,
                                                        string idTache,
                                                        string message,
                                                        string consigne)
    {
        // The project is resolved on the UI thread from its key. A task is kept only when its id
        // belongs to that same project.
        TaskOrchestrator orch = orchestrateur!;
        (Project? projet, Config2? tache) = await OnUi(() => {
            Project? p = OpenProjects(orch).FirstOrDefault(e => ProjectKey(e) == cleProjet);
            Config2? t = null;
            if (p is not null && FindTask(orch, idTache) is ({ } tp, { } tt) && ReferenceEquals(tp, p))
                t = tt;
            return (p, t);
        }).ConfigureAwait(false);
        if (projet is null)
            return new ReponseTelephone(false, Txt.GetText11670(), null, null);

        string cle = ProjectKey(projet);
        // Reading, resetting and submitting bypass the write gate. Resetting and submitting are
        // refused during a running turn.
        if (action == Txt.GetText11735())
            return new ReponseTelephone(true, Txt.GetString138(), null, ConversationState(projet));
        if (action == Txt.GetText11738())
        {
            if (IsTurnRunning(cle))
                return new ReponseTelephone(false, Txt.bTr(), null, ConversationState(projet));
            ConversationHelper.ResetConversation(projet);
            return new ReponseTelephone(true, Txt.bTS(), null, ConversationState(projet));
        }
        if (action == Txt.GetText11739())
        {
            if (IsTurnRunning(cle))
                return new ReponseTelephone(false, Txt.bTr(), null, ConversationState(projet));
            await ConversationHelper.SubmitAsync(projet, consigne == Txt.GetString138() ? null : consigne).ConfigureAwait(false);
            return new ReponseTelephone(true, Txt.GetString138(), null, ConversationState(projet));
        }

        if (WriteGate.EcritureFermee)
            return new ReponseTelephone(false, WriteGate.TexteFerme, null, null);
        // Any action other than the one to talk continues the conversation, and only talking
        // requires a message. Both texts are capped at 20,000 characters.
        bool parler = action == Txt.GetText11736();
        if (parler && message == Txt.GetString138())
            return new ReponseTelephone(false, Txt.GetText11724(), null, null);
        if (message.Length > 20000 || consigne.Length > 20000)
            return new ReponseTelephone(false, Txt.GetText11725(), null, null);
        string? retouchee = consigne == Txt.GetString138() ? null : consigne;
        Task<ConversationHelper.Tour> tour;
        // The check and the store share one lock, so two quick requests cannot start two turns for
        // a project.
        lock (toursConversation)
        {
            if (toursConversation.TryGetValue(cle, out Task<ConversationHelper.Tour>? en) && !en.IsCompleted)
                return new ReponseTelephone(false, Txt.bTq(), null, ConversationState(projet));
            // AdvanceTask blocks while it waits on OnUi, so the turn runs on the thread pool
            // rather than the UI thread.
            Func<string, Config2> lancer = titre => AdvanceTask(projet, tache, titre);
            tour = Task.Run(() => parler
                ? ConversationHelper.ExecuteAsync(projet, tache, message, lancer, retouchee)
                : ConversationHelper.ContinueAsync(projet, retouchee, lancer));
            toursConversation[cle] = tour; // dans le même verrou : pas de second tour au clic suivant
        }
        // Reports a failed turn and tells the phone once the turn ends, whether or not this
        // request still waits for it.
        _ = tour.ContinueWith(t => {
            Exception? erreur = t.Exception?.GetBaseException();
            if (erreur is not null)
                ErrorReporter.Report(erreur, true);
            Change?.Invoke();
        }, TaskScheduler.Default);
        Change?.Invoke();
        // After 40 s the request answers with success, empty text and the current state, and the
        // turn keeps running.
        if (await Task.WhenAny(tour, Task.Delay(AttenteTour)).ConfigureAwait(false) != tour)
            return new ReponseTelephone(true, Txt.GetString138(), null, ConversationState(projet));
        ConversationHelper.Tour fini;
        try
        {
            fini = await tour.ConfigureAwait(false);
        } catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new ReponseTelephone(false, Txt.GetText11740(), null, ConversationState(projet));
        }
        // Without a created task, the text is the turn's reply only on error. With one, the
        // message depends on whether the task already shows activity, and its id is returned.
        string texte = fini.Creee is null
                           ? fini.Erreur ? fini.Reponse : Txt.GetString138()
                           : TaskHelper.HasActivity(fini.Creee) ? Txt.GetText11741() : Txt.GetText11671();
        return new ReponseTelephone(!fini.Erreur, texte, fini.Creee?.Id, ConversationState(projet));
    }

    /// <summary>Crée ou relance la tâche demandée par la conversation (sur le fil de l'interface).</summary>
    private static Config2 AdvanceTask(Project projet, Config2? ouverte, string consigne)
    {
        (string texte, List<string> pieces) = AttachmentHelper.ExtractFileReferences(consigne);
        try
        {
            return OnUi(() => {
                Config2 t = TaskHelper.IsCurrentTaskOpen(projet, ouverte)
                    ? TaskHelper.StartOrResumeTask(orchestrateur!, projet, ouverte, texte, pieces)
                    : CreateTask(orchestrateur!, projet, texte, pieces);
                rafraichir?.Invoke();
                return t;
            }).GetAwaiter().GetResult();
        } catch (TimeoutException ex)
        {
            throw new InvalidOperationException(Txt.bTU(), ex);
        }
    }

    /// <summary>État JSON de la conversation d'un projet.</summary>
    private static byte[] ConversationState(Project projet)
    {
        // Sends the version, busy and search flags, an optional proposal, the send-question flag,
        // the count of set-aside items, the close-at-end setting and the last 120 lines.
        Animation.Conversation etat = ConversationHelper.LoadConversation(projet);
        return PairedPageServer.WriteJson(x => {
            x.WriteString(Txt.GetString336(), ConversationVersion(projet));
            x.WriteBoolean(Txt.bTn(), IsTurnRunning(ProjectKey(projet)));
            x.WriteBoolean(Txt.CCW(), ConversationHelper.EnRecherche.ContainsKey(LogStorage.GetLogPath(projet)));
            if (etat.Proposition is { } proposition)
                x.WriteString(Txt.qO(), proposition);
            x.WriteBoolean(Txt.ChX(), etat.QuestionEnvoi);
            x.WriteNumber(Txt.Chx(), etat.DeCote.Count);
            x.WriteBoolean(Txt.ChY(), AppSettings.LoadSettings().ConversationFermerFin);
            x.WriteStartArray(Txt.Mm());
            foreach (Animation.ChatMessage ligne in etat.Lignes.TakeLast(120))
            {
                x.WriteStartObject();
                x.WriteString(Txt.sq(), ligne.Qui);
                x.WriteString(Txt.LW(), ligne.Texte);
                if (ligne.Consigne is { } consigneLigne)
                    x.WriteString(Txt.beq(), consigneLigne);
                if (ligne.Nom is { } nom)
                    x.WriteString(Txt.Lb(), nom);
                if (ligne.Fin)
                    x.WriteBoolean(Txt.qN(), true);
                x.WriteString(Txt.GetString336(), ligne.Le.ToString(Txt.BVM(), CultureInfo.InvariantCulture));
                x.WriteEndObject();
            }
            x.WriteEndArray();
        });
    }

    // -----------------------------------------------------------------------------------------
    // Dictée vocale : l'audio WAV reçu du téléphone est transcrit avec le moteur local du PC
    // -----------------------------------------------------------------------------------------

    private static async Task<ReponseTelephone> TranscribeAsync(string audio)
    {
        // Invalid base64 fails. A buffer shorter than 3,244 bytes, or without 'R' at byte 0 and
        // 'W' at byte 8, returns success with empty content.
        byte[] wav;
        try
        {
            wav = Convert.FromBase64String(audio);
        } catch (FormatException)
        {
            return new ReponseTelephone(false, Txt.GetText11744(), null, null);
        }
        if (wav.Length < 44 + 3200 || wav[0] != 'R' || wav[8] != 'W')
            return new ReponseTelephone(true, Txt.GetString138(), null, null);
        // Buffers over 44 + 3,840,000 bytes are refused.
        if (wav.Length > 44 + 16000 * 2 * 60 * 2)
            return new ReponseTelephone(false, Txt.GetText11745(), null, null);

        string precision = AppSettings.LoadSettings().DicteePrecision;
        // Falls back to the other precision when it is installed. If neither is, preparation of
        // the requested one starts in the background and the request fails for now.
        if (!WhisperEngine.IsModelInstalled(precision))
        {
            string autre = precision == Txt.gK() ? Txt.oV() : Txt.gK();
            if (WhisperEngine.IsModelInstalled(autre))
            {
                precision = autre;
            }
            else
            {
                _ = WhisperEngine.StartPreparationAsync(precision).ContinueWith(t => t.Exception, TaskScheduler.Default);
                return new ReponseTelephone(false, Txt.GetText11746(), null, null);
            }
        }
        try
        {
            // Duration is (length - 44) / 32000, so 480,044 bytes gives 15 s and sets the last
            // argument, while 800,044 bytes gives 25 s and does not.
            double secondes = (wav.Length - 44) / 32000.0;
            string texte = await WhisperEngine.TranscribeAsync(wav, precision, default, secondes < 25).ConfigureAwait(false);
            return new ReponseTelephone(true, texte, null, null);
        } catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorReporter.Report(ex, true);
            return new ReponseTelephone(false, Txt.GetText11747(), null, null);
        }
    }

    // -----------------------------------------------------------------------------------------
    // Outils
    // -----------------------------------------------------------------------------------------

    /// <summary>Les projets non fermés.</summary>
    private static IEnumerable<Project> OpenProjects(TaskOrchestrator orch)
        => orch.ListeProjets.Where(p => !p.OngletFerme);

    /// <summary>Retrouve une tâche (et son projet) par son identifiant.</summary>
    private static (Project, Config2)? FindTask(TaskOrchestrator orch, string id)
    {
        // An empty id yields null. All projects are searched, including closed ones.
        if (string.IsNullOrEmpty(id))
            return null;
        foreach (Project p in orch.ListeProjets)
        {
            Config2? t = p.Taches.FirstOrDefault(e => e.Id == id);
            if (t is not null)
                return (p, t);
        }
        return null;
    }

    /// <summary>Exécute un travail sur le fil de l'interface et renvoie son résultat.</summary>
    private static Task<T> OnUi<T>(Func<T> travail)
    {
        // Continuations run asynchronously, so awaiting code does not resume inline on the UI
        // thread inside SetResult.
        TaskCompletionSource<T> resultat = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Control? fenetreUi = fenetre;
        // Fails at once when there is no usable window instead of queueing work that would never
        // run.
        if (fenetreUi is null || !fenetreUi.IsHandleCreated || fenetreUi.IsDisposed)
        {
            resultat.SetException(new InvalidOperationException(Txt.bTu()));
            return resultat.Task;
        }
        try
        {
            // Work exceptions are moved into the task. BeginInvoke only queues, so the caller is
            // not blocked.
            fenetreUi.BeginInvoke(() => {
                try
                {
                    resultat.SetResult(travail());
                } catch (Exception ex)
                {
                    resultat.SetException(ex);
                }
            });
        } catch (InvalidOperationException ex)
        {
            resultat.TrySetException(ex);
        }
        // After 15 s the caller gets a TimeoutException, but the queued work may still run later.
        return resultat.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    /// <summary>Identité stable d'un projet pour le téléphone (dossier haché).</summary>
    private static string ProjectKey(Project x)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(x.Dossier.ToLowerInvariant())))[..10].ToLowerInvariant();

    public Task<byte[]> RenderView(VueTelephone vue)
    {
        // The whole dashboard JSON is built on the UI thread.
        return OnUi(() => BuildView(vue));
    }

    public string GetStatusLabel(bool actif)
    {
        return MusicPlayer.GetResourcePath(actif);
    }

    internal static string FormatEditor(AiProvider ia)
    {
        // Wraps the provider's display name between two fixed strings. RunFreeAsync uses it as its
        // first text argument.
        return Txt.bUS() + ModelRouter.ProviderDisplayName(ia) + Txt.bUs();
    }

    public sealed record ReglagesTelephone(bool Actif, int Port, string Jeton);

    /// <summary>
    /// Id is four random bytes written as eight lowercase hex characters. The phone names uploads
    /// by this id in later requests.
    /// </summary>
    private sealed record Depot(string Id, string Nom, string Chemin, long Taille, DateTimeOffset Le);
}
