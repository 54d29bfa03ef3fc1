/*
 * Partial members of the main form that turn usage measures into the consumption label, alerts and
 * quota display, apply module on/off requests and the options dialog's choices, keep
 * collapsed-panel state, and build several panels with their event wiring. Settings follow one
 * pattern throughout: changes are written with AppSettings.SaveOverrides and `config` is then
 * reloaded with AppSettings.LoadSettings, so later steps read the saved values. Tracking state
 * lives in `etat` and is persisted with `etat.Save()` after it changes.
 */
using System.Runtime.InteropServices;
using System.Text;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard2;
using Domain;
using IdeaBoard2;
using TaskDashboard;
using Texts = global::Resources.StringResources;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Picks which task the consumption label describes: the open task load with the highest known
    /// usage, or, when none has a known usage, the pending load with the highest pending start.
    /// FirstOrDefault on a value tuple gives a default tuple whose Onglet is null, which is why
    /// every "nothing found" check below tests Onglet.
    /// </summary>
    void RefreshUsageDisplay()
    {
        (Project Projet, Config2 Onglet, double Pourcentage) ouverte = projets.SelectMany(GetTaskLoads)
            .Where(DelegateCache.Instance.HasKnownUsage).OrderByDescending(DelegateCache.Instance.UsagePercent).FirstOrDefault();
        (Project Projet, Config2 Onglet, double Pourcentage) enAttente = projets.SelectMany(DelegateCache.Instance.PendingLoads)
            .Where(DelegateCache.Instance.HasPendingStart).OrderByDescending(DelegateCache.Instance.PendingStart).FirstOrDefault();
        (Project Projet, Config2 Onglet, double Pourcentage) selection = ouverte.Onglet == null ? enAttente : ouverte;
        // Keeps the chosen project and tab (or null) in `tacheConsommation` and hides the label
        // when nothing was chosen.
        tacheConsommation = selection.Onglet == null ? null : (selection.Projet, selection.Onglet);
        consommation.Visible = selection.Onglet != null;
        if (selection.Onglet == null)
            return;
        double pourcentage = selection.Pourcentage;
        // The wording depends on whether the pick came from the pending list. In that case the
        // prefix switches once the percentage reaches SeuilConsommationRouge.
        string texte = ouverte.Onglet == null
            ? (pourcentage >= SeuilConsommationRouge ? Texts.GetString4767() : Texts.GetString4766()) + Texts.GetString197() + selection.Projet.Nom
                + Texts.GetString4768() + pourcentage.ToString(Texts.GetString236()) + Texts.GetString4769()
            : Texts.GetString4770() + selection.Projet.Nom + Texts.GetString235() + pourcentage.ToString(Texts.GetString236()) + Texts.GetString4769();
        // Assignment is skipped when the label already equals the translated form of the new text.
        if (consommation.Text != Translator.Translate(texte))
            consommation.Text = texte;
        consommation.ForeColor = ColorForUsage(pourcentage);
        // Adds the remaining session time only when UsageTracker.Session has a value. Otherwise it
        // uses the fallback string GetString138.
        string reste = UsageTracker.Session is { } sessionGlobale
            ? Texts.GetString262() + Translator.Translate(Texts.GetString4771() + TextFormatter.FormatRemaining(sessionGlobale.Item2)) + Texts.GetString381()
            : Texts.GetString138();
        // The quota part of the tooltip is appended only when `bulleQuota` differs from that same
        // fallback string.
        bullesOnglets.SetToolTip(consommation, Texts.GetString2176() + selection.Onglet.Titre + Texts.GetString1055() +
            Translator.Translate(Texts.GetString4772() + reste + Texts.GetString4773()) +
            (bulleQuota == Texts.GetString138() ? Texts.GetString138() : Texts.GetString274() + bulleQuota));
    }

    /// <summary>
    /// Whether a limit window existed is read before the measure is applied. This lets step 57
    /// detect a window that appeared with this measure.
    /// </summary>
    void ApplyMeasure(SuiviClaude.Mesure mesure)
    {
        bool dejaPlein = FindLimitWindow() != null;
        ApplyUsageMeasure(mesure);
        UsageLimits.RecordAll(config);
        etat.Record(mesure);
        // A successful measure clears the connection pause and resets the outage counter.
        pauseConnexion = null;
        coupures = 0;

        // Threshold alerts start the list shown in the balloon. A newly found limit window adds
        // its reset text to that list.
        List<string> retablies = etat.CheckThresholds(config.SeuilsAlerte);
        if (config.ConserverCompte) etat.StoreAccount(etat.Compte);
        if (!dejaPlein && FindLimitWindow() is { } retablie) retablies.Add(FormatResetText(retablie));
        // Tasks are rescheduled before notifications, the balloon and the save, so these steps see
        // the updated schedule.
        RescheduleTasks();
        NotifyThresholdChanges();
        ShowModulesBalloon(retablies);
        etat.Save();
        UpdateQuotaDisplay();
        ScheduleReset();
    }

    /// <summary>
    /// Applies a batch of (module key, enabled) requests to the saved list of disabled modules.
    /// </summary>
    void ApplyModuleDemands(IReadOnlyList<(string Cle, bool Actif)> demandes)
    {
        // Reloads settings first so the disabled list starts from the last saved state. The set
        // ignores case.
        config = AppSettings.LoadSettings();
        HashSet<string> coupes = config.ModulesCoupes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach ((string cle, bool actif) in demandes)
        {
            ModuleKeyFilter filtre = new() { ModuleKey = cle };
            // A key is handled when it matches a built-in module or when ModuleStore finds it.
            // Unknown keys are skipped silently.
            if (!ModuleRegistry.Integres.All(filtre.IsOtherModuleKey) || ModuleStore.FindModule(cle) != null)
            {
                // HashSet Remove/Add return true only on a real change. An already-enabled module,
                // or a repeated request, logs nothing.
                if (actif ? coupes.Remove(cle) : coupes.Add(cle))
                    LogEvent(actif
                        ? Texts.GetString4774() + ModuleRegistry.GetModuleName(cle) + Texts.GetString4776()
                        : Texts.GetString4774() + ModuleRegistry.GetModuleName(cle) + Texts.GetString4775());
            }
        }
        // Writes the set as one joined string, then reloads and applies it. ModuleRegistry
        // therefore sees the saved list.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [Texts.GetString1386()] = string.Join(Texts.GetString366(), coupes) });
        config = AppSettings.LoadSettings();
        ModuleRegistry.ApplyConfig(config);
    }

    void AddMessage(string auteur, string texte, List<string>? pieces = null)
    {
        // An empty attachment list is stored as null, the same as no attachments. The history is
        // saved and the views are refreshed on every message.
        messages.Add(new(auteur, texte, DateTimeOffset.Now, pieces is { Count: > 0 } ? pieces : null));
        AssistantService.SaveHistory(messages);
        RefreshHistories();
    }

    /// <summary>Dirige une réponse vers la page de son projet.</summary>
    void SendToProjectPage(Project projet, string reponse)
    {
        // If no project page matches, the response is dropped without navigation.
        ProjectFilter2 filtre = new() { projet = projet };
        TaskListPanel? page = pagesProjets.FirstOrDefault(filtre.MatchesProject);
        if (page == null)
            return;
        NavigateToPage(page);
        page.AppendToInput(reponse);
    }

    /// <summary>
    /// True only when this form is active, not minimized, and showing the workspace page.
    /// </summary>
    bool IsMainWindowActive() => ActiveForm == this && WindowState != FormWindowState.Minimized && pageVisible == pageWorkspace;

    /// <summary>Résout le projet ouvert visé par un texte libre.</summary>
    (Project Projet, string Texte) ParseProjectTarget(string texte)
    {
        // A "Name: request" prefix picks a project when the colon falls at index 1 to 39. For
        // example, "Alpha: run tests" resolves to (Alpha, "run tests") if Alpha is open.
        int separateur = texte.IndexOf(':');
        if (separateur > 0 && separateur < 40)
        {
            Project? precise = ModDependencyHelper.FindProjectByName(ouverts, texte[..separateur]);
            if (precise != null)
            {
                string reste = texte[(separateur + 1)..].Trim();
                // A prefix with nothing after the colon falls through to the general lookup.
                if (reste.Length > 0)
                    return (precise, reste);
            }
        }
        // The fallback keeps the whole text. It prefers the first delegated open project, then a
        // name lookup on the full text.
        return (ouverts.FirstOrDefault(DelegateCache.Instance.IsDelegated) ?? ModDependencyHelper.FindProjectByName(ouverts, texte)!, texte);
    }

    void UpdateSubjectPlaceholder()
    {
        // The placeholder names the targeted open project, or uses a generic hint when there is
        // none.
        Project? delegue = ouverts.FirstOrDefault(DelegateCache.Instance.IsTargetedProject);
        string indication = delegue == null ? Texts.GetString4779()
            : Texts.GetString4777() + delegue.Nom + Texts.GetString4778();
        indication = Translator.Translate(indication);
        // Sets the placeholder only when it changed.
        if (barreSujet.PlaceholderText != indication)
            barreSujet.PlaceholderText = indication;
    }

    void ShowModulesBalloon(List<string> alertes)
    {
        // The balloon appears for 10000 ms, and only when there are alerts and notifications are
        // enabled.
        if (alertes.Count > 0 && config.Notifications)
            icone.ShowBalloonTip(10000, Texts.GetString4780(), Translator.Translate(string.Join(Texts.GetString242(), alertes)), ToolTipIcon.Warning);
    }

    /// <summary>
    /// Flips tracking, persists it and refreshes the quota display.
    /// </summary>
    void ToggleTracking()
    {
        etat.Actif = !etat.Actif;
        etat.Save();
        UpdateQuotaDisplay();
    }

    /// <summary>
    /// Builds the list of (label, async action) tools shown in the settings dialog, then applies
    /// whatever the dialog returns.
    /// </summary>
    void ShowOptionsDialog()
    {
        MenuActions actions = new() { Owner = this };
        // Reloaded first so labels such as the elevation prompt and permission mode reflect the
        // saved settings.
        config = AppSettings.LoadSettings();
        List<(string, Func<Task>)> outils =
        [
            (Texts.GetString4299(), RefreshUsageAsync),
            (Texts.GetString4300(), actions.RefreshAll),
        ];
        // The maintenance tool is offered only when its module is allowed.
        if (ModuleRegistry.IsModuleAllowed(Texts.GetString4544()))
            outils.Add((Texts.GetString4301(), ExecuteMaintenanceAsync));
        outils.AddRange(
        [
            (Texts.GetString4127(), actions.LoadProjectsAsync),
            (Texts.GetString4209(), actions.ShowAboutDialog),
            (Texts.GetString4123(), actions.ReloadWorkspace),
            (Texts.GetString4120(), actions.OpenHelpLink),
            (Texts.GetString4125(), actions.ShowLicenceDialog),
            (Texts.GetString4781(), actions.ShowSettingsDialog),
            (ElevationDialog.GetPromptText(config), actions.ShowElevationDialog),
            (Texts.GetString4116(), actions.CloseAndRestart),
            (Texts.GetString4118(), actions.CloseAndRefresh),
            (Texts.GetString4145(), DelegateCache.Instance.StaticMenuActionAsync),
            (Texts.GetString4330(), actions.ShowHistory),
            (Texts.GetString4328(), actions.ExportReport),
            (Texts.GetString4147(), actions.ShowOptions),
        ]);
        // The tasks' permission mode, shown by its plain label.
        outils.Add((PermissionModeDialog.GetModeText(config.PermissionsTaches), actions.ChoosePermissionMode));
        if (config.Beta)
            outils.AddRange([(Texts.GetString4347(), actions.CloseAndClear)]);
        outils.Add((Texts.GetString548(), actions.ShowProjectsView));
        // `complet` must be set before the next line, which picks the toggle's label from it.
        actions.complet = LicenseGate.IsExemptFromLicense(config);
        outils.Add((actions.complet ? Texts.GetString4783() : Texts.GetString4782(), actions.ToggleComplete));
        // The install-extension tool is offered only when the app is not installed and not
        // portable.
        if (!InstallManager.EstInstallee && !AppPaths.Portable)
            outils.Add((Texts.GetString4149(), actions.InstallExtension));

        List<string> noms = projets.Where(DelegateCache.Instance.IsListedProject).Select(DelegateCache.Instance.ProjectName).ToList();
        SettingsForm dialogue = new(config, etat.Actif, IsAutoStartEnabled(), outils.ToArray(), noms, true);
        SuiviClaude.ChoixOptions? choix = dialogue.ShowOptions(this);
        // A null choice means no settings were returned. An update check or a folder move
        // requested inside the dialog is still honoured.
        if (choix == null)
        {
            if (dialogue.MiseAJourDemandee)
                _ = CheckForUpdateAsync(false);
            string? deplacement = dialogue.DeplacementDemande;
            if (deplacement != null)
            {
                try
                {
                    // The move is recorded as a pending request and the app restarts.
                    // `installationMiseAJour` is set before the restart. File or permission errors
                    // show a warning instead.
                    FolderRelocator.WritePendingRequest(deplacement);
                    LogEvent(Texts.GetString4784() + deplacement + Texts.GetString4785());
                    installationMiseAJour = true;
                    RestartApplication(null);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    MessageDialog.Ask(this, Texts.GetString4786() + exception.Message, Texts.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            return;
        }

        // The language and the disabled-module list are captured before saving so they can be
        // compared with the new settings.
        string langueAvant = config.Langue;
        actions.coupesAvant = config.ModulesCoupes;
        AppSettings.SaveOverrides(choix.Config);
        config = AppSettings.LoadSettings();
        // After the reload, the CLI state, team scenes and listening settings are reset or
        // reapplied from the new config.
        ClaudeCli.Reset();
        SceneRenderer2.SetTeamScenes(config);
        ApplyListeningSettings();
        // Logs each built-in module whose state changed, as "disabled" or "enabled" from the new
        // list.
        foreach (SuiviClaude.Module module in ModuleRegistry.Integres.Where(actions.IsChangedModule))
            LogEvent(config.ModulesCoupes.Contains(module.Cle)
                ? Texts.GetString4774() + module.Nom + Texts.GetString4775()
                : Texts.GetString4774() + module.Nom + Texts.GetString4776());
        ModuleRegistry.ApplyConfig(config);
        // Tracking and auto-start are written only when they differ from the current state.
        if (etat.Actif != choix.SuiviActif)
        {
            etat.Actif = choix.SuiviActif;
            etat.Save();
        }
        if (IsAutoStartEnabled() != choix.Demarrage)
            SetAutoStart(choix.Demarrage);
        // To compare language codes, the new language is set briefly and then the old one is
        // restored. A restart is offered only when the resolved code changes. Answering Yes
        // restarts and skips the remaining steps.
        if (config.Langue != langueAvant)
        {
            string codeAvant = Translator.Code;
            Translator.SetLanguage(config.Langue);
            string codeApres = Translator.Code;
            Translator.SetLanguage(langueAvant);
            if (codeApres != codeAvant
                && MessageDialog.Ask(this, Texts.GetString4787(), Texts.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                RestartApplication(null);
                return;
            }
        }
        // Music volume, shake-with-music, beta and debug visibility come from the new config.
        // Ready tasks are then dispatched with the new model and effort, which are logged first.
        MusicPlayer.SetVolume(config.VolumeMusiqueEffectif);
        WindowShaker.AvecMusique = config.VibrationMusique;
        UpdateBetaVisibility();
        ongletDebug.Visible = config.BoutonDebug;
        LogEvent(Texts.GetString4788() + config.ModeleTaches + Texts.GetString314() + config.EffortTaches + Texts.GetString4789());
        orchestrateur.DispatchReadyTasks();
        UpdateQuotaDisplay();
        RefreshStatus();
    }

    /// <summary>
    /// Builds a panel's summary from quota text, plus the task summary when the panel stands alone.
    /// </summary>
    string BuildResumeText(CollapsiblePanel panneau)
    {
        VisibleBlockFilter filtre = new();
        SuiviClaude.Mesure? mesure = etat.Derniere;
        filtre.Context = DispositionOf(panneau);
        // The panel counts as alone when it has no layout, or when no global block matches it in
        // that layout.
        bool seul = filtre.Context == null || !blocsGlobaux.Any(filtre.IsMatchingVisibleBlock);
        AiProvider fournisseur = ModelRouter.ProviderOf(config);
        // A non-Claude provider without access shows that provider's summary. Otherwise the
        // five-hour and seven-day statuses are joined.
        string quota = fournisseur != AiProvider.Claude && !ModelRouter.HasAccess(config, fournisseur)
            ? (fournisseur == AiProvider.Gemini ? Texts.GetString138() : ModelRouter.ProviderDisplayName(fournisseur) + Texts.GetString933())
                + QuotaService.GetProviderSummary(config, fournisseur, mesure, config.CreditLimitFor(null)).Item1
            : BuildStatusText(Texts.GetString2321(), mesure?.CinqHeures) + Texts.GetString1945() + BuildStatusText(Texts.GetString2322(), mesure?.SeptJours);
        return Texts.GetString4790() + quota + (seul ? Texts.GetString4791() + resumeTaches.Text : Texts.GetString138());
    }

    /// <summary>
    /// Refreshes titles only for global panels whose key, once the instance suffix is stripped,
    /// matches one specific section.
    /// </summary>
    void RefreshBlocks()
    {
        foreach (CollapsiblePanel panneau in blocsGlobaux)
        {
            if (StripInstanceSuffix(panneau.Key) == Texts.GetString3224())
                panneau.RefreshTitle();
        }
    }

    bool IsPanelReplied(string cle)
    {
        // That one panel keeps its collapsed state in a separate flag. Every other panel is looked
        // up in PanneauxReplies.
        if (cle == Texts.GetString4437())
            return config.IdeesRepliees;
        return config.PanneauxReplies.Contains(cle);
    }

    void TogglePanelReplied(CollapsiblePanel panneau)
    {
        if (panneau.Key == Texts.GetString4437())
        {
            // For the special panel, the inverse of the current flag is saved.
            AppSettings.SaveOverrides(new Dictionary<string, string>
            {
                [Texts.GetString1385()] = config.IdeesRepliees ? Texts.GetString216() : Texts.GetString217()
            });
        }
        else
        {
            HashSet<string> replies = config.PanneauxReplies.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Remove fails when the key is absent, so the key is added instead. This toggles
            // membership in one step.
            if (!replies.Remove(panneau.Key))
                replies.Add(panneau.Key);
            AppSettings.SaveOverrides(new Dictionary<string, string> { [Texts.GetString1501()] = string.Join(Texts.GetString366(), replies) });
        }
        // Reloads settings before reading the new state back. It then refreshes titles and relays
        // out the panel's container, if it has one.
        config = AppSettings.LoadSettings();
        panneau.Replie = IsPanelReplied(panneau.Key);
        RefreshBlocks();
        DispositionOf(panneau)?.PerformLayout();
    }

    static string? NormalizeSection(string cle)
    {
        // Maps an instance key to its section name after stripping the suffix. One key maps to a
        // different section name. Keys with a given prefix map to themselves, and all others give
        // null.
        string nom = StripInstanceSuffix(cle);
        if (nom == Texts.GetString4450())
            return Texts.GetString4544();
        if (nom == Texts.GetString4437())
            return Texts.GetString4437();
        if (nom == Texts.GetString967())
            return Texts.GetString967();
        if (nom == Texts.GetString4451())
            return Texts.GetString4451();
        if (nom == Texts.GetString4452())
            return Texts.GetString4452();
        return nom.StartsWith(Texts.GetString4453(), StringComparison.OrdinalIgnoreCase) ? nom : null;
    }

    Control CreateDrawingSheet()
    {
        feuilleDessin = BuildSheetPanel();
        // Keeps the sheet in `feuilleDessin` and routes full-page annotation images to
        // ApplyImageToBlock.
        AnnotationDialog.PleinePage = ApplyImageToBlock;
        return feuilleDessin;
    }

    AnnotationPanel BuildSheetPanel()
    {
        // The handler object holds the sheet and attach button that its menu and open/close
        // handlers use.
        ToolsMenuHandler outils = new() { Host = this };
        outils.feuille = new AnnotationPanel(null);
        outils.joindre = Palette2.CreateButton(Texts.GetString4792(), 120, DelegateCache.Instance.OnSheetButtonClick);
        outils.joindre.FlatAppearance.BorderColor = Palette2.Vert;
        // The attach button gets a second click handler, so it runs both the callback passed to
        // CreateButton and the tools menu.
        outils.joindre.Click += outils.ShowToolsMenu;
        outils.feuille.BottomBar.Controls.AddRange(new Control[]
        {
            outils.joindre,
            Palette2.CreateButton(Texts.GetString4793(), 130, outils.HandleSheetOpen),
            Palette2.CreateButton(Texts.GetString4794(), 120, outils.HandleSheetClose),
            outils.feuille.CreateHintLabel(),
        });
        return outils.feuille;
    }

    ProjectOverviewPanel CreateProjectsPanel()
    {
        // The panel opens task pages and the community window and refreshes projects through these
        // events.
        ProjectOverviewPanel panneau = new(ouverts, orchestrateur, GetConfig2);
        panneau.OuvertureDemandee += FocusTaskPage;
        panneau.CommunauteDemandee += OpenCommunityWindow;
        panneau.ProjetsModifies += RefreshProjects;
        return panneau;
    }

    ActivityTimeline CreateHistoryPanel()
    {
        ActivityTimeline historique = new(ouverts, messages, orchestrateur, evenements, GetStatusText, IsChatRunning, GetWatches);
        historique.OuvertureDemandee += FocusTaskPage;
        historique.CommunauteDemandee += OpenCommunityWindow;
        historique.LectureDemandee += ShowMessage;
        // Each history panel is kept in `historiques` besides having its events wired.
        historiques.Add(historique);
        return historique;
    }

    void ApplyPreset(ChatView vue)
    {
        // The resolver holds this form and the view. Its methods serve as the view's file-open and
        // project-context callbacks.
        ProjectBlockResolver resolveur = new() { Owner = this, page = vue };
        resolveur.page.Recu += resolveur.OpenFile;
        resolveur.page.Destinations = BuildMenuItems;
        resolveur.page.ConversationsDemandees += ShowLauncher;
        resolveur.page.Contexte = resolveur.FindProjectForPage;
        resolveur.page.ProjetDemande += OpenPromptInClaude;
    }

    void HandlePageRequest(ChatView vue, WindowSlot emplacement)
    {
        // Requests are ignored while the view is in a conversation.
        if (vue.DansUneConversation)
            return;
        TaskListPanel? page = emplacement.Page;
        // A slot holding a task page opens the prompt for that page's project. Otherwise the view
        // navigates to a fixed destination.
        if (page != null)
        {
            OpenPromptInClaude(vue, page.Projet);
            return;
        }
        vue.NavigateTo(Texts.GetString987());
    }
}
