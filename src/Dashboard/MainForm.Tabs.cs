/*
 * Drives the dashboard's top strip and its status from the main form's shared state. ScheduleReset
 * arms a timer for the next usage-window reset or retry. The engine callbacks hand messages and
 * task endings to the UI thread, where they are logged, shown as balloons, or trigger sound, music
 * and window shaking. RefreshStatus recomputes counts and labels across panels. BuildToolbar lays
 * out the strip; RebuildTabs, ScrollTabs and EnsureTabVisible keep the horizontally scrolled bar
 * of group headers in step through the shared offset decalageOnglets, and ShowPageMenu offers a
 * searchable list of project pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using TaskDashboard;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
   /// <summary>
   /// Computes the next moment worth checking again, only while projects or Claude projects are
   /// open and the account is absent or connected. For example, near-reset windows at 14:00 and
   /// 15:00 plus a retry at 15:30 give 15:30; with no candidate the timer is stopped.
   /// </summary>
   private void ScheduleReset()
   {
      DateTimeOffset? controle = null;

      bool aRepris = HasOpenClaudeProjects();

      if (HasOpenProjects() || aRepris)
      {
         var etatCompte = compte;

         if (etatCompte is null || etatCompte.Connecte)
         {
            var portrait = new ResetWindowFilter();
            portrait.mesure = etat.Derniere;
            // The threshold is the lowest limit among open projects that have their own credit limit. With
            // none, it falls back to the general credit limit.
            portrait.seuil = ouverts.Where(p => p.LimiteCredit.HasValue).Select(GetCreditLimit).DefaultIfEmpty(config.CreditLimitFor(null)).Min();

            if (aRepris)
               portrait.seuil = Math.Min(portrait.seuil, Math.Min(config.CreditLimitFor(null), config.SeuilEconomieEffectif));

            // Each row's second item is a usage window; the filter keeps only windows it judges
            // near their reset against the computed threshold, and their reset times are
            // collected.
            List<DateTimeOffset> resets = UsageWindows.GetWindowRows(portrait.mesure)
               .Select(ligne => ligne.Item2)
               .Where(portrait.IsNearReset)
               .Select(f => f.Reset)
               .ToList();

            // The latest near reset is taken, so the timer fires once all of them have passed.
            if (resets.Count > 0)
               controle = resets.Max();

            // A pending retry later than every reset pushes the check further out.
            if (prochainEssai is { } essai && (controle is null || essai > controle.Value))
               controle = essai;
         }
      }

      if (controle is null)
      {
         minuterieReset.Stop();
         controlePrevu = null;
      }
      else if (controlePrevu != controle || !minuterieReset.Enabled)
      {
         controlePrevu = controle;
         minuterieReset.Stop();
         // The delay is clamped to at least 500 ms, so a target already in the past fires almost
         // at once, and to int.MaxValue so a distant one does not overflow; 90 seconds ahead gives
         // 90000.
         minuterieReset.Interval = (int)Math.Clamp((controle.Value - DateTimeOffset.Now).TotalMilliseconds, 500, int.MaxValue);
         minuterieReset.Start();
      }
   }

   private void ApplyListeningSettings()
   {
      // Pushes the saved listening settings into BeatDetector's static properties, which shared
      // code reads.
      BeatDetector.Sensibilite = config.EcouteSensibilite;
      BeatDetector.Seuil = config.EcouteSeuil;
      BeatDetector.Tremble = config.EcouteTremblement;
   }

   private void Notify(string message)
   {
      // Every message reaches the event log; the translated balloon, shown for 10 seconds, only
      // appears when notifications are enabled.
      LogEvent(message);

      if (config.Notifications)
         icone.ShowBalloonTip(10000, Translator.Translate(StringResources.ask()), Translator.Translate(message), ToolTipIcon.Info);
   }

   /// <summary>Une tâche vient de finir (sur le fil du moteur) : le son de fin (son_fin_tache), et
   /// pour la secousse de fin (vibration_fin_tache) la musique, au rythme de laquelle la fenêtre
   /// tremble.</summary>
   private void OnTaskFinished(Project projet, Config2 tache)
   {
      // BeginInvoke needs a handle: an end before the handle exists or after disposal is dropped.
      if (!IsHandleCreated || IsDisposed)
         return;

      BeginInvoke(new Action(() =>
      {
         // Settings are reloaded on the UI thread before use, replacing the config field, so the
         // latest saved sound and shake options apply.
         config = AppSettings.LoadSettings();
         if (config.SonFinTache)
            SoundFileWriter.Lire(config.SonFichier, config.VolumeSons);
         if (config.VibrationFinTache)
            PlayMusic(false);
      }));
   }

   /// <summary>Un événement du moteur (départ, fin, échec, découpe, reprise), sur son fil : au journal,
   /// et en bulle quand les notifications sont actives, sur le fil de la fenêtre.</summary>
   private void OnEngineEvent(string message)
   {
      if (!IsHandleCreated || IsDisposed)
         return;

      // BeginInvoke returns at once, so the engine thread does not wait for the log and balloon.
      BeginInvoke(new Action(() => Notify(message)));
   }

   /// <summary>Une tâche mise en pause par une coupure (sur le fil du moteur) : l'attente après une perte de connexion.</summary>
   private void OnEngineCut(string raison)
   {
      if (!IsHandleCreated || IsDisposed)
         return;

      // Invoke is synchronous here: the engine thread waits until HandleConnectionLoss has run on
      // the UI thread.
      Invoke(new Action(() => HandleConnectionLoss(raison)));
   }

   private void PlayMusic(bool inverse)
   {
      // Acts as a toggle: a track already playing in the same direction is stopped and the shake
      // rhythm turned off; with nothing playing or the other direction, a new track is started.
      if (MusicPlayer.IsTrackPlaying() && MusicPlayer.Inverse == inverse)
      {
         MusicPlayer.Stop(false);
         tremblement.SetRhythm(false);
         LogEvent(StringResources.asL());
         return;
      }

      config = AppSettings.LoadSettings();
      // The page visible when music starts is remembered as pageFete, which UpdateLockState
      // compares against.
      pageFete = pageVisible;
      UpdateLockState();
      WindowShaker.AvecMusique = config.VibrationMusique;

      string piste = MusicPlayer.Play(config.DossierMusique, config.VolumeMusiqueEffectif, inverse);

      // A null track means nothing could be played from the music folder; the folder is logged and
      // the rhythm stays off.
      if (piste == null)
      {
         LogEvent(StringResources.asl() + config.DossierMusique + StringResources.GetString294());
         return;
      }

      tremblement.SetRhythm(true);
      // Because of operator precedence, the inverse case logs only asN, while the forward case
      // logs asM, the track name and asm.
      LogEvent(inverse ? StringResources.asN() : StringResources.asM() + piste + StringResources.asm());
   }

   private void UpdateLockState()
   {
      // Nothing changes while the form is hidden or no page is shown.
      if (!Visible || pageVisible is not Control page)
         return;

      // A page whose scenes are still playing holds the music open.
      bool verrouille = PanelBase.IsAnimating(page);
      bool auRepos = orchestrateur.NombreEnCours == 0 && veillesEnCours.Count == 0;
      // The gate is open when the page is animating, or when nothing is running or watched and the
      // page is still the one where music started; otherwise it is closed.
      MusicPlayer.PorteFermee = !verrouille && (!auRepos || page != pageFete);
   }

   private void LogEvent(string message)
   {
      // Newest entries go first; past 200 entries the oldest at the end is dropped.
      evenements.Insert(0, (DateTime.Now, message));

      if (evenements.Count > 200)
         evenements.RemoveAt(evenements.Count - 1);

      RefreshHistories();
   }

   private void RefreshStatus()
   {
      // Global workbench blocks are refreshed first, and only when their content changed.
      foreach (CollapsiblePanel bloc in blocsGlobaux)
         (bloc.Contenu as WorkbenchView)?.RefreshIfChanged();

      string statut = GetStatusText();

      if (pageVisible is TaskListPanel liste)
         liste.RebuildTaskList(statut ?? GetProjectStatus(liste.Projet));

      RefreshHistories();
      bulles.RefreshContent();
      RefreshTabs();
      UpdateAccountTab();

      var taches = ouverts.SelectMany(p => p.Taches).ToList();
      int enAttente = taches.Count(DelegateCache.ino.IsWaiting);
      int terminees = taches.Count(DelegateCache.ino.IsCompleted);
      // The alert colour needs both a global status and at least one waiting task.
      bool alerte = statut != null && enAttente > 0;

      // Counts of running, waiting and completed tasks over all open projects, followed by the
      // status only when alerting; with no open project the GetString138 resource is used alone.
      string texte = ouverts.Count != 0
         ? $"{orchestrateur.NombreEnCours}{StringResources.asn()}{enAttente}{StringResources.asO()}{terminees}{StringResources.aso()}"
            + (alerte ? StringResources.asP() + statut : StringResources.GetString138())
         : StringResources.GetString138();

      // Every project overview receives the same text and colour.
      foreach ((ProjectOverviewPanel vue, Label libelle) in projetsVues)
      {
         vue.RefreshContent();
         libelle.Text = texte;
         libelle.ForeColor = alerte ? Palette2.Orange : Palette2.Texte;
      }

      RefreshBlocks();
   }

   private List<ModEntry> GetProjects()
   {
      return ModListStore.LoadOrCreateMods(projets);
   }

   /// <summary>
   /// Returns project pages whose group matches the name, as judged by GroupFilter.
   /// </summary>
   private List<TaskListPanel> GetPagesInGroup(string groupe)
   {
      var filtre = new GroupFilter();
      filtre.groupe = groupe;
      return pagesProjets.Where(filtre.MatchesGroup).ToList();
   }

   /// <summary>
   /// Lays out a one-row table of five columns: left group, left arrow, the tab band taking all
   /// remaining width, right arrow, and the right-side controls. The handlers object keeps a
   /// reference to the form for its callbacks.
   /// </summary>
   private void BuildToolbar()
   {
      var actions = new ToolbarHandlers();
      actions.window = this;

      bandeau.Height = 46;
      bandeau.Padding = new Padding(10, 7, 10, 3);
      bandeau.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      bandeau.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      bandeau.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      bandeau.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      bandeau.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      bandeau.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

      ongletWorkspace = CreateTab(StringResources.aqF(), pageWorkspace, null, true, false);
      ongletWorkspace.Margin = new Padding(0, 0, 10, 0);

      flecheGauche = actions.CreateNavButton(StringResources.FG(), -1);
      flecheDroite = actions.CreateNavButton(StringResources.Fg(), 1);

      // The bar grows with its tabs without wrapping, so it can be wider than the band holding it;
      // ScrollTabs then shifts it by a negative Left.
      barreOnglets.AutoSize = true;
      barreOnglets.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      barreOnglets.WrapContents = false;
      barreOnglets.Location = Point.Empty;
      barreOnglets.Margin = Padding.Empty;
      barreOnglets.Padding = Padding.Empty;
      barreOnglets.BackColor = Palette2.Barre;
      bandeOnglets.Controls.Add(barreOnglets);
      // Band resizes and bar size changes are routed to the handlers object so scrolling can be
      // recomputed.
      bandeOnglets.Resize += actions.OnPreviousClick;
      barreOnglets.SizeChanged += actions.OnNextClick;

      PillButton recherche = CreateTab(StringResources.asp(), null, actions.OnCurrentProjectClick, false, false);
      bullesOnglets.SetToolTip(recherche, Translator.Translate(StringResources.asQ()));

      quotaMini.Click += actions.OnQuotaClick;
      quotaMini.AttachPreview(actions.GetLatestMesure, actions.GetConfig, null);

      ongletCompte = CreateTab(GetStatusLabel(null), null, actions.OnRefreshClick, false, false);
      UpdateAccountTab();

      PillButton options = CreateTab(StringResources.asq(), null, actions.OnShowMenuClick, false, false);
      options.Margin = Padding.Empty;
      ongletOptions = options;
      // SettingsForm.Demandees is a static event, so this form stays subscribed to it.
      SettingsForm.Demandees += ShowOptionsDialog;

      ongletDebug = CreateTab(StringResources.asR(), null, actions.OnExportClick, false, false);
      ongletDebug.Margin = new Padding(6, 0, 0, 0);
      ongletDebug.Visible = config.BoutonDebug;
      bullesOnglets.SetToolTip(ongletDebug, Translator.Translate(StringResources.asr()));

      boutonMiseAJour.Click += actions.OnReloadClick;

      basculeAffichage = new ExpandButton(StringResources.asS(), StringResources.ass())
      {
         Margin = new Padding(0, 0, 10, 4),
         Visible = config.Beta,
      };
      basculeAffichage.Click += actions.OnShowAllClick;
      basculeAffichage.Bulle = Translator.Translate(StringResources.asT());

      boutonRecherche = recherche;

      var bascule = new SegmentedToggle();
      bullesOnglets.SetToolTip(bascule, Translator.Translate(StringResources.ast()));

      droiteBandeau.Controls.AddRange(new Control[]
      {
         recherche, basculeAffichage, quotaMini, bascule, ongletCompte, options, ongletDebug, boutonMiseAJour, boutonConnexion,
      });

      SubscribeEvents();

      // The new-project tab is stored on the handlers object and created before UpdateLayout,
      // which works with it; its original text is saved for later use.
      actions.nouveauProjet = CreateTab(StringResources.asU(), null, actions.OnRefreshAsyncClick, false, false);
      actions.nouveauProjet.ForeColor = Palette2.Vert;
      actions.nouveauProjet.Margin = new Padding(0, 0, 10, 0);
      bullesOnglets.SetToolTip(actions.nouveauProjet, Translator.Translate(StringResources.asu()));
      actions.texteNouveau = actions.nouveauProjet.Text;

      Resize += actions.OnResizeEvent;
      actions.UpdateLayout();

      var gauche = new FlowLayoutPanel
      {
         AutoSize = true,
         WrapContents = false,
         Margin = Padding.Empty,
         BackColor = Palette2.Barre,
      };
      gauche.Controls.AddRange(new Control[] { ongletWorkspace, actions.nouveauProjet });

      // Controls go into the columns prepared above, in the same left-to-right order.
      bandeau.Controls.Add(gauche, 0, 0);
      bandeau.Controls.Add(flecheGauche, 1, 0);
      bandeau.Controls.Add(bandeOnglets, 2, 0);
      bandeau.Controls.Add(flecheDroite, 3, 0);
      bandeau.Controls.Add(droiteBandeau, 4, 0);
   }

   private void ScrollTabs(int pas)
   {
      // The largest offset is the overflow width: a 900 px bar in a 600 px band gives 300, so
      // offset 280 plus step 50 clamps to 300 and Left becomes -300.
      int maximum = Math.Max(0, barreOnglets.Width - bandeOnglets.Width);
      decalageOnglets = Math.Clamp(decalageOnglets + pas, 0, maximum);
      barreOnglets.Left = -decalageOnglets;

      // Arrows may not exist yet while the toolbar is still being built; the offset is clamped
      // either way.
      if (flecheGauche == null)
         return;

      // Arrows show only when the bar overflows and each is enabled only while there is room to
      // scroll its way.
      bool defile = maximum > 0;

      if (flecheGauche.Visible != defile)
         flecheGauche.Visible = flecheDroite.Visible = defile;

      flecheGauche.Enabled = decalageOnglets > 0;
      flecheDroite.Enabled = decalageOnglets < maximum;
   }

   private void EnsureTabVisible()
   {
      PillButton actif = barreOnglets.Controls.OfType<PillButton>().FirstOrDefault(DelegateCache.ino.IsActiveTab);

      if (actif == null)
         return;

      // Positions are taken relative to the current offset; an active tab at 100 with offset 150
      // lies 50 px off to the left, so the step is -58 with an 8 px margin, and the offset becomes
      // 92.
      if (actif.Left - decalageOnglets < 0)
      {
         ScrollTabs(actif.Left - decalageOnglets - 8);
         return;
      }

      if (actif.Right - decalageOnglets > bandeOnglets.Width)
         ScrollTabs(actif.Right - decalageOnglets - bandeOnglets.Width + 8);
   }

   /// <summary>
   /// Builds a fresh menu on each call: a search box, then each category that has open pages as a
   /// disabled bold heading followed by its pages, and closed pages in a submenu.
   /// </summary>
   private void ShowPageMenu()
   {
      var menuPages = new SearchMenu();
      menuPages.window = this;
      menuPages.menu = new ContextMenuStrip();
      menuPages.recherche = new ToolStripTextBox
      {
         AutoSize = false,
         Width = 260,
         BorderStyle = BorderStyle.FixedSingle,
         BackColor = Palette2.FondBloc,
         ForeColor = Palette2.Texte,
      };
      menuPages.recherche.TextBox.PlaceholderText = Translator.Translate(StringResources.asV());
      menuPages.menu.Items.Add(menuPages.recherche);
      menuPages.menu.Items.Add(new ToolStripSeparator());
      // Each open-page entry is stored with its heading and page so the search handlers can filter
      // entries and headings; closed pages are not recorded here.
      menuPages.trouvables = new List<(ToolStripMenuItem, ToolStripMenuItem, TaskListPanel)>();

      foreach (ModEntry categorie in GetProjects())
      {
         List<TaskListPanel> pages = GetPagesInGroup(categorie.Nom).Where(DelegateCache.ino.IsTabOpen).ToList();

         if (pages.Count == 0)
            continue;

         var titre = new ToolStripMenuItem(categorie.Nom)
         {
            Enabled = false,
            Font = new Font(menuPages.menu.Font, FontStyle.Bold),
         };
         menuPages.menu.Items.Add(titre);

         foreach (TaskListPanel page in pages)
         {
            var choix = new MenuFocusPageA();
            choix.parentMenu = menuPages;
            choix.page = page;

            // A project with any running task gets the asv suffix, and the page now shown is
            // checked.
            bool enCours = choix.page.Projet.Taches.Any(orchestrateur.IsRunning);
            var entree = new ToolStripMenuItem(choix.page.Projet.Nom + (enCours ? StringResources.asv() : StringResources.GetString138()))
            {
               Checked = choix.page == pageVisible,
               Tag = DarkMenuRenderer.TelQuel,
            };
            entree.Click += choix.OnFocusPage;
            choix.parentMenu.menu.Items.Add(entree);
            choix.parentMenu.trouvables.Add((entree, titre, choix.page));
         }
      }

      List<TaskListPanel> fermees = pagesProjets.Where(DelegateCache.ino.IsTabClosed).ToList();

      if (fermees.Count > 0)
      {
         menuPages.menu.Items.Add(new ToolStripSeparator());
         var sousMenu = new ToolStripMenuItem(StringResources.asW());

         foreach (TaskListPanel page in fermees)
         {
            var choix = new MenuFocusPageB();
            choix.parentMenu = menuPages;
            choix.page = page;

            var entree = new ToolStripMenuItem(choix.page.Projet.Nom) { Tag = DarkMenuRenderer.TelQuel };
            entree.Click += choix.OnFocusPageFromMenu;
            sousMenu.DropDownItems.Add(entree);
         }

         menuPages.menu.Items.Add(sousMenu);
      }

      // This item starts hidden and disabled; the search handlers hold it for use while filtering.
      menuPages.rien = new ToolStripMenuItem(StringResources.asw()) { Enabled = false, Visible = false };
      menuPages.menu.Items.Add(menuPages.rien);

      menuPages.recherche.TextChanged += menuPages.OnSearchTextChanged;
      menuPages.recherche.KeyDown += menuPages.OnSearchKeyDown;
      menuPages.menu.Opened += menuPages.OnSearchFocus;

      menuPages.menu.Items.Add(new ToolStripSeparator());
      menuPages.menu.Items.Add(StringResources.asX(), null, menuPages.OnSearchRefreshClick);
      menuPages.menu.Items.Add(StringResources.asx(), null, menuPages.OnMenuOpening);
      menuPages.menu.Closed += menuPages.OnMenuClosed;

      // The menu is anchored to the search button, or to the first right-side control when it is
      // missing, at the anchor's bottom-right corner.
      Control ancre = boutonRecherche ?? droiteBandeau.Controls[0];
      Placement.ShowDropDownRelative(menuPages.menu, ancre, new Point(ancre.Width, ancre.Height), true, false);
   }

   private void RebuildTabs()
   {
      barreOnglets.SuspendLayout();

      // A snapshot list is needed because disposing a child control removes it from the collection
      // being iterated.
      foreach (Control ancien in barreOnglets.Controls.Cast<Control>().ToList())
         ancien.Dispose();

      // One header is created per category whose group name is not blank, in category order.
      foreach (string groupe in GetProjects().Select(DelegateCache.ino.GroupName).Where(DelegateCache.ino.IsNotBlank))
      {
         var menuGroupe = new GroupMenuHandler();
         menuGroupe.window = this;
         menuGroupe.groupe = groupe;

         var souris = new GroupHeaderMouse();
         souris.owner = menuGroupe;
         souris.entete = new PillButton
         {
            Tag = new EnteteGroupe(souris.owner.groupe),
            Entete = true,
            Triangle = true,
            Deplacable = true,
            Groupe = GetGroupColor(souris.owner.groupe),
            Linked = GetPagesInGroup(souris.owner.groupe).Any(HasRelatedProjects),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 30),
            Padding = new Padding(9, 0, 11, 0),
            Margin = new Padding(10, 1, 4, 4),
            ForeColor = Palette2.TexteDiscret,
            Font = new Font(StringResources.GetString164(), 9.5f),
         };
         // With no open category, the comparison is made against the GetString138 resource instead
         // of null.
         souris.entete.Ouvert = ModListStore.NamesEqual(souris.owner.groupe, categorieOuverte ?? StringResources.GetString138());
         souris.entete.Click += souris.owner.OnGroupClick;
         souris.entete.MouseUp += souris.OnGroupHeaderMouseUp;
         souris.entete.Glisse += DropTab;
         souris.entete.Lache += souris.owner.ShowGroupMenu;
         souris.entete.MouseWheel += OnRefreshRequested;
         bullesOnglets.SetToolTip(souris.entete, Translator.Translate(StringResources.asY()));
         barreOnglets.Controls.Add(souris.entete);
      }

      barreOnglets.ResumeLayout();
      // After rebuilding, the offset is clamped against the new width before further tabs are
      // rebuilt and the active one is scrolled into view.
      ScrollTabs(0);
      RebuildTabs2();
      EnsureTabVisible();
   }

   private Color GetGroupColor(string groupe)
   {
      var filtre = new dbv();
      filtre.groupe = groupe;

      // Special groups are always blue; otherwise a stored colour that LanguageIcons.FindColor
      // resolves wins.
      if (IsSpecialGroup(filtre.groupe))
         return Palette2.Bleu;

      List<ModEntry> categories = GetProjects();
      string couleur = ModListStore.FindByName(categories, filtre.groupe)?.Couleur;

      if (couleur != null && LanguageIcons.FindColor(couleur) is Color trouvee)
         return trouvee;

      // Falls back to the group's position among named categories, wrapped around the palette:
      // rank 10 in an 8-colour palette gives index 2, and a missing group (-1) uses index 0.
      int rang = categories.Select(DelegateCache.ino.CategoryName).Where(DelegateCache.ino.HasText).ToList().FindIndex(filtre.MatchesGroupName);
      return LanguageIcons.Palette[Math.Max(0, rang) % LanguageIcons.Palette.Length].Item3;
   }

   private PillButton FindGroupTab(string groupe)
   {
      var filtre = new dbw();
      filtre.groupe = groupe;
      return barreOnglets.Controls.OfType<PillButton>().FirstOrDefault(filtre.MatchesHeaderGroup);
   }

   private Rectangle? GetTabScreenBounds(string groupe)
   {
      PillButton entete = FindGroupTab(groupe);

      // Returns null when the header is missing, when either handle does not exist yet, or when
      // the header is scrolled fully out of the band.
      if (entete == null || !entete.IsHandleCreated || !bandeOnglets.IsHandleCreated)
         return null;

      Rectangle zoneEntete = entete.RectangleToScreen(entete.ClientRectangle);
      Rectangle zoneBande = bandeOnglets.RectangleToScreen(bandeOnglets.ClientRectangle);

      if (!zoneEntete.IntersectsWith(zoneBande))
         return null;

      // Only the visible part of a partly scrolled header is returned, in screen coordinates.
      return Rectangle.Intersect(zoneEntete, zoneBande);
   }

   private PillButton FindTabAt2(Point ecran)
   {
      var filtre = new dbx();
      filtre.ecran = ecran;
      // Returns the first bar button that the filter accepts for this screen point, or null.
      return barreOnglets.Controls.OfType<PillButton>().FirstOrDefault(filtre.IsHeaderAtPoint);
   }

   private void ToggleGroup(string groupe)
   {
      // Clicking the open category again closes it; any other group is opened instead.
      if (ModListStore.NamesEqual(groupe, categorieOuverte ?? StringResources.GetString138()))
      {
         ClearCategory();
         return;
      }

      OpenCategory(groupe, true);
   }
}
