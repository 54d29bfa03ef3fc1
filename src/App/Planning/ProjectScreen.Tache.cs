using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

internal sealed partial class ProjectScreen : UserControl
{
    // ---- la carte d'une tâche ----

    private sealed partial class MessagePanel : Panel
    {
        /// <summary>Les réponses en cours d'écriture, par tâche, gardées d'une ouverture à l'autre.</summary>
        private static readonly Dictionary<string, string> brouillons = new();

        /// <summary>Garde la réponse en cours d'écriture de cette tâche.</summary>
        public void CaptureDraft()
        {
            if (reponse.IsDisposed)
                return;
            if (reponse.Text.Length > 0)
                brouillons[tache.Id] = reponse.Text;
            else
                brouillons.Remove(tache.Id);
        }

        /// <summary>Cherche ce mot dans la conversation.</summary>
        public void Reload(string mot) => ShowSearch(mot);

        /// <summary>Reconstruit la carte entière, même si rien ne semble avoir changé.</summary>
        public void RebuildCard()
        {
            signature = StringResources.GetString138();
            RefreshCard();
        }

        private Button AddButton(FlowLayoutPanel panneau, Button bouton, string? bulle = null) =>
            new ButtonFactory { Owner = this }.AddButton(panneau, bouton, bulle);

        private void SendChoice(string envoi)
        {
            reponse.Text = envoi;
            reponse.Focus();
            reponse.SelectionStart = reponse.TextLength;
        }

        private void OnApplyClicked(Button appliquer) =>
            new ApplyHandler { appliquer = appliquer, Owner = new ButtonFactory { Owner = this } }.OnApplyClicked(appliquer, EventArgs.Empty);

        private void OnCopyClicked(SuiviClaude.BoutonClaude bouton, Button cree) =>
            new CopyHandler { Button = bouton, cree = cree, Owner = new ButtonFactory { Owner = this } }.OnCopyClicked(cree, EventArgs.Empty);

        /// <summary>Les gestes de la carte : liens d'action, menu « plus », saisie de la réponse.</summary>
        private sealed partial class ActionHandlers
        {
            public ProjectScreen ecran;
            public Project projet;
            public Config2 tache;
            public MessagePanel Card;
            public EventHandler? LinkHandler;
            public EventHandler? ResumeHandler;
            public EventHandler? CopyHandler;
            public EventHandler? ShowHandler;
            public Action? ConfigAction;

            internal Project GetProject() => projet;

            internal Project ResolveProject() => projet;

            internal Project CurrentProject() => projet;

            /// <summary>Un lien d'action de la carte, dans sa couleur, avec sa bulle.</summary>
            internal Control CreateActionButton(string texte, Action action, string bulle, Color? couleur)
            {
                var puce = new ActionChip(texte, StringResources.GetString138(), couleur ?? Palette2.TexteDiscret, action, false) { BackColor = Palette2.Fond };
                Card.bulles.SetToolTip(puce, Translator.Translate(bulle));
                return puce;
            }

            /// <summary>Ouvre le dossier du projet.</summary>
            internal void Open() => OpenPath(projet.Dossier);

            /// <summary>L'arbre des idées du projet.</summary>
            internal void Edit() => ecran.DescendIntoTree(projet);

            /// <summary>La fiche du projet (compétences et réglages).</summary>
            internal void ShowSettings() => ecran.ShowProjectDialog(projet);

            /// <summary>Reprend le dernier envoi, ou retire la tâche, après confirmation.</summary>
            internal async void Remove() => await ecran.LoadTaskAsync(projet, tache);

            /// <summary>Range la tâche : son onglet se ferme.</summary>
            internal void Archive() => ecran.CloseTab(ecran.actif);

            /// <summary>Lit à voix haute le résultat de la tâche (ou sa consigne tant qu'il n'y en a pas).</summary>
            internal void SendSelection()
            {
                string texte = tache.Resultat is { Length: > 0 } resultat ? resultat : tache.Consigne;
                SpeechPlayer.Speak(SpeechPlayer.CleanText(texte), ecran.config());
            }

            internal void ShowDialog2(object? sender, EventArgs e) => VoiceSettingsForm.OpenModal(Card.FindForm());

            /// <summary>Arrête la tâche.</summary>
            internal void RefreshAsync()
            {
                ecran.orchestrateur.StopTask(tache);
                Card.RefreshCard();
            }

            internal void OnReplyKeyDown(object? sender, KeyEventArgs e)
            {
                // Enter sends, Shift+Enter keeps a new line, Escape drops a replay in progress.
                if (e.KeyCode == Keys.Enter && !e.Shift)
                {
                    e.SuppressKeyPress = true;
                    Card.SubmitReply();
                }
                else if (e.KeyCode == Keys.Escape && Card.repris != null)
                {
                    e.SuppressKeyPress = true;
                    Card.EndEdit(true);
                }
            }

            /// <summary>Reprend un envoi (ou la consigne quand il n'y en a pas) pour le corriger.</summary>
            internal void ApplyReply(Exchange2? echange) => Card.BeginEdit(echange!, echange == null);

            internal void SetReplyText(string texte)
            {
                Card.reponse.Text = texte;
                Card.reponse.Focus();
                Card.reponse.SelectionStart = Card.reponse.TextLength;
            }

            internal void OnReplyTextChanged(object? sender, EventArgs e) => Card.CaptureDraft();

            internal void OnShowDialogClicked(object? sender, EventArgs e) => ecran.ShowProjectDialog(projet);

            internal void OnOpenFolderClicked(object? sender, EventArgs e) => OpenPath(tache.Espace is { Length: > 0 } espace && System.IO.Directory.Exists(espace) ? espace : projet.Dossier);

            internal void OnRestartClicked(object? sender, EventArgs e) => SpacesDialog.ShowModal(Card.FindForm(), projet, ecran.orchestrateur.RefreshAll);

            internal void OnProjectRequested(object? sender, EventArgs e) => ecran.ProjetDemande?.Invoke(projet);
        }
    }

    // ---- le fil d'une tâche ----

    private sealed partial class TaskDetailView : PanelBase
    {
        /// <summary>Combien d'échanges restent visibles avant « voir les précédents ».</summary>
        private const int EchangesMontres = 5;

        private readonly ProjectScreen ecran;
        private readonly Project projet;
        private readonly Config2 tache;
        private readonly System.Windows.Forms.Timer chronoReleve = new() { Interval = 120 };
        private readonly Dictionary<string, List<SuiviClaude.EntreeJournal>> actionsFinies = new();
        private readonly Dictionary<string, int> positionsListe = new();
        private readonly Dictionary<string, int> positionsPassages = new();
        private readonly Dictionary<string, int> positionsEquipes = new();
        private readonly Dictionary<Exchange2, int> positionsEchanges = new();
        private readonly HashSet<string> equipesPlacees = new();
        private readonly HashSet<string> deplies = new();
        private (IReadOnlyList<SceneRenderer2.TaskState>, int, int?)? releveVue;
        private HistoryBuilder.Historique? historique;
        private bool toutVoir;
        private int hautEchanges = -1;
        private DateTime? pauseDemandee;
        private Rectangle derniereBulle;

        /// <summary>L'envoi (ou la tâche, pour sa consigne) en cours de correction, surligné dans le fil.</summary>
        public object? EnModification { get; set; }

        /// <summary>Correction demandée d'un envoi ; null pour la consigne.</summary>
        public event Action<Exchange2?>? ModificationDemandee;

        /// <summary>Une intention choisie sous le fil, à mettre dans la réponse.</summary>
        public event Action<string>? IntentionDemandee;

        private bool EnCours => ecran.orchestrateur.IsRunning(tache);

        public TaskDetailView(ProjectScreen ecran, Project projet, Config2 tache)
        {
            this.ecran = ecran;
            this.projet = projet;
            this.tache = tache;
            Dock = DockStyle.Fill;
            SuivreLeBas = true;
            chronoReleve.Tick += OnReadingTick;
            chronoReleve.Start();
            Disposed += OnReadingDisposing;
        }

        /// <summary>La clé d'état : le fil se repose quand elle change.</summary>
        protected override string LireEmpreinte() => BuildStateKey(tache);

        /// <summary>Vrai tant que la tâche attend son tour sans tourner : rien à arrêter.</summary>
        internal static bool IsPendingTask(TaskOrchestrator orchestrateur, Config2 tache) =>
            !orchestrateur.IsRunning(tache) && tache.Statut == JobState.EnAttente;

        public void ScrollToEnd() => ScrollToOffset(HauteurContenu);

        /// <summary>Relance la tâche.</summary>
        private async void RefreshAsync()
        {
            await ecran.orchestrateur.RetryTaskAsync(projet, tache);
            RefreshContent();
        }

        private void ToggleCollapsed(string cle)
        {
            if (!deplies.Remove(cle))
                deplies.Add(cle);
            RecomputeLayout();
            RefreshContent();
        }

        // ---- les morceaux du fil ----

        /// <summary>Une racine découpée se montre comme son plan tant qu'il reste des parties à lancer.</summary>
        private bool CanEditTask(List<Config2> passes, List<Config2> restants) =>
            tache.Separees.Count > 0 && restants.Count > 0 && !EnCours;

        /// <summary>Le plan d'une racine découpée : sa consigne, puis les parties faites et celles qui restent.</summary>
        private int DrawTask(List<Config2> passes, List<Config2> restants, int Y, int largeurChat)
        {
            Y += DrawExchangeRow(TaskSummary.AppendSplitNote(tache.Consigne.Trim()) + JoinPieces(tache.Pieces), Y, largeurChat, null, true);
            Y = DrawTaskList(passes, Y, largeurChat, true);
            Y = DrawTaskList(restants, Y, largeurChat, false);
            return DrawIntentionChoice(Y, largeurChat) + 8;
        }

        /// <summary>Un envoi de l'utilisateur, en bulle à droite ; cliquable pour le corriger quand il peut l'être.</summary>
        private int DrawExchangeRow(string texte, int Y, int largeurChat, Exchange2? echange, bool modifiable)
        {
            if (echange != null)
                positionsEchanges[echange] = Y;
            int hauteur = DrawBubble(texte, true, Y, largeurChat);
            bool enCorrection = echange != null ? ReferenceEquals(EnModification, echange) : ReferenceEquals(EnModification, tache);
            if (enCorrection)
                DrawRoundedBorder(derniereBulle, Palette2.Orange, 1.5f, 14);
            if (modifiable)
                ZoneClic(derniereBulle, () => ModificationDemandee?.Invoke(echange), Translator.Translate(StringResources.EditButtonTip()));
            return hauteur;
        }

        /// <summary>L'historique des passages : une ligne par passage, son état dans sa couleur.</summary>
        private int DrawHistory(HistoryBuilder.Historique? lignes, HashSet<Config2> restants, int Y, int largeurChat)
        {
            if (lignes == null || lignes.Lignes.Count == 0)
                return Y;
            hautEchanges = Y;
            foreach (HistoryBuilder.HistoryLine ligne in lignes.Lignes)
            {
                positionsPassages[ligne.Key] = Y;
                // Lines tied to an exchange are drawn with that exchange below.
                if (ligne.Echange != null)
                    continue;
                Y = DrawExchangeEntry(ligne, null, ligne.Texte, ligne.Timestamp, Y, largeurChat, null);
            }
            return Y;
        }

        /// <summary>Marque comme posées les équipes lancées avant <paramref name="jusqua"/>.</summary>
        private void MarkPlacedTeams(List<Config2> restants, DateTimeOffset jusqua)
        {
            foreach (List<Config2> equipe in TaskSummary.GroupByTimeWindow(restants).Where(e => e.Count > 0 && e[0].CreeeLe < jusqua))
                equipesPlacees.Add(equipe[0].Id);
        }

        /// <summary>Une entrée datée du fil : titre et heure, puis le texte.</summary>
        private int DrawExchangeEntry(HistoryBuilder.HistoryLine? ligne, Exchange2? echange, string texte, DateTimeOffset quand, int Y, int largeurChat, string? titre)
        {
            string entete = (titre ?? (ligne != null ? Translator.Translate(StringResources.KA()) + StringResources.GetString197() + ligne.Numero : StringResources.GetString138()))
                + StringResources.GetString314() + quand.ToLocalTime().ToString(StringResources.GetString570());
            Y += DrawText(entete, Fonts.Petite, ligne?.Couleur ?? Palette2.TexteDiscret, 4, Y, largeurChat - 8) + 4;
            if (ligne is { Etat.Length: > 0 })
                Y += DrawText(ligne.Etat, Fonts.Petite, ligne.Couleur, 4, Y, largeurChat - 8) + 4;
            return Y + DrawExchangeRow(texte, Y, largeurChat, echange, false);
        }

        /// <summary>
        /// Une réponse découpée en parties : chaque titre en couleur selon son état, ses lignes et ses
        /// éléments. Les parties au-delà de la première se replient sous leur titre.
        /// </summary>
        private int DrawPartieSections(string texte, string cle, int Y, int largeurChat, bool resultat, int x)
        {
            int debut = Y;
            List<Partie> parties = ParseSections(texte);
            for (int i = 0; i < parties.Count; i++)
            {
                Partie partie = parties[i];
                string clePartie = cle + StringResources.GetString296() + i;
                bool ouverte = i == 0 || resultat || deplies.Contains(clePartie);
                if (partie.Titre != null)
                {
                    (string libelle, Color couleur) = GetStatusStyle(partie);
                    int h = DrawText(libelle + StringResources.GetString197() + partie.Titre, Fonts.Gras, couleur, x + 4, Y, largeurChat - x - 8);
                    if (i > 0 && !resultat)
                        ZoneClic(new Rectangle(x, Y - 2, largeurChat - x, h + 4), () => ToggleCollapsed(clePartie));
                    Y += h + 4;
                }
                if (!ouverte)
                    continue;
                foreach ((string ligne, bool item) in partie.Lignes)
                {
                    if (ligne.Length == 0)
                    {
                        Y += 6;
                        continue;
                    }
                    Y += DrawText((item ? StringResources.bWv() : StringResources.GetString138()) + ligne, Fonts.Normale, partie.EstResultat ? VertClair : Palette2.Texte, x + (item ? 18 : 4), Y, largeurChat - x - 22) + 3;
                }
                Y += 8;
            }
            return Y - debut;
        }

        /// <summary>Les équipes lancées avant <paramref name="jusqua"/> (toutes sans borne) et pas encore posées.</summary>
        private int DrawTeams(List<Config2> restants, DateTimeOffset? jusqua, int Y, int largeurChat)
        {
            foreach (List<Config2> equipe in TaskSummary.GroupByTimeWindow(restants))
            {
                if (equipe.Count == 0 || equipesPlacees.Contains(equipe[0].Id) || jusqua is { } borne && equipe[0].CreeeLe >= borne)
                    continue;
                equipesPlacees.Add(equipe[0].Id);
                Y = DrawTeam(equipe, Y, largeurChat);
                Y = DrawTaskList(equipe, Y, largeurChat, false);
            }
            return Y;
        }

        /// <summary>Un envoi déjà parti : repéré pour la recherche et dessiné en bulle, avec son heure d'envoi.</summary>
        private int DrawExchangeMarker(Exchange2 echange, int Y, int largeurChat)
        {
            PlaceExchangeMarker(echange, Y);
            string heure = echange.EnvoyeLe is { } envoye ? StringResources.GetString314() + envoye.ToLocalTime().ToString(StringResources.GetString570()) : StringResources.GetString138();
            Y += DrawExchangeRow(TaskSummary.AppendSplitNote(echange.Message.Trim()) + JoinPieces(echange.Pieces), Y, largeurChat, echange, !echange.Auto && !echange.Remplace);
            if (heure.Length > 0)
                Y += DrawText(heure.Trim(), Fonts.Petite, Palette2.TexteDiscret, 4, Y - 8, largeurChat - 8);
            return Y;
        }

        private void PlaceExchangeMarker(Exchange2 echange, int Y)
        {
            positionsEchanges[echange] = Y;
            if (hautEchanges < 0)
                hautEchanges = Y;
        }

        /// <summary>Les cartes des tâches données, une sous l'autre.</summary>
        private int DrawTaskList(List<Config2> taches, int Y, int largeurChat, bool repere)
        {
            foreach (Config2 t in taches)
            {
                if (repere)
                    positionsListe[t.Id] = Y;
                Y = DrawTaskCard(t, GetTaskState(t), 8, Y, largeurChat - 16);
            }
            return Y;
        }

        /// <summary>Une carte de tâche : pastille d'état, titre, état, puis la barre d'avancement quand elle tourne.</summary>
        private int DrawTaskCard(Config2 t, TaskSummary.TaskState etat, int x, int Y, int largeur)
        {
            int debut = Y;
            Fond fond = PositionFond;
            Y += 10;
            DessinerBulle(new Rectangle(x + 12, Y + 5, 8, 8), etat.Couleur, !etat.Fini && !etat.Travaille && !etat.Echec);
            Y += DrawText(TaskSummary.ShortTitle(t), Fonts.Normale, Color.White, x + 28, Y, largeur - 40) + 2;
            Y += DrawText(etat.Texte, Fonts.Petite, etat.Couleur, x + 28, Y, largeur - 40) + 4;
            if (etat.Travaille)
            {
                DrawProgress(new Rectangle(x + 28, Y, largeur - 44, 6), StringResources.bWB() + t.Id, ecran.orchestrateur.GetProgress(t)?.Valeur ?? 0.05, Palette2.Bleu);
                Y += 12;
            }
            Y += 6;
            Rectangle carte = new(x, debut, largeur, Y - debut);
            A(carte, FondCarte, 10, fond);
            ZoneClic(carte, () => ecran.OpenTask(projet, t));
            return Y + 6;
        }

        /// <summary>Les intentions proposées pour la suite : un clic les met dans la réponse.</summary>
        private int DrawIntentionChoice(int Y, int largeurChat)
        {
            if (EnCours || tache.Propositions.Count == 0)
                return Y;
            int x = largeurChat;
            foreach (string proposition in tache.Propositions.Take(3).Reverse())
            {
                string texte = proposition.TrimStart('★', ' ');
                x = DrawLink(TextFormatter.Truncate(texte, 40), x, Y, Palette2.Bleu, () => IntentionDemandee?.Invoke(texte)) - 8;
            }
            return Y + PanelBase.LineHeight(Fonts.Normale) + 16;
        }

        // ---- cartes d'état ----

        /// <summary>Vrai quand un arrêt a été demandé sur la tâche ou sur une de ses parties.</summary>
        private bool IsStopRequested(List<Config2> passes) =>
            pauseDemandee.HasValue || tache.Statut == JobState.Arretee || passes.Any(p => p.Statut == JobState.Arretee);

        /// <summary>Un départ repoussé de la tâche ou d'une de ses parties.</summary>
        private sealed record DepartVu(Config2 Tache, DateTimeOffset Quand);

        /// <summary>Le départ repoussé le plus proche, sauf quand <paramref name="cache"/> ou <paramref name="arretee"/>.</summary>
        private DepartVu? FindNextDeparture(TaskOrchestrator orchestrateur, Config2 t, List<Config2> passes, bool cache, bool arretee)
        {
            if (cache || arretee)
                return null;
            return passes.Prepend(t)
                .Where(p => !orchestrateur.IsRunning(p) && p.PasAvant is { } quand && quand > DateTimeOffset.Now)
                .Select(p => new DepartVu(p, p.PasAvant!.Value))
                .OrderBy(d => d.Quand)
                .FirstOrDefault();
        }

        /// <summary>La carte d'un départ repoussé : l'heure, et « lancer maintenant ».</summary>
        private int DrawDepartureCard(TaskOrchestrator orchestrateur, DepartVu depart, int x, int Y, int largeurChat)
        {
            Rectangle carte = new(x, Y, largeurChat - x, 64);
            Remplir(carte, FondCarte, 14);
            DrawRoundedBorder(carte, Palette2.Bleu, 1, 14);
            int gauche = DrawLink(StringResources.fS() + Translator.Translate(StringResources.bvN()), largeurChat - 16, Y + 16, Palette2.Vert, () =>
            {
                depart.Tache.PasAvant = null;
                orchestrateur.DispatchReadyTasks();
                RefreshContent();
            });
            DrawText(TaskSummary.ShortTitle(depart.Tache) + StringResources.GetString314() + depart.Quand.ToLocalTime().ToString(StringResources.GetString570()), Fonts.Gras, Palette2.Bleu, x + 16, Y + 22, Math.Max(80, gauche - 24 - x));
            return Y + carte.Height + 12;
        }

        /// <summary>
        /// La carte du temps d'attente de la tâche ; orange quand elle s'arrête (<paramref name="arret"/> vrai),
        /// bleue quand elle travaille (faux), discrète sinon (null).
        /// </summary>
        private int DrawWaitCard(string consigne, int x, int Y, int largeurChat, bool? arret)
        {
            Color couleur = arret == true ? Palette2.Orange : arret == false ? Palette2.Bleu : Palette2.TexteDiscret;
            int h = DrawText(consigne, Fonts.Normale, couleur, x + 16, Y + 14, largeurChat - x - 32);
            Rectangle carte = new(x, Y, largeurChat - x, h + 28);
            DrawRoundedBorder(carte, couleur, 1, 14);
            return Y + carte.Height + 12;
        }

        /// <summary>Sous les messages en attente de tri : « envoyer maintenant ».</summary>
        private int DrawSendNowLink(int x, int Y, int largeurChat, Action envoyer)
        {
            DrawLink(StringResources.BLl() + Translator.Translate(StringResources.SendButtonText()), largeurChat - 8, Y, Palette2.Bleu, envoyer);
            return Y + PanelBase.LineHeight(Fonts.Normale) + 16;
        }

        /// <summary>Vrai quand la tâche et toutes ses parties sont finies.</summary>
        private bool AreAllFinished(TaskOrchestrator orchestrateur, Project p, Config2 t, List<Config2> passes) =>
            TaskSummary.BuildTaskState(orchestrateur, p, t).Fini && passes.All(IsFinished);

        /// <summary>La tâche peut encore être relancée ou libérée : elle n'est pas finie.</summary>
        private bool CanRestart() => PanelBase.PeutLiberer(projet, tache);

        /// <summary>Vrai quand les parties n'ont pas à être listées : aucune, ou déjà montrées par une carte d'attente.</summary>
        private bool ArePartsHidden(List<Config2> passes, bool dejaMontrees) => passes.Count == 0 || dejaMontrees;
    }

    // ---- la consommation ----

    private sealed partial class AssistantPanel : Panel
    {
        /// <summary>Rafraîchit les cartes de quota et redessine le panneau.</summary>
        public void InvalidateCanvas()
        {
            // The view is kept while hidden; it is only refreshed while shown.
            if (IsDisposed || Parent == null)
                return;
            RefreshCards();
            Invalidate(true);
        }

        /// <summary>Ce que le panneau de consommation partage avec ses gestionnaires.</summary>
        private sealed class ProjectListContext
        {
            public ProjectScreen ecran;
            public AssistantPanel listPanel;

            internal void HandleDismiss(object? sender, EventArgs e) => ecran.SetUsageMode(false);

            internal void HandleQuotaLinkClicked(object? sender, LinkLabelLinkClickedEventArgs e) => ecran.SetAssistantMode(true);

            /// <summary>Les projets dont une tâche tourne ou attend, pour le tableau d'activité.</summary>
            internal IReadOnlyList<Project> ActiveProjects() =>
                ecran.projets.Where(p => p.Taches.Any(t => ecran.orchestrateur.IsRunning(t) || t.Statut == JobState.EnAttente)).ToList();
        }

        /// <summary>La colonne centrée du panneau de consommation.</summary>
        private sealed class ColumnLayout
        {
            public ProjectListContext context;
            public Panel colonne;

            internal void LayoutColumn()
            {
                AssistantPanel panneau = context.listPanel;
                int largeur = Math.Min(900, Math.Max(380, panneau.ClientSize.Width - 48));
                colonne.Bounds = new Rectangle((panneau.ClientSize.Width - largeur) / 2, 0, largeur, panneau.ClientSize.Height);
            }

            internal void HandleResize(object? sender, EventArgs e) => LayoutColumn();
        }

        /// <summary>Les fournisseurs que le panneau montre selon les réglages.</summary>
        private sealed class ConfigFilter
        {
            public AssistantPanel listPanel;
            public AppSettings conf;

            /// <summary>Un fournisseur se montre quand il a un accès ou que c'est Claude.</summary>
            internal bool IsVisibleScope(AiProvider ia) => ia == AiProvider.Claude || ModelRouter.HasAccess(conf, ia);
        }

        /// <summary>Donne à chaque fournisseur sa carte : la jauge pour Claude, puis les cartes dans l'ordre.</summary>
        private sealed class CardSelector
        {
            public ConfigFilter filter;
            public int suivante;

            internal Control SelectCard(AiProvider ia)
            {
                AssistantPanel panneau = filter.listPanel;
                if (ia == AiProvider.Claude)
                    return panneau.cartes;
                return suivante++ == 0 ? panneau.carteIa : panneau.carteIa2;
            }
        }
    }

    // ---- le choix du cran et l'état du compte ----

    private sealed partial class BarButtonView
    {
        public Func<Project> projet;
        public ProjectScreen Owner;
        public Button bouton;
        public HoverLink? texteSeul;

        /// <summary>Le contrôle affiché (le lien texte ou le bouton), près duquel s'ouvrent les choix.</summary>
        private Control GetTarget() => texteSeul ?? (Control)bouton;
    }

    private sealed partial class AccountLayoutUpdater
    {
        internal void ScheduleQuotaRefresh()
        {
            if (Owner.Bar.IsDisposed || !Owner.Bar.IsHandleCreated)
                return;
            Owner.Bar.BeginInvoke(new Action(() => OnQuotaChanged(Owner.Bar, EventArgs.Empty)));
        }

        internal void OnDetachQuota(object? sender, EventArgs e) => QuotaService.Change -= ScheduleQuotaRefresh;
    }

    /// <summary>Le choix du cran d'autonomie d'un projet, près du bouton qui l'ouvre.</summary>
    private static class ModelPickerForm
    {
        public static void Show(Control ancre, Project projet, Func<AppSettings> config, Action<int> appliquer, Action consommation, Action fini)
        {
            int actuel = Autonomy.IsAutoAutonomy(projet) ? Autonomy.Auto : Autonomy.AutonomyIndex(projet);
            if (CranPicker.ShowPicker(ancre.FindForm(), actuel) is int cran && cran != actuel)
                appliquer(cran);
            fini();
        }
    }
}
