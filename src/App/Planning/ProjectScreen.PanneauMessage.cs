/*
 * Builds the conversation panel for one task of the project screen. It is a centred column made of
 * a header (title, status pill, tool row and action links), the task detail feed, the reply
 * choices, an optional chat bubble and a bottom bar holding the reply box. The constructor fills
 * two helper objects, ActionHandlers and LayoutController, with the screen, project, task and the
 * controls it creates, then attaches their methods as event handlers, so those fields are set
 * before any handler can run. Sending takes the reply text and its attachments and passes them to
 * the screen's SubmitMessage. The search bar is only created on its first request.
 */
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
    private sealed partial class MessagePanel : Panel
    {
        public MessagePanel(ProjectScreen ecran, Project projet, Config2 tache)
        {
            // ActionHandlers receives the screen, project, task and this panel, so that its
            // methods attached below as handlers can act on them.
            ActionHandlers actions = new ActionHandlers { ecran = ecran, projet = projet, tache = tache, Card = this };
            // The layout controller gathers the controls built below in its fields, such as links,
            // header, bottom bar, column and body; the resize and change handlers wired to it read
            // them later.
            LayoutController mise = new LayoutController { Actions = actions };
            this.ecran = ecran;
            this.projet = projet;
            this.tache = tache;
            feed = new TaskDetailView(ecran, projet, tache);
            Dock = DockStyle.Fill;
            BackColor = Palette2.Fond;

            // Les liens d'action sous le titre.
            mise.liens = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = true,
                BackColor = Palette2.Fond,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(-4, 4, 0, 0)
            };
            // The project picker is created here but placed in the tool row further down, where
            // its margin is set again.
            potard = ecran.CreateProjectPicker(actions.GetProject, true);
            potard.Margin = Padding.Empty;
            potard.Anchor = AnchorStyles.Right;

            ActionChip ouvrir = new ActionChip(StringResources.OpenChipLabel(), StringResources.OpenChipGlyph(), ProjectScreen.VertClair, actions.Open, true)
            {
                BackColor = Palette2.Fond
            };
            bulles.SetToolTip(ouvrir, StringResources.OpenChipTip());
            mise.liens.Controls.Add(ouvrir);
            mise.liens.Controls.Add(actions.CreateActionButton(StringResources.EditButtonText(), actions.Edit, StringResources.EditButtonTip(), ProjectScreen.CouleurArbre));
            mise.liens.Controls.Add(actions.CreateActionButton(StringResources.SettingsButtonText(), actions.ShowSettings, StringResources.SettingsButtonTip(), ProjectScreen.CouleurDossier));
            // The remove button is created now but added to the link row only after the two mode
            // chips, so it appears after them.
            Control retirer = actions.CreateActionButton(StringResources.RemoveButtonText(), actions.Remove, StringResources.RemoveButtonTip(), ProjectScreen.CouleurSkills);
            mise.liens.Controls.Add(actions.CreateActionButton(StringResources.ArchiveButtonText(), actions.Archive, StringResources.ArchiveButtonTip(), ProjectScreen.CouleurDiagnostic));

            mise.PrimarySpeechBar = new ActionChip(StringResources.LightModeLabel(), StringResources.LightModeGlyph(), Color.FromArgb(95, 208, 104), mise.ToggleLightMode, false)
            {
                BackColor = Palette2.Fond
            };
            // Settings are read once and the active provider is resolved for this project, so the
            // model placeholders in both tooltips below come from the same provider.
            AppSettings reglages = ecran.config();
            AiProvider fournisseur = ModelRouter.ActiveProviderFor(reglages, projet);
            bulles.SetToolTip(mise.PrimarySpeechBar, Translator.Translate(Autonomy.ReplaceModelPlaceholders(StringResources.LightModeTip(), projet, reglages, fournisseur, null, true)));
            // The improvement chip is still added and registered when its module is not allowed,
            // but it starts hidden.
            mise.amelioration = new ActionChip(StringResources.ImprovementLabel(), StringResources.ImprovementGlyph(), AutomationHelper.Violet, mise.OpenReferenceDialog, false)
            {
                BackColor = Palette2.Fond,
                Visible = ModuleRegistry.IsModuleAllowed(StringResources.ImprovementModuleKey())
            };
            bulles.SetToolTip(mise.amelioration, Translator.Translate(Autonomy.ReplaceModelPlaceholders(StringResources.ImprovementTip(), projet, reglages, fournisseur, null, false)));
            // Both chips exist at this point, so refreshing them can reach both.
            mise.RefreshSpeechBars();
            mise.liens.Controls.Add(mise.PrimarySpeechBar);
            mise.liens.Controls.Add(mise.amelioration);
            // Indexer assignment replaces any earlier control stored under the same key, so
            // building a new panel overwrites these targets.
            ecran.cibles[StringResources.LightModeTargetKey()] = mise.PrimarySpeechBar;
            ecran.cibles[StringResources.ImprovementModuleKey()] = mise.amelioration;
            // Index 1 of the link row is the edit button at this point, because index 0 is the
            // open chip.
            ecran.cibles[StringResources.SecondLinkTargetKey()] = mise.liens.Controls[1];
            mise.liens.Controls.Add(retirer);

            // The read-aloud chip and its 200 ms polling timer exist only when the VoixBoutons
            // setting is on.
            if (ecran.config().VoixBoutons)
            {
                ReadingMonitor lecture = new ReadingMonitor();
                lecture.lire = new ActionChip(StringResources.ReadAloudLabel(), StringResources.ReadAloudGlyph(), ProjectScreen.CouleurLire, actions.SendSelection, false)
                {
                    BackColor = Palette2.Fond
                };
                bulles.SetToolTip(lecture.lire, Translator.Translate(StringResources.ReadAloudTip()));
                lecture.lire.ClicDroit += actions.ShowDialog2;
                lecture.suiviLecture = new System.Windows.Forms.Timer { Interval = 200 };
                lecture.suiviLecture.Tick += lecture.OnTick;
                // The timer starts when the chip gets its window handle and is disposed with the
                // chip, so it only ticks while the chip exists.
                lecture.lire.HandleCreated += lecture.StartTimer;
                lecture.lire.Disposed += lecture.DisposeTimer;
                mise.liens.Controls.Add(lecture.lire);
            }

            mise.plus = actions.CreateActionButton(StringResources.MoreButtonText(), mise.BuildMenu, StringResources.MoreButtonTip(), null);
            arreter = actions.CreateActionButton(StringResources.StopButtonText(), actions.RefreshAsync, StringResources.StopButtonTip(), Palette2.Rouge);
            // The stop button is hidden while the orchestrator reports the task as pending.
            arreter.Visible = !TaskDetailView.IsPendingTask(ecran.orchestrateur, tache);
            mise.liens.Controls.Add(arreter);
            mise.liens.Controls.Add(mise.plus);

            // L'entête : titre et pastille, puis outils, état et liens.
            mise.entete = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                BackColor = Palette2.Fond,
                Padding = new Padding(0, 14, 0, 4)
            };
            // The first column takes all remaining width and the second sizes to its content.
            // Every row added below spans both columns.
            mise.entete.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            mise.entete.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            FlowLayoutPanel ligneTitre = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                BackColor = Palette2.Fond,
                Margin = Padding.Empty,
                Anchor = AnchorStyles.Left
            };
            titleLabel.Margin = Padding.Empty;
            // The same button is kept as the layout's AI badge and as this panel's boutonIa. It
            // goes in the tool row, not the title row.
            mise.AiBadge = boutonIa = ecran.CreateRefreshButton(actions.ResolveProject, 28);
            mise.AiBadge.Anchor = AnchorStyles.Left;
            mise.AiBadge.Margin = new Padding(ZoomState.ScaleValue(6), 0, ZoomState.ScaleValue(4), 0);
            // The title row holds only the title and the status pill.
            ligneTitre.Controls.AddRange(new Control[] { titleLabel, pastilleEtat });
            mise.entete.Controls.Add(ligneTitre, 0, 0);
            mise.entete.SetColumnSpan(ligneTitre, 2);

            FlowLayoutPanel ligneOutils = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = Palette2.Fond,
                Margin = new Padding(0, 6, 0, 2),
                Anchor = AnchorStyles.Right
            };
            mise.multitache = ecran.CreateActionRow(true, actions.CurrentProject);
            ligneOutils.Controls.Add(mise.multitache);
            // This replaces the empty margin set when the picker was created.
            potard.Margin = new Padding(2, 0, 0, 0);
            ligneOutils.Controls.Add(mise.AiBadge);
            ligneOutils.Controls.Add(potard);
            mise.entete.Controls.Add(ligneOutils, 0, 1);
            mise.entete.SetColumnSpan(ligneOutils, 2);
            mise.entete.Resize += mise.OnHeaderResized;
            // A long title is cut with an ellipsis instead of pushing the header wider.
            titleLabel.AutoEllipsis = true;
            mise.entete.Resize += mise.OnNameResized;
            // Header rows are 0 title, 1 tools, 2 status, 3 links.
            mise.entete.Controls.Add(etat, 0, 2);
            mise.entete.SetColumnSpan(etat, 2);
            mise.entete.Controls.Add(mise.liens, 0, 3);
            mise.entete.SetColumnSpan(mise.liens, 2);

            // La zone des choix de réponse.
            outils.Margin = new Padding(0, 4, 0, 0);
            legende.Margin = new Padding(2, 0, 0, 6);
            // The reply choice area has one full-width column, with rows for legend, reply choices
            // and tools.
            zoneBoutons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            zoneBoutons.Controls.Add(legende, 0, 0);
            zoneBoutons.Controls.Add(repondre, 0, 1);
            zoneBoutons.Controls.Add(outils, 0, 2);

            // La saisie de réponse.
            reponse = ProjectScreen.CreateInputBox(StringResources.ReplyPlaceholder(), 2);
            reponse.KeyDown += actions.OnReplyKeyDown;
            feed.ModificationDemandee += actions.ApplyReply;
            feed.IntentionDemandee += actions.SetReplyText;
            reponse.TextChanged += actions.OnReplyTextChanged;
            bandeau.Click += actions.SetBusy;
            // The input frame gets the layout's extra-height callback and the screen's config
            // method itself, not its current result.
            CardPanel cadreSaisie = ProjectScreen.CreateInputFrame(reponse, 72, mise.SetReplyExtraHeight, ecran.config);
            reponse.TextChanged += mise.OnReplyChanged;
            cadreSaisie.Dock = DockStyle.Fill;
            Button envoyer = ProjectScreen.CreatePrimaryButton(StringResources.SendButtonText(), actions.ClearBusy);
            envoyer.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            envoyer.Margin = new Padding(10, 0, 0, 0);

            // The chat panel and speak button are only built when the ConversationBouton setting
            // is on.
            if (ecran.config().ConversationBouton)
            {
                BubbleToggle bascule = new BubbleToggle();
                mise.conversation = new ChatPanel(actions.GetContext, actions.ResolveTask);
                bascule.bulle = mise.conversation;
                GlowButton parler = new GlowButton
                {
                    Text = Translator.Translate(StringResources.SpeakButtonText()),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    Margin = new Padding(8, 2, 0, 0)
                };
                mise.parler = parler;
                bascule.bouton = parler;
                ecran.cibles[StringResources.SpeakTargetKey()] = bascule.bouton;
                bulles.SetToolTip(bascule.bouton, Translator.Translate(StringResources.SpeakButtonTip()));
                bascule.bouton.Click += bascule.OnToggleClicked;
                bascule.bulle.VisibleChanged += bascule.OnBubbleChanged;
                bascule.bulle.SizeChanged += bascule.OnBubbleOpened;
                // The input frame and send button are registered with the chat bubble, and its
                // Remplacement event toggles the bottom bar through SetBarHidden.
                bascule.bulle.AddReplaced(new Control[] { cadreSaisie, envoyer });
                bascule.bulle.Remplacement += mise.SetBarHidden;
            }

            // With a speak button the bar has three columns (input, speak, send), otherwise two
            // (input, send).
            mise.BottomBar = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 92,
                ColumnCount = mise.parler is null ? 2 : 3,
                BackColor = Palette2.Fond,
                Padding = new Padding(0, 4, 0, 16)
            };
            mise.BottomBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            mise.BottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            mise.BottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            mise.BottomBar.Controls.Add(cadreSaisie, 0, 0);
            if (mise.parler is not null)
            {
                mise.BottomBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                mise.BottomBar.Controls.Add(mise.parler, 1, 0);
            }
            // The send button always takes the last column: index 2 with the speak button, index 1
            // without it.
            mise.BottomBar.Controls.Add(envoyer, mise.BottomBar.ColumnCount - 1, 0);

            // La colonne centrale : entête, corps, bandeau et barre du bas.
            mise.colonne = new Panel { BackColor = Palette2.Fond };
            // The reply choices frame docks to the bottom of the body and scrolls when its content
            // is taller than the frame.
            mise.cadreBoutons = new Panel
            {
                Dock = DockStyle.Bottom,
                AutoScroll = true,
                BackColor = Palette2.Fond
            };
            zoneBoutons.Dock = DockStyle.Top;
            mise.cadreBoutons.Controls.Add(zoneBoutons);
            mise.corps = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Palette2.Fond,
                Margin = Padding.Empty
            };
            zoneBoutons.SizeChanged += mise.OnButtonsLayoutChanged;
            mise.colonne.Resize += mise.OnButtonsResized;
            // The feed is added before the bottom-docked choices frame. WinForms docks later
            // children first, so the frame takes its edge before the feed.
            mise.corps.Controls.Add(feed);
            mise.corps.Controls.Add(mise.cadreBoutons);
            if (mise.conversation is not null)
            {
                mise.corps.Controls.Add(mise.conversation);
                mise.conversation.SizeChanged += mise.OnCornerChanged;
                mise.conversation.VisibleChanged += mise.OnBodyResized;
            }
            // Same docking order here: the header and bottom bar claim their edges first and the
            // body added first gets what remains.
            mise.colonne.Controls.Add(mise.corps);
            mise.colonne.Controls.Add(bandeau);
            mise.colonne.Controls.Add(mise.BottomBar);
            mise.colonne.Controls.Add(mise.entete);
            Controls.Add(mise.colonne);
            Resize += mise.OnColumnClicked;
            // The column is centred once with the current size. Later resizes go through the
            // layout's handler.
            CenterColumn(mise.colonne);
            mise.AdjustLinksWidth();
            RefreshCard();
            HandleCreated += actions.FocusResponseLater;
            // When the chat setting is off this stores null.
            mise.bulleOuverte = mise.conversation;
            // Dropped files go to whichever input GetActiveInput returns at drop time.
            AttachmentHelper.EnableDropTarget(this, reponse, mise.GetActiveInput);
            // The backdrop is seeded from a hash of the project name, a fixed string and the task
            // id, so a given task always gets the same decoration.
            BackdropPainter.Decorate(this, BackdropPainter.ComputeHash(projet.Nom + StringResources.GetString296() + tache.Id), true);
        }

        /// <summary>Centre la colonne dans le panneau, entre 380 et 880 pixels de large.</summary>
        private void CenterColumn(Control colonne)
        {
            // The column width is clamped to 48 pixels less than the panel, between 380 and 880.
            // At a width of 1000 it is 880 and placed at x 60. At a width of 300 it is 380 and
            // placed at x -40, so the column overflows on both sides.
            int largeur = Math.Min(880, Math.Max(380, ClientSize.Width - 48));
            colonne.Bounds = new Rectangle((ClientSize.Width - largeur) / 2, 0, largeur, ClientSize.Height);
        }

        /// <summary>
        /// Envoie la saisie et ses pièces jointes. Une saisie reprise renvoyée telle quelle,
        /// sans pièce jointe, repart comme la reprise.
        /// </summary>
        private void SubmitReply()
        {
            // The attachment paths are copied to a list, because the attachment set is cleared
            // before the message is sent.
            List<string> pieces = reponse.Pieces.Chemins.ToList();
            string texte = reponse.Text;
            // Nothing happens when the text is blank and there are no attachments.
            if (string.IsNullOrWhiteSpace(texte) && pieces.Count == 0)
                return;
            // The third item of repris is the exchange being edited. It is null when no edit is in
            // progress.
            Exchange2? reprise = repris?.Item3;
            // Resending the edited message unchanged (after trimming) with no attachments only
            // ends the edit with true, and nothing is sent.
            if (reprise != null && reprise.Message.Trim() == texte.Trim() && pieces.Count == 0)
            {
                EndEdit(true);
                return;
            }
            // Otherwise the edit state is dropped and the input is cleared first. Then the text,
            // the copied paths and the edited exchange, which may be null, are submitted.
            repris = null;
            EndEdit(false);
            reponse.Clear();
            reponse.Pieces.ClearPaths();
            ecran.SubmitMessage(projet, tache, texte, pieces, reprise);
            feed.ScrollToEnd();
        }

        /// <summary>Ouvre la recherche dans la conversation, créée à la première ouverture.</summary>
        public void ShowSearch(string texte)
        {
            // On the first call the search box is created over the feed and follows its size and
            // position through the two handlers. They are attached only once.
            if (barreRecherche is null)
            {
                barreRecherche = new SearchBox(feed);
                Controls.Add(barreRecherche);
                barreRecherche.BringToFront();
                feed.SizeChanged += OnLayoutChanged;
                feed.LocationChanged += OnParentResized;
                PositionSearchBar();
            }
            // Each call brings the box back above the other controls before showing it with the
            // given text.
            barreRecherche.BringToFront();
            barreRecherche.Show(texte, false);
        }
    }
}
