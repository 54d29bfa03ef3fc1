/*
 * Nested helper classes for the timeline panel. Each one holds the values a callback needs, such
 * as the owning panel, a task, an exchange or an expansion key, and exposes small methods that are
 * handed out as click handlers, event handlers, LINQ predicates or selectors. DelegateCache holds
 * the stateless ones. Most actions either raise one of the panel's request events or change panel
 * state such as deplies, and then call RebuildContent followed by RefreshView. Product-name
 * searches run in two steps: SearchStarter computes the names and receives the finished task, then
 * SearchCompletion applies the result on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Idea = Domain.Idea;
using Resources;

namespace App.Planning2;

internal sealed partial class TaskTimelinePanel : PanelBase
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Builds the label as number, a resource separator, then score. A null Score concatenates
        /// as an empty string, so version 3 with no score gives "3" followed by the separator and
        /// nothing after it.
        /// </summary>
        internal string FormatVersionLabel(Attempt version)
        {
            string texte = version.Numero.ToString();
            texte = texte + StringResources.GetString297();
            int? score = version.Score;
            texte = texte + score;
            return texte;
        }
        /// <summary>
        /// Only passes a fixed resource string to ModuleRegistry.NotifyToggle. It reads and clears
        /// no field of this object.
        /// </summary>
        internal void ClearCaches()
        {
            ModuleRegistry.NotifyToggle(StringResources.GetString6364());
        }

        internal DateTimeOffset? GetSentOn(Exchange2 echange)
        {
            return echange.EnvoyeLe;
        }

        /// <summary>
        /// Same test as IsButtonEnabled and IsButtonUsableAlt: it returns the button's Utilisable
        /// flag unchanged.
        /// </summary>
        internal bool IsButtonUsable(SuiviClaude.BoutonClaude bouton)
        {
            return bouton.Utilisable;
        }

        /// <summary>
        /// True only when the report holds at least one non-whitespace character. Null, empty and
        /// all-space reports give false.
        /// </summary>
        internal bool HasReportBefore(Exchange2 echange)
        {
            return !string.IsNullOrWhiteSpace(echange.CompteRenduAvant);
        }

        /// <summary>
        /// Returns the report as stored, which may be null or blank. Callers filter with
        /// HasReportBefore or IsNotBlank first.
        /// </summary>
        internal string GetReportBefore(Exchange2 echange)
        {
            return echange.CompteRenduAvant;
        }

        internal bool IsNotBlank(string texte)
        {
            return !string.IsNullOrWhiteSpace(texte);
        }

        internal bool IsButtonEnabled(SuiviClaude.BoutonClaude bouton)
        {
            return bouton.Utilisable;
        }

        /// <summary>
        /// Returns its argument unchanged, so it can fill a selector slot without projecting the
        /// task.
        /// </summary>
        internal Config2 Identity(Config2 tache)
        {
            return tache;
        }

        /// <summary>
        /// True when either flag is set. A task that is both finished and failed counts once.
        /// </summary>
        internal bool IsFinishedOrFailed(TaskSummary.TaskState etat)
        {
            return etat.Fini || etat.Echec;
        }

        internal Config2 IdentityTask(Config2 tache)
        {
            return tache;
        }

        internal bool IsNotAuto(Exchange2 echange)
        {
            return !echange.Auto;
        }

        /// <summary>
        /// Split always returns at least one element, so text without the separator comes back
        /// whole and an empty string gives an empty string.
        /// </summary>
        internal string FirstLineOf(string texte)
        {
            return texte.Split(StringResources.GetString235(), StringSplitOptions.None)[0];
        }

        /// <summary>
        /// StartsWith on an empty string returns false, so an empty line is never treated as
        /// starred.
        /// </summary>
        internal bool StartsWithStar(string texte)
        {
            return texte.StartsWith('★');
        }

        /// <summary>
        /// Uses the panel's ExpressionEdition regex. The Match is then tested with MatchSucceeded
        /// and read with GetFirstGroupText.
        /// </summary>
        internal Match MatchTitle(string texte)
        {
            return TaskTimelinePanel.ExpressionEdition().Match(texte);
        }

        internal bool MatchSucceeded(Match correspondance)
        {
            return correspondance.Success;
        }

        /// <summary>
        /// Takes group 1, trims whitespace, then strips every leading and trailing double quote.
        /// For example, ` "Plan" ` becomes Plan, but "␠Plan␠" keeps its inner spaces because the
        /// quotes are removed after the whitespace trim. A group that did not take part yields an
        /// empty string.
        /// </summary>
        internal string GetFirstGroupText(Match correspondance)
        {
            return correspondance.Groups[1].Value.Trim().Trim('"');
        }

        internal DateTimeOffset? GetSentOnAlt(Exchange2 echange)
        {
            return echange.EnvoyeLe;
        }

        internal string GetReportText(Exchange2 echange)
        {
            return echange.CompteRenduAvant;
        }

        internal bool IsNotBlankAlt(string texte)
        {
            return !string.IsNullOrWhiteSpace(texte);
        }

        /// <summary>
        /// Groups text by the first line that FirstMeaningfulLine selects.
        /// </summary>
        internal string GetDirectoryKey(string texte)
        {
            return TaskTimelinePanel.FirstMeaningfulLine(texte);
        }

        /// <summary>
        /// Reads Length directly, so a null string throws instead of returning false.
        /// </summary>
        internal bool IsNonEmpty(string texte)
        {
            return texte.Length > 0;
        }

        internal string TrimText(string texte)
        {
            return texte.Trim();
        }

        internal bool IsEmpty(string texte)
        {
            return texte.Length == 0;
        }

        internal bool StartsWithHash(string texte)
        {
            return texte.StartsWith('#');
        }

        /// <summary>
        /// Applies CleanLabel first, then replaces every match of a resource pattern with a
        /// resource replacement. The regex therefore sees the already cleaned label.
        /// </summary>
        internal string CleanText(string texte)
        {
            return Regex.Replace(TaskTimelinePanel.CleanLabel(texte), StringResources.GetString11519(), StringResources.GetString138());
        }

        internal bool HasLength(string texte)
        {
            return texte.Length > 0;
        }

        /// <summary>
        /// Uses string ==, so the comparison is ordinal and case-sensitive.
        /// </summary>
        internal bool IsTypeMatch(SuiviClaude.EntreeJournal entree)
        {
            return entree.Type == StringResources.GetString7442();
        }

        /// <summary>
        /// Hides an entry whose type equals either of the first two resource values. An entry of
        /// the third type is hidden only when its text contains the marker. Every other type is
        /// shown, so a third-type entry without the marker stays visible.
        /// </summary>
        internal bool IsJournalEntryVisible(SuiviClaude.EntreeJournal entree)
        {
            string text = entree.Type;
            return text != StringResources.GetString713() && text != StringResources.GetString7442() && (!(entree.Type == StringResources.GetString1040()) || !entree.Texte.Contains(StringResources.GetString3149()));
        }

        internal string GetPathOf((string Chemin, bool Nouveau) m)
        {
            return m.Chemin;
        }

        internal string GetKeyWithPrefix(HistoryBuilder.HistoryLine ligne)
        {
            return StringResources.GetString9101() + ligne.Key;
        }

        internal int CountTasks(List<Config2> equipe)
        {
            return equipe.Count;
        }

        internal IEnumerable<Config2> AsTaskEnumerable(List<Config2> equipe)
        {
            return equipe;
        }

        internal DateTime GetFileDate((string Chemin, DateTime Date) f)
        {
            return f.Date;
        }

        /// <summary>
        /// Matches either of two resource suffixes, ignoring case. IsBundleFile tests only the
        /// first suffix, so every file it accepts also passes this test.
        /// </summary>
        internal bool IsSearchableFile((string Chemin, DateTime Date) f)
        {
            return f.Chemin.EndsWith(StringResources.GetString6125(), StringComparison.OrdinalIgnoreCase) || f.Chemin.EndsWith(StringResources.GetString1737(), StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsBundleFile((string Chemin, DateTime Date) f)
        {
            return f.Chemin.EndsWith(StringResources.GetString6125(), StringComparison.OrdinalIgnoreCase);
        }

        internal string GetFileName((string Chemin, DateTime Date) f)
        {
            return f.Chemin;
        }

        internal string GetFilePath((string Chemin, DateTime Date) f)
        {
            return f.Chemin;
        }

        internal Config2 IdentityTaskAlt(Config2 tache)
        {
            return tache;
        }

        internal DateTimeOffset? GetSentOnShort(Exchange2 echange)
        {
            return echange.EnvoyeLe;
        }

        internal bool IsNotNull(Exchange2 echange)
        {
            return echange != null;
        }

        /// <summary>
        /// Applies exactly the same rule as IsJournalEntryVisible.
        /// </summary>
        internal bool IsJournalEntryVisibleAlt(SuiviClaude.EntreeJournal entree)
        {
            string text = entree.Type;
            return text != StringResources.GetString713() && text != StringResources.GetString7442() && (!(entree.Type == StringResources.GetString1040()) || !entree.Texte.Contains(StringResources.GetString3149()));
        }

        /// <summary>
        /// For a null report, ?.Length gives a null int?, and null &gt; 0 is false. Replaced
        /// exchanges and missing reports are therefore both excluded.
        /// </summary>
        internal bool HasPendingReport(Exchange2 echange)
        {
            return !echange.Remplace && echange.CompteRenduAvant?.Length > 0;
        }

        internal bool IsButtonUsableAlt(SuiviClaude.BoutonClaude bouton)
        {
            return bouton.Utilisable;
        }

        /// <summary>
        /// Path.GetDirectoryName returns null for a root path. The resource fallback is the same
        /// value that IsNotDefaultGroup filters out, so such paths drop out of the grouping.
        /// </summary>
        internal string GetParentFolder(string chemin)
        {
            return Path.GetDirectoryName(chemin) ?? StringResources.GetString138();
        }

        internal bool IsNotDefaultGroup(IGrouping<string, string> groupe)
        {
            return groupe.Key != StringResources.GetString138();
        }

        /// <summary>
        /// Count() enumerates the group each time it is called.
        /// </summary>
        internal int CountGroupItems(IGrouping<string, string> groupe)
        {
            return groupe.Count();
        }

        internal string GetFileNameOnly(string chemin)
        {
            return Path.GetFileName(chemin);
        }
    }

    /// <summary>
    /// Holds the panel, the task and the scroll key captured when the refresh was scheduled, so the
    /// scroll can run later.
    /// </summary>
    private sealed class RefreshContext
    {
        public TaskTimelinePanel owner;
        public Config2 task;
        public string? key;

        public RefreshContext()
        {
        }

        internal void ScrollToTask()
        {
            // Reference comparison. If the panel has moved to another task since capture, this
            // stale callback does nothing.
            if (owner.tache != task)
                return;
            // HashSet.Add returns true only when the entry was not yet expanded, so the content is
            // rebuilt only when expansion state actually changes.
            if (key is null && owner.deplies.Add(StringResources.GetString9082()))
            {
                owner.RebuildContent();
            }
            owner.RefreshView();
            // A key starting with 'r' that has no recorded position in either map triggers a
            // second expand, rebuild and refresh before the lookup below.
            if (key is { Length: >= 1 } && key[0] == 'r' && !owner.positionsPassages.ContainsKey(key)
                && !owner.positionsListe.ContainsKey(key) && owner.deplies.Add(StringResources.GetString9082()))
            {
                owner.RebuildContent();
                owner.RefreshView();
            }
            // Lookup order is passages, then teams, then list, then the exchanges top. Offsets
            // leave a margin of 8 px, or 40 px for list items.
            if (key is not null && owner.positionsPassages.TryGetValue(key, out int p))
            {
                owner.ScrollToPosition(p - 8);
            }
            else if (key is { Length: >= 1 } && key[0] == 'g' && owner.positionsEquipes.TryGetValue(key[1..], out int de))
            {
                owner.ScrollToPosition(de - 8);
            }
            else if (key is not null && owner.positionsListe.TryGetValue(key, out int q))
            {
                owner.ScrollToPosition(q - 40);
            }
            else
            {
                // When hautEchanges is negative the panel scrolls to the top. When it is 150, it
                // scrolls to 142.
                owner.ScrollToPosition(owner.hautEchanges >= 0 ? owner.hautEchanges - 8 : 0);
            }
        }
    }

    private sealed class CollapseToggle
    {
        public bool toutReplie;
        public List<string> cles;
        public TaskTimelinePanel owner;

        public CollapseToggle()
        {
        }

        /// <summary>
        /// When toutReplie is true, every key is removed from deplies; otherwise every key is
        /// added. Removing an absent key or adding a present one leaves the set unchanged. The
        /// content is rebuilt afterwards.
        /// </summary>
        internal void ApplyCollapse()
        {
            if (toutReplie)
            {
                foreach (string text in cles)
                {
                    owner.deplies.Remove(text);
                }
            }
            else
            {
                foreach (string item in cles)
                {
                    owner.deplies.Add(item);
                }
            }
            owner.RebuildContent();
            owner.RefreshView();
        }

        internal void RefreshCollapse()
        {
            // Toggles the single fixed resource key rather than the keys in cles.
            owner.ToggleExpanded(StringResources.GetString9082());
        }
    }

    /// <summary>
    /// Holds one history row's geometry together with the callbacks that its links and buttons
    /// raise.
    /// </summary>
    private sealed class ColumnLayout
    {
        public bool etroit;
        public HistoryBuilder.HistoryLine ligne;
        public int largeurEquipes;
        public int x;
        public int width;
        public int gauche;
        public TaskTimelinePanel owner;
        public HashSet<Config2> avant;
        public string? key;
        public Config2 task;
        public Exchange2 echange;

        public ColumnLayout()
        {
        }

        /// <summary>
        /// Narrow layout reserves no column and returns 0. Otherwise the width is the larger of the
        /// state text and the team width plus the optional link text, plus 8, capped at 230. For
        /// example, state 100, teams 120 and link 50 give max(100,170)+8 = 178, while a result of
        /// 260 becomes 230.
        /// </summary>
        internal int ComputeRowWidth(bool avecLien)
        {
            if (!etroit)
                return Math.Min(230, Math.Max(PanelBase.MeasureWidth(ligne.Etat, Fonts.Petite), largeurEquipes + (avecLien ? PanelBase.MeasureWidth(Translator.Translate(StringResources.GetString9070()), Fonts.Lien) : 0)) + 8);
            return 0;
        }

        internal int ComputeTextWidth(int largeurColonne)
        {
            // Takes the remaining space right of gauche, minus 8 when narrow or minus the column
            // plus 18 otherwise, with a floor of 80. For example, x 0, width 600, gauche 20 and
            // column 178 give 600−20−196 = 384.
            return Math.Max(80, x + width - gauche - (etroit ? 8 : largeurColonne + 18));
        }

        internal void RaiseRowChange()
        {
            owner.RefreshTeamExpansion(ligne, avant);
        }

        internal void RaiseKeyChange()
        {
            // The ! only suppresses the nullable warning. The stored value is passed on as is.
            owner.ToggleExpanded(key!);
        }

        internal void RaiseKeyRemove()
        {
            owner.ScrollToPassage(ligne.Key);
        }

        /// <summary>
        /// A null-conditional invoke, so nothing happens when no handler is attached.
        /// </summary>
        internal void RaiseModification()
        {
            owner.ModificationDemandee?.Invoke(task, echange);
        }
    }

    private sealed class ExchangeMatcher
    {
        public Exchange2 echange;

        public ExchangeMatcher()
        {
        }

        /// <summary>
        /// Compares with == on Exchange2 to pick the history line for this exchange.
        /// </summary>
        internal bool MatchesExchange(HistoryBuilder.HistoryLine ligne)
        {
            return ligne.Echange == echange;
        }
    }

    private sealed class ModificationRequest
    {
        public TaskTimelinePanel owner;
        public Config2 task;
        public Exchange2 modifiable;
        public string? key;
        public Exchange2 echange;

        public ModificationRequest()
        {
        }

        internal void RequestModifiable()
        {
            owner.ModificationDemandee?.Invoke(task, modifiable);
        }

        internal void RequestKey()
        {
            owner.ToggleExpanded(key!);
        }

        internal void RequestExchange()
        {
            owner.ModificationDemandee?.Invoke(task, echange);
        }
    }

    private sealed class ReturnKeyAction
    {
        public string? cleRetour;
        public TaskTimelinePanel.ModificationRequest request;

        public ReturnKeyAction()
        {
        }

        internal void ApplyReturnKey()
        {
            // Reaches the panel through the captured request. A null cleRetour falls back to a
            // resource string.
            request.owner.ScrollToListItem(cleRetour ?? StringResources.GetString138());
        }
    }

    private sealed class PlacedTeamFilter
    {
        public TaskTimelinePanel owner;
        public DateTimeOffset? jusqua;

        public PlacedTeamFilter()
        {
        }

        /// <summary>
        /// Reads equipe[0], so an empty team throws. A team is rejected when its first task's Id is
        /// already placed. Otherwise, with a cutoff, it is accepted only if
        /// TaskSummary.AllEndedBefore holds; without a cutoff it is always accepted.
        /// </summary>
        internal bool IsAvailableTeam(List<Config2> equipe)
        {
            if (!owner.equipesPlacees.Contains(equipe[0].Id))
            {
                if (jusqua.HasValue)
                {
                    return TaskSummary.AllEndedBefore(equipe, jusqua.GetValueOrDefault());
                }
                return true;
            }
            return false;
        }
    }

    private sealed class IntentionRequest
    {
        public TaskTimelinePanel owner;
        public bool aPart;

        public IntentionRequest()
        {
        }

        internal void RaiseIntention()
        {
            // aPart selects APart, and every other case Suite.
            owner.IntentionDemandee?.Invoke((!aPart ? TaskOrchestrator.ApplyMode.Suite : TaskOrchestrator.ApplyMode.APart));
        }
    }

    private sealed class ErrorMenuHandlers
    {
        public TaskTimelinePanel owner;
        public ToolStripMenuItem valider;
        public ToolStripMenuItem refaire;
        public ToolStripSeparator trait;

        public ErrorMenuHandlers()
        {
        }

        /// <summary>
        /// Copies tacheErreur into a local so the checks and the calls below all use the same task.
        /// </summary>
        internal void OnValidateClick(object? sender, EventArgs e)
        {
            Config2? tacheErreur = owner.tacheErreur;
            if (tacheErreur == null)
                return;
            // Finie is set before RefreshAll and FinirDemande, so the orchestrator and the
            // handlers already see the task as finished.
            tacheErreur.Finie = true;
            owner.orchestrateur.RefreshAll();
            owner.FinirDemande?.Invoke(tacheErreur);
            owner.RefreshView();
        }

        internal void OnRedoClick(object? sender, EventArgs e)
        {
            Config2? tacheErreur = owner.tacheErreur;
            if (tacheErreur != null)
            {
                // Starts the retry and returns without awaiting the returned task.
                owner.orchestrateur.RetryTaskAsync(owner.projet, tacheErreur);
            }
        }

        internal void OnMenuOpening(object? sender, CancelEventArgs e)
        {
            // Turns the screen cursor into client coordinates, then subtracts
            // AutoScrollPosition.Y. That value is zero or negative, so the point moves into
            // content coordinates like zoneErreur. Scrolled 200 px, a client y of 50 becomes 250.
            Point point = owner.PointToClient(Cursor.Position);
            point.Y -= owner.AutoScrollPosition.Y;
            bool flag;
            Config2? tacheErreur = owner.tacheErreur;
            // All five conditions must hold: a failed task with an error, not finished, not
            // running, and the click inside the error zone.
            flag = (tacheErreur != null && tacheErreur.Statut == JobState.Echec && tacheErreur.Erreur != null && !tacheErreur.Finie && !owner.orchestrateur.IsRunning(tacheErreur) && owner.zoneErreur.Contains(point));
            ToolStripMenuItem toolStripMenuItem = valider;
            bool visible;
            // Both items and the separator share one visibility. e.Cancel is left untouched, so
            // the menu still opens either way.
            refaire.Visible = (visible = (trait.Visible = flag));
            toolStripMenuItem.Visible = visible;
        }
    }

    /// <summary>
    /// Captures the search inputs, the expansion key and the previously known lists in connus.
    /// SearchCompletion falls back to connus when the search fails.
    /// </summary>
    private sealed class SearchStarter
    {
        public string racine;
        public DateTimeOffset debut;
        public HashSet<string> noms;
        public TaskTimelinePanel owner;
        public string? key;
        public (List<string> Ecrits, List<string> Lancables) connus;

        public SearchStarter()
        {
        }

        internal (List<string>, List<string>) RunSearch()
        {
            return TaskTimelinePanel.ComputeProductNames(racine, debut, noms);
        }

        internal void OnSearchStarted(Task<(List<string>, List<string>)> finished)
        {
            SearchCompletion completion = new SearchCompletion { starter = this, finished = finished };
            // If the panel is disposed or has no handle, CompleteSearch is never queued. The key
            // then stays in recherchesEnCours and produits is not updated.
            if (owner.IsDisposed || !owner.IsHandleCreated)
                return;
            try
            {
                // BeginInvoke can still throw InvalidOperationException if the handle goes away
                // between the check and the call, and that case is swallowed.
                owner.BeginInvoke(new Action(completion.CompleteSearch));
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private sealed class SearchCompletion
    {
        public Task<(List<string>, List<string>)> finished;
        public TaskTimelinePanel.SearchStarter starter;

        public SearchCompletion()
        {
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke.
        /// </summary>
        internal void CompleteSearch()
        {
            TaskTimelinePanel panneau = starter.owner;
            // The in-progress marker is cleared before the disposal check, so it is removed even
            // for a disposed panel.
            panneau.recherchesEnCours.Remove(starter.key!);
            if (panneau.IsDisposed)
                return;
            // Result is read only after RanToCompletion, since reading it from a faulted or
            // cancelled task would throw. In those cases the old lists are stored again with a
            // fresh timestamp.
            panneau.produits[starter.key!] = (DateTime.Now, finished.Status == TaskStatus.RanToCompletion ? finished.Result : starter.connus);
            // The panel is rebuilt only when the search succeeded and SameProductNames reports a
            // change from connus.
            if (finished.Status == TaskStatus.RanToCompletion && !TaskTimelinePanel.SameProductNames(starter.connus, finished.Result))
            {
                panneau.RebuildContent();
                panneau.RefreshView();
            }
        }
    }

    private sealed class UnlaunchableFilter
    {
        public HashSet<string> noms;
        public List<string> lancables;

        public UnlaunchableFilter()
        {
        }

        /// <summary>
        /// Matches on file name but checks launchability by full path. A file named a.bin whose
        /// name is listed but whose path is absent from lancables counts as unlaunchable.
        /// </summary>
        internal bool IsUnlaunchable((string Chemin, DateTime Date) f)
        {
            return noms.Contains(Path.GetFileName(f.Chemin)) && !lancables.Contains(f.Chemin);
        }
    }

    private sealed class FrontierFilter
    {
        public List<Exchange2> parFrontiere;
        public Exchange2? premier;

        public FrontierFilter()
        {
        }

        /// <summary>
        /// Exchanges in parFrontiere are always excluded. With no premier every other exchange
        /// passes. Otherwise the comparison is lifted, so a null EnvoyeLe on either side yields
        /// false.
        /// </summary>
        internal bool IsBeforeFrontier(Exchange2 echange)
        {
            if (parFrontiere.Contains(echange))
                return false;
            return premier is null || echange.EnvoyeLe < premier.EnvoyeLe;
        }
    }

    private sealed class JournalFilter
    {
        public string? debut;

        public JournalFilter()
        {
        }

        /// <summary>
        /// Type rules match IsJournalEntryVisible. Visible third-type entries then also pass a
        /// prefix test against debut.
        /// </summary>
        internal bool IsDisplayedEntry(SuiviClaude.EntreeJournal entree)
        {
            string type = entree.Type;
            if (type == StringResources.GetString713() || type == StringResources.GetString7442())
                return false;
            if (entree.Type != StringResources.GetString1040())
                return true;
            if (entree.Texte.Contains(StringResources.GetString3149()))
                return false;
            if (debut != null)
            {
                // Normalizes the entry with a resource regex and replacement, then trims it. The
                // same normalization is applied in DuplicateMessageMatcher and JournalTextFilter.
                string text = Regex.Replace(entree.Texte, StringResources.GetString795(), StringResources.GetString197()).Trim();
                // Only texts longer than 40 characters are compared, using at most their first 80.
                // A 120-character text checks its first 80 characters, a 60-character text checks
                // all 60, and a 30-character text is always shown.
                if (text.Length > 40)
                {
                    return !debut.StartsWith(text[..Math.Min(80, text.Length)], StringComparison.Ordinal);
                }
            }
            return true;
        }
    }

    private sealed class TeamPlacement
    {
        public TaskTimelinePanel owner;
        public DateTimeOffset? jusqua;
        public Dictionary<Config2, TaskSummary.TaskState> etats;
        public Func<List<Config2>, bool> teamPredicate;
        public Func<Config2, bool> taskPredicate;

        public TeamPlacement()
        {
        }

        internal bool IsAvailableTeam(List<Config2> equipe)
        {
            if (!owner.equipesPlacees.Contains(equipe[0].Id))
            {
                if (jusqua.HasValue)
                {
                    return TaskSummary.AllEndedBefore(equipe, jusqua.GetValueOrDefault());
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a task missing from etats.
        /// </summary>
        internal bool IsTaskDone(Config2 tache)
        {
            return etats[tache].Fini || etats[tache].Echec;
        }
    }

    private sealed class DrawnButtons
    {
        public HashSet<string> seen;

        public DrawnButtons()
        {
        }

        internal bool IsFirstSeen(SuiviClaude.BoutonClaude bouton)
        {
            // HashSet.Add returns false for a repeated key, so only the first button per
            // BuildButtonKey value passes.
            return seen.Add(RunSelector.BuildButtonKey(bouton));
        }
    }

    private sealed class OpenFolderAction
    {
        public string chemin;

        public OpenFolderAction()
        {
        }

        internal void OpenFolder()
        {
            TaskTimelinePanel.OuvrirChemin(chemin);
        }
    }

    private sealed class ReleveRefresh
    {
        public TaskTimelinePanel owner;
        public TaskOrchestrator orchestrateur;

        public ReleveRefresh()
        {
        }

        internal void RaiseChoice(string texte)
        {
            owner.PropositionChoisie?.Invoke(texte);
        }

        /// <summary>
        /// Refreshes only when a task is shown and the orchestrator has at least one sorted message
        /// for it.
        /// </summary>
        internal void OnTaskChanged(object? sender, EventArgs e)
        {
            Config2? tache = owner.tache;
            if (tache != null && orchestrateur.GetSortedMessages(tache).Count > 0)
            {
                owner.RefreshView();
            }
        }

        internal void RefreshReleve(object? sender, EventArgs e)
        {
            // Does nothing when no snapshot is cached or the panel is hidden.
            if (owner.releveVue is not { } releve || !owner.Visible)
                return;
            // Item3 holds the count recorded with the snapshot. An equal count from
            // CountActiveMembers leaves the view as it is.
            if (SceneRenderer2.CountActiveMembers(releve.Item1, releve.Item2) == releve.Item3)
                return;
            // The cached tuple is cleared before the rebuild.
            owner.releveVue = null;
            owner.RebuildContent();
            owner.RefreshView();
        }
    }

    private sealed class TimerDisposer
    {
        public System.Windows.Forms.Timer chronoTri;
        public System.Windows.Forms.Timer chronoReleve;

        public TimerDisposer()
        {
        }

        /// <summary>
        /// Disposes both timers together from one event handler.
        /// </summary>
        internal void DisposeTimers(object? sender, EventArgs e)
        {
            chronoTri.Dispose();
            chronoReleve.Dispose();
        }
    }

    private sealed class SuggestionHeightCalculator
    {
        /// <summary>
        /// Holds the text width in pixels used to wrap title and description.
        /// </summary>
        public int texte;
        public TaskTimelinePanel owner;

        public SuggestionHeightCalculator()
        {
        }

        internal int ComputeSuggestionHeight(SuiviClaude.Suggestion suggestion)
        {
            // Padding of 14 + badge (HauteurPuce + 6, only if recommended) + title + 4 +
            // description + 14. For example, a non-recommended card with a title of 20 and a
            // description of 32 gives 14+20+4+32+14 = 84.
            return 14 + (suggestion.Recommandee ? PanelBase.HauteurPuce + 6 : 0) + PanelBase.MeasureText(suggestion.Titre, Fonts.Gras, texte, true).Height + 4 + PanelBase.MeasureText(suggestion.Description, Fonts.Petite, texte, true).Height + 14;
        }
    }

    private sealed class SuggestionChosenAction
    {
        public SuiviClaude.Suggestion suggestion;
        public TaskTimelinePanel.SuggestionHeightCalculator calculator;

        public SuggestionChosenAction()
        {
        }

        internal void RaiseSuggestionChosen()
        {
            calculator.owner.SuggestionChoisie?.Invoke(suggestion);
        }
    }

    private sealed class MessageScroller
    {
        public TaskTimelinePanel owner;
        public Config2 task;
        public int? message;

        public MessageScroller()
        {
        }

        internal void ScrollToMessage()
        {
            // Stops when the panel has switched to another task since capture.
            if (owner.tache != task)
                return;
            // RefreshView runs before the lookups, which read positionsMessages.
            owner.RefreshView();
            if (message is int i && owner.positionsMessages.TryGetValue(i + 1, out int m))
            {
                // Places the next message's top 24 px above the bottom of the viewport. With the
                // position of message 3 at 900 and a height of 600, the scroll goes to 324.
                owner.ScrollToPosition(m - owner.ClientSize.Height + 24);
            }
            else if (message is int j && j + 1 < task.Echanges.Count && owner.positionsMessages.TryGetValue(j, out int h))
            {
                owner.ScrollToPosition(h - 10);
            }
            else
            {
                owner.ScrollToBottom();
            }
            int n;
            // Selects exchange k+1 when it is in range. A message of −1 selects exchange 0; a null
            // message selects nothing.
            if (message is int k && (n = k + 1) < task.Echanges.Count && n >= 0)
                owner.Entete.SelectPassage(task.Echanges[n]);
        }
    }

    private sealed class JournalLauncher
    {
        public HashSet<Exchange2> dejaDansLeJournal;
        public Config2 task;
        public TaskTimelinePanel owner;
        public Func<Exchange2, bool> reportPredicate;
        public Func<Exchange2, bool> sentPredicate;

        public JournalLauncher()
        {
        }

        internal bool HasEntry(Exchange2 echange)
        {
            // Accepts non-null exchanges that are not already in the journal set.
            return echange != null && !dejaDansLeJournal.Contains(echange);
        }

        internal void OpenJournal()
        {
            // UseShellExecute opens the journal path with the application associated with it by
            // the shell.
            Process.Start(new ProcessStartInfo(task.Journal)
            {
                UseShellExecute = true
            });
        }

        internal bool HasPendingReport(Exchange2 echange)
        {
            // Pending means unsent, not replaced, not yet journaled and carrying a non-empty
            // report. A null report is excluded through the lifted comparison.
            return !echange.EnvoyeLe.HasValue && !echange.Remplace && !dejaDansLeJournal.Contains(echange) && echange.CompteRenduAvant?.Length > 0;
        }

        internal bool IsUnsent(Exchange2 echange)
        {
            return !echange.EnvoyeLe.HasValue && !dejaDansLeJournal.Contains(echange);
        }

        internal bool IsTaskInPlan(Config2 tache)
        {
            return TaskSummary.IsAwaitingRun(owner.orchestrateur, tache);
        }

        internal void ShowJournal()
        {
            owner.orchestrateur.FlushSortedRuns(owner.projet, task);
        }
    }

    private sealed class DuplicateMessageMatcher
    {
        public string key;
        public TaskTimelinePanel.JournalLauncher journal;

        public DuplicateMessageMatcher()
        {
        }

        internal bool MatchesMessage(Exchange2 echange)
        {
            // Compares the normalized, trimmed message to key ordinally. Only unsent exchanges
            // absent from the launcher's journal set can match.
            return !echange.EnvoyeLe.HasValue && !journal.dejaDansLeJournal.Contains(echange) && Regex.Replace(echange.Message, StringResources.GetString795(), StringResources.GetString197()).Trim() == key;
        }
    }

    private sealed class JournalTextFilter
    {
        public string? debutFinale;

        public JournalTextFilter()
        {
        }

        /// <summary>
        /// Non-third-type entries are always kept. Third-type entries containing any of four
        /// resource markers are dropped, and the rest follow the same 40/80-character prefix rule
        /// as JournalFilter, applied against debutFinale.
        /// </summary>
        internal bool IsRelevantEntry(SuiviClaude.EntreeJournal entree)
        {
            if (entree.Type == StringResources.GetString1040())
            {
                if (!entree.Texte.Contains(StringResources.GetString1316()) && !entree.Texte.Contains(StringResources.GetString1315()) && !entree.Texte.Contains(StringResources.GetString1317()) && !entree.Texte.Contains(StringResources.GetString3154()))
                {
                    if (debutFinale != null)
                    {
                        string text = Regex.Replace(entree.Texte, StringResources.GetString795(), StringResources.GetString197()).Trim();
                        if (text != null && text.Length > 40)
                        {
                            return !debutFinale.StartsWith(text[..Math.Min(80, text.Length)], StringComparison.Ordinal);
                        }
                    }
                    return true;
                }
                return false;
            }
            return true;
        }
    }

    private sealed class PasseDisplay
    {
        public Exchange2 passe;
        public TaskTimelinePanel.JournalLauncher journal;

        public PasseDisplay()
        {
        }

        internal void ShowPass()
        {
            journal.owner.Entete.SelectPassage(passe);
        }
    }

    private sealed class ChoiceAction
    {
        public string? key;
        public TaskTimelinePanel owner;

        public ChoiceAction()
        {
        }

        internal void ApplyChoice()
        {
            owner.ToggleExpanded(key!);
        }
    }

    private sealed class ReuniteRequest
    {
        public TaskTimelinePanel owner;
        public (Config2 Chantier, string NouveauChemin) reunie;
        public Config2 task;

        public ReuniteRequest()
        {
        }

        /// <summary>
        /// Both methods raise ReunieDemandee with the captured Chantier and task.
        /// </summary>
        internal void RaiseReunite()
        {
            owner.ReunieDemandee?.Invoke(reunie.Chantier, task);
        }

        internal void RaiseReuniteAgain()
        {
            owner.ReunieDemandee?.Invoke(reunie.Chantier, task);
        }
    }

    private sealed class OpenRequest
    {
        public TaskTimelinePanel owner;
        public Config2 origine;

        public OpenRequest()
        {
        }

        internal void RaiseOpen()
        {
            owner.OuvrirDemande?.Invoke(origine);
        }

        /// <summary>
        /// Builds TaskSummary's state. GetDisplayItem builds SceneRenderer2's separate TaskState
        /// type from the same orchestrator and project.
        /// </summary>
        internal TaskSummary.TaskState GetState(Config2 tache)
        {
            return TaskSummary.BuildTaskState(owner.orchestrateur, owner.projet, tache);
        }

        internal SceneRenderer2.TaskState GetDisplayItem(Config2 tache)
        {
            return SceneRenderer2.ToTaskState(owner.orchestrateur, owner.projet, tache);
        }

        internal void RaiseOpenFor(Config2 tache)
        {
            owner.OuvrirDemande?.Invoke(tache);
        }
    }

    private sealed class CardLayoutContext
    {
        public TaskTimelinePanel owner;
        public string? key;

        public CardLayoutContext()
        {
        }

        internal void ApplyProposal()
        {
            owner.ToggleExpanded(key!);
        }
    }

    private sealed class RowLayoutContext
    {
        public TaskTimelinePanel owner;
        public Config2 task;
        public string? key;

        public RowLayoutContext()
        {
        }

        internal void RaiseOpenTask()
        {
            owner.OuvrirDemande?.Invoke(task);
        }

        /// <summary>
        /// Raises the request first, then rebuilds, so the rebuild sees whatever the handlers
        /// changed.
        /// </summary>
        internal void FinishTask()
        {
            owner.FinirDemande?.Invoke(task);
            owner.RebuildContent();
            owner.RefreshView();
        }

        internal void ApplyKey()
        {
            owner.ToggleExpanded(key!);
        }
    }

    private sealed class PieceAction
    {
        public string piece;
        public TaskTimelinePanel owner;

        public PieceAction()
        {
        }

        internal void ShowPiece()
        {
            // Uses the panel's form as parent. FindForm gives null when the panel is not on a
            // form.
            ImagePreview.ShowPreview(owner.FindForm(), piece);
        }
    }

    private sealed class ExchangeActions
    {
        public Exchange2 echange;
        public TaskTimelinePanel owner;
        public Config2 task;

        public ExchangeActions()
        {
        }

        internal bool MatchesExchange(HistoryBuilder.HistoryLine ligne)
        {
            return ligne.Echange == echange;
        }

        internal void RaiseModification()
        {
            owner.ModificationDemandee?.Invoke(task, echange);
        }

        internal void TogglePourquoiOuvert()
        {
            // Flips one panel-wide flag, not a per-exchange one, so all exchanges share it.
            owner.pourquoiOuvert = !owner.pourquoiOuvert;
            owner.RebuildContent();
            owner.RefreshView();
        }

        internal void RaiseModificationAgain()
        {
            owner.ModificationDemandee?.Invoke(task, echange);
        }
    }

    private sealed class ActiveVersionFilter
    {
        public Improvement active;
        public TaskTimelinePanel owner;
        public Config2 task;

        public ActiveVersionFilter()
        {
        }

        internal bool IsActiveVersion(Attempt version)
        {
            int numero = version.Numero;
            int? num = active.Active;
            // Non-short-circuit &. A null Active gives 0 from GetValueOrDefault, but HasValue is
            // false, so version 0 does not match a missing active number.
            return numero == num.GetValueOrDefault() & num.HasValue;
        }
    }

    private sealed class RetourVersionRequest
    {
        public Attempt version;
        public TaskTimelinePanel.ActiveVersionFilter filter;

        public RetourVersionRequest()
        {
        }

        internal void RaiseRetourVersion()
        {
            filter.owner.RetourVersionDemande?.Invoke(filter.task, version);
        }
    }

    private sealed class BlockingActions
    {
        public string? dossier;
        public string? racine;
        public TaskTimelinePanel owner;
        public Config2 task;

        public BlockingActions()
        {
        }

        internal void OpenFolder()
        {
            TaskTimelinePanel.OuvrirChemin(dossier);
        }

        internal string GetRelativePath(string chemin)
        {
            // Assumes racine is set; the path is made relative to it.
            return Path.GetRelativePath(racine!, chemin);
        }

        internal bool IsBlocking(SuiviClaude.BoutonClaude bouton)
        {
            // Keeps usable buttons whose BuildButtonKey value is not already in the panel's
            // boutonsDessines set.
            return bouton.Utilisable && !owner.boutonsDessines.Contains(RunSelector.BuildButtonKey(bouton));
        }

        internal void RaiseDebloquage()
        {
            owner.DebloquageDemande?.Invoke(task);
        }
    }

    private sealed class FichierContexte
    {
        public string fichier;

        public FichierContexte()
        {
        }

        internal void OpenFile()
        {
            TaskTimelinePanel.OuvrirChemin(fichier);
        }
    }

    private sealed class DebloquageAction
    {
        public string? key;
        public TaskTimelinePanel.BlockingActions owner;

        public DebloquageAction()
        {
        }

        internal void ApplyDebloquage()
        {
            owner.owner.ToggleExpanded(key!);
        }
    }

    private sealed class FichierDepliageContexte
    {
        public string fichier;

        public FichierDepliageContexte()
        {
        }

        internal void OpenDocument()
        {
            TaskTimelinePanel.OuvrirChemin(fichier);
        }
    }

    private sealed class PropositionAction
    {
        public string texte;
        public TaskTimelinePanel.BlockingActions owner;

        public PropositionAction()
        {
        }

        internal void RaiseProposition()
        {
            owner.owner.PropositionChoisie?.Invoke(texte);
        }
    }

    private sealed class BoutonContexte
    {
        public SuiviClaude.BoutonClaude button;
        public TaskTimelinePanel owner;

        public BoutonContexte()
        {
        }

        internal void RunButtonAction()
        {
            // Dispatches on the button type. The first resource type raises PropositionChoisie,
            // the second applies a folder input, the third copies to the clipboard, and every
            // other type opens Valeur as a path.
            string type = button.Type;
            if (!(type == StringResources.GetString590()))
            {
                if (type == StringResources.GetString584())
                {
                    ProjectFolderService.ApplyFolderInput(owner.projet, button.Valeur);
                    return;
                }
                if (type == StringResources.GetString583())
                {
                    try
                    {
                        Clipboard.SetText(button.Valeur);
                    }
                    catch (ExternalException ex)
                    {
                        ErrorReporter.Report(ex, false);
                    }
                    return;
                }
                TaskTimelinePanel.OuvrirChemin(button.Valeur);
                return;
            }
            owner.PropositionChoisie?.Invoke(button.Valeur);
        }
    }

    private sealed class ForceAction
    {
        public TaskTimelinePanel owner;
        public Config2 task;

        public ForceAction()
        {
        }

        internal void ForceAndRefresh()
        {
            // hauteurScene is static, so this reset affects every panel instance before this one
            // recomputes its height.
            TaskTimelinePanel.hauteurScene = PanelBase.HauteurTransfert;
            owner.ReinitialiserHauteur();
            owner.RebuildContent();
            owner.RefreshView();
        }

        internal void RaiseForcage()
        {
            owner.ForcageDemande?.Invoke(task);
        }

        internal void RaiseFileDemandee()
        {
            owner.FileDemandee?.Invoke();
        }

        internal void ReleaseTask()
        {
            // Starts a retry of the captured task without awaiting it.
            owner.orchestrateur.RetryTaskAsync(owner.projet, task);
        }
    }

    private sealed class PointToggle
    {
        public Idea point;
        public TaskTimelinePanel.ForceAction owner;

        public PointToggle()
        {
        }

        internal void TogglePoint()
        {
            // Mutates the shared Idea before raising PointCoche, so handlers see the new Fait
            // value.
            point.Fait = !point.Fait;
            owner.owner.PointCoche?.Invoke();
        }
    }

    private sealed partial class DependencyContext
    {
        public TaskTimelinePanel Owner;
        public string? Key;

        public DependencyContext()
        {
        }

        /// <summary>
        /// Toggles the captured key in the owning panel's expansion state.
        /// </summary>
        internal void RaiseAction()
        {
            Owner.ToggleExpanded(Key!);
        }
    }
}
