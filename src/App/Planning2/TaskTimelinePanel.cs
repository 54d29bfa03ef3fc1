/*
 * Draws a scrollable scene that shows one of two things: a welcome screen with suggestion cards
 * when no task is open, or a task's detail timeline. Two timers keep it current. One invalidates
 * every second so that clocks advance. The other, every 120 ms, rereads the open task's journal
 * lines and refreshes the layout. LireEmpreinte gathers the task's fields, journal size, progress,
 * clock and related tasks into one string. Layout methods record the vertical positions of
 * messages, replies and teams in dictionaries, and the scroll methods later read them back, so
 * scrolling to an item only works after a layout has recorded it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Cloud.Providers;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning2;

/// <summary>La scène d'une tâche : en-tête collant, rappel de consigne, déroulé demandé, fil des messages.
/// Tout se dessine dans le même canevas.</summary>
internal sealed partial class TaskTimelinePanel : PanelBase
{
    private readonly Project projet;
    private readonly TaskOrchestrator orchestrateur;
    /// <summary>
    /// Returns a colour and title for a task: PoserContenu uses both, and the title also enters the
    /// fingerprint.
    /// </summary>
    private readonly Func<Config2, (Color, string)> apparence;

    /// <summary>
    /// The task on screen; null means the welcome screen with suggestions is drawn instead.
    /// </summary>
    private Config2? tache;
    /// <summary>
    /// Key built from the task's id, status and dates that identifies which task state
    /// lignesFichier was read for.
    /// </summary>
    private string cleJournal = "";
    private IReadOnlyList<string> lignesFichier = Array.Empty<string>();
    /// <summary>
    /// Set while a switch to no task has been scheduled, so that repeated null requests schedule
    /// only one clear; any SetTask call that applies immediately resets it.
    /// </summary>
    private bool videPrevu;
    /// <summary>
    /// Message index to the y it was drawn at, filled during layout and read by ScrollToExchange
    /// and RequestRefresh.
    /// </summary>
    private readonly Dictionary<int, int> positionsMessages = new();

    /// <summary>Vue de la tâche en cours pour le redimensionnement : les messages, combien étaient affichés,
    /// et les lignes masquées.</summary>
    private (IReadOnlyList<SceneRenderer2.TaskState> Echanges, int Affichees, int? ApercuMasque)? releveVue;
    /// <summary>
    /// Keys of expanded sections; group keys are a prefix plus the id of the group's first member.
    /// </summary>
    private readonly HashSet<string> deplies = new();
    private bool pourquoiOuvert;
    /// <summary>Le bilan gardé pour la prochaine pose : ses cartes alignées et son échelle.</summary>
    private (List<Config2> Alignees, double Position)? retenue;
    /// <summary>Vrai pendant la pose d'un bloc de tâche sans bilan au-dessus.</summary>
    private bool partieSeule;

    /// <summary>Clé : tâche + butée, pour refournir la copie déjà lue.</summary>
    private readonly Dictionary<string, (DateTime À, (List<string> Journal, List<string> Résultat) Copie)> produits = new();

    private SearchBox? barreRecherche;
    internal static Action<string>? OuvrirAutreCopie;

    /// <summary>
    /// Static, so every panel instance shares the same value.
    /// </summary>
    private static int? hauteurScene;
    private int hauteurAuDepart;

    /// <summary>
    /// Start y and expand key of each drawn reply; ScrollToExchange tries this before the message
    /// index positions.
    /// </summary>
    private readonly Dictionary<Exchange2, (int Y, string Cle)> debutsReponses = new();
    private const int LignesEnDirect = 6;
    private readonly Dictionary<string, int> positionsListe = new();
    private readonly Dictionary<string, int> positionsPassages = new();
    private readonly Dictionary<string, int> positionsEquipes = new();
    private readonly HashSet<string> equipesPlacees = new();
    private HistoryBuilder.Historique? historique;
    private int hautEchanges = -1;
    private const int RepliAuDela = 8;
    private const int DerniersMontres = 6;
    private TaskOrchestrator.ApplyMode intentionSaisie;
    private Config2? tacheErreur;
    private Rectangle zoneErreur;
    private readonly HashSet<string> recherchesEnCours = new();
    private readonly Dictionary<string, List<SuiviClaude.EntreeJournal>> actionsFinies = new();
    private string? seanceEnBas;
    /// <summary>
    /// Case-insensitive, so keys differing only in letter case count as the same entry.
    /// </summary>
    private readonly HashSet<string> boutonsDessines = new(StringComparer.OrdinalIgnoreCase);

    public event Action? PointCoche;
    public event Action<SuiviClaude.Suggestion>? SuggestionChoisie;
    public event Action<Config2, Attempt>? RetourVersionDemande;
    public event Action<Config2>? ForcageDemande;
    public event Action<Config2, Exchange2>? ModificationDemandee;
    public event Action? FileDemandee;
    public event Action<Config2>? OuvrirDemande;
    public event Action<Config2, Config2>? ReunieDemandee;
    public event Action<Config2>? FinirDemande;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<(string Titre, List<SuiviClaude.Suggestion> Items)>? Suggestions { get; set; }

    public TaskTimelinePanel(Project projet, TaskOrchestrator orchestrateur, Func<Config2, (Color, string)> apparence)
    {
        this.projet = projet;
        this.orchestrateur = orchestrateur;
        this.apparence = apparence;
        // A new panel starts by following the bottom of the thread.
        SuivreLeBas = true;
        Margin = new Padding(0, 0, 0, 8);
        Entete = new TaskDetailPanel(orchestrateur, apparence);
        // The header's passage clicks and reply choices reuse this panel's own scrolling and
        // expanding.
        Entete.PassageVise += ScrollToExchange;
        Entete.ReponseChoisie += ToggleExpanded;

        // Le temps du direct et du chrono bougent sans événement : redessin une fois par seconde.
        var chronoTri = new System.Windows.Forms.Timer { Interval = 1_000 };
        chronoTri.Tick += (_, _) => Invalidate();
        chronoTri.Start();
        // Le relevé du contenu ne se refait pas à chaque image du chrono :
        // 120 ms, assez pour qu'un nouveau message apparaisse sans tarder.
        var chronoReleve = new System.Windows.Forms.Timer { Interval = 120 };
        // GetFileLines is called here for its side effect of refreshing the cached file lines
        // before the layout is refreshed.
        chronoReleve.Tick += (_, _) => { if (tache is not null) { GetFileLines(tache); RefreshLayout(); } };
        chronoReleve.Start();
        // Both timers live as long as the panel and are disposed with it.
        Disposed += (_, _) => { chronoTri.Dispose(); chronoReleve.Dispose(); };
    }

    public TaskDetailPanel Entete { get; }

    /// <summary>Le clic sur un passage de l'en-tête : on l'amène à l'écran.</summary>
    private void ScrollToExchange(Exchange2 echange)
    {
        Config2? t = tache;
        if (t is null) return;
        // The first path covers replies with a recorded start: they may need expanding before the
        // scroll.
        if (echange is not null && debutsReponses.TryGetValue(echange, out (int Y, string Cle) debut))
        {
            // Le passage est plié ou il ne tient pas dans l'affichage : on le montre
            // depuis son début, contenu inclus. Déplier redessine et refait le relevé, qui roulait en
            // cours de route avec des coordonnées fausses.
            if (deplies.Add(debut.Cle)) { RequestRedraw(); RefreshLayout(); if (debutsReponses.TryGetValue(echange, out (int Y, string Cle) frais)) debut = frais; }
            // Lands 10 pixels above the reply's start so its first line is not flush with the top
            // edge.
            ScrollToPosition(debut.Y - 10);
            return;
        }
        // Otherwise the exchange is looked up by its index among the task's exchanges.
        int i = echange is null ? -1 : t.Echanges.IndexOf(echange);
        // Scrolls so the recorded y sits 24 pixels above the bottom edge, e.g. y 900 with a 400
        // high view gives a scroll of 524.
        if (i >= 0 && positionsMessages.TryGetValue(i, out int y)) { ScrollToPosition(y - ClientSize.Height + 24); return; }
        // An exchange with no recorded position, or a null one, falls back to the end of the
        // thread.
        ScrollToBottom();
    }

    /// <summary>Provisoirement nulle au clic d'un changement ? Ne jouer le vide que s'il tient, pour que la scène
    /// ne remonte pas puis redescende.</summary>
    public void SetTask(Config2? t)
    {
        // Only a switch from a task to nothing, once the window handle exists, is deferred;
        // everything else applies at once.
        if (t is null && tache is not null && IsHandleCreated)
        {
            // A second null request while one is pending is ignored.
            if (videPrevu) return;
            videPrevu = true;
            BeginInvoke(ScheduleClearAsync);
            return;
        }
        videPrevu = false;
        ApplyTask(t);
    }

    private void ApplyTask(Config2? t)
    {
        // Header update, bottom following and scrolling happen only when a different object
        // arrives; the same task object just gets a relayout.
        if (!ReferenceEquals(t, tache))
        {
            tache = t;
            Entete.SetTask(t);
            // With no task there is nothing to follow, so following is turned off.
            SuivreLeBas = t is not null;
            if (t is null) { ResetPositions(); } else { ScrollToBottom(); }
        }
        base.RefreshLayout();
    }

    private IReadOnlyList<string> GetFileLines(Config2 t)
    {
        // Pendant qu'une tâche tourne, on prend la copie que son orchestrateur garde en mémoire.
        if (orchestrateur.GetJournal(t) is { } enDirect) return enDirect;
        // Le fichier n'est relu que si la tâche a changé depuis la dernière lecture.
        string s = StringResources.GetString296();
        // Example: when the same task's status or end time changes, the key differs and the file
        // is read again; otherwise the previous lines are returned unchanged.
        string cle = $"{t.Id}{s}{t.Statut}{s}{t.FinLe}{s}{t.DebutLe}";
        if (cle != cleJournal)
        {
            cleJournal = cle;
            lignesFichier = TaskOrchestrator.ReadJournalFile(t);
        }
        return lignesFichier;
    }

    protected override string LireEmpreinte()
    {
        Config2? t = tache;
        // Without a task the fingerprint depends only on the suggestions title and item titles, or
        // a fixed string when there are none.
        if (t is null)
        {
            var suggestions = Suggestions?.Invoke();
            if (suggestions is not { } sugg) return StringResources.GetString138();
            return StringResources.SuggestionsPrefix() + sugg.Titre + StringResources.GetString296()
                + string.Join(StringResources.JoinSeparator(), sugg.Items.Select(x => x.Titre));
        }
        IReadOnlyList<string> lignes = GetFileLines(t);
        ProgressEstimator2? avancee = orchestrateur.GetProgress(t);
        string s = StringResources.GetString296();
        // DateTime.Now is included, so the string changes with the clock at whatever granularity
        // ClockFormat keeps.
        string recette = $"{t.Id}{s}{t.Statut}{s}{lignes.Count}{s}{lignes.LastOrDefault()}{s}{t.Bilan?.Length}{s}"
            + $"{string.Concat(t.PourToi.Select(v => v.ToString()[0]))}{s}{avancee?.Valeur.ToString(StringResources.ValueFormat())}{s}{avancee?.Libelle}{s}"
            + $"{t.Erreur}{s}{t.Resultat?.Length}{s}{t.FichiersModifies}{s}{t.VersionLivree}{s}{apparence(t).Item2}{s}"
            + $"{DateTime.Now.ToString(StringResources.ClockFormat())}{s}{TaskDeadline.GetDeadline(t)}{s}{t.Echanges.Count}{s}"
            + $"{t.Echanges.Count(e => e.EnvoyeLe is null)}{s}{pourquoiOuvert}{s}{HauteurScene}{s}{t.Consigne.Length}{s}{t.Prioritaire}{s}"
            + $"{projet.FileActive}{s}{orchestrateur.GetBlockingReason(projet, t)}{s}{t.Propositions.Count}{s}{RunSelector.JoinKeys(t.Boutons)}{s}"
            + $"{t.FinLe}{s}{t.ConclusionAvant}{s}{RunSelector.JoinKeys(t.BoutonsAvant)}{s}{t.RefusSecurite}{s}{t.Refus.Count}{s}"
            + $"{orchestrateur.GetSortedMessages(t).Count}{s}{orchestrateur.GetElapsedSeconds2(t)}{s}{orchestrateur.DescribeTaskTime(t)}{s}"
            + $"{t.Separees.Count}{s}{t.Choix}{s}{string.Join(StringResources.JoinSeparator(), t.ResumesEquipe.Keys)}{s}{intentionSaisie}{s}";
        // Tasks separated from this one contribute their own state keys, so their changes alter
        // this fingerprint too.
        string separees = string.Join(StringResources.TaskKeySeparator(), TaskOrchestrator.GetSeparatedTasks(projet, t).Select(BuildStateKey));
        Improvement? amelioration = t.Amelioration;
        // Without an improvement a fixed string stands in; otherwise its step, flags, correction
        // count and versions are appended.
        string versions = amelioration is null
            ? StringResources.GetString138()
            : $"{amelioration.Etape}{s}{amelioration.Stop}{s}{amelioration.Pause}{s}{amelioration.Active}{s}{amelioration.EnCorrection.Count}{s}"
              + string.Join(StringResources.JoinSeparator(), amelioration.Versions.Select(v => v.ToString()));
        return recette + separees + s + versions;
    }

    /// <summary>
    /// Returns the y just below the welcome screen; each DrawText result is a height that advances
    /// y.
    /// </summary>
    private int LayoutSections(int x, int y, int largeur)
    {
        y += DrawText(StringResources.EmptyTitle(), Fonts.Titre, Palette2.Texte, x, y, largeur, true) + 4;
        y += DrawText(StringResources.EmptySubtitle(), Fonts.Normale, Palette2.TexteDiscret, x, y, largeur, true) + 14;
        // When the suggestions module is not allowed, a notice and an enabling link are drawn and
        // no cards follow.
        if (!ModuleRegistry.IsModuleAllowed(StringResources.SuggestionsModule()))
        {
            y += DrawText(StringResources.ModuleDisabledNotice(), Fonts.Normale, Palette2.Orange, x, y, largeur, true) + 6;
            DrawLink(StringResources.EnableModuleLink(), x + PanelBase.MeasureWidth(Translator.Translate(StringResources.EnableModuleLink()), Fonts.Lien) + 4, y, RedrawCurrent, Palette2.Vert);
            return y + PanelBase.LineHeight(Fonts.Lien) + 12;
        }
        var sugg = Suggestions?.Invoke();
        // No suggestions, or an empty list, leaves only the titles with 12 pixels of space.
        if (sugg is null || sugg.Value.Items is not { Count: > 0 } items) return y + 12;
        y += DrawText(sugg.Value.Titre.ToUpperInvariant(), Fonts.PetiteGras, Palette2.TexteDiscret, x, y, largeur, true) + 8;
        // Example: a width of 600 gives 2 columns, cards (600 - 10) / 2 = 295 wide, and 295 - 34 =
        // 261 pixels for text.
        int colonnes = largeur >= 760 ? 3 : largeur >= 460 ? 2 : 1;
        int largeurCarte = (largeur - 10 * (colonnes - 1)) / colonnes;
        // 34 covers the 20 pixel left inset (14 + 6) where text starts plus right padding.
        int texte = largeurCarte - 28 - 6;
        Color fond = Color.FromArgb(50, 50, 55);
        for (int i = 0; i < items.Count; i += colonnes)
        {
            var ligne = items.Skip(i).Take(colonnes).ToList();
            // Each card's height is measured with the draw flag false; the row takes the tallest
            // so cards in a row line up.
            int hauteur = ligne.Max(v => 12 + DrawText(v.Titre, Fonts.Gras, Palette2.Texte, 0, 0, texte, false) + 4
                + DrawText(v.Description, Fonts.Petite, Palette2.TexteDiscret, 0, 0, texte, false) + 12);
            for (int k = 0; k < ligne.Count; k++)
            {
                var s = ligne[k];
                Rectangle zone = new(x + k * (largeurCarte + 10), y, largeurCarte, hauteur);
                FillRounded(zone, fond, 10);
                // A 4 pixel accent bar in the suggestion's tint, inset 10 pixels at top and
                // bottom.
                base.FillRect(new Rectangle(zone.X, zone.Y + 10, 4, zone.Height - 20), s.Teinte);
                int yCarte = zone.Y + 14;
                // A recommended card gets a badge above its title, which pushes the text down,
                // plus a green border.
                if (s.Recommandee)
                {
                    DrawBadge(StringResources.RecommendedBadge(), Palette2.Vert, zone.X + 14 + 6, yCarte, false);
                    yCarte += PanelBase.HauteurPuce + 6;
                    base.DrawRoundedBorder(zone, Color.FromArgb(180, Palette2.Vert), 1.5f, 10);
                }
                yCarte += DrawText(s.Titre, Fonts.Gras, Palette2.Texte, zone.X + 14 + 6, yCarte, texte, true) + 4;
                DrawText(s.Description, Fonts.Petite, Palette2.TexteDiscret, zone.X + 14 + 6, yCarte, texte, true);
                // s is declared inside the loop, so each click zone captures its own suggestion.
                AddClickZone(zone, () => SuggestionChoisie?.Invoke(s));
            }
            y += hauteur + 10;
        }
        return y + 8;
    }

    /// <summary>
    /// Pose le fil : sans tâche ouverte, l'accueil et ses suggestions ; sinon la fiche détaillée
    /// de la tâche, avec ses équipes et les tâches réunies en elle.
    /// </summary>
    protected override int PoserContenu(int largeur)
    {
        // A 16 pixel margin on each side, so content gets the width minus 32.
        const int marge = 16;
        Config2? t = tache;
        if (t is null)
            return LayoutSections(marge, marge, largeur - 2 * marge);
        (Color couleur, string titre) = apparence(t);
        return DrawDetailPanel(t, TaskOrchestrator.GetSeparatedTasks(projet, t), TaskOrchestrator.CollectGroupMembers(projet, t),
            couleur, titre, marge, marge, largeur - 2 * marge);
    }

    private TaskSummary.TaskState CouleurCarte(Config2 t) => TaskSummary.BuildTaskState(orchestrateur, projet, t);

    private SceneRenderer2.TaskState PhaseDe(Config2 t) => SceneRenderer2.ToTaskState(orchestrateur, projet, t);

    /// <summary>Après un envoi : le fil suit de nouveau le bas et y descend.</summary>
    public void ScrollToEnd()
    {
        // Following is turned back on first so later growth keeps the view at the bottom.
        SuivreLeBas = true;
        ScrollToBottom();
    }

    public void RequestRefresh(Config2 t, int? message)
    {
        // Without a handle BeginInvoke cannot be used, so the request is dropped.
        if (!IsHandleCreated) return;
        BeginInvoke(() =>
        {
            Invalidate();
            GetFileLines(t);
            // Uses the same offset as ScrollToExchange: the message ends up 24 pixels above the
            // bottom edge.
            if (message is { } m && positionsMessages.TryGetValue(m, out int y)) ScrollToPosition(y - ClientSize.Height + 24);
        });
    }

    private int LayoutGroup(Config2? t, List<Config2> membres, int indentation, int gauche, int droite)
    {
        // Members are split by time window, then each window by marker into teams; gauche carries
        // the running y, not a left edge.
        foreach (List<Config2> equipe in TaskSummary.GroupByTimeWindow(membres))
        {
            foreach ((string _, List<Config2> filles) in TaskSummary.GroupByMarker(equipe)) gauche = LayoutTeam(t, filles, indentation, gauche, droite);
            string cle = StringResources.GroupKeyPrefix() + equipe[0].Id;
            bool ouvert = deplies.Contains(cle);
            // Example label inputs: 3 tasks with 1 finished give the plural task word and the
            // singular succeeded word, since plural is chosen only above 1.
            int reussis = equipe.Count(IsFinished);
            string espace = StringResources.GetString197();
            string etiquette = $"{(ouvert ? StringResources.ExpandedMarker() : StringResources.CollapsedMarker())}{espace}{equipe.Count}{espace}"
                + $"{Translator.Translate(equipe.Count > 1 ? StringResources.TaskPlural() : StringResources.TaskSingular())}{StringResources.GetString314()}"
                + $"{reussis}{espace}{Translator.Translate(reussis > 1 ? StringResources.SucceededPlural() : StringResources.SucceededSingular())}";
            gauche += 4;
            int haut = DrawText(etiquette, Fonts.Petite, Palette2.TexteDiscret, indentation + 12, gauche, droite - 24, false);
            // The click zone reaches 4 pixels beyond the label on each side to make it easier to
            // hit.
            AddClickZone(new Rectangle(indentation - 4, gauche - 4, droite + 8, haut + 8), () => ToggleExpanded(cle));
            gauche += haut + 4;

            // ToDictionary needs each task to appear only once in the window.
            var résumés = equipe.ToDictionary(x => x, GetEtat);
            // Rows are drawn only for an expanded group; the summary line below appears either way
            // when any task has a state other than Aucun.
            if (ouvert) foreach (Config2 z in equipe) gauche = DrawTaskRow(z, résumés[z], indentation + 8, gauche, droite - 16);
            if (résumés.Values.Any(x => x != TaskSummary.TaskState.Aucun))
                gauche = DrawTextLine(SessionReport.BuildResumeText(t!, equipe, résumés), indentation, gauche + 6, droite) + 4;
        }
        return gauche;
    }

    private int LayoutTeam(Config2? t, List<Config2> membres, int indentation, int y, int largeur)
    {
        // The team's y is recorded before any early return, so even a team drawn with nothing
        // still has a scroll target.
        positionsEquipes[membres[0].Id] = y;

        string reprise = TaskSummary.ExtractInstruction(membres[0]);
        // A team whose first member yields no instruction draws nothing.
        if (reprise.Length == 0) return y;
        HistoryBuilder.HistoryLine? étape = historique?.ParEquipe.GetValueOrDefault(membres[0].Id);
        string question = StringResources.GetString138();
        // A history step with no exchange is drawn as a message with its own text and time.
        if (étape is { Echange: null })
        {
            y = DrawMessage(t, étape, null, étape.Texte, étape.Timestamp, indentation, y, largeur, null);
        }
        else if (étape is null && !TaskSummary.MatchesKey(t, reprise))
        {
            y = DrawMessage(t, null, null, reprise, membres[0].CreeeLe, indentation, y, largeur, null);
        }
        else
        {
            y += 10;
            question = étape is null
                ? StringResources.GetString314() + Translator.Translate(StringResources.NextStepLabel())
                : $"{StringResources.GetString314()}{Translator.Translate(StringResources.StepLabel())}{StringResources.GetString197()}{étape.Numero}";
        }
        string? gâchette = HistoryBuilder.GetSoleOwnerNote(projet, t!, membres);

        // A sole owner note, when present, replaces the team header; otherwise the header names
        // the part count, or a single part.
        string entête = gâchette ?? (membres.Count != 1
            ? $"{StringResources.TeamPrefix()}{Translator.Translate(StringResources.TeamLabel())}{StringResources.GetString235()}"
              + $"{Translator.Translate(StringResources.PartsLabel())}{StringResources.GetString197()}{membres.Count}{StringResources.GetString197()}{Translator.Translate(StringResources.PartsSuffix())}"
            : StringResources.TeamPrefix() + Translator.Translate(StringResources.TeamLabel()) + StringResources.GetString235() + Translator.Translate(StringResources.SinglePartLabel()));
        string ligné = entête + question;
        return y + 2 + DrawText(ligné, Fonts.Petite, Palette2.Bleu, indentation + 12, y + 2, largeur - 24, false) + 4;
    }

    private int LayoutAmendment(Config2 t, int x, int y, int largeur)
    {
        (Config2 reunie, string étiquette)? bloc = HistoryBuilder.ResolveDeadlineLabel(projet, t, 60);
        // With no label to show, nothing is drawn and y is returned unchanged.
        if (bloc is null) return y;
        // The link's returned width is reserved so the label text and the click zone stop short of
        // it.
        int saisie = DrawLink(StringResources.ReuniteLink(), x + largeur - 8, y + 6, () => ReunieDemandee?.Invoke(t, bloc.Value.reunie), Palette2.Bleu);
        int depart = y;
        y += DrawText(bloc.Value.étiquette, Fonts.Petite, Palette2.Bleu, x + 10, y + 6, largeur - saisie - 26, false) + 12;
        FillRounded(new Rectangle(x, depart, largeur, y - depart), Color.FromArgb(26, Palette2.Bleu), 6);
        // Clicking the block outside the link raises the same request as the link.
        AddClickZone(new Rectangle(x, depart, largeur - saisie - 12, y - depart), () => ReunieDemandee?.Invoke(t, bloc.Value.reunie));
        return y + 10;
    }
}
