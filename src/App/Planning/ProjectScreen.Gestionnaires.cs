/*
 * Handles sending ideas, the autonomy and AI-provider buttons, the input frame's height and
 * border, the top bar's layout and the matching of tabs by folder and task. Sending an idea builds
 * a project from the draft settings when there is none, creates a task, points the active tab at
 * both and then shows the content. Each nested class keeps its state in public fields: the owning
 * screen, controls and accessors that return the project. Its methods are wired up as event
 * handlers or predicates. Handlers for events raised through type names (AiSelector,
 * MultitaskToggle, WriteGate, ProjectFolderService, the orchestrator) each have a detach method
 * that removes the subscription, and handlers that may run off the UI thread check the handle and
 * marshal through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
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
    /// <summary>Envoie une idée : crée le projet au besoin, puis la tâche, et l'ouvre dans l'onglet actif.</summary>
    private async Task SendIdeaAsync(Project projet, string idee, IReadOnlyList<string> pieces, Control bouton)
    {
        // The text is trimmed first, so whitespace-only input compares equal to the GetString138
        // resource, as empty text does.
        idee = idee.Trim();
        // If the text matches that resource but attachments exist, the BIp resource becomes the
        // text so the attachments can still be sent; with no attachments the method returns before
        // touching the UI.
        if (idee == StringResources.GetString138() && pieces.Count > 0)
            idee = StringResources.BIp();
        if (idee == StringResources.GetString138())
            return;
        // The button is disabled for the whole await so a second click cannot start another send;
        // the finally block turns it back on even on early return or exception.
        bouton.Enabled = false;
        UseWaitCursor = true;
        try
        {
            if (projet == null)
            {
                // When creerProjet returns null the method stops here, and the finally block still
                // restores the cursor and the button.
                projet = await creerProjet(idee);
                if (projet == null)
                    return;
                // Autonomy is copied only when the draft has an explicit level or is automatic:
                // automatic maps to level -1, otherwise the draft's index is used. The limits,
                // model, effort and light mode are always copied.
                if (brouillon.NiveauAutonomie.HasValue || brouillon.Automatique)
                    Autonomy.SetAutonomyLevel(projet, Autonomy.IsAutoAutonomy(brouillon) ? -1 : Autonomy.AutonomyIndex(brouillon));
                projet.LimiteSession = brouillon.LimiteSession;
                projet.LimiteSemaine = brouillon.LimiteSemaine;
                projet.ModeleIa = brouillon.ModeleIa;
                projet.EffortIa = brouillon.EffortIa;
                projet.ModeLeger = brouillon.ModeLeger;
            }
            // The task is created for new and existing projects alike. The active tab gets the
            // folder and task id before ApplyActiveTab, which then opens them.
            Config2 tache = CreateTask(projet, idee, pieces);
            onglets[actif].Dossier = projet.Dossier;
            onglets[actif].TacheId = tache.Id;
            ApplyActiveTab();
            ShowContent(DrawerCommand.Monter);
        }
        finally
        {
            UseWaitCursor = false;
            // The button may have been disposed while the await was pending, so it is re-enabled
            // only if it still exists.
            if (!bouton.IsDisposed)
                bouton.Enabled = true;
        }
    }

    /// <summary>Le bouton d'autonomie, commun aux mises en page.</summary>
    private sealed partial class BarButtonView
    {
        internal void RefreshButton()
        {
            // With no real project the draft's settings are shown, so the button works before the
            // first send.
            Project affichage = projet() ?? Owner.brouillon;
            // Automatic mode always shows the fixed CranAuto step, whatever level is stored.
            SuiviClaude.Cran cran = Autonomy.IsAutoAutonomy(affichage) ? Autonomy.CranAuto : Autonomy.AutonomyLevelOf(affichage);
            bool sansLimite = Autonomy.HasNoUsageLimit(affichage);
            string titre = Translator.Translate(StringResources.WN());
            string libelleTexte;
            // With a usage limit the label shows the autonomy label; without one it shows the
            // translated EW text, plus the bwL suffix when ledger mode applies.
            if (!sansLimite)
                libelleTexte = StringResources.bwk() + titre + StringResources.GetString235() + Autonomy.AutonomyLabel(affichage) + StringResources.Me();
            else
                libelleTexte = StringResources.bwk() + titre + StringResources.GetString235() + Translator.Translate(StringResources.EW())
                    + (Autonomy.IsLedgerMode(affichage, Owner.config()) ? StringResources.bwL() : StringResources.GetString138()) + StringResources.Me();
            // Text is reassigned only when it differs, which avoids a needless repaint on every
            // refresh.
            if (bouton.Text != libelleTexte)
                bouton.Text = libelleTexte;
            bouton.FlatAppearance.BorderColor = cran.Couleur;
            // The background is a dark tint of the step colour: each channel is 30 + c/6, so a
            // colour of (240,120,0) gives (70,50,30), and no channel can exceed 72.
            bouton.BackColor = Color.FromArgb(30 + cran.Couleur.R / 6, 30 + cran.Couleur.G / 6, 30 + cran.Couleur.B / 6);

            Project reel = projet();
            // The tooltip names the real project only; the draft gets the axl resource instead.
            string nomProjet = reel != null ? StringResources.uW() + reel.Nom + StringResources.fV() : StringResources.axl();
            // The automatic reason is shown only in automatic mode and only when RaisonAuto is not
            // empty.
            string raison = Autonomy.IsAutoAutonomy(affichage) && !string.IsNullOrEmpty(affichage.RaisonAuto)
                ? StringResources.bwM() + affichage.RaisonAuto + StringResources.di()
                : StringResources.GetString138();
            string infoBulle = string.Concat(StringResources.bwl(), nomProjet, StringResources.GetString235(), cran.Resume, raison, StringResources.bwm());
            Owner.bulles.SetToolTip(bouton, infoBulle);
            // The text-only variant is optional; when present it gets the same label and tooltip,
            // with the step colour as its text colour.
            if (texteSeul != null)
            {
                if (texteSeul.Text != libelleTexte)
                    texteSeul.Text = libelleTexte;
                texteSeul.ForeColor = cran.Couleur;
                Owner.bulles.SetToolTip(texteSeul, infoBulle);
            }
        }

        /// <summary>Ouvre le choix du modèle ; le curseur d'autonomie relance une tâche finie si l'on passe en automatique.</summary>
        internal void RegisterRefresh()
        {
            // The target is fixed when the picker opens. reel records whether it is a real
            // project, because draft changes must not touch the orchestrator.
            Project cible = projet() ?? Owner.brouillon;
            bool reel = projet() != null;

            // Passed as the same callback to both the model picker and the effort dialog.
            void ApplyAutomation(int niveau)
            {
                bool avant = cible.Automatique;
                Autonomy.SetAutonomyLevel(cible, niveau);
                RefreshButton();
                if (!reel)
                    return;
                Config2 finie = null;
                bool relancer = false;
                // A relaunch is considered only when this call switches the project from not
                // automatic to automatic, the active tab holds a task id, and that task is
                // finished, failed or applied.
                if (!avant && cible.Automatique && Owner.onglets[Owner.actif] is { } onglet && onglet.TacheId is string id)
                {
                    finie = cible.Taches.FirstOrDefault(t => t.Id == id);
                    relancer = finie != null && (finie.Statut is JobState.Terminee or JobState.Echec or JobState.Appliquee);
                }
                // The finished task is resubmitted with the Bpn prompt and no attachments only if
                // it is not running and HasFailureTail holds. In every other case all tasks are
                // refreshed instead.
                if (relancer && !Owner.orchestrateur.IsRunning(finie) && TaskOrchestrator.HasFailureTail(finie))
                {
                    Owner.orchestrateur.Submit(cible, finie, StringResources.Bpn(), Array.Empty<string>(), true, null, false);
                    return;
                }
                Owner.orchestrateur.RefreshAll();
            }

            // Used as the closing callback of both dialogs; the orchestrator is refreshed only for
            // a real project.
            void CompleteRefresh()
            {
                RefreshButton();
                if (reel)
                    Owner.orchestrateur.RefreshAll();
            }

            void OpenConsumption()
            {
                EffortDialog.ShowNear(GetTarget(), cible, Owner.config(), ApplyAutomation, CompleteRefresh);
            }

            // The model picker gets the settings accessor itself, while the effort dialog gets the
            // settings value read at the moment it opens.
            ModelPickerForm.Show(GetTarget(), cible, Owner.config, ApplyAutomation, OpenConsumption, CompleteRefresh);
        }

        /// <summary>
        /// Both request handlers open the same picker.
        /// </summary>
        internal void OnChangeRequested(object sender, EventArgs e)
        {
            RegisterRefresh();
        }

        internal void OnUpdateRequested(object sender, EventArgs e)
        {
            RegisterRefresh();
        }
    }

    private sealed class TextSourceFactory
    {
        public SpellCheckTextBox saisie;

        internal Func<string> CreateTextSource(string chemin)
        {
            // The attachment is prepared only when the returned function is called, using the size
            // limit read from the input box at that moment.
            return () => AttachmentHelper.PrepareAttachment(chemin, saisie.TailleMaxPieces);
        }
    }

    /// <summary>Garde la hauteur du cadre de saisie accordée aux pièces jointes, et son bord selon le focus.</summary>
    private sealed class PiecesHeightSync
    {
        public SpellCheckTextBox saisie;
        public AttachmentPanel pieces;
        public CardPanel cadre;
        public int dernier;
        public Action<int> grandir;
        /// <summary>
        /// dernier holds the last applied attachment height, hauteur the frame's base height, and
        /// grandir an optional replacement for resizing the frame here.
        /// </summary>
        public int hauteur;

        internal void OnInputResized(object sender, EventArgs e)
        {
            // Any resize of the input box is handed to PickFiles with that box.
            PickFiles(saisie);
        }

        internal void SyncHeight()
        {
            // The attachment panel is measured at the frame's inner width (width minus horizontal
            // padding, at least 1); a hidden panel counts as 0.
            int hauteurPieces = pieces.Visible
                ? pieces.GetPreferredSize(new Size(Math.Max(1, cadre.Width - cadre.Padding.Horizontal), 0)).Height
                : 0;
            // Layout and Resize both call this method, so skipping unchanged heights stops
            // repeated resizing; dernier starts at 0, so a hidden panel at start changes nothing.
            if (hauteurPieces == dernier)
                return;
            dernier = hauteurPieces;
            // When grandir is set it receives only the attachment height and the frame is left
            // alone.
            if (grandir != null)
            {
                grandir(hauteurPieces);
                return;
            }
            // For example, a base of 40 with 60 px of attachments gives a 100 px frame; removing
            // all attachments returns it to 40.
            cadre.Height = hauteur + hauteurPieces;
        }

        internal void OnPiecesLayout(object sender, EventArgs e)
        {
            SyncHeight();
        }

        internal void OnPiecesResize(object sender, EventArgs e)
        {
            SyncHeight();
        }

        internal void SetFrameBorder(bool montre)
        {
            // The border is green while active and gray otherwise; Invalidate makes the new colour
            // appear at once.
            cadre.Bord = montre ? Palette2.Vert : Palette2.Gris;
            cadre.Invalidate();
        }

        internal void OnFocusGained(object sender, EventArgs e)
        {
            SetFrameBorder(true);
        }

        internal void OnFocusLost(object sender, EventArgs e)
        {
            SetFrameBorder(false);
        }

        /// <summary>
        /// Dragging over the frame highlights it, and the next focus change sets it back to the
        /// input box's actual focus state.
        /// </summary>
        internal void OnDragEnter(object sender, DragEventArgs e)
        {
            SetFrameBorder(true);
        }

        internal void OnInputFocusChanged(object sender, EventArgs e)
        {
            SetFrameBorder(saisie.Focused);
        }
    }

    private sealed class ClickRelay
    {
        public Action clic;

        internal void OnClick2(object sender, EventArgs e)
        {
            // Forwards any click to the stored action.
            clic();
        }
    }

    /// <summary>Le bouton de l'IA du projet : fournisseur, couleur et bulle.</summary>
    private sealed class ActionButtonState
    {
        public ColorIndicator bouton;
        public Func<Project> projet;
        public ProjectScreen Owner;

        internal void UpdateButton()
        {
            // The button may outlive the screen, so a disposed button is never touched.
            if (bouton.IsDisposed)
                return;
            Project courant = projet();
            // With no project the button is hidden; the next update with a project makes it
            // visible again.
            if (courant == null)
            {
                bouton.Visible = false;
                return;
            }
            AppSettings reglages = Owner.config();
            bouton.AccessibleName = AiSelector.DescribeProvider(reglages, courant, false, false);
            bouton.Ia = ModelRouter.ActiveProviderFor(reglages, courant);
            bouton.Couleur = AiSelector.ProjectColor(reglages, courant);
            bouton.Secondaire = ModelRouter.HasSwitchableProvider(courant);
            string resume = AiSelector.BuildSummary(reglages, courant);
            // The tooltip is replaced only when the summary text changed.
            if (Owner.bulles.GetToolTip(bouton) != resume)
                Owner.bulles.SetToolTip(bouton, resume);
            bouton.Visible = true;
        }

        internal void OnButtonClick(object sender, EventArgs e)
        {
            Project courant = projet();
            if (courant != null)
                AiSelector.ShowSettings(bouton, Owner.config(), courant, UpdateButton);
        }

        internal void OnProjectChanged(Project modifie)
        {
            // Changes to other projects are ignored; the update is queued with BeginInvoke, which
            // needs a created handle, so it runs on the UI thread.
            if (!bouton.IsDisposed && bouton.IsHandleCreated && ReferenceEquals(modifie, projet()))
                bouton.BeginInvoke(new Action(UpdateButton));
        }

        internal void OnDetach(object sender, EventArgs e)
        {
            // The static subscription is removed here; otherwise the event would keep this object
            // and its button referenced.
            AiSelector.Change -= OnProjectChanged;
        }
    }

    /// <summary>Le départ et le bouton « réunir », visibles selon le mode multitâche du projet.</summary>
    private sealed class MergeButtonController
    {
        public OptionPicker depart;
        public ProjectScreen Owner;
        public ActionChip reunir;
        public Func<Project> projetVu;
        public MultitaskToggle interrupteur;
        public int entiere;
        public bool? court;
        public int largeurReunir;

        internal void OnStartClick(object sender, EventArgs e)
        {
            OptionPopup.Show2(depart, Owner.config, OptionPicker.Reload, null, null);
        }

        internal void SetVisible(bool visible)
        {
            // The merge chip is optional, so it is checked for null as well as disposal.
            if (!depart.IsDisposed)
                depart.Visible = visible;
            if (reunir != null && !reunir.IsDisposed)
                reunir.Visible = visible;
        }

        internal void OnReadinessChanged(Project projet, bool pret)
        {
            // Readiness events for projects other than the one on view do not change visibility.
            if (ReferenceEquals(projet, projetVu()))
                SetVisible(pret);
        }

        internal void Refresh()
        {
            interrupteur.RefreshState();
            // The toggle's own state is refreshed before visibility is read from the project's
            // multitask setting.
            SetVisible(MultitaskToggle.IsMultitask(projetVu()));
        }

        internal void OnDetach(object sender, EventArgs e)
        {
            MultitaskToggle.Change -= OnReadinessChanged;
        }

        internal void OnWidthChanged(int largeur)
        {
            // court is nullable, so the first call always applies a mode; later calls act only
            // when the mode flips.
            bool etroit = largeur < entiere;
            if (court == etroit || reunir == null)
                return;
            court = etroit;
            // In narrow mode the width fits the short text measured at 9 pt plus 42 px; in wide
            // mode it returns to the stored largeurReunir. The font is disposed after measuring.
            reunir.Update(StringResources.aYF(), etroit ? StringResources.GE() : StringResources.Bia(), false);
            using (var police = new Font(StringResources.GetString162(), 9f))
                reunir.Width = etroit ? TextRenderer.MeasureText(reunir.Text, police).Width + 42 : largeurReunir;
        }
    }

    private sealed class TabFitChecker
    {
        public int droite;
        public ProjectScreen Owner;
        public int finOnglets;

        internal bool FitsText(string texte)
        {
            // The text fits when at least 14 px remain between it and the end of the tabs: with
            // droite 900, text 300 and finOnglets 580, 600 ≥ 594 holds.
            return droite - TextRenderer.MeasureText(texte, Owner.astuce.Font).Width >= finOnglets + 14;
        }
    }

    private sealed class FoundPassageState
    {
        public string Word;
        public ProjectScreen Owner;

        internal void Search()
        {
            // Reloads the current view, if any, with the stored word.
            Owner.CurrentView?.Reload(Word);
        }
    }

    /// <summary>Les réactions de l'écran aux événements de la barre du haut, de l'orchestrateur et des dossiers.</summary>
    private sealed class WorkspaceEventHandlers
    {
        public ProjectScreen Bar;
        public Func<(string, Color)> quota;
        public Func<string> texteCompte;
        public TaskOrchestrator orchestrateur;

        internal void OnVersionRequested(object sender, EventArgs e)
        {
            Bar.VersionCompleteDemandee?.Invoke();
        }

        internal void OnIaToggle(object sender, EventArgs e)
        {
            AiProvider? survolee = Bar.quotaEnBref.IaSouris;
            // With the consumption view open and another provider hovered, the view switches to
            // that provider and stays open. Otherwise the hovered value, possibly none, is stored
            // and the view is toggled.
            if (Bar.consommation && survolee.HasValue && survolee != Bar.iaConsommation)
            {
                Bar.iaConsommation = survolee;
                Bar.vueConsommation?.InvalidateCanvas();
                return;
            }
            Bar.iaConsommation = survolee;
            Bar.SetUsageMode(!Bar.consommation);
        }

        internal bool IsNotConsumption()
        {
            return !Bar.consommation;
        }

        internal void OnCompteRequested(object sender, EventArgs e)
        {
            Bar.CompteDemande?.Invoke();
        }

        internal void OnOptionsRequested(object sender, EventArgs e)
        {
            Bar.OptionsDemandees?.Invoke();
        }

        internal void OnCompteClick(object sender, EventArgs e)
        {
            Bar.CompteDemande?.Invoke();
        }

        internal void OnConsumptionOff(object sender, EventArgs e)
        {
            Bar.OpenProjectPicker(false, null);
        }

        internal void OnRefreshRequested(object sender, EventArgs e)
        {
            Bar.BalanceTabWidths();
        }

        /// <summary>Une tâche finie dans un onglet caché est marquée comme non vue.</summary>
        internal void OnTaskFinished(Project projet, Config2 tache)
        {
            // The task's tab is marked unseen unless there is no such tab or it is the active tab
            // of a visible screen; the tab bar is then rebuilt.
            void marquer()
            {
                int index = Bar.onglets.FindIndex(onglet => onglet.TacheId == tache.Id);
                if (index < 0 || index == Bar.actif && Bar.Visible)
                    return;
                Bar.finisNonVus.Add(tache.Id);
                Bar.RebuildTabBar();
            }

            // The event can arrive after disposal or before a handle exists, and BeginInvoke needs
            // a handle, so both cases are dropped.
            if (!Bar.IsHandleCreated || Bar.IsDisposed)
                return;
            if (Bar.InvokeRequired)
            {
                Bar.BeginInvoke(new Action(marquer));
                return;
            }
            marquer();
        }

        internal void OnUnsubscribeTaskFinished(object sender, EventArgs e)
        {
            orchestrateur.TacheFinie -= OnTaskFinished;
        }

        internal void OnDossierChanged(string ancien, string nouveau)
        {
            // Paths are compared after NormalizePath, so differently written forms of the renamed
            // folder still match; tabs without a folder are skipped.
            foreach (WorkTab onglet in Bar.onglets.Where(o => o.Dossier != null && ProjectStore.NormalizePath(o.Dossier) == ProjectStore.NormalizePath(ancien)))
                onglet.Dossier = nouveau;
            Bar.ApplyActiveTab();
        }

        internal void OnDetachDossierChange(object sender, EventArgs e)
        {
            ProjectFolderService.DossierChange -= OnDossierChanged;
        }

        internal void OnTick(object sender, EventArgs e)
        {
            // Each tick saves the current view's draft and repaints the consumption view.
            Bar.CurrentView?.CaptureDraft();
            Bar.vueConsommation?.InvalidateCanvas();
            if (Bar.Visible)
            {
                // The tip counter runs only while the screen is visible; every 30th such tick it
                // resets and shows a new tip.
                Bar.secondesAstuce++;
                if (Bar.secondesAstuce >= 30)
                {
                    Bar.secondesAstuce = 0;
                    Bar.ShowTip();
                }
            }
        }

        internal void OnShown(object sender, EventArgs e)
        {
            Bar.FadeTip();
        }

        internal void OnTipHidden(object sender, EventArgs e)
        {
            // Stops the fade, hides the tip and then raises the full-version request.
            Bar.fonduAstuce.Stop();
            Bar.astuce.Visible = false;
            Bar.VersionCompleteDemandee?.Invoke();
        }
    }

    /// <summary>Le bouton du compte, la connexion et la place laissée au quota et au logo dans la barre du haut.</summary>
    private sealed partial class AccountLayoutUpdater
    {
        public PillButton compte;
        public global::Animation.StatusBadge connexion;
        public FlowLayoutPanel droite;
        public TableLayoutPanel haut;
        public bool? logoMontre;
        public Label logo;
        public WorkspaceEventHandlers Owner;

        internal void OnQuotaChanged(object sender, EventArgs e)
        {
            (string texte, Color couleur) = Owner.quota();
            Owner.Bar.quotaEnBref.Text = texte;
            Owner.Bar.quotaEnBref.ForeColor = couleur;
            Owner.Bar.quotaEnBref.SetParts(QuotaService.GetProviderColors(QuotaService.Barre), QuotaService.PartsBarre);
            // The short resource label is used while compteCourt is set, but the accessible name
            // always keeps the full account text.
            string libelle = Owner.Bar.compteCourt ? StringResources.arZ() : Owner.texteCompte();
            if (compte.Text != libelle)
                compte.Text = libelle;
            compte.AccessibleName = Owner.texteCompte();
            // The tooltip changes only when the callback returns text and that text differs.
            string bulle = Owner.Bar.BulleCompte?.Invoke();
            if (bulle != null && Owner.Bar.bulles.GetToolTip(compte) != bulle)
                Owner.Bar.bulles.SetToolTip(compte, bulle);
        }

        internal void OnConnectionChanged()
        {
            if (connexion.IsDisposed)
                return;
            // The status badge is shown only while WriteGate.AucuneIa holds; otherwise it is
            // hidden.
            if (WriteGate.AucuneIa)
            {
                connexion.ShowStatus();
                return;
            }
            connexion.Hide();
        }

        internal void ScheduleConnectionRefresh()
        {
            // WriteGate.Change may fire on any thread, so the badge update is queued on the UI
            // thread, and only when the bar can take it.
            if (Owner.Bar.IsDisposed || !Owner.Bar.IsHandleCreated)
                return;
            Owner.Bar.BeginInvoke(new Action(OnConnectionChanged));
        }

        internal void OnAccountSettingsChanged(object sender, EventArgs e)
        {
            // Removes the WriteGate subscription that ScheduleConnectionRefresh serves.
            WriteGate.Change -= ScheduleConnectionRefresh;
        }

        internal void OnConnectionRefresh(object sender, EventArgs e)
        {
            OnConnectionChanged();
        }

        internal void UpdateLayout()
        {
            VersionButton version = droite.Controls.OfType<VersionButton>().FirstOrDefault();
            // The free width counts the quota's width even while it is hidden, gives back the
            // version button's width, and, while the label is short, subtracts the full label's
            // width plus 13. The thresholds therefore see the same width whichever of these items
            // is shown.
            int libre = haut.Width - droite.Width
                - (Owner.Bar.quotaEnBref.Visible ? 0 : Owner.Bar.quotaEnBref.Width + Owner.Bar.quotaEnBref.Margin.Horizontal)
                + (version == null ? 0 : version.Width + version.Margin.Horizontal)
                - (Owner.Bar.compteCourt ? TextRenderer.MeasureText(Owner.texteCompte(), compte.Font).Width + 13 : 0);
            // There are three thresholds: below 700 the account label is shortened, from 420 the
            // quota is shown, and from 560 the logo is shown. For example, 500 gives a short
            // label, a visible quota and no logo.
            bool court = libre < 700;
            if (court != Owner.Bar.compteCourt)
            {
                Owner.Bar.compteCourt = court;
                string libelle = court ? StringResources.arZ() : Owner.texteCompte();
                if (compte.Text != libelle)
                    compte.Text = libelle;
            }
            Owner.Bar.quotaEnBref.Visible = libre >= 420;
            bool montrer = libre >= 560;
            // logoMontre is nullable, so the first call always applies; later calls stop here
            // unless the logo's state flips.
            if (logoMontre == montrer)
                return;
            logoMontre = montrer;
            logo.Visible = montrer;
            // Column 0 autosizes around the visible logo and collapses to 0 px when the logo is
            // hidden.
            haut.ColumnStyles[0] = montrer ? new ColumnStyle(SizeType.AutoSize) : new ColumnStyle(SizeType.Absolute, 0f);
            // The relayout is queued rather than run inline. Without a handle it waits for
            // HandleCreated and then queues it.
            if (haut.IsHandleCreated)
            {
                haut.BeginInvoke(new Action(PerformTopLayout));
                return;
            }
            haut.HandleCreated += OnHandleCreated;
        }

        internal void PerformTopLayout()
        {
            haut.PerformLayout();
        }

        internal void OnHandleCreated(object sender, EventArgs e)
        {
            haut.BeginInvoke(new Action(PerformTopLayoutLater));
        }

        internal void PerformTopLayoutLater()
        {
            haut.PerformLayout();
        }

        internal void OnResize(object sender, EventArgs e)
        {
            UpdateLayout();
        }

        internal void OnLayoutEvent(object sender, EventArgs e)
        {
            UpdateLayout();
        }
    }

    private sealed class TabMatcher
    {
        public WorkTab onglet;

        internal bool MatchesProjectFolder(Project projet)
        {
            // Both paths are normalized, so differently written forms of one folder compare equal.
            return ProjectStore.NormalizePath(projet.Dossier) == ProjectStore.NormalizePath(onglet.Dossier);
        }

        internal bool MatchesTaskId(Config2 tache)
        {
            return tache.Id == onglet.TacheId;
        }
    }

    private sealed class ProjectTabSelector
    {
        public Project projet;
        public int index;
        public ProjectScreen Owner;

        internal bool IsSameFolderTab(WorkTab onglet)
        {
            // Tabs with no folder never match.
            return onglet.Dossier != null && ProjectStore.NormalizePath(onglet.Dossier) == ProjectStore.NormalizePath(projet.Dossier);
        }

        internal void OnSelect(object sender, EventArgs e)
        {
            Owner.ActivateTab(index);
        }

        internal void OnSelectDeferred()
        {
            // Closes the tab at the captured index.
            Owner.CloseTab(index);
        }
    }

    private sealed class TabWidthLookup
    {
        public List<int> largeurs;

        internal int GetWidth(int index)
        {
            return largeurs[index];
        }
    }

    private sealed class ProjectTabFilter
    {
        public int index;
        public Project projet;

        internal bool IsOtherIndex(WorkTab onglet, int position)
        {
            // Keeps every tab except the one at the captured position.
            return position != index;
        }

        internal bool IsSameProjectFolder(WorkTab onglet)
        {
            // Matches tabs whose normalized folder equals the project's; tabs without a folder are
            // excluded.
            return onglet.Dossier != null && ProjectStore.NormalizePath(onglet.Dossier) == ProjectStore.NormalizePath(projet.Dossier);
        }
    }

    private sealed class TaskTabMatcher
    {
        public Config2 tache;
        public Project projet;

        internal bool MatchesTaskInFolder(WorkTab onglet)
        {
            // Both the task id and the normalized folder must match, so the same task id under
            // another project's folder does not count.
            return onglet.TacheId == tache.Id && onglet.Dossier != null && ProjectStore.NormalizePath(onglet.Dossier) == ProjectStore.NormalizePath(projet.Dossier);
        }
    }

    private sealed class TaskTabFinder
    {
        public Config2 tache;
        public Project projet;

        internal bool FindsTaskInFolder(WorkTab onglet)
        {
            // Applies the same test: matching task id plus a non-null folder equal to the
            // project's after normalization.
            return onglet.TacheId == tache.Id && onglet.Dossier != null && ProjectStore.NormalizePath(onglet.Dossier) == ProjectStore.NormalizePath(projet.Dossier);
        }
    }
}
