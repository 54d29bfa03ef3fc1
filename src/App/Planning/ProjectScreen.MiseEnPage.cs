/*
 * Layout and interaction helpers for the project screen's message card and its assistant side
 * panel. The MessagePanel helper classes hold references to the card's controls and, through
 * ActionHandlers, to the screen, the project and the task. Their methods use the standard
 * event-handler shape so they can resize the reply bar and button frame, refresh the mode chips,
 * build the overflow menu, follow speech playback and act on suggested buttons. Many handlers only
 * forward to one shared Adjust or Refresh method, so several events lead to the same computation.
 * AssistantPanel builds a column with a header row, a quota gauge, two provider quota cards and an
 * activity list. RefreshCards then decides which of these cards are visible and in what order,
 * based on the project's providers and the provider currently in use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Resources;
using IdeaBoard2;
using Animation;
using ClaudeRunner;
using Domain;
using AiSelection;
using App.Drawing;
using Dashboard;
namespace App.Planning
{
    internal sealed partial class ProjectScreen : UserControl
    {
        private sealed partial class MessagePanel : Panel
        {
            private sealed partial class ActionHandlers
            {
                /// <summary>
                /// Submits the card's reply; the (sender, EventArgs) signature lets it be attached
                /// directly to an event.
                /// </summary>
                internal void SetBusy(object sender, EventArgs e)
                {
                    Card.SubmitReply();
                }

                /// <summary>
                /// Performs the same submission as SetBusy, so either route ends in
                /// Card.SubmitReply.
                /// </summary>
                internal void ClearBusy(object sender, EventArgs e)
                {
                    Card.SubmitReply();
                }

                /// <summary>
                /// Returns the project and task this handler set belongs to as one tuple, so a
                /// caller gets both from a single call.
                /// </summary>
                internal (Project, Config2) GetContext()
                {
                    return (projet, tache);
                }

                /// <summary>
                /// Creates the task on the screen first and only then refreshes the card's feed, so
                /// the refreshed feed already contains the new task when the result is returned.
                /// </summary>
                internal Config2 ResolveTask(string text)
                {
                    Config2 result = ecran.CreateTask(projet, text);
                    Card.feed.RefreshContent();
                    return result;
                }

                /// <summary>
                /// BeginInvoke posts the focus call to the UI message queue, so it runs after the
                /// current event has finished; the Action is built once and cached in ConfigAction,
                /// and later calls reuse that same delegate.
                /// </summary>
                internal void FocusResponseLater(object sender, EventArgs e)
                {
                    Card.BeginInvoke(ConfigAction ?? (ConfigAction = FocusResponse));
                }

                internal void FocusResponse()
                {
                    Card.reponse.Focus();
                }
            }

            /// <summary>
            /// Holds the card's layout controls plus the extra reply height, and recomputes sizes
            /// of the reply bar, button frame, title and links; ActionHandlers supplies the
            /// project, the screen and the card. Fields are public and filled by whoever builds the
            /// instance, so each field must be set before a method that reads it runs.
            /// </summary>
            private sealed class LayoutController
            {
                public ActionChip PrimarySpeechBar;

                public ActionChip amelioration;

                public Control plus;

                public FlowLayoutPanel multitache;

                public TableLayoutPanel entete;

                public Control AiBadge;

                /// <summary>
                /// When true and the speak button exists, AdjustReplyHeight sizes the bottom bar to
                /// that button instead of to the reply text.
                /// </summary>
                public bool barreCachee;

                public GlowButton parler;

                /// <summary>
                /// Extra pixels added only to the text-based bar height; changed through
                /// SetReplyExtraHeight so the bar is resized at once.
                /// </summary>
                public int plusReponse;

                public TableLayoutPanel BottomBar;

                public Panel cadreBoutons;

                public ChatPanel conversation;

                public Panel corps;

                public Panel colonne;

                public FlowLayoutPanel liens;

                /// <summary>
                /// Bubble whose input box takes priority over the main reply box while it is open;
                /// see GetActiveInput.
                /// </summary>
                public ChatPanel bulleOuverte;

                public ActionHandlers Actions;

                /// <summary>
                /// The first chip's on-state comes from ledger mode for this project under the
                /// current settings; the second comes from whether auto-improvement is on for the
                /// project.
                /// </summary>
                internal void RefreshSpeechBars()
                {
                    PrimarySpeechBar.Update(StringResources.aHF(), StringResources.BHj(), Autonomy.IsLedgerMode(Actions.projet, Actions.ecran.config()));
                    amelioration.Update(StringResources.eX(), StringResources.aHI(), AutomationHelper.IsAutoImprovementOn(Actions.projet));
                }

                /// <summary>
                /// Order matters: the orchestrator refreshes before the chips read project state.
                /// The Action stored in potard's Tag then runs; a null potard or a Tag that is not
                /// an Action is skipped without error.
                /// </summary>
                internal void RefreshAll()
                {
                    Actions.ecran.orchestrateur.RefreshAll();
                    RefreshSpeechBars();
                    (Actions.Card.potard?.Tag as Action)?.Invoke();
                }

                /// <summary>
                /// Flips the effective ledger mode but stores a project override only when the new
                /// value differs from the global setting; otherwise it sets null so the project
                /// follows the setting. Example: global true, effective true, toggled gives false,
                /// which is stored; toggled again gives true, equal to global, so null is stored.
                /// </summary>
                internal void ToggleLightMode()
                {
                    AppSettings m = Actions.ecran.config();
                    bool modeLeger = !Autonomy.IsLedgerMode(Actions.projet, m);
                    Actions.projet.ModeLeger = (modeLeger != m.ModeLeger) ? new bool?(modeLeger) : null;
                    RefreshAll();
                }

                /// <summary>
                /// When auto-improvement is off, a click only turns it on. When it is on, a modal
                /// ImprovementForm opens over the card's form, and OK creates an improvement task
                /// from form.Reference, Seuil, ToursMax and Budget. The chips refresh on both
                /// paths.
                /// </summary>
                internal void OpenReferenceDialog()
                {
                    if (!AutomationHelper.IsAutoImprovementOn(Actions.projet))
                    {
                        AutomationHelper.EnableAutoImprovement(Actions.projet);
                        RefreshAll();
                    }
                    else
                    {
                        using ImprovementForm form = new ImprovementForm(Actions.projet, AutomationHelper.GetTaskLabel(Actions.projet), Actions.ecran.config(), Actions.ecran.orchestrateur.RefreshAll);
                        if (form.ShowDialog(Actions.Card.FindForm()) == DialogResult.OK)
                        {
                            Actions.ecran.orchestrateur.CreateImprovementTask(Actions.projet, form.Reference, form.Seuil, form.ToursMax, form.Budget, null, true);
                        }
                        RefreshSpeechBars();
                    }
                }

                /// <summary>
                /// Builds a menu of three or four entries, each text being a resource prefix joined
                /// to a translated label. Each click handler is created from an ActionHandlers
                /// method only the first time and cached in that object's handler field, so later
                /// menus reuse the same delegates.
                /// </summary>
                internal void BuildMenu()
                {
                    ContextMenuStrip contextMenuStrip = new ContextMenuStrip();
                    string text = string.Concat(StringResources.GetText11750(), Translator.Translate(StringResources.GetText11751()));
                    EventHandler onClick;
                    if ((onClick = Actions.LinkHandler) == null)
                    {
                        EventHandler eventHandler = (Actions.LinkHandler = Actions.OnShowDialogClicked);
                        onClick = eventHandler;
                    }

                    contextMenuStrip.Items.Add(text, null, onClick);
                    ToolStripItemCollection toolStripItemCollection = contextMenuStrip.Items;
                    string text2 = string.Concat(StringResources.BGX(), Translator.Translate(StringResources.Bov()));
                    EventHandler onClick2;
                    if ((onClick2 = Actions.ResumeHandler) == null)
                    {
                        EventHandler eventHandler = (Actions.ResumeHandler = Actions.OnOpenFolderClicked);
                        onClick2 = eventHandler;
                    }

                    toolStripItemCollection.Add(text2, null, onClick2);
                    // The third entry is added only when projet.EspacesLiesAutorises is true;
                    // otherwise the menu has three entries.
                    if (Actions.projet.EspacesLiesAutorises)
                    {
                        ToolStripItemCollection toolStripItemCollection2 = contextMenuStrip.Items;
                        string text3 = string.Concat(StringResources.GetText11752(), Translator.Translate(StringResources.GetText11753()));
                        EventHandler onClick3;
                        if ((onClick3 = Actions.CopyHandler) == null)
                        {
                            EventHandler eventHandler = (Actions.CopyHandler = Actions.OnRestartClicked);
                            onClick3 = eventHandler;
                        }

                        toolStripItemCollection2.Add(text3, null, onClick3);
                    }

                    ToolStripItemCollection toolStripItemCollection3 = contextMenuStrip.Items;
                    string text4 = string.Concat(StringResources.asy(), Translator.Translate(StringResources.GetText11754()));
                    EventHandler onClick4;
                    if ((onClick4 = Actions.ShowHandler) == null)
                    {
                        EventHandler eventHandler = (Actions.ShowHandler = Actions.OnProjectRequested);
                        onClick4 = eventHandler;
                    }

                    toolStripItemCollection3.Add(text4, null, onClick4);
                    // The point (0, plus.Height + 4) is in plus's own coordinates, so the menu
                    // opens 4 pixels below plus's bottom-left corner after conversion to screen
                    // coordinates.
                    ContextMenuForm.Show(contextMenuStrip, plus.PointToScreen(new Point(0, plus.Height + 4)), true);
                }

                /// <summary>
                /// Passes to InvokeTag the header width left after potard and the AI badge, each
                /// with its horizontal margins, and 8 more pixels. Example: header 600, potard 100
                /// with margin 6, badge 80 with margin 6, giving 600 - 106 - 86 - 8 = 400.
                /// </summary>
                internal void OnHeaderResized(object sender, EventArgs e)
                {
                    ProjectScreen.InvokeTag(multitache, entete.Width - Actions.Card.potard.Width - Actions.Card.potard.Margin.Horizontal - AiBadge.Width - AiBadge.Margin.Horizontal - 8);
                }

                /// <summary>
                /// Title width is the header's client width minus its padding, the status dot with
                /// its margins and a scaled 8 px, but never less than a scaled 80 px. Height is one
                /// font line plus a scaled 6 px, which keeps the title to about one line.
                /// </summary>
                internal void OnNameResized(object sender, EventArgs e)
                {
                    Actions.Card.titleLabel.MaximumSize = new Size(Math.Max(ZoomState.ScaleValue(80), entete.ClientSize.Width - entete.Padding.Horizontal - Actions.Card.pastilleEtat.Width - Actions.Card.pastilleEtat.Margin.Horizontal - ZoomState.ScaleValue(8)), Actions.Card.titleLabel.Font.Height + ZoomState.ScaleValue(6));
                }

                /// <summary>
                /// Line count is the line index of the last character plus one, so empty text still
                /// counts as one line. With the bar hidden and a speak button present, height is
                /// the button's preferred height plus its vertical margin plus 20. Otherwise height
                /// is lines × (font height + 2) + 26, clamped to 72–240, then +20 and the extra
                /// height. Example with font 15: 3 lines gives 77 + 20 = 97; 14 lines gives 264,
                /// clamped to 240, then 260.
                /// </summary>
                internal void AdjustReplyHeight()
                {
                    int num = Actions.Card.reponse.GetLineFromCharIndex(Math.Max(0, Actions.Card.reponse.TextLength)) + 1;
                    int value = (barreCachee && parler != null) ? (parler.GetPreferredSize(Size.Empty).Height + parler.Margin.Vertical + 20)
                        : (Math.Clamp(num * (Actions.Card.reponse.Font.Height + 2) + 26, 72, 240) + 20 + plusReponse);
                    // Does nothing when BottomBar is null, and writes Height only when the value
                    // actually changes.
                    if (BottomBar != null && BottomBar.Height != value)
                    {
                        BottomBar.Height = value;
                    }
                }

                /// <summary>
                /// Stores the extra height and resizes at once, so the new value takes effect
                /// without waiting for a text change.
                /// </summary>
                internal void SetReplyExtraHeight(int extraHeight)
                {
                    plusReponse = extraHeight;
                    AdjustReplyHeight();
                }

                internal void OnReplyChanged(object sender, EventArgs e)
                {
                    AdjustReplyHeight();
                }

                /// <summary>
                /// Resizes immediately because the hidden state chooses which height formula
                /// AdjustReplyHeight uses.
                /// </summary>
                internal void SetBarHidden(bool hidden)
                {
                    barreCachee = hidden;
                    AdjustReplyHeight();
                }

                /// <summary>
                /// Frame height is the smaller of the buttons' preferred height and a cap. With the
                /// conversation visible, the cap is half of corps' height left after the
                /// conversation, at least 60; otherwise it is 40% of the column height, at least
                /// 80. Example: column 500 with no conversation gives a cap of 200; buttons wanting
                /// 150 get 150, buttons wanting 300 get 200.
                /// </summary>
                internal void AdjustButtonFrame()
                {
                    TableLayoutPanel zoneBoutons = Actions.Card.zoneBoutons;
                    // Width is floored at 1 so measuring the preferred size never starts from a
                    // zero width.
                    int num = Math.Max(1, cadreBoutons.ClientSize.Width);
                    int height = zoneBoutons.GetPreferredSize(new Size(num, 0)).Height;
                    int num2 = ((conversation != null && conversation.Visible) ? Math.Max(60, (corps.Height - conversation.Height) / 2) : Math.Max(80, colonne.Height * 4 / 10));
                    int num3 = Math.Min(height, num2);
                    if (cadreBoutons.Height != num3)
                    {
                        cadreBoutons.Height = num3;
                    }
                }

                /// <summary>
                /// This handler and the next three all call AdjustButtonFrame, so button layout
                /// changes, button resizes, corner changes and body resizes all recompute the same
                /// cap.
                /// </summary>
                internal void OnButtonsLayoutChanged(object sender, EventArgs e)
                {
                    AdjustButtonFrame();
                }

                internal void OnButtonsResized(object sender, EventArgs e)
                {
                    AdjustButtonFrame();
                }

                internal void OnCornerChanged(object sender, EventArgs e)
                {
                    AdjustButtonFrame();
                }

                internal void OnBodyResized(object sender, EventArgs e)
                {
                    AdjustButtonFrame();
                }

                /// <summary>
                /// The link flow's maximum width follows the column width, never below 200; a
                /// height of 0 leaves the height unlimited.
                /// </summary>
                internal void AdjustLinksWidth()
                {
                    liens.MaximumSize = new Size(Math.Max(200, colonne.Width), 0);
                }

                /// <summary>
                /// AdjustLinksWidth runs after CenterColumn, so it reads the column width as that
                /// call leaves it.
                /// </summary>
                internal void OnColumnClicked(object sender, EventArgs e)
                {
                    Actions.Card.CenterColumn(colonne);
                    AdjustLinksWidth();
                }

                /// <summary>
                /// Returns the open bubble's input box; when no bubble is set or it is closed, the
                /// card's main reply box is returned instead.
                /// </summary>
                internal SpellCheckTextBox GetActiveInput()
                {
                    ChatPanel obj;
                    if (bulleOuverte != null && bulleOuverte.Ouverte)
                    {
                        obj = bulleOuverte;
                    }
                    else
                    {
                        return Actions.Card.reponse;
                    }

                    return obj.Saisie;
                }
            }

            /// <summary>
            /// Timer-driven state of the read-aloud chip; the timer field must be assigned before
            /// StartTimer or DisposeTimer is called.
            /// </summary>
            private sealed class ReadingMonitor
            {
                public ActionChip lire;

                public System.Windows.Forms.Timer suiviLecture;

                /// <summary>
                /// Three cases are checked in order. Playing with known progress shows a translated
                /// label, a separator and the progress formatted by a resource format string, with
                /// the chip on. Playing without progress shows a second text, with the chip on. Not
                /// playing shows the idle text, with the chip off.
                /// </summary>
                internal void OnTick(object sender, EventArgs e)
                {
                    if (SpeechPlayer.EnLecture)
                    {
                        double? avancement = PiperVoices.Avancement;
                        if (avancement.HasValue)
                        {
                            double valueOrDefault = avancement.GetValueOrDefault();
                            lire.Update(StringResources.GetText11755(), Translator.Translate(StringResources.bvQ()) + StringResources.GetString197() + valueOrDefault.ToString(StringResources.Hl()), true);
                            return;
                        }
                    }

                    if (SpeechPlayer.EnLecture)
                    {
                        lire.Update(StringResources.HV(), StringResources.GetText11756(), true);
                        return;
                    }

                    ActionChip obj = lire;
                    string text = StringResources.aPH();
                    bool num = false;
                    obj.Update(text, StringResources.bWr(), num);
                }

                internal void StartTimer(object sender, EventArgs e)
                {
                    suiviLecture.Start();
                }

                /// <summary>
                /// Disposing the timer also stops its ticks, so OnTick no longer runs after this
                /// call.
                /// </summary>
                internal void DisposeTimer(object sender, EventArgs e)
                {
                    suiviLecture.Dispose();
                }
            }

            /// <summary>
            /// Keeps the button's lit state equal to the bubble's open state.
            /// </summary>
            private sealed class BubbleToggle
            {
                public GlowButton bouton;

                public ChatPanel bulle;

                internal void SyncToggleState()
                {
                    bouton.Allume = bulle.Ouverte;
                }

                internal void OnToggleClicked(object sender, EventArgs e)
                {
                    // ShowAt anchors the bubble at the button before the state is read, so the
                    // sync sees the result of opening it.
                    bulle.ShowAt(bouton);
                    SyncToggleState();
                }

                /// <summary>
                /// Both the change event and the opened event re-sync, so the button follows the
                /// bubble whatever opens or closes it.
                /// </summary>
                internal void OnBubbleChanged(object sender, EventArgs e)
                {
                    SyncToggleState();
                }

                internal void OnBubbleOpened(object sender, EventArgs e)
                {
                    SyncToggleState();
                }
            }

            /// <summary>
            /// Shared state for building the card's suggested buttons: the buttons already known,
            /// the owning panel, and the launcher and result paths opened by two handlers.
            /// </summary>
            private sealed class ButtonFactory
            {
                public List<SuiviClaude.BoutonClaude> boutons;

                public MessagePanel Owner;

                public string lanceur;

                public string resultat;

                /// <summary>
                /// Returns true when no known button has the same case-insensitive key from
                /// RunSelector.BuildButtonKey; an empty list always gives true.
                /// </summary>
                internal bool IsNewButton(SuiviClaude.BoutonClaude button)
                {
                    ButtonMatcher matcher = new ButtonMatcher();
                    matcher.Button = button;
                    return !boutons.Any(matcher.MatchesButton);
                }

                /// <summary>
                /// Gives the button right and bottom margins of 8, adds it to the panel, sets a
                /// tooltip only when text is given, and returns the same button so calls can be
                /// chained.
                /// </summary>
                internal Button AddButton(FlowLayoutPanel panel, Button button, string bulle = null)
                {
                    button.Margin = new Padding(0, 0, 8, 8);
                    panel.Controls.Add(button);
                    if (bulle != null)
                    {
                        Owner.bulles.SetToolTip(button, bulle);
                    }

                    return button;
                }

                /// <summary>
                /// Switches the owner to use all responses and replaces its signature with a fixed
                /// resource string before rebuilding the card.
                /// </summary>
                internal void OnUseAllResponses(object sender, EventArgs e)
                {
                    Owner.toutesReponses = true;
                    Owner.signature = StringResources.GetString138();
                    Owner.RefreshCard();
                }

                internal void OnOpenLauncher(object sender, EventArgs e)
                {
                    ProjectScreen.OpenPath(lanceur);
                }

                internal void OnOpenResult(object sender, EventArgs e)
                {
                    ProjectScreen.OpenPath(resultat);
                }
            }

            /// <summary>
            /// Matches only buttons of the two resource-defined types whose value, with trailing
            /// backslashes removed, equals chemin ignoring case. Example: a value of C:\Work\
            /// matches chemin c:\work. Only the value is trimmed, so a chemin ending in a backslash
            /// never matches.
            /// </summary>
            private sealed class PathMatcher
            {
                public string chemin;

                internal bool MatchesPath(SuiviClaude.BoutonClaude button)
                {
                    string type = button.Type;
                    if ((type == StringResources.fe() || type == StringResources.fF()) && button.Valeur.TrimEnd('\\').Equals(chemin, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Compares button keys case-insensitively; IsNewButton uses it to test whether a
            /// button is already known.
            /// </summary>
            private sealed class ButtonMatcher
            {
                public SuiviClaude.BoutonClaude Button;

                internal bool MatchesButton(SuiviClaude.BoutonClaude button)
                {
                    return RunSelector.BuildButtonKey(button).Equals(RunSelector.BuildButtonKey(Button), StringComparison.OrdinalIgnoreCase);
                }
            }

            /// <summary>
            /// Hover makes the choice white and underlined; leaving restores the saved colour and
            /// builds a new 9.5-point font from a resource font family on every call.
            /// </summary>
            private sealed class ChoiceHighlighter
            {
                public Label choix;

                public Font souligne;

                public Color normale;

                public string envoi;

                public ButtonFactory Factory;

                internal void Highlight(object sender, EventArgs e)
                {
                    choix.ForeColor = Color.White;
                    choix.Font = souligne;
                }

                internal void Unhighlight(object sender, EventArgs e)
                {
                    choix.ForeColor = normale;
                    choix.Font = new Font(StringResources.GetString162(), 9.5f);
                }

                /// <summary>
                /// Marks the label with VertClair, puts the choice text in the owner's reply box,
                /// focuses it and moves the caret to the end so typing continues after the inserted
                /// text.
                /// </summary>
                internal void SendChoice(object sender, EventArgs e)
                {
                    choix.ForeColor = VertClair;
                    Factory.Owner.reponse.Text = envoi;
                    Factory.Owner.reponse.Focus();
                    Factory.Owner.reponse.SelectionStart = Factory.Owner.reponse.TextLength;
                }
            }

            /// <summary>
            /// Hover turns the label white; leaving restores the discreet text colour from
            /// Palette2.
            /// </summary>
            private sealed class OtherLabelHighlighter
            {
                public Label autres;

                internal void Highlight(object sender, EventArgs e)
                {
                    autres.ForeColor = Color.White;
                }

                internal void Unhighlight(object sender, EventArgs e)
                {
                    autres.ForeColor = Palette2.TexteDiscret;
                }
            }

            private sealed class ApplyHandler
            {
                public Button appliquer;

                public ButtonFactory Owner;

                /// <summary>
                /// The button is disabled while the task continues. An InvalidOperationException is
                /// shown as a warning dialog, and the card refreshes after success or after that
                /// dialog. Any other exception leaves this async void method and skips the refresh.
                /// The method itself never re-enables the button.
                /// </summary>
                internal async void OnApplyClicked(object sender, EventArgs e)
                {
                    appliquer.Enabled = false;
                    try
                    {
                        await Owner.Owner.ecran.orchestrateur.ContinueTaskAsync(Owner.Owner.projet, Owner.Owner.tache);
                    }
                    catch (InvalidOperationException ex)
                    {
                        IdeaBoard2.MessageDialog.Ask(Owner.Owner.FindForm(), ex.Message, StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    Owner.Owner.RefreshCard();
                }
            }

            private sealed class CopyHandler
            {
                public SuiviClaude.BoutonClaude Button;

                public Button cree;

                public ButtonFactory Owner;

                /// <summary>
                /// Acts on the button's type in order: one type applies the value as folder input
                /// to the project; any type other than the copy type opens the value as a path; the
                /// copy type puts the value on the clipboard and changes the created button's text.
                /// </summary>
                internal void OnCopyClicked(object sender, EventArgs e)
                {
                    if (Button.Type == StringResources.fG())
                    {
                        ProjectFolderService.ApplyFolderInput(Owner.Owner.projet, Button.Valeur);
                        return;
                    }

                    if (Button.Type != StringResources.ff())
                    {
                        ProjectScreen.OpenPath(Button.Valeur);
                        return;
                    }

                    try
                    {
                        Clipboard.SetText(Button.Valeur);
                        cree.Text = StringResources.GetText11757();
                    }
                    catch (ExternalException ex)
                    {
                        ErrorReporter.Report(ex, false);
                    }
                }
            }

            /// <summary>
            /// Static slots for delegates, so the same Func instances can be reused across calls.
            /// </summary>
            private static class DelegateCache
            {
                public static Func<string, SuiviClaude.BoutonClaude> ParseButton;

                public static Func<SuiviClaude.BoutonClaude, string> ValueSelector;
            }
        }

        private sealed partial class AssistantPanel : Panel
        {
            /// <summary>
            /// Claude quota gauge; RefreshCards shows it only when Claude is in the provider list.
            /// </summary>
            private readonly QuotaGauge cartes;

            /// <summary>
            /// First and second provider quota cards, filled in turn from the enabled providers;
            /// both start hidden.
            /// </summary>
            private readonly QuotaCard carteIa;

            private readonly QuotaCard carteIa2;

            private readonly ProjectScreen ecran;

            /// <summary>
            /// Per-card signatures passed by ref to RefreshCard, so each card keeps its own value
            /// between refreshes.
            /// </summary>
            private string signatureIa;

            private string signatureIa2;

            /// <summary>
            /// Provider order key from the last reorder; child indices are rearranged only when the
            /// key changes.
            /// </summary>
            private string ordre;

            public AssistantPanel(ProjectScreen screen)
            {
                carteIa = new QuotaCard(600)
                {
                    Dock = DockStyle.Top,
                    Visible = false
                };
                carteIa2 = new QuotaCard(600)
                {
                    Dock = DockStyle.Top,
                    Visible = false
                };
                signatureIa = StringResources.GetString138();
                signatureIa2 = StringResources.GetString138();
                ordre = StringResources.GetString138();
                // ProjectListContext gives the handlers the screen and this panel, and
                // ColumnLayout sizes the inner column.
                ProjectListContext context = new ProjectListContext();
                context.ecran = screen;
                context.listPanel = this;
                ColumnLayout layout = new ColumnLayout();
                layout.context = context;
                ecran = screen;
                Dock = DockStyle.Fill;
                BackColor = Palette2.Fond;
                Button button = ProjectScreen.CreateLinkButton(StringResources.Fh(), context.HandleDismiss);
                button.Margin = new Padding(0, 0, 14, 0);
                button.Anchor = AnchorStyles.Left;
                Label label = new Label
                {
                    Text = StringResources.bwh(),
                    AutoSize = true,
                    ForeColor = Palette2.Texte,
                    Font = new Font(StringResources.GetString164(), 15f),
                    Anchor = AnchorStyles.Left,
                    BackColor = Palette2.Fond
                };
                LinkLabel linkLabel = new LinkLabel
                {
                    Text = StringResources.bWN(),
                    AutoSize = true,
                    LinkColor = Palette2.TexteDiscret,
                    ActiveLinkColor = Palette2.Texte,
                    LinkBehavior = LinkBehavior.HoverUnderline,
                    BackColor = Palette2.Fond,
                    Anchor = AnchorStyles.Right,
                    Font = new Font(StringResources.GetString162(), 9f)
                };
                linkLabel.LinkClicked += context.HandleQuotaLinkClicked;
                // Header row: the dismiss link button and the quota link keep their natural
                // widths, and the title column takes all remaining width.
                TableLayoutPanel child = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = 64,
                    ColumnCount = 3,
                    BackColor = Palette2.Fond,
                    Padding = new Padding(0, 16, 0, 8)
                };
                child.ColumnStyles.Add(new ColumnStyle());
                child.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                child.ColumnStyles.Add(new ColumnStyle());
                child.Controls.Add(button, 0, 0);
                child.Controls.Add(label, 1, 0);
                child.Controls.Add(linkLabel, 2, 0);
                cartes = new QuotaGauge(ecran.mesure)
                {
                    Dock = DockStyle.Top,
                    Height = 168
                };
                Panel panel = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 14,
                    BackColor = Palette2.Fond
                };
                ActivityPanel u = new ActivityPanel(context.ActiveProjects)
                {
                    Dock = DockStyle.Fill
                };
                Panel panel2 = new Panel
                {
                    BackColor = Palette2.Fond
                };
                // panel2's child order fixes the docking order that RefreshCards later rearranges
                // by child index.
                layout.colonne = panel2;
                panel2.Controls.Add(u);
                panel2.Controls.Add(panel);
                panel2.Controls.Add(cartes);
                panel2.Controls.Add(carteIa2);
                panel2.Controls.Add(carteIa);
                panel2.Controls.Add(child);
                Controls.Add(panel2);
                Resize += layout.HandleResize;
                // Lays out the column once here so it has a size before the first Resize event
                // reaches HandleResize.
                layout.LayoutColumn();
                BackdropPainter.Decorate(this, 1, true);
            }

            public void RefreshCards()
            {
                ConfigFilter filter = new ConfigFilter();
                filter.listPanel = this;
                filter.conf = ecran.config();
                AppSettings conf = filter.conf;
                // Providers come from the project and the current settings, filtered by
                // IsVisibleScope; an empty result falls back to Claude alone, so the list always
                // has at least one entry.
                List<AiProvider> list = QuotaService.GetProjectProviders(conf, ecran.ProjetCourant).Where(filter.IsVisibleScope).ToList();
                if (!list.Any())
                {
                    list.Add(AiProvider.Claude);
                }

                AiProvider? iaConsommation = ecran.iaConsommation;
                if (iaConsommation.HasValue)
                {
                    AiProvider value = iaConsommation.Value;
                    // A provider currently in use that is not Perso and has no access under the
                    // settings is moved to the front. Then, while more than two entries pass
                    // IsScopeActive, the last entry passing IsScopeSet is removed.
                    if (value != AiProvider.Perso && !ModelRouter.HasAccess(conf, value))
                    {
                        list.Remove(value);
                        list.Insert(0, value);
                        while (list.Count(DelegateCache.Instance.IsScopeActive) > 2)
                        {
                            list.RemoveAt(list.FindLastIndex(DelegateCache.Instance.IsScopeSet));
                        }
                    }
                }

                // Only providers passing IsScopeEnabled get quota cards: the first card shows when
                // there is at least one, the second when there are at least two.
                List<AiProvider> list2 = list.Where(DelegateCache.Instance.IsScopeEnabled).ToList();
                bool flag = list.Contains(AiProvider.Claude);
                if (cartes.Visible != flag)
                {
                    cartes.Visible = flag;
                }

                if (carteIa.Visible != list2.Count > 0)
                {
                    carteIa.Visible = list2.Count > 0;
                }

                if (carteIa2.Visible != list2.Count > 1)
                {
                    carteIa2.Visible = list2.Count > 1;
                }

                // The provider list joined with a resource separator serves as the order key.
                string text = string.Join(StringResources.PK(), list);
                if (text != ordre)
                {
                    // Reordering needs the gauge's parent, and ordre is updated only inside this
                    // branch, so without a parent the old key stays and the reorder is retried on
                    // the next call.
                    if (cartes.Parent is Control panel)
                    {
                        CardSelector selector = new CardSelector();
                        selector.filter = filter;
                        ordre = text;
                        selector.suivante = 0;
                        // Cards are mapped from providers in list order, then any of the three
                        // cards not yet included are appended, so all three are always reordered
                        // together.
                        List<Control> list3 = list.Select<AiProvider, Control>(selector.SelectCard).ToList();
                        Control[] array = new Control[3] { cartes, carteIa, carteIa2 };
                        foreach (Control item in array)
                        {
                            if (!list3.Contains(item))
                            {
                                list3.Add(item);
                            }
                        }

                        // Each card gets a child index counting down from the highest index among
                        // them. Example: cartes 2, carteIa2 3, carteIa 4 with order [carteIa,
                        // cartes, carteIa2] gives 4, 3 and 2.
                        int num = panel.Controls.GetChildIndex(cartes);
                        foreach (Control item2 in list3)
                        {
                            num = Math.Max(num, panel.Controls.GetChildIndex(item2));
                        }

                        for (int j = 0; j < list3.Count; j++)
                        {
                            panel.Controls.SetChildIndex(list3[j], num - j);
                        }
                    }
                }

                // Only visible cards are refreshed, and each provider card uses its own signature
                // field.
                if (flag)
                {
                    cartes.UpdateSignature();
                }

                if (list2.Count > 0)
                {
                    RefreshCard(carteIa, list2[0], conf, ref signatureIa);
                }

                if (list2.Count > 1)
                {
                    RefreshCard(carteIa2, list2[1], conf, ref signatureIa2);
                }
            }
        }
    }
}
