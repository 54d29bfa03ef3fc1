/*
 * Nested helper classes of TaskListPanel that hold the state event handlers and predicates need:
 * the list's item menu, the header and input-row layouts, the input-height grip, view switching,
 * and the lookups used to hide, group and order tasks in the thread. ItemMenuController is the
 * largest. OnMenuOpening hit-tests the cursor, stores the task under it in sousLeClic and sets
 * which menu items show, and each click handler then acts on that stored task through Owner.Panel
 * or Owner.orchestrateur. So the menu must open before any of its items can act. Its layout
 * methods measure controls and move them between table cells only when the target placement
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>Les colonnes et l'espace de saisie.</summary>
internal sealed partial class TaskListPanel : Panel
{
    /// <summary>
    /// Holds controls built elsewhere as public fields. sousLeClic and pointListe are written only
    /// by OnMenuOpening and read by the click handlers, so they describe the last time the menu
    /// opened.
    /// </summary>
    private sealed class ItemMenuController
    {
        /// <summary>
        /// Each control added here has had SuspendLayout called on it, and it stays suspended until
        /// ResumeLayout is called on it.
        /// </summary>
        public List<Control> enConstruction;
        public Label titre;
        public TableLayoutPanel entete;
        public FlowLayoutPanel outils;
        /// <summary>
        /// This is the task under the cursor when the menu last opened, or null if the menu opened
        /// over empty space or below the last row. Every click handler does nothing when it is
        /// null.
        /// </summary>
        public Config2 sousLeClic;
        /// <summary>
        /// Screen coordinates taken from Cursor.Position. The list hit-test converts them to client
        /// coordinates, and OnShowDetailsClick uses them to place the picker.
        /// </summary>
        public Point pointListe;
        public ToolStripMenuItem finir;
        public ToolStripMenuItem brancheIci;
        public ToolStripMenuItem sansPieces;
        public ToolStripMenuItem refaire;
        public ToolStripMenuItem regle;
        public ToolStripMenuItem defaire;
        public ToolStripMenuItem avant;
        public ToolStripMenuItem apres;
        public ToolStripSeparator separateurTache;
        public ToolStripMenuItem retirer;
        public ToolStripMenuItem partirApres;
        public ToolStripMenuItem effacer;
        public ToolStripMenuItem reafficher;
        public Panel pile;
        public Action finGeste;
        public TableLayoutPanel zone;
        public Button joindre;
        public TableLayoutPanel ligneActions;
        public DictationToolbar outilsSaisie;
        /// <summary>
        /// True while the dictation toolbar sits on its own second row. UpdateActionsCompact
        /// compares against it to skip moving the toolbar again.
        /// </summary>
        public bool outilsDessous;
        public TableLayoutPanel droiteLigne;
        public TableLayoutPanel droite;
        public bool survolPoignee;
        /// <summary>
        /// This is the screen Y where a left-button drag on the grip began, and it is null when no
        /// drag is in progress. Hover painting and OnHandleMouseMove both read it.
        /// </summary>
        public int? departPoignee;
        public Panel poignee;
        /// <summary>
        /// The input row's height when the drag began. Drag deltas are added to this value rather
        /// than to the current height.
        /// </summary>
        public int hauteurDepart;
        public ChatPanel conversation;
        public PanelHandlers Owner;

        internal void AddToConstruction(Control control)
        {
            control.SuspendLayout();
            enConstruction.Add(control);
        }

        /// <summary>
        /// The header is "wide" when its width covers the title text, the title margins, the tools'
        /// preferred width and 260 pixels to spare. For example, with margin 10, title 200 and
        /// tools 150, it is wide from 620 pixels up. Wide puts the tools at row 0, column 2,
        /// anchored right with no wrapping. Narrow puts them on row 1 across all three columns,
        /// anchored left and wrapping.
        /// </summary>
        internal void UpdateHeaderLayout()
        {
            int margin = titre.Margin.Horizontal;
            bool wide = entete.Width >= margin + TextRenderer.MeasureText(titre.Text, titre.Font).Width + outils.PreferredSize.Width + 260;
            int height = titre.Font.Height + 4;
            // Caps the title to one line (font height plus 4) and to the header width less margins
            // and 4. The width never goes below 80, so a very narrow header still leaves the title
            // some room.
            Size maximum = new Size(Math.Max(80, entete.Width - margin - 4), height);
            if (titre.MaximumSize != maximum)
            {
                titre.MaximumSize = maximum;
            }
            // When the tools already sit in the target row nothing is moved. Repeated layout
            // events therefore end here instead of re-laying the table.
            if (entete.GetRow(outils) == (wide ? 0 : 1))
            {
                return;
            }
            entete.SuspendLayout();
            entete.SetCellPosition(outils, new TableLayoutPanelCellPosition(wide ? 2 : 0, wide ? 0 : 1));
            entete.SetColumnSpan(outils, wide ? 1 : 3);
            outils.Anchor = wide ? AnchorStyles.Top | AnchorStyles.Right : AnchorStyles.Top | AnchorStyles.Left;
            outils.WrapContents = !wide;
            entete.ResumeLayout();
            // BeginInvoke needs a created handle, so the parent relayout is only queued once the
            // handle exists. Queuing it lets the current layout pass finish first.
            if (Owner.Panel.IsHandleCreated)
            {
                Owner.Panel.BeginInvoke(new Action(RefreshHeaderParent));
            }
        }

        internal void RefreshHeaderParent()
        {
            entete.Parent?.PerformLayout();
        }

        internal void OnLayoutChanged(object sender, EventArgs e)
        {
            UpdateHeaderLayout();
        }

        /// <summary>
        /// Hands RetireTasks a one-element collection holding only the clicked task.
        /// </summary>
        internal void OnShareClick(object sender, EventArgs e)
        {
            if (sousLeClic != null)
            {
                Config2 task = sousLeClic;
                Owner.Panel.RetireTasks([task]);
            }
        }

        /// <summary>
        /// A task at index 0, or one no longer in the list (index -1), is left in place.
        /// </summary>
        internal void OnMoveUpClick(object sender, EventArgs e)
        {
            if (sousLeClic != null)
            {
                Config2 task = sousLeClic;
                int index = Owner.Panel.liste.Items.IndexOf(task);
                if (index > 0)
                {
                    Owner.Panel.MoveTask(index, index - 1);
                }
            }
        }

        /// <summary>
        /// The guard skips the last row and tasks missing from the list. In a list of 5, index 4
        /// does nothing. The target passed is two past the current index.
        /// </summary>
        internal void OnMoveDownClick(object sender, EventArgs e)
        {
            if (sousLeClic != null)
            {
                Config2 task = sousLeClic;
                int index = Owner.Panel.liste.Items.IndexOf(task);
                if (index >= 0 && index < Owner.Panel.liste.Items.Count - 1)
                {
                    Owner.Panel.MoveTask(index, index + 2);
                }
            }
        }

        internal void OnDeleteClick(object sender, EventArgs e)
        {
            if (sousLeClic != null)
            {
                Config2 task = sousLeClic;
                Owner.Panel.RefreshDetailState(task);
            }
        }

        /// <summary>
        /// Refused while the orchestrator runs the task. The task's own list is cleared in place,
        /// but each exchange gets a new empty list. The orchestrator refresh comes before the list
        /// rebuild, so the rebuilt rows read the updated state.
        /// </summary>
        internal void OnClearPiecesClick(object sender, EventArgs e)
        {
            if (sousLeClic == null || Owner.orchestrateur.IsRunning(sousLeClic))
            {
                return;
            }
            Config2 task = sousLeClic;
            task.Pieces.Clear();
            foreach (Exchange2 exchange in task.Echanges)
            {
                exchange.Pieces = new List<string>();
            }
            Owner.orchestrateur.RefreshAll();
            Owner.Panel.RebuildTaskList(Owner.Panel.blocage);
        }

        internal void OnPinClick(object sender, EventArgs e)
        {
            if (sousLeClic != null)
            {
                Config2 task = sousLeClic;
                Owner.Panel.ToggleFinished(task, true);
            }
        }

        internal void OnShowDetailsClick(object sender, EventArgs e)
        {
            if (sousLeClic != null)
            {
                Config2 task = sousLeClic;
                TaskPickerForm.ShowAt(Owner.Panel.FindForm(), pointListe, Owner.orchestrateur, Owner.Panel.Projet, task);
            }
        }

        /// <summary>
        /// Only failed tasks that the orchestrator is not already running are retried. The call is
        /// not awaited, so the handler returns at once.
        /// </summary>
        internal void OnRetryClick(object sender, EventArgs e)
        {
            if (sousLeClic != null && sousLeClic.Statut == JobState.Echec)
            {
                Config2 task = sousLeClic;
                if (!Owner.orchestrateur.IsRunning(task))
                {
                    Owner.orchestrateur.RetryTaskAsync(Owner.Panel.Projet, task);
                }
            }
        }

        /// <summary>
        /// Sets Finie on each task GetSubtasks returns for the clicked one. It then refreshes in
        /// the same order as OnClearPiecesClick, plus RefreshActions at the end.
        /// </summary>
        internal void OnFinishClick(object sender, EventArgs e)
        {
            if (sousLeClic == null)
            {
                return;
            }
            Config2 task = sousLeClic;
            foreach (Config2 subtask in Owner.Panel.GetSubtasks(task))
            {
                subtask.Finie = true;
            }
            Owner.orchestrateur.RefreshAll();
            Owner.Panel.RebuildTaskList(Owner.Panel.blocage);
            Owner.Panel.RefreshActions();
        }

        internal void OnPostponeClick(object sender, EventArgs e)
        {
            if (sousLeClic != null)
            {
                Config2 task = sousLeClic;
                Owner.Panel.ShowDeleteOutcome(task);
            }
        }

        internal Point GetClickPoint()
        {
            return pointListe;
        }

        /// <summary>
        /// Any index outside 0..Count-1 leaves sousLeClic null, which hides every item tied to a
        /// task. Items that change a task's contents are hidden while the orchestrator runs that
        /// task.
        /// </summary>
        internal void OnMenuOpening(object sender, CancelEventArgs e)
        {
            pointListe = Cursor.Position;
            int index = Owner.Panel.liste.IndexFromPoint(Owner.Panel.liste.PointToClient(pointListe));
            sousLeClic = index >= 0 && index < Owner.Panel.liste.Items.Count ? (Config2)Owner.Panel.liste.Items[index] : null;
            finir.Visible = sousLeClic != null && TaskListPanel.IsStopped(sousLeClic) && !Owner.orchestrateur.IsRunning(sousLeClic);
            brancheIci.Visible = sousLeClic != null;
            sansPieces.Visible = sousLeClic != null && !Owner.orchestrateur.IsRunning(sousLeClic) && (sousLeClic.Pieces.Count > 0 || sousLeClic.Echanges.Any(DelegateCache.Instance.HasPieces));
            refaire.Visible = sousLeClic != null && sousLeClic.Statut == JobState.Echec && !Owner.orchestrateur.IsRunning(sousLeClic);
            regle.Visible = sousLeClic != null && Owner.Panel.GetSubtasks(sousLeClic).Any();
            defaire.Visible = sousLeClic != null && TaskOrchestrator.HasMergedTasks(Owner.Panel.Projet, sousLeClic);
            // Three labels: one for a finished task, one for a failed task, and one for every
            // other case. Finie is checked first, so a finished task that also failed gets the
            // first label.
            finir.Text = sousLeClic != null && sousLeClic.Finie
                ? Translator.Translate(StringResources.GetString10825())
                : sousLeClic != null && sousLeClic.Statut == JobState.Echec
                    ? Translator.Translate(StringResources.GetString9110())
                    : Translator.Translate(StringResources.GetString6901());
            // Only tasks in the Ensuite group at their row can move, and only within that group.
            // Say rows 3 to 5 are Ensuite and row 2 is Maintenant, and row 3 is clicked. Then up
            // is disabled because row 2 is not Ensuite, and down is enabled.
            bool movable = sousLeClic != null && Owner.Panel.IsMovable(sousLeClic) && Owner.Panel.GetTimePosition(index) == ThreadGroupKey.Ensuite;
            avant.Visible = apres.Visible = movable;
            avant.Enabled = movable && Owner.Panel.GetTimePosition(index - 1) == ThreadGroupKey.Ensuite;
            apres.Enabled = movable && Owner.Panel.GetTimePosition(index + 1) == ThreadGroupKey.Ensuite;
            separateurTache.Visible = sousLeClic != null;
            retirer.Visible = sousLeClic != null;
            retirer.Enabled = sousLeClic != null && Owner.Panel.CanRetire(sousLeClic);
            partirApres.Visible = sousLeClic != null && !TaskOrchestrator.IsDone(sousLeClic) && !sousLeClic.EnAmelioration;
            if (partirApres.Visible)
            {
                partirApres.Text = TaskListing.BuildProjectSummary(Owner.Panel.Projet, sousLeClic, 30);
            }
            // This depends on the whole project, not on the clicked task. It is enabled when any
            // visible task can be retired.
            effacer.Enabled = Owner.Panel.Projet.TachesVisibles.Any(task => Owner.Panel.CanRetire(task));
            // The number of retired tasks goes into the label between two resource strings, and
            // the item is hidden when the number is zero.
            int hiddenCount = Owner.Panel.Projet.Taches.Count(DelegateCache.Instance.IsRetired);
            reafficher.Visible = hiddenCount > 0;
            reafficher.Text = Translator.Translate($"{StringResources.GetString4505()}{hiddenCount}{StringResources.GetString381()}");
        }

        /// <summary>
        /// The avatar shows only when config allows it, its animation isn't cut, and view 2 is not
        /// selected. Its Dessous follows the view: 0 is the tree, 2 is community, and any other
        /// view is the list.
        /// </summary>
        internal void UpdateAvatarVisibility()
        {
            bool visible = Owner.config().BonhommeVisible && !EffectCatalog.IsAnimationCut(StringResources.GetString2562()) && VueChoisie != 2;
            if (Owner.Panel.attente.Visible != visible)
            {
                Owner.Panel.attente.Visible = visible;
            }
            Control below = VueChoisie switch
            {
                0 => Owner.Panel.vueArbre,
                2 => Owner.Panel.vueCommunaute,
                _ => Owner.Panel.liste,
            };
            Owner.Panel.attente.Dessous = below;
            int rightInset;
            // While FreezeMonitor reports a move and an inset was already stored (0 or more), the
            // stored inset is kept, so the area doesn't jump mid-move.
            if (FreezeMonitor.EnDeplacement && Owner.Panel.droiteAvant >= 0)
            {
                rightInset = Owner.Panel.droiteAvant;
            }
            else if (below != Owner.Panel.liste || Owner.Panel.liste.Items.Count <= 0 || Enumerable.Range(0, Owner.Panel.liste.Items.Count).Sum(i => Owner.Panel.GetRowHeight(i)) <= Owner.Panel.liste.ClientSize.Height)
            {
                rightInset = 0;
            }
            else
            {
                rightInset = SystemInformation.VerticalScrollBarWidth;
            }
            Owner.Panel.droiteAvant = rightInset;
            // The area is the bottom third of the stack, clamped between 90 and 320 scaled. For
            // example, a 600-high stack gives a 200-high area at y = 400. The width never drops
            // below 1.
            int height = Math.Clamp(pile.Height / 3, ZoomState.ScaleValue(90), ZoomState.ScaleValue(320));
            Rectangle area = new Rectangle(0, pile.Height - height, Math.Max(1, pile.Width - rightInset), height);
            if (Owner.Panel.attente.Zone != area)
            {
                Owner.Panel.attente.Zone = area;
            }
        }

        internal void OnHandleDestroyed(object sender, EventArgs e)
        {
            FreezeMonitor.Reprise -= finGeste;
        }

        internal void OnParentResized(object sender, EventArgs e)
        {
            // The banner's maximum width follows the zone, with a floor of 100. Height 0 leaves
            // the height unconstrained.
            Owner.Panel.bandeau.MaximumSize = new Size(Math.Max(100, zone.Width), 0);
        }

        /// <summary>
        /// The line count is the line index of the last character plus one. Height is lines × (font
        /// height + 1) + 12, clamped to 78..230 scaled. For example, 3 lines at font 16 give 63,
        /// which is raised to 78 at scale 1. A height set by the grip (hauteurVoulue) replaces this
        /// value and is not clamped here.
        /// </summary>
        internal void UpdateInputHeight()
        {
            int lines = Owner.Panel.nouvelle.GetLineFromCharIndex(Owner.Panel.nouvelle.TextLength) + 1;
            int height = Owner.Panel.hauteurVoulue ?? Math.Clamp(lines * (Owner.Panel.nouvelle.Font.Height + 1) + 12, ZoomState.ScaleValue(78), ZoomState.ScaleValue(230));
            // Row 2 of the zone is written only when the value changes, which avoids triggering a
            // relayout on every keystroke.
            if ((int)zone.RowStyles[2].Height != height)
            {
                zone.RowStyles[2].Height = height;
            }
        }

        internal void OnInputTextChanged(object sender, EventArgs e)
        {
            UpdateInputHeight();
        }

        /// <summary>
        /// Font and item height are set before RebuildTaskList, so rebuilt rows use them. The input
        /// height is computed after the controls are sized.
        /// </summary>
        internal void InitializeControls()
        {
            Owner.Panel.liste.Font = Fonts.Create(StringResources.GetString162(), 10f, FontStyle.Regular);
            Owner.Panel.liste.ItemHeight = ZoomState.ScaleValue(60);
            Owner.Panel.signatureFil = StringResources.GetString138();
            Owner.Panel.RebuildTaskList(Owner.Panel.blocage);
            Owner.Panel.boutonEnvoyer.Size = new Size(ZoomState.ScaleValue(44), ZoomState.ScaleValue(44));
            joindre.Size = new Size(ZoomState.ScaleValue(36), ZoomState.ScaleValue(44));
            UpdateInputHeight();
            Owner.Panel.ajusterAttente();
        }

        /// <summary>
        /// A width of 0 or less means the row isn't laid out yet, so nothing is measured. Available
        /// width is the row less the actions' preferred width, the toolbar margins and 24 scaled.
        /// </summary>
        internal void UpdateActionsCompact()
        {
            if (ligneActions.Width <= 0)
            {
                return;
            }
            int available = ligneActions.Width - Owner.Panel.actions.PreferredSize.Width - outilsSaisie.Margin.Horizontal - ZoomState.ScaleValue(24);
            // Compact mode is forced when the toolbar is minimised or its full width doesn't fit.
            // If even the chosen width doesn't fit, the toolbar moves below.
            outilsSaisie.Compact = outilsSaisie.Minimise || outilsSaisie.MeasureWidthCompact(false) > available;
            bool below = outilsSaisie.MeasureWidthCompact(outilsSaisie.Compact) > available;
            // When placement is unchanged only the row height is recomputed, which skips a
            // suspend/resume cycle on the table.
            if (below == outilsDessous)
            {
                UpdateActionsRowHeight();
                return;
            }
            outilsDessous = below;
            ligneActions.SuspendLayout();
            ligneActions.RowCount = below ? 2 : 1;
            // Below means row 1, column 0, spanning both columns. Beside means row 0, column 1.
            ligneActions.SetCellPosition(outilsSaisie, new TableLayoutPanelCellPosition(below ? 0 : 1, below ? 1 : 0));
            ligneActions.SetColumnSpan(outilsSaisie, below ? 2 : 1);
            ligneActions.ResumeLayout(true);
            UpdateActionsRowHeight();
        }

        /// <summary>
        /// droiteLigne can still be null while controls are being built, so the method returns
        /// then.
        /// </summary>
        internal void UpdateActionsRowHeight()
        {
            if (ligneActions.Width <= 0 || droiteLigne == null)
            {
                return;
            }
            // Side by side, the actions are measured in the width left beside the toolbar, at
            // least 1. Stacked, they get the full row.
            int width = outilsDessous ? ligneActions.Width : Math.Max(1, ligneActions.Width - outilsSaisie.Width - outilsSaisie.Margin.Horizontal);
            int actionsHeight = Owner.Panel.actions.GetPreferredSize(new Size(width, 0)).Height + Owner.Panel.actions.Margin.Vertical;
            int toolsHeight = outilsSaisie.GetPreferredSize(Size.Empty).Height + outilsSaisie.Margin.Vertical;
            // Stacked, the row height is the sum of both heights. Side by side it is the taller of
            // the two. For example, actions 40 and tools 32 give 72 stacked or 40 beside.
            int height = outilsDessous ? actionsHeight + toolsHeight : Math.Max(actionsHeight, toolsHeight);
            // A new RowStyle is assigned only when the size type or height differs. This matters
            // because OnLayoutLaidOut calls this method on every layout pass.
            if (droiteLigne.RowStyles[2].SizeType == SizeType.Absolute && (int)droiteLigne.RowStyles[2].Height == height)
            {
                return;
            }
            droiteLigne.RowStyles[2] = new RowStyle(SizeType.Absolute, height);
        }

        internal void OnLayoutLaidOut(object sender, LayoutEventArgs e)
        {
            UpdateActionsRowHeight();
        }

        internal void OnActionsResized(object sender, EventArgs e)
        {
            UpdateActionsCompact();
        }

        internal void OnToolsResized(object sender, EventArgs e)
        {
            // The toolbar's maximum width tracks the right column's client width less 16, never
            // below 120.
            outilsSaisie.MaximumSize = new Size(Math.Max(120, droite.ClientSize.Width - 16), 0);
        }

        internal void OnPaintHandle(object sender, PaintEventArgs e)
        {
            int width = ZoomState.ScaleValue(56);
            // The bar is green while hovered or during a drag, and dark grey otherwise. It is 56
            // scaled wide and 3 pixels high, centred in the grip.
            using (SolidBrush brush = new SolidBrush(survolPoignee || departPoignee.HasValue ? Palette2.Vert : Color.FromArgb(80, 80, 88)))
            {
                e.Graphics.FillRectangle(brush, (poignee.Width - width) / 2, poignee.Height / 2 - 1, width, 3);
            }
        }

        internal void OnHandleHoverEnter(object sender, EventArgs e)
        {
            survolPoignee = true;
            poignee.Invalidate();
        }

        internal void OnHandleHoverLeave(object sender, EventArgs e)
        {
            survolPoignee = false;
            poignee.Invalidate();
        }

        internal void OnHandleMouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag. Other buttons leave departPoignee null, so mouse
            // moves are ignored.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            departPoignee = Cursor.Position.Y;
            hauteurDepart = (int)zone.RowStyles[2].Height;
        }

        internal void OnHandleMouseMove(object sender, MouseEventArgs e)
        {
            if (departPoignee is not int start)
            {
                return;
            }
            // Dragging upward (smaller screen Y) grows the input. For example, start 100 and 40
            // pixels up gives 140. The result is clamped between 56 scaled and the right column
            // height less 200 scaled, with that upper bound at least 80 scaled. It is stored in
            // hauteurVoulue, so UpdateInputHeight uses it instead of the line count.
            Owner.Panel.hauteurVoulue = Math.Clamp(hauteurDepart + (start - Cursor.Position.Y), ZoomState.ScaleValue(56), Math.Max(ZoomState.ScaleValue(80), droite.Height - ZoomState.ScaleValue(200)));
            UpdateInputHeight();
        }

        internal void OnHandleMouseUp(object sender, MouseEventArgs e)
        {
            // Ending the drag clears the start point and repaints, so the grip returns to its idle
            // colour unless still hovered.
            departPoignee = null;
            poignee.Invalidate();
        }

        internal void OnHeightReset(object sender, EventArgs e)
        {
            // Clearing the chosen height makes the input follow its text again.
            Owner.Panel.hauteurVoulue = null;
            UpdateInputHeight();
        }

        /// <summary>
        /// When the chat is open, its input box is returned instead of the main task input.
        /// </summary>
        internal SpellCheckTextBox GetActiveInput()
        {
            if (!conversation.Ouverte)
            {
                return Owner.Panel.nouvelle;
            }
            return conversation.Saisie;
        }
    }

    /// <summary>
    /// vue is the view index this control selects. VueChoisie is shared across the panel, so the
    /// check below compares against whatever view is currently shown.
    /// </summary>
    private sealed class ViewSwitchHandler
    {
        public int vue;
        public PanelHandlers Owner;

        internal void OnViewSelected(object sender, EventArgs e)
        {
            // The tree's tab, clicked while the tree already shows, asks for the big tree of every project.
            if (vue == 0 && VueChoisie == 0)
            {
                Owner.Panel.ArbreGrandDemande?.Invoke();
                return;
            }
            // Selecting view 2 records the current project in communauteGriseeOuverte before the
            // view changes.
            if (vue == 2)
            {
                communauteGriseeOuverte = Owner.Panel.Projet;
            }
            VueChoisie = vue;
            Owner.Panel.RefreshViewState();
        }
    }

    /// <summary>
    /// Applies the captured attempt to whatever task is passed, in the panel's current project, and
    /// returns the orchestrator's task unchanged.
    /// </summary>
    private sealed class VersionedTaskHandler
    {
        public Attempt version;
        public PanelHandlers Owner;

        internal Task SyncTaskAsync(Config2 task)
        {
            return Owner.orchestrateur.ApplyVersionAsync(Owner.Panel.Projet, task, version);
        }
    }

    private sealed class TextHolder2
    {
        public string Text;

        internal string GetText()
        {
            return Text;
        }
    }

    /// <summary>
    /// ShouldHideTask hides a task when it has no entry in grosses, when its big task isn't in
    /// visibles, when it is the panel's petiteOuverte, when it awaits a run, or when its status is
    /// AValider.
    /// </summary>
    private sealed class VisibilityFilter
    {
        public Dictionary<Config2, Config2> grosses;
        public HashSet<Config2> visibles;
        public TaskListPanel Owner;
        public Dictionary<Config2, int> rangs;
        public Dictionary<Config2, int> places;

        internal bool ShouldHideTask(Config2 task)
        {
            return !grosses.TryGetValue(task, out Config2 big) || !visibles.Contains(big) || task == Owner.petiteOuverte || TaskSummary.IsAwaitingRun(Owner.orchestrateur, task) || task.Statut == JobState.AValider;
        }

        internal int GetRank(Config2 task)
        {
            // A task missing from rangs gets rank 0.
            return rangs.GetValueOrDefault(task);
        }

        internal int GetPlace(Config2 task)
        {
            // This indexer throws KeyNotFoundException for a task absent from places, so callers
            // must pass only tasks placed beforehand.
            return places[task];
        }
    }

    private sealed class ContextMenuHandler
    {
        public TaskListPanel Owner;
        public ContextMenuStrip menu;
        public ToolStripMenuItem remettre;
        public ToolStripSeparator separateur;
        public Func<ToolStripItem, bool> ItemFilter;

        /// <summary>
        /// remettre shows only when the avatar is hidden. The separator shows only when remettre
        /// and at least one other item both show. When neither would show, opening is cancelled so
        /// no empty menu appears.
        /// </summary>
        internal void OnOpening(object sender, CancelEventArgs e)
        {
            bool hidden = !Owner.config().BonhommeVisible;
            // The predicate delegate is created on first opening and reused afterwards. Item
            // availability is read at each opening.
            bool others = menu.Items.Cast<ToolStripItem>().Any(ItemFilter ??= new Func<ToolStripItem, bool>(IsToggleableItem));
            remettre.Available = hidden;
            separateur.Available = hidden & others;
            if (!hidden && !others)
            {
                e.Cancel = true;
            }
        }

        internal bool IsToggleableItem(ToolStripItem item)
        {
            // Excludes the menu's own two items, unavailable items and every separator, so only
            // real entries count as others.
            return item != remettre && item != separateur && item.Available && item is not ToolStripSeparator;
        }
    }

    private sealed class AnimationStep
    {
        public DateTime depart;
        public double duree;
        public DockLayoutPanel disposition;
        public bool agrandir;
        public double poidsTaches;
        public double grand;
        public TaskListPanel Owner;

        internal void OnAnimationTick(object sender, EventArgs e)
        {
            // Progress runs from 0 to 1 over duree milliseconds and is eased out cubically. For
            // example, progress 0.5 gives 1 − 0.5³ = 0.875. With poidsTaches 1 and grand 3,
            // growing then sets the weight to 2.75.
            double progress = Math.Min(1d, (DateTime.Now - depart).TotalMilliseconds / duree);
            double eased = 1d - Math.Pow(1d - progress, 3d);
            disposition.SetBlocWeight(StringResources.GetString329(), agrandir ? poidsTaches + (grand - poidsTaches) * eased : grand + (poidsTaches - grand) * eased);
            // Ticks before the end only set the weight. The timer stops once progress reaches 1.
            if (progress < 1d)
            {
                return;
            }
            Owner.animationAgrandir.Stop();
            // After growing, the other block is masked and the weight is restored to poidsTaches.
            // After shrinking, the weight is left at poidsTaches by the last interpolation.
            if (agrandir)
            {
                disposition.SetMasked(StringResources.GetString4433(), true);
                disposition.SetBlocWeight(StringResources.GetString329(), poidsTaches);
            }
        }
    }

    private sealed class DetailLoader
    {
        public TaskListPanel Owner;
        public string mot;
        public Action RefreshAction;

        internal void InvokeRefresh()
        {
            // The refresh delegate is created once. BeginInvoke queues the search display on the
            // UI thread to run after the current message.
            Owner.BeginInvoke(RefreshAction ??= new Action(ShowDetailForSelection));
        }

        internal void ShowDetailForSelection()
        {
            Owner.detail.AfficherRecherche(mot, true);
        }
    }

    private sealed class RankCalculator
    {
        public Dictionary<Config2, int> rangs;
        public TaskListPanel Owner;

        /// <summary>
        /// A task with an entry in chefsFil takes its chef's rank. Either way, a key missing from
        /// rangs throws.
        /// </summary>
        internal int GetTeamRank(Config2 task)
        {
            return rangs[Owner.chefsFil.TryGetValue(task, out Config2 chef) ? chef : task];
        }

        /// <summary>
        /// Returns 0 for a task outside any team. Otherwise it returns the task's position in its
        /// chef's team list, which is -1 if that list doesn't contain it.
        /// </summary>
        internal int GetTeamIndex(Config2 task)
        {
            if (!Owner.chefsFil.TryGetValue(task, out Config2 chef))
            {
                return 0;
            }
            return Owner.equipesFil[chef].IndexOf(task);
        }

        /// <summary>
        /// Both group lookups throw for a task absent from groupesFil.
        /// </summary>
        internal ThreadGroupKey GetGroup(Config2 task)
        {
            return Owner.groupesFil[task];
        }

        internal int GetGroupOrder(Config2 task)
        {
            return TaskListPanel.GetGroupOrder(Owner.groupesFil[task]);
        }

        /// <summary>
        /// Ranks outside the Ensuite group are negated, so an ascending sort runs Ensuite by rising
        /// rank and the other groups by falling rank. For example, ranks 2 and 5 become −2 and −5,
        /// so 5 comes first.
        /// </summary>
        internal int GetSignedRank(Config2 task)
        {
            if (Owner.groupesFil[task] != ThreadGroupKey.Ensuite)
            {
                return -GetTeamRank(task);
            }
            return GetTeamRank(task);
        }

        /// <summary>
        /// The string changes whenever the task's id, group, card kind, team membership or history
        /// label changes.
        /// </summary>
        internal string BuildSortKey(Config2 task)
        {
            return string.Concat(
                task.Id,
                ((int)Owner.groupesFil[task]).ToString(),
                Owner.IsFullCard(task) ? StringResources.GetString7748() : StringResources.GetString350(),
                Owner.chefsFil.ContainsKey(task) ? StringResources.GetString5920() : StringResources.GetString138(),
                Owner.GetHistoryLabel(task));
        }
    }

    private sealed class ActiveNumberFilter
    {
        public Improvement Owner;

        internal bool MatchesActive(Attempt attempt)
        {
            // Matches the attempt whose number equals the improvement's active number.
            return attempt.Numero == Owner.Active;
        }
    }

    private sealed class ChildFilter
    {
        public Config2 tache;
        public Config2 chef;
        public TaskListPanel Owner;

        internal bool IsNotTaskOrChef(Config2 task)
        {
            return task != tache && task != chef;
        }

        internal bool IsNotChef(Config2 task)
        {
            return task != chef;
        }

        /// <summary>
        /// Returns -1 for a task not in the project.
        /// </summary>
        internal int GetTaskIndex(Config2 task)
        {
            return Owner.Projet.Taches.IndexOf(task);
        }
    }

    private sealed class FailedTaskFilter
    {
        public Config2 t;
        public TaskListPanel Owner;

        /// <summary>
        /// Matches other tasks that failed, are neither retired nor finished, and are not running.
        /// The task t itself never matches.
        /// </summary>
        internal bool IsRetryable(Config2 task)
        {
            return task != t && !task.Retiree && task.Statut == JobState.Echec && !task.Finie && !Owner.orchestrateur.IsRunning(task);
        }
    }

    private sealed class ChainBuilder
    {
        public TaskListPanel Owner;
        public Config2 tache;

        /// <summary>
        /// The head comes first. Separated tasks equal to the head are filtered out, so the head
        /// appears exactly once.
        /// </summary>
        internal IEnumerable<Config2> BuildChain(Config2 head)
        {
            CurrentTaskFilter filter = new CurrentTaskFilter { Task = head };
            return TaskOrchestrator.GetSeparatedTasks(Owner.Projet, filter.Task).Where(filter.IsNotCurrent).Prepend(filter.Task);
        }

        internal int GetChainIndex(Config2 task)
        {
            return Owner.Projet.Taches.IndexOf(task);
        }
    }

    private sealed class GroupFilter
    {
        public ThreadGroupKey? groupe;
        public List<Config2> tetes;
        public ChainBuilder Builder;

        /// <summary>
        /// Team members (tasks with a chef) never match. A task missing from groupesFil yields the
        /// enum default, and when groupe is null nothing matches.
        /// </summary>
        internal bool IsInGroup(Config2 task)
        {
            return Builder.Owner.groupesFil.GetValueOrDefault(task) == groupe && !Builder.Owner.chefsFil.ContainsKey(task);
        }

        internal bool IsOtherChainHead(Config2 task)
        {
            // True for tasks in tetes other than tache.
            return task != Builder.tache && tetes.Contains(task);
        }
    }

    /// <summary>Range chaque tâche du fil : en cours maintenant, à venir ensuite, ou passée.</summary>
    private sealed class GroupingState
    {
        public TaskListPanel Owner;
        public bool rienNeTourne;
        /// <summary>
        /// Compared by reference in ClassifyTask, so only that exact instance is kept in the
        /// current group.
        /// </summary>
        public Config2? derniereFinie;
        public Dictionary<Config2, ThreadGroupKey> groupes;

        internal bool IsWaitingOrReset(Config2 task)
        {
            return task.Statut is JobState.EnAttente or JobState.AttenteReset;
        }

        /// <summary>
        /// Order matters. A task the orchestrator runs is Maintenant even if its status still says
        /// waiting.
        /// </summary>
        internal ThreadGroupKey ClassifyTask(Config2 task)
        {
            if (Owner.orchestrateur.IsRunning(task) || task.Statut == JobState.EnCours)
                return ThreadGroupKey.Maintenant;
            if (IsWaitingOrReset(task))
                return ThreadGroupKey.Ensuite;
            // With nothing left waiting, the last finished task stays in the current group so the
            // thread still shows where it stands.
            return rienNeTourne && ReferenceEquals(task, derniereFinie) ? ThreadGroupKey.Maintenant : ThreadGroupKey.Avant;
        }

        internal bool IsCurrentGroup(Config2 task)
        {
            return groupes.GetValueOrDefault(task) == ThreadGroupKey.Maintenant;
        }

        internal bool IsNext(Config2 task)
        {
            return groupes.GetValueOrDefault(task) == ThreadGroupKey.Ensuite;
        }

        internal bool IsNotNext(Config2 task)
        {
            return !IsNext(task);
        }

        /// <summary>
        /// Same test as IsNext.
        /// </summary>
        internal bool IsUpcoming(Config2 task)
        {
            return IsNext(task);
        }
    }

    private sealed class VisibleTasksState
    {
        public TaskListPanel Owner;
        public HashSet<Config2> visibles;
    }

    private sealed class VisibilityFilter2
    {
        public VisibleTasksState State;
        public Config2 ExcludedTask;

        /// <summary>
        /// True for visible tasks other than ExcludedTask.
        /// </summary>
        internal bool IsVisibleUnfiltered(Config2 task)
        {
            return task != ExcludedTask && State.visibles.Contains(task);
        }
    }

    private sealed class CurrentTaskFilter
    {
        public Config2 Task;

        internal bool IsNotCurrent(Config2 task)
        {
            return task != Task;
        }
    }

    private sealed class OtherActiveFilter
    {
        public Config2 ExcludedTask;

        /// <summary>
        /// True for unfinished tasks other than ExcludedTask.
        /// </summary>
        internal bool IsOtherActive(Config2 task)
        {
            return task != ExcludedTask && !TaskOrchestrator.IsDone(task);
        }
    }

    private sealed class SiblingActiveFilter
    {
        public Config2 ExcludedTask;

        /// <summary>
        /// Same test as OtherActiveFilter.
        /// </summary>
        internal bool IsOtherActive(Config2 task)
        {
            return task != ExcludedTask && !TaskOrchestrator.IsDone(task);
        }
    }

    private sealed class TaskIdMatcher
    {
        public Config2 tache;

        internal bool MatchesTaskId(CommunityPost post)
        {
            return post.TacheId == tache.Id;
        }
    }

    private sealed class FileContentLoader
    {
        public string FilePath;

        /// <summary>
        /// The file is read in full, as text, when this is called, not when the loader is created.
        /// </summary>
        internal string ReadFileContent()
        {
            return File.ReadAllText(FilePath);
        }
    }

    private sealed partial class DelegateCache
    {
        internal bool HasPieces(Exchange2 echange)
        {
            // True when the exchange holds at least one attachment.
            return echange.Pieces.Count > 0;
        }

        internal bool IsShownLine(HistoryBuilder.HistoryLine ligne)
        {
            // A message still waiting to be sorted is not listed as a passage yet.
            return !ligne.IsSortPending;
        }

        internal DateTimeOffset GetPostOrder(CommunityPost post)
        {
            // Posts are ordered by the moment they were seen.
            return post.VuLe;
        }
    }

    /// <summary>Le menu d'un passage de la liste : relancer une petite tâche, ou ouvrir le passage.</summary>
    private sealed class PassageActionHandler
    {
        public TaskListPanel Owner;
        public Config2 grosse;
        public HistoryBuilder.HistoryLine passage;
        public ContextMenuStrip menu;

        /// <summary>
        /// Shows the big task first, then points the detail pane at this passage's key.
        /// </summary>
        internal void OnPassageClick(object sender, EventArgs e)
        {
            Owner.ShowTask(grosse);
            Owner.detail.RefreshTask(grosse, passage.Key);
        }

        internal void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            // Disposal is queued with BeginInvoke so it runs after the Closed event's handlers
            // have returned.
            Owner.BeginInvoke(new Action(menu.Dispose));
        }
    }

    private sealed class PassageRetryHandler
    {
        public PassageActionHandler Parent;
        public Config2 petite;

        /// <summary>
        /// Skipped while the small task is running. The returned task is discarded, not awaited.
        /// </summary>
        internal void OnRetryClick(object sender, EventArgs e)
        {
            if (!Parent.Owner.orchestrateur.IsRunning(petite))
                _ = Parent.Owner.orchestrateur.RetryTaskAsync(Parent.Owner.Projet, petite);
        }
    }

    /// <summary>La réunion que le menu du bouton « réunir » propose de défaire.</summary>
    private sealed class CancelableTaskHandler
    {
        public TaskListPanel Owner;
        public Config2? annulable;

        /// <summary>
        /// A task has a merge record when the orchestrator returns a last merge date for it.
        /// </summary>
        internal bool HasRecord(Config2 task)
        {
            return TaskOrchestrator.GetLastMergeDate(Owner.Projet, task) != null;
        }

        internal void OnCancel()
        {
            // Does nothing when no cancelable merge was set.
            if (annulable != null)
                Owner.ShowDeleteOutcome(annulable);
        }
    }

    /// <summary>La tâche qui vient de recevoir une réunion, pour la défaire depuis son bilan.</summary>
    private sealed class PendingTaskHandler
    {
        public TaskListPanel Owner;
        public Config2? reunie;

        internal void OnReunie()
        {
            // Does nothing when no task has received a merge.
            if (reunie != null)
                Owner.ShowDeleteOutcome(reunie);
        }
    }
}

