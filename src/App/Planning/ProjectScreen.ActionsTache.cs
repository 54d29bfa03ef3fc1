/*
 * Supports a task detail view and a reply panel inside the project screen. Finished journal
 * actions are parsed, filtered and cached under a key built from the task and its journal, and a
 * separate key combines status, text lengths, counts and orchestrator progress. A timer tick
 * compares a stored active-member count with a fresh one and rebuilds the layout when they differ.
 * The button handlers hand work to the orchestrator or the screen, then refresh. The reply panel
 * keeps one pending edit in `repris`; starting a new edit or cancelling one passes the pending
 * edit back to the orchestrator before the state is cleared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using Domain;
using Resources;

namespace App.Planning;

internal sealed partial class ProjectScreen : UserControl
{
    private sealed partial class TaskDetailView : PanelBase
    {
        /// <summary>
        /// A repeat key returns the very list instance stored in `actionsFinies`, so callers share
        /// it with the cache. When `GetJournal` returns null, the last part of the key is empty.
        /// </summary>
        private List<SuiviClaude.EntreeJournal> GetFinishedActions(Config2 task)
        {
            // Any change in id, status, end time, exchange count or journal line count makes a new
            // key, so the journal is parsed again.
            string key = task.Id + "|" + task.Statut + "|" + task.FinLe + "|" + task.Echanges.Count + "|" + ecran.orchestrateur.GetJournal(task)?.Count;
            List<SuiviClaude.EntreeJournal> cached;
            // A hit skips both fetching the journal source and parsing it.
            if (this.actionsFinies.TryGetValue(key, out cached))
            {
                return cached;
            }
            // Two entry types are always dropped, and a third only when its text holds the marker.
            // The source falls back to the journal file when the orchestrator returns null.
            List<SuiviClaude.EntreeJournal> entries = JournalParser.ParseJournal(ecran.orchestrateur.GetJournal(task) ?? TaskOrchestrator.ReadJournalFile(task), true).Where((SuiviClaude.EntreeJournal entry) => !(entry.Type == StringResources.gs() || entry.Type == StringResources.BtD()) && !(entry.Type == StringResources.KA() && entry.Texte.Contains(StringResources.aEo()))).ToList<SuiviClaude.EntreeJournal>();
            // The cache is capped by wiping it rather than evicting single keys. With 201 keys
            // stored, the next new key clears them all and leaves just itself, so at most 201
            // entries exist.
            if (this.actionsFinies.Count > 200)
            {
                this.actionsFinies.Clear();
            }
            this.actionsFinies[key] = entries;
            return entries;
        }
        private static readonly Font PoliceTitrePartie = new Font("Segoe UI", 11f);
        /// <summary>
        /// Null parts, such as a missing result, error or progress, become empty strings in
        /// `string.Concat`. A change in any listed value therefore yields a different key.
        /// </summary>
        private string BuildStateKey(Config2 task)
        {
            return string.Concat(new string[]
            {
                task.Statut.ToString(),
                "|",
                task.Resultat?.Length.ToString(),
                "|",
                task.Bilan?.Length.ToString(),
                "|",
                task.PourToi.Count((Idea idea) => !idea.Fait).ToString(),
                "|",
                task.Erreur?.Length.ToString(),
                "|",
                task.Echanges.Count.ToString(),
                "|",
                this.ecran.orchestrateur.IsRunning(task).ToString(),
                "|",
                this.ecran.orchestrateur.GetProgress(task)?.Libelle,
                "|",
                this.ecran.orchestrateur.GetProgress(task)?.Valeur.ToString(StringResources.lf()),
                "|",
                this.ecran.orchestrateur.GetJournal(task)?.Count.ToString(),
                "|",
                this.ecran.orchestrateur.GetJournal(task)?.LastOrDefault<string>()
            });
        }
        /// <summary>
        /// True only while the task runs and the orchestrator also holds an in-memory journal for
        /// it.
        /// </summary>
        private bool IsReadingAvailable(Config2 task)
        {
            return this.ecran.orchestrateur.IsRunning(task) && this.ecran.orchestrateur.GetJournal(task) != null;
        }
        /// <summary>
        /// `releveVue` holds scene states, an int passed with them, and the active-member count
        /// recorded when it was set. Nothing happens while no reading is pending or the view is
        /// hidden.
        /// </summary>
        private void OnReadingTick(object sender, EventArgs e)
        {
            (IReadOnlyList<SceneRenderer2.TaskState>, int, int?)? pending = this.releveVue;
            if (pending == null || !base.Visible)
            {
                return;
            }
            (IReadOnlyList<SceneRenderer2.TaskState>, int, int?) reading = pending.GetValueOrDefault();
            int? activeCount = SceneRenderer2.CountActiveMembers(reading.Item1, reading.Item2);
            int? recorded = reading.Item3;
            // Nullable equality written out: both counts null, or both present and equal, means
            // nothing changed. For example, recorded 3 and fresh 4 fall through to the relayout.
            if (activeCount.GetValueOrDefault() == recorded.GetValueOrDefault() && activeCount != null == (recorded != null))
            {
                return;
            }
            // Clearing the pending reading makes later ticks return at once until a new reading is
            // stored.
            this.releveVue = null;
            base.RecomputeLayout();
            base.RefreshContent();
        }
        private void OnReadingDisposing(object sender, EventArgs e)
        {
            // The timer may never have been created, hence the null-conditional dispose.
            this.chronoReleve?.Dispose();
        }
        private void ShowAllParts()
        {
            // Sets `toutVoir` to true before refreshing; nothing in these methods sets it back to
            // false.
            this.toutVoir = true;
            base.RefreshContent();
        }
        private bool IsRunnable(Config2 task)
        {
            return TaskSummary.IsAwaitingRun(this.ecran.orchestrateur, task);
        }
        private void OpenTask()
        {
            // The call is not awaited, so this handler returns before the load completes.
            this.ecran.LoadTaskAsync(this.projet, this.tache);
        }
        private void PauseTask()
        {
            // The request time is stamped in local time before `StopTask` runs and the view
            // refreshes.
            this.pauseDemandee = new DateTime?(DateTime.Now);
            this.ecran.orchestrateur.StopTask(this.tache);
            base.RefreshContent();
        }
        private void ReopenTask()
        {
            this.ecran.LoadTaskAsync(this.projet, this.tache);
        }
        private void RefreshView()
        {
            this.RefreshAsync();
        }
        private void PauseTaskNow()
        {
            this.pauseDemandee = new DateTime?(DateTime.Now);
            this.ecran.orchestrateur.StopTask(this.tache);
            base.RefreshContent();
        }
        private void StartTask()
        {
            TaskControl.IsPaused(this.ecran.orchestrateur, this.tache);
            base.RefreshContent();
        }
        private void OpenTaskView()
        {
            this.ecran.LoadTaskAsync(this.projet, this.tache);
        }
        private void RefreshBoard()
        {
            this.RefreshAsync();
        }
        private void StartProjectTask()
        {
            TaskControl.StopTaskInProject(this.ecran.orchestrateur, this.projet, this.tache);
            base.RefreshContent();
        }
        private void ResumeTask()
        {
            // The retry is not awaited, so the refresh runs as soon as the call returns.
            this.ecran.orchestrateur.RetryTaskAsync(this.projet, this.tache);
            base.RefreshContent();
        }
        private void StopTask()
        {
            this.ecran.orchestrateur.FlushSortedRuns(this.projet, this.tache);
        }
        private bool IsFinished(Config2 task)
        {
            // A full task state is built only to read its `Fini` flag.
            return TaskSummary.BuildTaskState(this.ecran.orchestrateur, this.projet, task).Fini;
        }
        private TaskSummary.TaskState GetTaskState(Config2 task)
        {
            // The state is rebuilt on every call; nothing here caches it.
            return TaskSummary.BuildTaskState(this.ecran.orchestrateur, this.projet, task);
        }
        private TaskSummary.TaskState GetTaskProgress(Config2 task)
        {
            return TaskSummary.BuildTaskState(this.ecran.orchestrateur, this.projet, task);
        }
        private void NavigateToTaskId()
        {
            // The toggle key is a resource prefix followed by the task id.
            this.ToggleCollapsed(StringResources.bWL() + this.tache.Id);
        }
    }
    private sealed partial class MessagePanel : Panel
    {
        private readonly ProjectScreen ecran;
        private readonly Project projet;
        private readonly Config2 tache;
        private readonly TaskDetailView feed;
        private Control boutonIa;
        private readonly Label titleLabel = new() { AutoSize = true, ForeColor = Color.White, BackColor = Palette2.Fond, Font = new Font(StringResources.GetString164(), 15f) };
        private readonly Label etat = new() { AutoSize = true, BackColor = Palette2.Fond, Font = new Font(StringResources.GetString162(), 9.5f), Margin = new Padding(0, 2, 0, 4) };
        private readonly TableLayoutPanel zoneBoutons = new() { AutoSize = true, ColumnCount = 1, BackColor = Palette2.Fond, Margin = Padding.Empty };
        private readonly Label legende = new() { AutoSize = true, Text = IdeaBoard2.Translator.Translate(StringResources.ReplyChoicesLegend()), ForeColor = Palette2.TexteDiscret, BackColor = Palette2.Fond, Font = new Font(StringResources.GetString162(), 9f) };
        private readonly FlowLayoutPanel repondre = new() { AutoSize = true, WrapContents = true, BackColor = Palette2.Fond, Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel outils = new() { AutoSize = true, WrapContents = true, BackColor = Palette2.Fond, Dock = DockStyle.Fill };
        private readonly ToolTip bulles = global::IdeaBoard2.PopupHelpers.CreateTooltip();
        private readonly SpellCheckTextBox reponse;
        private readonly Control potard;
        private readonly Control arreter;
        private readonly StatusBadge pastilleEtat = new();
        private bool toutesReponses;
        private string signature;
        /// <summary>
        /// Clicking this banner is the visible sign of edit mode; `BeginEdit` shows it and
        /// `EndEdit` hides it.
        /// </summary>
        private readonly Label bandeau = new() { Dock = DockStyle.Bottom, Height = 26, Visible = false, Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Palette2.Orange, BackColor = Palette2.FondBloc, Text = IdeaBoard2.Translator.Translate(StringResources.EditBannerText()) };
        /// <summary>
        /// Holds the reply text, attachment paths, exchange and replace flag from `ResolveResume`.
        /// It is non-null only while an edit is pending.
        /// </summary>
        private (string reponse, IReadOnlyList<string> pieces, Exchange2 echange, bool remplace)? repris;
        private SearchBox barreRecherche;
        private void BeginEdit(Exchange2 exchange, bool fromInstruction = false)
        {
            (string reponse, IReadOnlyList<string> pieces, Exchange2 echange, bool remplace)? previous = this.repris;
            // A pending edit is handed back through `ResumeTask` first, so only one edit is held
            // at a time.
            if (previous != null)
            {
                this.ecran.orchestrateur.ResumeTask(this.projet, this.tache, previous.GetValueOrDefault());
            }
            (string, IReadOnlyList<string>, Exchange2, bool) resumed = this.ecran.orchestrateur.ResolveResume(this.tache, fromInstruction ? new Exchange2 { Message = this.tache.Consigne } : exchange);
            this.repris = new (string reponse, IReadOnlyList<string> pieces, Exchange2 echange, bool remplace)?(resumed);
            // Line endings are normalised to CRLF for the text box.
            this.reponse.Text = resumed.Item1.ReplaceLineEndings("\r\n");
            // Old attachments are cleared first, so only the resumed ones remain.
            this.reponse.Pieces.ClearPaths();
            if (resumed.Item2.Count > 0)
            {
                // Each path is wrapped in a function that returns it.
                this.reponse.Pieces.AddPaths(resumed.Item2.Select((string piece) => (Func<string>)(() => piece)));
            }
            // Marks what is being edited: the task itself for its instruction, otherwise the
            // resolved exchange. When the replace flag is true, nothing is marked.
            this.feed.EnModification = (fromInstruction ? this.tache : ((!resumed.Item4) ? resumed.Item3 : null));
            this.bandeau.Visible = true;
            this.reponse.Focus();
            // The caret is moved to the end of the text after focusing.
            this.reponse.SelectionStart = this.reponse.TextLength;
            this.feed.RefreshContent();
        }
        private void EndEdit(bool restore)
        {
            // With `restore` set and an edit pending, the edit goes back to the orchestrator and
            // the reply box and its attachments are emptied. Without `restore`, the typed text
            // stays.
            if (restore)
            {
                (string reponse, IReadOnlyList<string> pieces, Exchange2 echange, bool remplace)? previous = this.repris;
                if (previous != null)
                {
                    this.ecran.orchestrateur.ResumeTask(this.projet, this.tache, previous.GetValueOrDefault());
                    this.reponse.Clear();
                    this.reponse.Pieces.ClearPaths();
                }
            }
            // Edit state is cleared in every case, so a later `BeginEdit` finds nothing to hand
            // back.
            this.repris = null;
            this.feed.EnModification = null;
            this.bandeau.Visible = false;
            this.feed.RefreshContent();
        }
    }
}
