/*
 * Lays out the session view of a task along a vertical cursor. Each drawing method takes the
 * current y (sig), the left edge (esp) and the available width (fin); most return the new y, while
 * DrawText returns only the height it used. DrawSessionBody splits the task journal into segments
 * at boundary entries and pairs those boundaries with sent exchanges. It then interleaves the
 * instruction, exchanges, summaries and team groups, calling DrawTeamGroups with successive time
 * cutoffs. DrawSessionDetails adds the buttons section and then DrawProjectFiles, while panel
 * fields such as actionsFinies, produits, boutonsDessines, equipesPlacees and positionsEquipes
 * carry state between calls and redraws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Planning;
using Domain;
using IdeaBoard2;
using Idea = Domain.Idea;
using Resources;
using SuiviClaude;

namespace App.Planning2;

internal sealed partial class TaskTimelinePanel : PanelBase
{
    // ── LE DÉROULÉ ────────────────────────────────────────────────

    private int DrawSessionBody(Config2 tache, List<Config2> equipe, Dictionary<Config2, TaskSummary.TaskState> etats,
        bool enBas, int esp, int sig, int fin)
    {
        // Holds the pairing result: parFrontiere, the exchanges matched to boundaries (entries may
        // be null), and premier, its first non-null entry, which IsBeforeFrontier consults to
        // choose the exchanges drawn before any segment.
        var frontiere = new FrontierFilter();
        // Starts with one empty segment so entries before the first boundary have a home, and each
        // boundary opens a new one, so cases always has exactly one more element than debuts.
        // Example: journal A, boundary "x", C gives cases [[A],[C]] and debuts ["x"].
        List<List<EntreeJournal>> cases = [[]];
        List<string> debuts = [];
        foreach (var a in JournalParser.ParseJournal(GetFileLines(tache), true))
            if (a.Type == StringResources.GetString713())
            {
                // Boundary entries are kept in no segment; only their text survives, in debuts, at
                // the same index as the segment they close.
                cases.Add([]);
                debuts.Add(a.Texte);
            }
            else
                cases[^1].Add(a);

        // Keeps only exchanges whose EnvoyeLe is set, ordered by send time; each ??= stores the
        // delegate in a static field on first use so later redraws reuse it.
        var envois = tache.Echanges.Where(DelegateCache.ExchangeSubsetFilter ??= DelegateCache.Instance.IsOutgoing)
            .OrderBy(DelegateCache.ExchangeTimestampSelector ??= DelegateCache.Instance.GetSentOnShort).ToList();
        // Index i of the result is the exchange that follows segment i, which the segment loop
        // reads as suite.
        frontiere.parFrontiere = AppariserEchanges(debuts, envois);
        frontiere.premier = frontiere.parFrontiere.FirstOrDefault(DelegateCache.ExchangeFrontierFilter ??= DelegateCache.Instance.IsNotNull);
        // Exchanges accepted here are drawn right after the instruction, ahead of every journal
        // segment.
        var restes = envois.Where(frontiere.IsBeforeFrontier).ToList();

        sig += 10;
        sig += DrawText(StringResources.GetString9114(), Fonts.Section, Palette2.TexteDiscret, esp, sig, fin, true);
        // The instruction is drawn with the task's creation date; starting at sig - 2 tucks it
        // under the section title and the + 4 leaves a gap before what follows.
        sig = DrawMessage(tache, null, null, tache.Consigne, tache.CreeeLe, esp, sig - 2, fin,
                  Translator.Translate(StringResources.GetString8940())) + 4;

        foreach (var e in restes)
        {
            // The report written before this exchange gets a collapsible block whose key ends with
            // the exchange's index in the full Echanges list, so each exchange gets its own key.
            var cr = e.CompteRenduAvant;
            if (cr != null && cr.Length > 0)
                sig = DrawCollapsibleMessage(cr, StringResources.GetString9115() + tache.Echanges.IndexOf(e),
                          esp, sig + 6, fin, e, null, false);
            // Teams are drawn up to this exchange's timestamp before the exchange itself, keeping
            // both in time order.
            sig = DrawTeamGroups(tache, equipe, etats, e.Timestamp, esp, sig, fin);
            sig = DrawExchange(tache, e, esp, sig + 4, fin) + 4;
        }

        for (int i = 0; i < cases.Count; i++)
        {
            var filtre = new JournalFilter();
            bool dernier = i == cases.Count - 1;
            // The last segment has no following boundary, and the Count check covers a pairing
            // list shorter than the segment count.
            var suite = !dernier && i < frontiere.parFrontiere.Count ? frontiere.parFrontiere[i] : null;
            // The summary that closes a segment: for the last one the task result, unless Erreur
            // is set; otherwise the report carried by the following exchange.
            string? resume = dernier ? (tache.Erreur == null ? tache.Resultat : null)
                                     : suite?.CompteRenduAvant;
            // The cleaned summary goes to JournalFilter so IsDisplayedEntry can judge entries
            // against it; an empty or missing summary leaves debut null.
            filtre.debut = resume != null && resume.Length > 0
                       ? Regex.Replace(resume, StringResources.GetString795(), StringResources.GetString197()).Trim() : null;

            var etapesCase = cases[i].Where(filtre.IsDisplayedEntry).ToList();
            if (etapesCase.Count > 0)
            {
                int haut = sig + 4;
                // Header with the count of kept entries; its width is cut by 140 on the right.
                sig = haut + DrawText($"{Translator.Translate(StringResources.GetString9116())}{StringResources.GetString314()}{etapesCase.Count}",
                            Fonts.Petite, Palette2.TexteDiscret, esp + 12, haut, fin - 140, false) + 2;
                // The key joins the task id and segment index so each segment's list is distinct;
                // the limit passed is at most 3, e.g. 7 entries give 3 and 2 entries give 2.
                sig = DrawJournalEntries(tache, etapesCase, esp + 12, haut, sig, fin - 12,
                            Math.Min(3, etapesCase.Count),
                            $"{StringResources.GetString9073()}{tache.Id}{StringResources.GetString5460()}{i}") + 4;
            }

            // When enBas is true the final summary is left out of this flow; intermediate
            // summaries are drawn regardless.
            if (resume != null && resume.Length > 0 && !(dernier && enBas))
                sig = DrawCollapsibleMessage(resume, dernier ? StringResources.GetString9117() : StringResources.GetString8956() + i,
                            esp, sig + 6, fin, suite,
                            dernier ? Translator.Translate(StringResources.GetString9118()) : null, dernier);

            // The last segment has no boundary after it, so nothing else follows it.
            if (dernier) break;

            // With a paired exchange, teams up to its timestamp are drawn first; without one, the
            // boundary text is shown as a plain message, skipped when equal to the previous
            // boundary. Example: debuts ["go","go","stop"] unpaired shows "go" once, then "stop".
            if (suite != null)
            {
                sig = DrawTeamGroups(tache, equipe, etats, suite.Timestamp, esp, sig, fin);
                sig = DrawExchange(tache, suite, esp, sig + 4, fin) + 4;
            }
            else if (i == 0 || debuts[i] != debuts[i - 1])
                sig = DrawMessage(tache, null, null, debuts[i], null, esp, sig + 4, fin, null) + 4;
        }

        // A null cutoff lets the final call offer every time-window group to IsAvailableTeam with
        // no time limit.
        return DrawTeamGroups(tache, equipe, etats, null, esp, sig, fin);
    }

    // ── LES ÉQUIPES ───────────────────────────────────────────────

    private int DrawTeamGroups(Config2 tache, List<Config2> equipe, Dictionary<Config2, TaskSummary.TaskState> etats,
        DateTimeOffset? jusqua, int esp, int sig, int fin)
    {
        // The placement object carries this panel, the cutoff and the states so its filter methods
        // can use them while LINQ enumerates the groups.
        var placement = new TeamPlacement();
        placement.owner = this;
        placement.jusqua = jusqua;
        placement.etats = etats;
        foreach (var groupe in TaskSummary.GroupByTimeWindow(equipe).Where(placement.IsAvailableTeam))
        {
            // Marks the group in the panel-level equipesPlacees set, keyed by its first member's
            // id.
            equipesPlacees.Add(groupe[0].Id);
            sig += 8;
            // Each member's y is stored in positionsEquipes before LayoutTeam moves sig, so it
            // records the top of its marker subgroup.
            foreach (var (_, membres) in TaskSummary.GroupByMarker(groupe))
            {
                foreach (var membre in membres)
                    positionsEquipes[membre.Id] = sig;
                sig = LayoutTeam(tache, membres, esp, sig, fin);
            }
            foreach (var membre in groupe)
            {
                // Comes from the FinishedActionsOf cache; members with no actions get no header.
                // Titles are truncated to 70 characters.
                var actions = FinishedActionsOf(membre);
                if (actions != null && actions.Count > 0)
                {
                    int haut = sig + 2;
                    sig = haut + DrawText(StringResources.GetString5056() + TextFormatter.Truncate(membre.Titre, 70),
                                Fonts.Petite, Palette2.Bleu, esp + 12, haut, fin - 140, false) + 2;
                    sig = DrawJournalEntries(membre, actions, esp + 12, haut, sig, fin - 12,
                                Math.Min(3, actions.Count), null) + 4;
                }
            }
            // The group summary appears once any member IsTaskDone, unless seanceEnBas equals the
            // key built from this group's first id, in which case it is left out here.
            if (groupe.Any(placement.IsTaskDone)
                && seanceEnBas != StringResources.GetString8123() + groupe[0].Id + StringResources.GetString8125())
                sig = DrawCollapsibleMessage(SessionReport.BuildResumeText(tache, groupe, etats),
                            StringResources.GetString9119() + groupe[0].Id, esp, sig + 6, fin, null,
                            Translator.Translate(StringResources.GetString9120()), false);
        }
        return sig;
    }

    private List<EntreeJournal> FinishedActionsOf(Config2 tache)
    {
        string sep = StringResources.GetString296();
        // The cache key combines id, status, finish time, exchange count and journal line count,
        // so a new exchange, a new journal line or a status change parses the journal again, while
        // a redraw with none of these changed reuses the stored list.
        string cle = $"{tache.Id}{sep}{tache.Statut}{sep}{tache.FinLe}{sep}{tache.Echanges.Count}{sep}{orchestrateur.GetJournal(tache)?.Count}";
        if (actionsFinies.TryGetValue(cle, out var deja))
            return deja;
        // Prefers the journal the orchestrator holds in memory and reads the journal file when
        // that is null.
        var actions = JournalParser.ParseJournal(
                (IEnumerable<string>?)orchestrateur.GetJournal(tache) ?? TaskOrchestrator.ReadJournalFile(tache), true)
            .Where(DelegateCache.JournalActionFilter ??= DelegateCache.Instance.IsJournalEntryVisibleAlt).ToList();
        // Past 200 keys the whole cache is dropped before storing, so the next draws of other
        // tasks parse again.
        if (actionsFinies.Count > 200)
            actionsFinies.Clear();
        actionsFinies[cle] = actions;
        return actions;
    }

    // ── Les boutons ───────────────────────────────────────────────

    private int DrawSessionSafely(Config2 tache, int esp, int sig, int fin)
    {
        try
        {
            // Details are drawn only when HasVisibleContent is false; otherwise sig comes back
            // unchanged. The finally empties boutonsDessines even if drawing throws.
            return HasVisibleContent(tache) ? sig : DrawSessionDetails(tache, esp, sig, fin);
        }
        finally { boutonsDessines.Clear(); }
    }

    /// <summary>
    /// True on any of four conditions; evaluation stops at the first true one, so GetSeparatedTasks
    /// runs only when the other three are false.
    /// </summary>
    private bool HasVisibleContent(Config2 tache) => orchestrateur.IsRunning(tache)
        || orchestrateur.GetSortedMessages(tache).Count > 0
        || orchestrateur.DescribeTaskTime(tache) != null
        || TaskOrchestrator.GetSeparatedTasks(projet, tache).Any(IsAwaitingRun);

    private int DrawIfVisible(Config2 tache, int esp, int sig, int fin)
    {
        if (!HasVisibleContent(tache))
            return sig;
        return DrawSessionDetails(tache, esp, sig, fin);
    }

    private int DrawSessionDetails(Config2 tache, int esp, int sig, int fin)
    {
        var dessines = new DrawnButtons();
        var passages = RunSelector.SelectLatestRuns(orchestrateur, projet, tache);
        List<string> boutons;
        string? resultat = tache.Resultat;
        // Without a usable result (empty, or Erreur set), buttons come from the latest exchange
        // HasPendingReport accepts, falling back to BoutonsAvant when that exchange is missing or
        // its list is empty.
        if (resultat == null || resultat.Length <= 0 || tache.Erreur != null)
        {
            var derniers = tache.Echanges.LastOrDefault(DelegateCache.ExchangeLastFilter ??= DelegateCache.Instance.HasPendingReport)?.Boutons;
            boutons = derniers != null && derniers.Count > 0 ? derniers : tache.BoutonsAvant;
        }
        else
            boutons = tache.Boutons;
        var precedent = RunSelector.FindEarlierRun(passages, tache);
        // An earlier run's buttons are merged in with a limit of 8; without one the chosen list is
        // used as is.
        var fusion = precedent != null ? RunSelector.MergeDistinctButtons(precedent.Boutons, boutons, 8) : boutons;
        // Seeded case-insensitively from boutonsDessines, so labels already listed there are not
        // drawn again.
        dessines.seen = new HashSet<string>(boutonsDessines, StringComparer.OrdinalIgnoreCase);
        // OfType drops texts Lire could not turn into a BoutonClaude. Evaluation is lazy, so
        // Take(8) stops IsFirstSeen after 8 accepted buttons: 6 usable parsed plus 5 extracted, 2
        // of them duplicates, give 9 distinct and only the first 8 are drawn.
        var aDessiner = fusion.Select(b => BoutonClaude.Lire(b)).OfType<BoutonClaude>()
            .Where(DelegateCache.ButtonAvailableFilter ??= DelegateCache.Instance.IsButtonUsableAlt)
            .Concat(RunSelector.ExtractButtons(passages, 8))
            .Where(dessines.IsFirstSeen)
            .Take(8).ToList();
        if (aDessiner.Count > 0)
        {
            sig += 12;
            sig += DrawText(StringResources.GetString8957(), Fonts.Section, Palette2.TexteDiscret, esp, sig, fin, true) + 6;
            sig = DessinerBoutons(aDessiner, esp, esp, sig, fin);
        }
        // Files are drawn whether or not any button was.
        return DrawProjectFiles(passages, esp, sig, fin);
    }

    private int DrawProjectFiles(List<Config2> passages, int esp, int sig, int fin)
    {
        if (passages.Count == 0)
            return sig;
        List<string> fichiers = new();
        foreach (var passage in passages)
        {
            // Applied runs, or runs whose workspace is missing, list files from the project
            // folder; others use their own workspace.
            string dossier = passage.Statut != JobState.Appliquee && passage.Espace != null && Directory.Exists(passage.Espace)
                ? passage.Espace : projet.Dossier;
            // The produits cache is keyed by run id plus folder; on a miss ChargerProduits is
            // called directly.
            fichiers.AddRange(produits.TryGetValue(passage.Id + StringResources.GetString296() + dossier, out var memo)
                ? memo.Item2.Item2 : ChargerProduits(passage, dossier).Item2);
        }
        // Files are deduplicated case-insensitively, grouped by parent folder, filtered by
        // IsNotDefaultGroup and sorted with the largest group first.
        var groupes = fichiers.Distinct(StringComparer.OrdinalIgnoreCase)
            .GroupBy(DelegateCache.GroupKeySelector ??= DelegateCache.Instance.GetParentFolder, StringComparer.OrdinalIgnoreCase)
            .Where(DelegateCache.GroupNonEmptyFilter ??= DelegateCache.Instance.IsNotDefaultGroup)
            .OrderByDescending(DelegateCache.GroupCountSelector ??= DelegateCache.Instance.CountGroupItems)
            .ToList();
        if (groupes.Count == 0)
            return sig;

        sig += 12;
        // Open state is read from deplies under the same key that RedrawCurrent and
        // RedrawCurrentDeferred toggle.
        bool ouvert = deplies.Contains(StringResources.GetString9121());
        string titre = $"{Translator.Translate(StringResources.GetString9122())}{StringResources.GetString314()}{groupes.Count}";
        // The link sits at the right edge and its returned width narrows the title; the title area
        // below becomes a second click target for the same toggle.
        int bouton = DrawLinkButton(ouvert ? StringResources.GetString9124() : StringResources.GetString9123(),
                         esp + fin - 4, sig - 1, RedrawCurrent, Palette2.TexteDiscret);
        int haut = DrawText(titre, Fonts.Section, Palette2.TexteDiscret, esp, sig, fin - bouton - 12, false);
        AddClickZone(new Rectangle(esp - 4, sig - 3, fin - bouton - 8, haut + 6), RedrawCurrentDeferred);
        sig += haut + 6;
        if (!ouvert)
            return sig;

        foreach (var groupe in groupes.Take(6))
        {
            var ouverture = new OpenFolderAction();
            ouverture.chemin = groupe.Key;
            // Paths under the project folder are shown relative to it; others stay absolute.
            string nom = ouverture.chemin.StartsWith(projet.Dossier.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                ? Path.GetRelativePath(projet.Dossier, ouverture.chemin) : ouverture.chemin;
            // When the relative name equals this resource string, the project folder's own name is
            // shown instead.
            if (nom == StringResources.GetString232())
                nom = Path.GetFileName(projet.Dossier.TrimEnd('\\'));
            // The open button's width plus 12 is reserved on the right so the texts beside it do
            // not run under it.
            int large = DrawLinkButton(StringResources.GetString981(), esp + fin, sig, ouverture.OpenFolder, Palette2.Vert) + 12;
            sig += DrawText(nom, Fonts.Normale, Palette2.Texte, esp, sig, fin - large, false) + 1;
            var noms = groupe.Select(DelegateCache.GroupItemSelector ??= DelegateCache.Instance.GetFileNameOnly).ToList();
            // At most 5 names are listed; with 8 files the line lists 5 and ends with the suffix
            // and 3.
            string liste = string.Join(StringResources.GetString366(), noms.Take(5))
                + (noms.Count <= 5 ? StringResources.GetString138() : $"{StringResources.GetString8231()}{noms.Count - 5}");
            sig += DrawText(liste, Fonts.Petite, PanelBase.TexteDetail, esp + 12, sig, fin - 12 - large, false) + 5;
        }
        // Groups past the sixth are not drawn and are summarized by their count only.
        if (groupes.Count > 6)
            sig += DrawText($"{StringResources.GetString856()}{groupes.Count - 6}{StringResources.GetString197()}{Translator.Translate(StringResources.GetString9125())}",
                       Fonts.Petite, Palette2.TexteDiscret, esp, sig, fin, false) + 2;
        return sig;
    }

    /// <summary>
    /// Case-insensitive set built once from six resource strings.
    /// </summary>
    private static readonly HashSet<string> NomsIgnores = new(StringComparer.OrdinalIgnoreCase)
    {
        StringResources.GetString3061(),
        StringResources.GetString3067(),
        StringResources.GetString3062(),
        StringResources.GetString3340(),
        StringResources.GetString3341(),
        StringResources.GetString5307()
    };

    /// <summary>
    /// The clear happens only if videPrevu is still set after 400 ms, so resetting the flag during
    /// the wait cancels it. When started on the UI thread, the continuation resumes there.
    /// </summary>
    private async void ScheduleClearAsync()
    {
        await Task.Delay(400);
        if (!videPrevu)
            return;
        videPrevu = false;
        ApplyTask(null);
    }

    private string BuildStateKey(Config2 tache)
    {
        string sep = StringResources.GetString296();
        // Every value that changes the drawing goes into one string, so comparing keys tells
        // whether a task needs redrawing; progress is formatted with a resource format string.
        return $"{tache.Statut}{sep}{tache.FinLe}{sep}{RunSelector.JoinKeys(tache.Boutons)}{sep}"
            + $"{tache.Resultat?.Length}{sep}{tache.Bilan?.Length}{sep}"
            + $"{tache.PourToi.Count(DelegateCache.UndoneItemFilter ??= DelegateCache.Instance.IsUndone)}{sep}"
            + $"{tache.Erreur?.Length}{sep}{tache.Echanges.Count}{sep}{orchestrateur.IsRunning(tache)}{sep}"
            + $"{orchestrateur.GetProgress(tache)?.Valeur.ToString(StringResources.GetString1207())}{sep}"
            + $"{orchestrateur.GetJournal(tache)?.Count}{sep}{orchestrateur.GetJournal(tache)?.LastOrDefault()}";
    }

    /// <summary>
    /// Each call rebuilds the full task state; nothing is cached between calls. The same holds for
    /// GetEtat and ResolveEtat.
    /// </summary>
    private bool IsFinished(Config2 tache) => TaskSummary.BuildTaskState(orchestrateur, projet, tache).Fini;

    private TaskSummary.TaskState GetEtat(Config2 tache) => TaskSummary.BuildTaskState(orchestrateur, projet, tache);

    // ── La recherche ──────────────────────────────────────────────

    private void PositionSearchBar()
    {
        // Uses the panel's Right and Top, which are in its parent's coordinates, placing the bar
        // left of the scrollbar's width minus a 12-pixel margin and 8 pixels below the panel top.
        barreRecherche.Location = new Point(
            Right - barreRecherche.Width - SystemInformation.VerticalScrollBarWidth - 12, Top + 8);
    }

    private void OnSearchBarResize(object sender, EventArgs e) => PositionSearchBar();

    private void OnParentLayoutChanged(object sender, EventArgs e) => PositionSearchBar();

    /// <summary>
    /// One resource string is replaced first, then the regex is applied, then the ends are trimmed.
    /// </summary>
    internal static string NormalizeText(string texte) =>
        Regex.Replace(texte.Replace(StringResources.GetString8941(), StringResources.GetString197()),
            StringResources.GetString795(), StringResources.GetString197()).Trim();

    internal static string CleanLabel(string texte) =>
        Regex.Replace(texte, StringResources.GetString9126(), StringResources.GetString138()).Trim();

    /// <summary>
    /// True only while the task runs and the orchestrator holds a journal for it.
    /// </summary>
    private bool IsReadyWithTools(Config2 tache) => orchestrateur.IsRunning(tache) && orchestrateur.GetJournal(tache) != null;

    private bool HasActionOrEtat(Config2 tache) => orchestrateur.IsRunning(tache) || TaskSummary.IsAwaitingRun(orchestrateur, tache);

    private TaskSummary.TaskState ResolveEtat(Config2 tache) => TaskSummary.BuildTaskState(orchestrateur, projet, tache);

    private bool IsAwaitingRun(Config2 tache) => TaskSummary.IsAwaitingRun(orchestrateur, tache);

    /// <summary>
    /// Both handlers toggle the files-section key that DrawProjectFiles reads, so the link and the
    /// title zone act the same.
    /// </summary>
    private void RedrawCurrent() => ToggleExpanded(StringResources.GetString9121());

    private void RedrawCurrentDeferred() => ToggleExpanded(StringResources.GetString9121());

    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Static fields stay null until a draw assigns them with ??=, after which every redraw
        /// reuses that delegate.
        /// </summary>
        public static Func<Suggestion, string>? SuggestionTitleSelector;
        public static Func<Idea, char>? ItemCheckMarkSelector;
        public static Func<Exchange2, bool>? UnsentExchangeFilter;
        public static Func<Idea, bool>? UndoneItemFilter;
        public static Func<Attempt, string>? ActionLabelSelector;
        public static Action? RedrawAction;
        public static Func<Exchange2, bool>? PendingExchangeFilter;
        public static Func<Exchange2, DateTimeOffset?>? ExchangeSentDateSelector;
        public static Func<BoutonClaude, bool>? ClaudeButtonFilter;
        public static Func<Exchange2, bool>? ExchangeSecondaryFilter;
        public static Func<Exchange2, string>? ExchangeReportSelector;
        public static Func<string, bool>? NonEmptyTextFilter;
        public static Func<BoutonClaude, bool>? VisibleButtonFilter;
        public static Func<Config2, Config2>? SessionIdentity;
        public static Func<TaskSummary.TaskState, bool>? EtatFinishedFilter;
        public static Func<Config2, Config2>? SessionPassthrough;
        public static Func<Exchange2, bool>? ExchangeStatusFilter;
        public static Func<string, string>? TextNormalizer;
        public static Func<string, bool>? TextMatchFilter;
        public static Func<Exchange2, bool>? ExchangeCompletedFilter;
        public static Func<string, Match>? RegexMatchSelector;
        public static Func<Match, bool>? RegexMatchFilter;
        public static Func<Match, string>? RegexValueSelector;
        public static Func<Exchange2, bool>? ExchangeReadyFilter;
        public static Func<Exchange2, DateTimeOffset?>? ExchangeDateSelector;
        public static Func<Exchange2, string>? ExchangeTextSelector;
        public static Func<string, bool>? PathExistsFilter;
        public static Func<string, string>? PathTrimSelector;
        public static Func<string, bool>? ActionKeyFilter;
        public static Func<string, string>? ActionKeySelector;
        public static Func<string, bool>? ProjectFileFilter;
        public static Func<string, bool>? IgnoredNameFilter;
        public static Func<string, string>? FileNameSelector;
        public static Func<string, bool>? FileExtensionFilter;
        public static Predicate<EntreeJournal>? JournalEntryPredicate;
        public static Func<EntreeJournal, bool>? JournalEntryFilter;
        public static Func<(string, bool), string>? TaggedTextSelector;
        public static Func<HistoryBuilder.HistoryLine, string>? ProposalLabelSelector;
        public static Func<List<Config2>, int>? TeamSizeSelector;
        public static Func<List<Config2>, IEnumerable<Config2>>? TeamMembersSelector;
        public static Func<(string, DateTime), DateTime>? TimestampSelector;
        public static Func<(string, DateTime), bool>? TimestampFilter;
        public static Func<(string, DateTime), bool>? TimestampRecentFilter;
        public static Func<(string, DateTime), string>? TimestampKeySelector;
        public static Func<(string, DateTime), string>? TimestampLabelSelector;
        public static Func<Config2, Config2>? SessionSelector;
        public static Func<Exchange2, bool>? ExchangeSubsetFilter;
        public static Func<Exchange2, DateTimeOffset?>? ExchangeTimestampSelector;
        public static Func<Exchange2, bool>? ExchangeFrontierFilter;
        public static Func<EntreeJournal, bool>? JournalActionFilter;
        public static Func<Exchange2, bool>? ExchangeLastFilter;
        public static Func<BoutonClaude, bool>? ButtonAvailableFilter;
        public static Func<string, string>? GroupKeySelector;
        public static Func<IGrouping<string, string>, bool>? GroupNonEmptyFilter;
        public static Func<IGrouping<string, string>, int>? GroupCountSelector;
        public static Func<string, string>? GroupItemSelector;

        /// <summary>
        /// Single shared instance to which all the cached method-group delegates are bound.
        /// </summary>
        public static readonly DelegateCache Instance = new();

        /// <summary>
        /// Concatenates the title with Recommandee.
        /// </summary>
        internal string SuggestionTitle(Suggestion suggestion) => suggestion.Titre + suggestion.Recommandee;

        /// <summary>
        /// Gives '1' for a done item and '0' otherwise.
        /// </summary>
        internal char ItemStatusChar(Idea idee) => idee.Fait ? '1' : '0';

        /// <summary>
        /// IsNotSent and IsOutgoing split exchanges on whether EnvoyeLe has a value, so each
        /// exchange satisfies exactly one of them.
        /// </summary>
        internal bool IsNotSent(Exchange2 echange) => !echange.EnvoyeLe.HasValue;

        internal bool IsOutgoing(Exchange2 echange) => echange.EnvoyeLe.HasValue;

        internal bool IsUndone(Idea idee) => !idee.Fait;
    }
}
