/*
 * Runs one AI coding session for a task or for an improvement round, then turns the outcome into
 * the task's new state. RunTaskAsync follows a fixed path: it registers the task in the
 * orchestrator's per-task maps, resolves settings and provider, picks or drops a session to
 * resume, sets the autonomy level and skills, builds the system prompt, folder list and prompt,
 * calls ClaudeRunner2.RunAgent (retrying once on some failures), then parses the reply and sets a
 * status. Its finally block always clears those maps, saves every project and dispatches ready
 * tasks. ContinueTaskAsync merges a finished task's branch, and SummarizeAsync reads that branch's
 * changes through git.
 */
using AiSelection;
using Animation;
using App.Drawing;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;

using static Resources.StringResources;

namespace App.Planning;

internal sealed partial class TaskOrchestrator
{
    /// <summary>Ce qu'une session rapporte à la fenêtre pour sa tâche.</summary>
    private sealed partial class StatusReporter
    {
        /// <summary>
        /// Back-reference used by the reporter to reach the orchestrator that owns the task being
        /// run.
        /// </summary>
        public TaskOrchestrator Orchestrator = null!;
        public Config2 tache = null!;
        public Project projet = null!;
    }

    /// <summary>L'état partagé d'une session Claude Code pendant qu'elle tourne.</summary>
    private sealed partial class SessionRunner
    {
        /// <summary>
        /// Each run creates its own runner in RunTaskAsync; the fields below are filled step by
        /// step as the run proceeds.
        /// </summary>
        public StatusReporter Reporter = null!;
        /// <summary>
        /// Same list instance as journaux[tache] from the start of RunTaskAsync, so lines added
        /// here show up wherever that map is read.
        /// </summary>
        public List<string> journal = null!;
        /// <summary>
        /// Same instance as progressions[tache]; journal lines and announcements are recorded into
        /// it to drive progress.
        /// </summary>
        public ProgressEstimator2 suivi = null!;
        public Improvement? CurrentStep;
        /// <summary>
        /// Replies still waiting to be sent with this run; set to an empty list during an
        /// improvement round.
        /// </summary>
        public List<Exchange2> reponses = null!;
        /// <summary>
        /// Provider chosen for this run; compared with the stored session's provider to decide
        /// whether resuming is possible.
        /// </summary>
        public AiProvider iaPassage;
        public List<string> dossiers = null!;
        /// <summary>
        /// Recent history appended to the reply text; it is set only when normal replies are
        /// pending.
        /// </summary>
        public string noteParties = "";
        /// <summary>
        /// Captured just before the agent starts, so progress callbacks can reach the thread that
        /// started the run.
        /// </summary>
        public SynchronizationContext? UiContext;
    }

    /// <summary>Signale le crédit au projet qui en a fixé une limite.</summary>
    private static bool NeedsCreditNote(Project projet) => projet.LimiteCredit is > 0;

    /// <summary>Applique au projet ce que la tâche a produit dans sa branche ; faux si la fusion échoue.</summary>
    internal async Task<bool> ContinueTaskAsync(Project projet, Config2 tache)
    {
        // With no branch there is nothing to merge, so the method reports failure without touching
        // the status.
        if (tache.Branche == null)
            return false;
        try
        {
            await MergeTaskBranchAsync(projet, tache, tache.Titre);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught and reported here; any other exception from
            // the merge reaches the caller.
            ErrorReporter.Report(ex, false);
            return false;
        }
        // The status becomes Appliquee only after a merge that did not throw; RefreshAll then
        // updates the views.
        tache.Statut = JobState.Appliquee;
        RefreshAll();
        return true;
    }

    /// <summary>Les changements de la branche de la tâche depuis sa base, en texte de diff ; vide sans branche.</summary>
    internal static async Task<string> SummarizeAsync(Project projet, Config2 tache)
    {
        // Both the base commit and the branch are needed for the git range, so without either one
        // GetString138() is returned as is.
        if (tache.BaseCommit == null || tache.Branche == null)
            return GetString138();
        return await GitClient.RunGitAsync(projet.Dossier, bSs(), tache.BaseCommit, tache.Branche);
    }

    /// <summary>
    /// Lance une session pour une tâche (ou un tour d'amélioration), puis range ce qu'elle a produit :
    /// réponse, coût, fichiers modifiés, limites de crédit, relances et statut final.
    /// </summary>
    private async Task RunTaskAsync(Project projet, Config2 tache)
    {
        // The reporter and the runner are built fresh for each run, so no state carries over
        // between sessions of the same task.
        StatusReporter reporter = new() { Orchestrator = this, tache = tache, projet = projet };
        SessionRunner runner = new() { Reporter = reporter };
        using CancellationTokenSource annulation = new();

        // Registering the source in enCours lets other code cancel this run; the entry is removed
        // in finally, and the using disposes the source when the method exits.
        enCours[tache] = annulation;
        // For a mod project, a task awaiting review is added to livrent; for any other mod task
        // sansLivraison is true, which later clears its version label.
        bool sansLivraison = projet.EstMod && !IsAwaitingReview(projet, tache);
        if (projet.EstMod && !sansLivraison)
            livrent.Add(tache);
        // The journal is read from disk once and kept both in journaux and on the runner, so both
        // refer to the same list.
        runner.journal = journaux[tache] = ReadJournalFile(tache).ToList();
        // TryAdd keeps the first settings map built for a project and ignores later ones.
        reglagesVus.TryAdd(projet, BuildSettingsMap(projet, AppSettings.LoadSettings()));
        // Before anything can fail, the task is marked running with a fresh start time, and old
        // pause and error data is cleared, then saved and announced.
        tache.Prioritaire = false;
        tache.Statut = JobState.EnCours;
        tache.DebutLe = DateTimeOffset.Now;
        tache.RepriseApres = null;
        tache.RaisonPause = null;
        tache.Erreur = null;
        ProjectStore.SaveProjects(projects);
        Change?.Invoke();

        try
        {
            bool annule = false;
            try
            {
                AppSettings reglages = settingsProvider();
                // When Autonomy.IsLedgerMode disagrees with the light-mode flag, the flag is
                // flipped so that the two match for the rest of the run.
                if (Autonomy.IsLedgerMode(projet, reglages) != reglages.ModeLeger)
                    reglages = reglages.WithLightMode(!reglages.ModeLeger);
                if (projet.SkillsCoupes)
                    reglages = reglages.WithSkillsForbidden(true);

                string? iaSession = tache.IaSession;
                // The provider hint is null when no session provider is stored, or when the task
                // cannot resume and has no last session; otherwise the stored provider is passed
                // so routing can prefer it.
                reglages = await ModelRouter.ResolveConfigAsync(reglages, projet,
                    iaSession == null || !tache.PeutReprendre && tache.DerniereSession == null ? null : ModelRouter.ProviderFromName(iaSession));

                runner.iaPassage = ModelRouter.ProviderOf(reglages);
                iasEnCours[tache] = (runner.iaPassage, ModelRouter.HasAccess(reglages, runner.iaPassage));
                string? noteBascule = null;
                // Pending replies are the task's exchanges that have no send date yet.
                runner.reponses = tache.Echanges.Where(Lookups.Instance.HasNoSendDate).ToList();
                runner.CurrentStep = tache.EnAmelioration ? tache.Amelioration : null;

                if (runner.CurrentStep != null)
                {
                    // An improvement round never sends user replies, so the pending list is
                    // replaced with an empty one.
                    runner.reponses = new List<Exchange2>();
                    string? depassement = CheckBudget(runner.CurrentStep, tache);
                    if (depassement != null)
                    {
                        // A budget overrun pauses the task and returns; the outer finally still
                        // runs, clearing the maps and saving.
                        await PauseTaskAsync(projet, tache, depassement);
                        return;
                    }

                    if (runner.CurrentStep.Versions.Count == 0)
                        await InitializeVersionsAsync(projet, runner.CurrentStep);
                }

                // The stored session id is used only when the task allows resuming. Otherwise,
                // pending replies restore the worktree and fall back to the last session, and a
                // fresh run prepares a new worktree.
                string? session = tache.PeutReprendre ? tache.SessionId : null;
                if (session == null)
                {
                    if (runner.reponses.Count > 0)
                    {
                        await RestoreWorktreeAsync(projet, tache);
                        session = tache.DerniereSession;
                    }
                    else
                        await PrepareWorktreeAsync(projet, tache);
                }

                bool bascule = false;
                if (session != null)
                {
                    // When the task has no stored session provider, the provider resolved from
                    // current settings is used for the comparison.
                    string iaDeSession = tache.IaSession ?? ModelRouter.ProviderKey(ModelRouter.ResolveProvider(settingsProvider(), projet));
                    if (ModelRouter.ProviderFromName(iaDeSession) != runner.iaPassage)
                    {
                        // A session cannot be resumed on a different provider, so the session is
                        // dropped and a note naming the old provider is kept for the end of the
                        // system prompt.
                        session = null;
                        string ancienne = ModelRouter.ProviderDisplayName(ModelRouter.ProviderFromName(iaDeSession));
                        noteBascule = SwitchNoteStart() + ancienne + SwitchNoteEnd();
                        string message = ProviderSwitchStart() + ancienne + ProviderSwitchMiddle() + ModelRouter.ProviderDisplayName(runner.iaPassage) + ProviderSwitchEnd();
                        Journaliser(message);
                        Annoncer(message);
                        bascule = true;
                    }
                }

                // The fallback reason is logged only when no provider switch was just announced,
                // so one run never gives both messages.
                if (!bascule)
                {
                    string? avis = ModelRouter.DescribeFallbackReason(settingsProvider(), projet, runner.iaPassage);
                    if (avis != null)
                    {
                        File.AppendAllText(tache.Journal, Horodatage() + ProviderNoticePrefix() + avis + Environment.NewLine);
                        Annoncer(avis);
                    }
                }

                // Context size is measured only for normal reply runs. A positive size means the
                // session is restarted from an exported summary instead of being resumed. For
                // example, a size of 152000 is logged as 152 with ThousandsFormat.
                long contexte = runner.CurrentStep == null && runner.reponses.Count > 0 ? ReportWriter.GetResumeContextSize(reglages, tache, session) : 0L;
                bool repriseParResume = contexte > 0L;
                if (repriseParResume)
                {
                    Journaliser(ContextResetStart() + (reglages.ModeLeger ? ContextResetLight() : GetString138()) + ContextResetMiddle()
                        + (contexte / 1000L).ToString(ThousandsFormat()) + ContextResetEnd());
                    // Dropping the session here makes the prompt come from ReportWriter.ExportTask
                    // further down rather than from runner.BuildPrompt.
                    session = null;
                }

                // A mod task not awaiting review loses its version label, except during an
                // improvement round.
                if (sansLivraison && runner.CurrentStep == null)
                    tache.Version = null;
                else if (projet.EstMod)
                {
                    // A normal task gets a new label when it starts a fresh session or has none.
                    // An improvement round gets one only in a Correction step that has not started
                    // yet or has no label.
                    if (runner.CurrentStep == null
                        ? session == null || tache.Version == null
                        : runner.CurrentStep.Etape == ReviewStep.Correction && (!runner.CurrentStep.EtapeCommencee || tache.Version == null))
                        tache.Version = BuildTaskLabel(projet, tache);
                }

                // An Analyse step always runs without a version label, overriding the choice made
                // above.
                if (runner.CurrentStep != null && runner.CurrentStep.Etape == ReviewStep.Analyse)
                    tache.Version = null;

                Directory.CreateDirectory(AppPaths.Taches);

                // The journal header names the kind of run: new or resumed session, automatic or
                // normal reply, or improvement round with its number and step.
                string libelle = runner.CurrentStep == null
                    ? runner.reponses.Count <= 0
                        ? session == null ? LabelNewSession() : LabelResumedSession()
                        : runner.reponses.All(Lookups.Instance.IsAutoMessage) ? LabelAutoReply() : LabelReply()
                    : LabelImprovementRound() + runner.CurrentStep.Tour + GetString314()
                        + (runner.CurrentStep.Etape == ReviewStep.Analyse ? LabelImprovementAnalysis() : LabelImprovementCorrection());
                File.AppendAllText(tache.Journal, SessionHeaderStart() + libelle + SessionHeaderMiddle()
                    + DateTime.Now.ToString(SessionDateFormat()) + SessionHeaderEnd() + Environment.NewLine);

                foreach (Exchange2 reponse in runner.reponses)
                    File.AppendAllText(tache.Journal, Horodatage() + ReplyLinePrefix() + reponse.Message.ReplaceLineEndings(ReplyLineBreak()) + Environment.NewLine);

                // The estimate is computed only once per cycle, since it is cleared when the task
                // is reopened. With replies, a throwaway Config2 whose Consigne joins the reply
                // texts is estimated instead of the task itself.
                tache.MinutesPrevues ??= TaskEstimator.EstimateMinutes(projet,
                    runner.reponses.Count <= 0
                        ? tache
                        : new Config2 { Consigne = string.Join(GetString242(), runner.reponses.Select(Lookups.Instance.GetMessageText)) },
                    projects);

                // Progress starts from zero for reply runs and for an improvement step not yet
                // started; otherwise it carries over the minutes already worked. DebutLe was set
                // earlier in this method, so the null-forgiving Value is safe to read.
                runner.suivi = progressions[tache] = new ProgressEstimator2(projet, tache.DebutLe!.Value,
                    runner.reponses.Count > 0 || runner.CurrentStep != null && !runner.CurrentStep.EtapeCommencee ? 0d : tache.MinutesTravail,
                    tache.MinutesPrevues!.Value);

                // The journal is reloaded because headers and replies were just appended to the
                // file. Each line that starts with '[' and is longer than 11 characters is passed
                // to the estimator without its first 11 characters.
                IReadOnlyList<string> lignes = ReadJournalFile(tache);
                runner.journal.Clear();
                foreach (string ligne in lignes)
                {
                    runner.journal.Add(ligne);
                    if (ligne.Length > 11 && ligne[0] == '[')
                        runner.suivi.RecordAction(ligne.Substring(11));
                }

                // The line count, taken again just before launch, is used later to tell whether the
                // session wrote anything, which decides whether a cut-off run can be replayed as if
                // it never started.
                int lignesAuDepart = runner.journal.Count;
                // Progress<T> posts its callbacks to the synchronization context current at
                // construction, so ApplyProgress runs on the starting thread when one exists.
                Progress<SuiviClaude.Avancement> avancement = new(runner.ApplyProgress);

                // Skill suggestion is started here and awaited only after routing, so both can run
                // at once. It is skipped for improvement rounds, for disabled auto skills and for
                // light mode. It also needs either a brand-new session with no replies or at least
                // one manual reply.
                Task<(List<string>, List<string>)>? skills =
                    runner.CurrentStep != null || !SkillManager.IsAutoSkillsEnabled(projet, reglages) || reglages.ModeLeger
                    || !(runner.reponses.Count == 0 ? session == null : runner.reponses.Any(Lookups.Instance.IsManualMessage))
                        ? null
                        : SkillManager.SuggestSkillsAsync(projet,
                            runner.reponses.Count > 0 ? string.Join(GetString274(), runner.reponses.Select(Lookups.Instance.GetMessageBody)) : tache.Consigne,
                            reglages, true);

                bool routageEchoue = false;
                // A normal task with no source, under automatic autonomy and with fresh or
                // non-automated input, is set directly to level 2 without calling the router.
                bool sansSource = runner.CurrentStep == null && HasNoTaskSource(tache, runner.reponses);

                if (sansSource && Autonomy.IsAutoAutonomy(projet)
                    && (runner.reponses.Count == 0 ? session == null : runner.reponses.Any(Lookups.Instance.IsNotAutomated)))
                {
                    Autonomy.SetAutoAutonomyLevel(projet, 2, AutonomyFirstTaskReason());
                    SuiviClaude.Cran cran = Autonomy.Crans[2];
                    string texte = AutonomyPrefix() + cran.Icone + IconSeparator() + cran.Nom + AutonomyFirstTaskEnd();
                    Noter(texte);
                    runner.suivi.RecordAction(texte);
                    ProjectStore.SaveProjects(projects);
                }
                else if (runner.CurrentStep == null && Autonomy.IsAutoAutonomy(projet)
                    && (runner.reponses.Count == 0 ? session == null : runner.reponses.Any(Lookups.Instance.IsHumanAuthored)))
                {
                    // Routing is announced before the await so the progress view shows it while
                    // the router works.
                    runner.suivi.RecordAction(AutonomyPrefix() + ModelRouter.ProviderDisplayName(runner.iaPassage) + RoutingInProgress());
                    Change?.Invoke();

                    // The routing request is the joined replies when there are any, otherwise the
                    // task's instructions. Attachment file names are appended in parentheses, and
                    // the original instructions are passed as extra context for replies.
                    string demande = runner.reponses.Count > 0
                        ? string.Join(GetString274(), runner.reponses.Select(Lookups.Instance.GetMessageContent))
                        : tache.Consigne;
                    List<string> pieces = runner.reponses.Count > 0
                        ? runner.reponses.SelectMany(Lookups.Instance.GetPieces).ToList()
                        : tache.Pieces;
                    if (pieces.Count > 0)
                        demande = demande + AttachmentsOpen() + AttachmentHelper.JoinFileNames(pieces) + CloseParenthesis();

                    (int niveau, string raison) = await Autonomy.RouteRequestAsync(projet, demande, reglages,
                        projects.Where(Lookups.Instance.HasOpenTab), EffortDialog.Mesure(), runner.reponses.Count > 0 ? tache.Consigne : null);

                    // A level of -2 is the router's failure value: the run falls back to level 0
                    // and routageEchoue changes the prompt, model and announcement further down.
                    if (niveau == -2)
                    {
                        routageEchoue = true;
                        niveau = 0;
                    }

                    // Level 4 is never kept in light mode. Otherwise it needs the ConfirmerOpenBar
                    // callback to return true; a missing callback or a false answer also drops the
                    // level to 3, with a note added to the reason.
                    if (niveau == 4 && reglages.ModeLeger)
                    {
                        niveau = 3;
                        raison += RoutingLightModeNote();
                    }
                    else if (niveau == 4)
                    {
                        if (ConfirmerOpenBar?.Invoke(projet, tache, raison) != true)
                        {
                            niveau = 3;
                            raison += RoutingRefusedNote();
                        }
                    }

                    Autonomy.SetAutoAutonomyLevel(projet, niveau, raison);
                    SuiviClaude.Cran choisi = Autonomy.Crans[niveau];
                    string annonce = !routageEchoue
                        ? AutonomyPrefix() + choisi.Icone + IconSeparator() + choisi.Nom + GetString262() + raison + CloseParenthesis()
                        : RoutingFailedPrefix() + raison + CloseParenthesis();
                    Noter(annonce);
                    runner.suivi.RecordAction(annonce);
                    Evenement?.Invoke(projet.Nom + GetString235() + annonce);
                    ProjectStore.SaveProjects(projects);
                    Change?.Invoke();
                }

                if (skills != null)
                {
                    (List<string> retenues, List<string> ecartees) = await skills;
                    tache.SkillsDemande = retenues;
                    string texte = retenues.Count == 0
                        ? NoSkills()
                        : SkillsPrefix() + string.Join(ListSeparator(), retenues)
                            + (ecartees.Count > 0 ? SkillsDiscardedPrefix() + string.Join(ListSeparator(), ecartees) + CloseParenthesis() : GetString138());
                    Noter(texte);
                    runner.suivi.RecordAction(texte);
                    Evenement?.Invoke(projet.Nom + GetString235() + texte);
                    Change?.Invoke();
                }

                // Last cancellation check before the task's autonomy snapshot is written and the
                // agent is launched.
                annulation.Token.ThrowIfCancellationRequested();
                bool auto = ShouldAutoRun(projet);
                SuiviClaude.Cran cranCourant = Autonomy.AutonomyLevelOf(projet);
                // The autonomy level, auto flag and ledger flag used for this run are copied onto
                // the task, and the security refusal data is reset for the new run.
                tache.Cran = Autonomy.AutonomyIndex(projet);
                tache.EtaitAuto = Autonomy.IsAutoAutonomy(projet);
                tache.EtaitEconome = Autonomy.IsLedgerMode(projet, reglages);
                tache.RefusSecurite = false;
                tache.Refus.Clear();
                // True only for a normal task whose pending replies are all automatic; it lowers
                // the effort through ApplyEffortOverride.
                bool toutesAuto = runner.CurrentStep == null && runner.reponses.Count > 0 && runner.reponses.All(IsAutoMessage);

                // A task flagged ToutAutoriser always gets full permissions. Otherwise
                // AutoriserEnAuto grants them only for normal tasks under automatic autonomy or
                // auto-run. Each grant is written to the file and to the on-screen journal.
                if (tache.ToutAutoriser && reglages.PermissionsTaches != PermissionsAll())
                {
                    reglages = reglages.WithPermissions(PermissionsAll());
                    File.AppendAllText(tache.Journal, Horodatage() + PermissionsForcedJournal() + Environment.NewLine);
                    runner.journal.Add(Horodatage() + PermissionsForcedDisplay());
                }
                else if (runner.CurrentStep == null && reglages.AutoriserEnAuto && reglages.PermissionsTaches != PermissionsAll())
                {
                    if (Autonomy.IsAutoAutonomy(projet) || ShouldAutoRun(projet))
                    {
                        reglages = reglages.WithPermissions(PermissionsAll());
                        File.AppendAllText(tache.Journal, Horodatage() + PermissionsAutoJournal() + Environment.NewLine);
                        runner.journal.Add(Horodatage() + PermissionsAutoDisplay());
                    }
                }

                // The credit note has two wordings, chosen by whether
                // ClaudeRunner2.ResolveCreditBanner finds a banner for the model.
                string bandeau = ClaudeRunner2.ResolveCreditBanner(reglages, Autonomy.ModelNameFor(projet, reglages, null)) == null
                    ? CreditNoteDefault()
                    : CreditNoteBanner();

                // The system prompt is the non-null parts joined in this order, with
                // OfType<string> dropping the nulls. Many parts apply only to normal tasks, and
                // the provider-switch note always comes last.
                string consigneSysteme = string.Join(GetString274(), new string?[]
                {
                    runner.CurrentStep == null ? BuildDossierMessage(projet) : DescribeImprovement(projet, runner.CurrentStep),
                    runner.CurrentStep == null ? BuildConsigneMessage(projet) : null,
                    runner.CurrentStep == null && !routageEchoue && !sansSource && NeedsCreditNote(projet) && !reglages.ModeLeger ? bandeau : null,
                    runner.CurrentStep == null && auto ? ConsigneAutomatique : null,
                    runner.CurrentStep == null && (auto || Autonomy.IsAutoAutonomy(projet)) ? ConsigneBudget : null,
                    runner.CurrentStep == null ? routageEchoue ? RoutingFailedInstruction() : cranCourant.Consigne : null,
                    reglages.ModeLeger ? LightModeInstruction() : null,
                    runner.CurrentStep == null ? IdeaTreeBuilder.BuildTreeSummary(projet) : null,
                    BuildDescriptionNote(projet),
                    runner.CurrentStep == null ? ProfileMemory.BuildLearningPrompt(projet, reglages, GetGroupGuideText(projet)) : null,
                    projet.EstMod && (runner.CurrentStep == null || runner.CurrentStep.Etape != ReviewStep.Analyse) ? ModLocator.BuildSummaryText(projet, tache, reglages) : null,
                    ModDependencyHelper.BuildOtherModsMessage(projet, tache, ouverts),
                    runner.CurrentStep == null ? ContextResolver.BuildSubjectSection(projet, tache) : null,
                    ProjectLinker.BuildLinkSummary(projet, ouverts),
                    CloudPaths.BuildReport(projet, !(ModelRouter.FallbackProvider(reglages, ModelRouter.ProviderOf(reglages)) is AiProvider.ChatGpt or AiProvider.Gemini), null),
                    BuildGroupGuide(projet, reglages.EconomiserCredit ? projet.Nom + GetString242() + tache.Consigne : null),
                    BuildResumeNote(projet),
                    ProjectFolderService.BuildTooltip(projet, tache, ModListStore.LoadOrCreateMods(projects).Select(Lookups.Instance.GetDisplayName).ToList()),
                    SkillManager.BuildSkillsPrompt(projet, reglages, tache.SkillsDemande),
                    Translator.ConsigneIA,
                    noteBascule
                }.OfType<string>());

                // Folders the agent may use: project, mod folders, existing related folders,
                // subjects, links, cloud paths, instruction folders, learning folders and
                // attachment folders. Distinct ignores case, so the same path written in a
                // different case is kept once.
                runner.dossiers = new[] { projet.Dossier }
                    .Concat(projet.EstMod ? ModLocator.GetExistingFolders(projet, reglages) : Array.Empty<string>())
                    .Concat(tache.Concernes.Where(Directory.Exists))
                    .Concat(runner.CurrentStep == null ? ContextResolver.ListSubjectPaths(projet, tache) : new List<string>())
                    .Concat(ProjectLinker.GetExistingLinkedFolders(projet, ouverts))
                    .Concat(CloudPaths.GetExistingPaths(projet))
                    .Concat(FolderResolver.ResolveFolders(projet.BuildInstructions()))
                    .Concat(GetGroupGuideLines(projet))
                    .Concat(runner.CurrentStep != null ? Array.Empty<string>() : ProfileMemory.EnsureLearningFolders(reglages))
                    .Concat(tache.Pieces.Count <= 0 && !runner.reponses.Any(Lookups.Instance.HasPieces) || !Directory.Exists(AppPaths.Pieces)
                        ? Array.Empty<string>()
                        : new[] { AppPaths.Pieces })
                    .Concat(tache.Pieces.Concat(runner.reponses.SelectMany(Lookups.Instance.GetPieceList))
                        .Select(Lookups.Instance.GetDirectoryOrSelf).OfType<string>().Where(Lookups.Instance.IsExternalDirectory))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Routing failure replaces the model with GetString223() and the effort with
                // GetString138(); otherwise the model id from PickModelInfo takes precedence when
                // one is found.
                string modele = Autonomy.ModelNameFor(projet, reglages, null);
                string effort = Autonomy.DefaultModelName(projet, reglages);
                if (toutesAuto)
                    effort = Autonomy.ApplyEffortOverride(effort, true);

                if (routageEchoue)
                {
                    modele = GetString223();
                    effort = GetString138();
                }
                else
                {
                    SuiviClaude.ModeleIa? info = Autonomy.PickModelInfo(projet, reglages, runner.iaPassage, null);
                    if (info is not null)
                        modele = info.Id;
                }

                // For a normal task, the base budget is multiplied by BudgetFois clamped to 1..4
                // and rounded to cents. With a base of 2.5 and BudgetFois 2, the budget is 5.00;
                // with BudgetFois 0 the clamp gives 2.5.
                double budget = Math.Round(Autonomy.TaskBudget(projet, reglages, null)
                    * (runner.CurrentStep == null ? Math.Clamp(tache.BudgetFois, 1d, 4d) : 1d), 2);

                // tache.Ia holds the model alone when the model contains GetString223() or the
                // effort is GetString138(), and otherwise model plus effort.
                tache.Ia = modele.Contains(GetString223(), StringComparison.OrdinalIgnoreCase) || effort == GetString138()
                    ? modele
                    : modele + GetString314() + effort;

                // For a non-Claude provider, or Claude with access, the label uses the catalogue's
                // display name. It falls back to the provider name or the raw model name.
                if (ModelRouter.ProviderOf(reglages) != AiProvider.Claude || ModelRouter.HasAccessToCurrent(reglages))
                {
                    string nomModele = ModelRouter.ResolveModelName(reglages, modele);
                    string affiche = ModelRouter.FindModelById(ModelRouter.ProviderOf(reglages), nomModele)?.Nom
                        ?? (nomModele == GetString138() ? ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(reglages)) : nomModele);
                    tache.Ia = effort == GetString138() || nomModele.Contains(GetString223(), StringComparison.OrdinalIgnoreCase)
                        ? affiche
                        : affiche + GetString314() + effort;
                }

                runner.noteParties = runner.CurrentStep == null && runner.reponses.Count > 0
                    ? TaskSummary.BuildRecentHistory(this, projet, tache)
                    : GetString138();

                string texteReponses = string.Join(GetString274(), runner.reponses.Select(FormatReply))
                    + AttachmentHelper.BuildAttachmentHeader(runner.reponses.SelectMany(Lookups.Instance.GetPieceItems).ToList())
                    + runner.noteParties;

                // A summary resume sends the exported task report as the prompt; otherwise the
                // runner builds the prompt for the current session, which may be null.
                string invite = repriseParResume
                    ? ReportWriter.ExportTask(projet, tache, runner.reponses, texteReponses)
                    : runner.BuildPrompt(session);

                // Replies are stamped as sent before launch; a cut-off run that wrote nothing
                // clears these stamps again further down.
                foreach (Exchange2 reponse in runner.reponses)
                    reponse.EnvoyeLe = DateTimeOffset.Now;

                string? consigneReprise = repriseParResume ? ResumeFromSummaryNote() : null;
                if (repriseParResume)
                    runner.dossiers.Add(ReportWriter.GetTaskFolder(tache));

                // The step is marked started and saved before launch. On the next run this keeps
                // its Correction version label and stops progress from being reset.
                if (runner.CurrentStep != null)
                {
                    runner.CurrentStep.EtapeCommencee = true;
                    ProjectStore.SaveProjects(projects);
                }

                // Captured here, right before launch, for callbacks made while the agent runs.
                runner.UiContext = SynchronizationContext.Current;
                string regles = CloudPaths.WriteRulesFile(projet);
                string? commande = CloudPaths.GetCommandLine(projet);
                if (commande != null)
                    Noter(commande);

                string? systeme = consigneSysteme == GetString138() ? null : consigneSysteme;
                // The count is taken again after the notes above were added, so only lines written
                // during the session change it.
                lignesAuDepart = runner.journal.Count;

                SuiviClaude.FinClaude fin = await ClaudeRunner2.RunAgent(reglages, modele, effort, tache.Espace, invite, session, systeme,
                    runner.dossiers, tache.Journal, avancement, annulation.Token, budget, runner.OpenChannel(), consigneReprise, regles);

                // When resuming a stored session fails because the session was not found, the
                // agent is run once more without a session, using a fresh prompt and no resume
                // note.
                if (fin.Erreur
                    && (runner.reponses.Count > 0 && session == tache.DerniereSession || runner.CurrentStep != null)
                    && session != null
                    && fin.Texte.Contains(SessionNotFoundMarker(), StringComparison.OrdinalIgnoreCase))
                {
                    session = null;
                    fin = await ClaudeRunner2.RunAgent(reglages, modele, effort, tache.Espace, runner.BuildPrompt(null), null, systeme,
                        runner.dossiers, tache.Journal, avancement, annulation.Token, budget, runner.OpenChannel(), null, regles);
                }

                // An error mentioning a limit while a session was resumed clears every stored
                // session id. The run restarts once from an exported summary, or for an
                // improvement round from a fresh prompt, and the task folder is added to the
                // folders.
                if (fin.Erreur && session != null && ContainsLimitKeyword(fin.Texte))
                {
                    string texte = SessionRestartNote();
                    Journaliser(texte);
                    Annoncer(texte);
                    session = null;
                    tache.DerniereSession = null;
                    tache.SessionId = null;

                    string nouvelleInvite = runner.CurrentStep != null
                        ? runner.BuildPrompt(null)
                        : ReportWriter.ExportTask(projet, tache, runner.reponses, runner.reponses.Count > 0 ? texteReponses : SummaryPlaceholder());
                    if (runner.CurrentStep == null && !runner.dossiers.Contains(ReportWriter.GetTaskFolder(tache)))
                        runner.dossiers.Add(ReportWriter.GetTaskFolder(tache));

                    fin = await ClaudeRunner2.RunAgent(reglages, modele, effort, tache.Espace, nouvelleInvite, null, systeme,
                        runner.dossiers, tache.Journal, avancement, annulation.Token, budget, runner.OpenChannel(),
                        runner.CurrentStep == null ? ResumeFromSummaryNote() : null, regles);
                }

                canaux.Remove(tache);
                // A run that returns no session id keeps the previous id; the provider is recorded
                // only when a new id arrives.
                tache.SessionId = fin.SessionId ?? tache.SessionId;
                if (fin.SessionId != null)
                    tache.IaSession = ModelRouter.ProviderKey(runner.iaPassage);

                // A per-token error that reads as a quota message is treated as a limit with a
                // reset one hour from now.
                if (fin.Erreur && !fin.Limite && fin.AuJeton && QuotaTracker.IsQuotaMessage(fin.Texte))
                    fin = fin with { Limite = true, Reset = DateTimeOffset.Now.AddHours(1d) };

                // A limit marks the provider exhausted until the reset; a clean run clears that
                // mark; other errors leave it unchanged.
                if (fin.Limite)
                    QuotaTracker.MarkExhausted(runner.iaPassage, fin.Reset, QuotaReason());
                else if (!fin.Erreur)
                    QuotaTracker.ClearExhausted(runner.iaPassage);

                // Per-token runs take the cost reported by the agent; otherwise ComputeSessionCost
                // decides. The record uses the token model id for per-token runs and the chosen
                // model otherwise.
                double cout = ComputeSessionCost(tache, session, fin);
                if (fin.AuJeton)
                    cout = fin.CoutUsd;
                tache.CoutUsd += cout;
                if (fin.Contexte > 0L)
                    tache.ContexteFin = fin.Contexte;
                ClaudeUsage.AppendRecord(projet.Nom, tache,
                    fin.AuJeton ? ModelRouter.ModelTokensId(reglages, ModelRouter.ProviderOf(reglages)) : modele, cout, fin.AuJeton);

                (string texteNet, bool appliquer, bool suiteDemandee, bool plusDeBudget) = ClaudeRunner2.ExtractFlagsAndStrip(fin.Texte);
                // An apply request is remembered in appliquerDemandes and acted on only if the
                // task ends with changed files.
                if (appliquer && runner.CurrentStep == null)
                    appliquerDemandes.Add(tache);

                // The budget is raised only for a normal task with no limit or cut-off. The budget
                // must have been hit, or the reply must ask for more budget without an error, and
                // fewer than 4 trailing exchanges may exist.
                bool relanceBudget = runner.CurrentStep == null && !fin.Limite && fin.Coupure == null
                    && (fin.BudgetAtteint || plusDeBudget && !fin.Erreur) && CountTrailingExchanges(tache) < 4;
                if (relanceBudget)
                {
                    double avant = Autonomy.TaskBudget(projet, reglages, null) * Math.Clamp(tache.BudgetFois, 1d, 4d);
                    // BudgetFois doubles from at least 1, capped at 4: 1 gives 2, 2 gives 4, and 4
                    // stays 4. A value of 0.5 is first raised to 1, so it becomes 2.
                    tache.BudgetFois = Math.Min(4d, Math.Max(1d, tache.BudgetFois) * 2d);
                    double apres = Autonomy.TaskBudget(projet, reglages, null) * tache.BudgetFois;
                    string texte = BudgetRaiseStart() + avant.ToString(BudgetFormat()) + BudgetRaiseMiddle() + apres.ToString(BudgetFormat()) + BudgetRaiseEnd();
                    Noter(texte);
                    runner.suivi.RecordAction(texte);
                    Evenement?.Invoke(projet.Nom + GetString235() + texte + GetString232());
                    if (fin.BudgetAtteint)
                        fin = fin with { Erreur = false, Texte = fin.Texte.Trim() == GetString138() || fin.Erreur ? BudgetReachedText() : fin.Texte };
                }

                (string sansResume, string? reponseCommunaute) = ClaudeRunner2.ExtractSummaryBlock(texteNet);
                if (reponseCommunaute != null)
                    tache.ReponseCommunaute = reponseCommunaute;
                (string sansPropositions, List<string> propositions) = ClaudeRunner2.Diagnostics(sansResume);
                tache.Propositions = propositions;
                (string sansBoutons, List<string> boutons) = ClaudeRunner2.ExtractCheckItems(sansPropositions);
                tache.Boutons = boutons;
                (string sansIdees, List<string> idees) = ClaudeRunner2.ExtractBulletList(sansBoutons);
                (string sansLecons, List<string> lecons) = ClaudeRunner2.ExtractNumberedList(sansIdees);
                (string texteFinal, string? dossierDemande) = ClaudeRunner2.ExtractFirstMatch(sansLecons);

                // Default buttons are used only when the reply gave neither buttons nor proposals
                // and did not fail.
                if (boutons.Count == 0 && propositions.Count == 0 && !fin.Erreur)
                    tache.Boutons = SuiviClaude.BoutonClaude.ParDefaut(ClaudeRunner2.ExtractFlags(texteFinal).Item1);

                if (dossierDemande != null)
                    ProjectFolderService.ApplyFolderInput(projet, dossierDemande);

                // Learned lines are parsed and noted only for normal tasks when learning is
                // enabled in the settings.
                if (runner.CurrentStep == null && lecons.Count > 0 && reglages.Apprendre)
                {
                    foreach (string lecon in ProfileMemory.ParseLearnedLines(projet, GetGroupGuideText(projet), lecons))
                    {
                        Noter(lecon);
                        runner.suivi.RecordAction(lecon);
                    }
                }

                // After a budget raise, an empty final text becomes the budget-reached text so the
                // result is not blank.
                fin = fin with { Texte = relanceBudget && texteFinal.Trim() == GetString138() ? BudgetReachedText() : texteFinal };

                if (runner.CurrentStep == null && idees.Count > 0)
                    IdeaTreeBuilder.ApplyIdeaLines(projet, tache, idees);

                if (fin.Limite)
                {
                    // When the limit makes routing pick another provider, the task goes back to
                    // the queue as a priority with no resume time and returns; finally then
                    // dispatches it.
                    AiProvider suivant = ModelRouter.EffectiveProvider(settingsProvider(), projet, null);
                    if (suivant != runner.iaPassage)
                    {
                        tache.Statut = JobState.EnAttente;
                        tache.RepriseApres = null;
                        tache.Prioritaire = true;
                        string texte = ProviderSwitchStart() + ModelRouter.ProviderDisplayName(runner.iaPassage) + ProviderSwitchMiddle()
                            + ModelRouter.ProviderDisplayName(suivant) + ProviderSwitchLimitEnd();
                        Noter(texte);
                        Annoncer(texte);
                        ErrorLog.WriteLog(
                            ModelRouter.ProviderDisplayName(runner.iaPassage) + LimitLogTitleMiddle() + projet.Nom + CloseParenthesis(),
                            LimitLogDetailStart() + ModelRouter.ProviderDisplayName(runner.iaPassage) + LimitLogDetailEnd(),
                            LimitSwitchHintStart() + ModelRouter.ProviderDisplayName(suivant) + LimitSwitchHintMiddle()
                                + ModelRouter.ProviderDisplayName(runner.iaPassage) + LimitSwitchHintEnd());
                        return;
                    }
                }

                if (fin.Limite)
                {
                    tache.Statut = JobState.AttenteReset;
                    // Same provider: the task waits until the reported reset, or 30 minutes from
                    // now, plus 10 seconds. For a reset at 14:00:00, the task resumes after
                    // 14:00:10.
                    tache.RepriseApres = (fin.Reset ?? DateTimeOffset.Now.AddMinutes(30d)).AddSeconds(10d);
                    Evenement?.Invoke(projet.Nom + ResetEventMiddle() + tache.Titre + ResetEventTime()
                        + TextFormatter.FormatTime(tache.RepriseApres.Value) + GetString232());
                    ErrorLog.WriteLog(
                        LogTaskPrefix() + tache.Titre + LogTaskSeparator() + projet.Nom + LogTaskPausedEnd(),
                        LimitLogDetailStart() + ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(reglages)) + LimitLogDetailEnd(),
                        ResetHintStart() + TextFormatter.FormatTime(tache.RepriseApres.Value) + ResetHintEnd());
                    return;
                }

                string? coupure = fin.Coupure;
                // A cut-off run is paused instead of failed only when ConserverCompte is set;
                // otherwise it continues as an ordinary result.
                if (coupure != null && reglages.ConserverCompte)
                {
                    tache.Statut = JobState.EnAttente;
                    tache.RaisonPause = coupure;
                    tache.Erreur = TextFormatter.Truncate(fin.Texte, 300);
                    // When the journal did not grow, the run is treated as never started. A
                    // session id is cleared only if this run opened a new session, and reply
                    // stamps are reset so the replies are sent again.
                    if (session == null && runner.journal.Count == lignesAuDepart)
                        tache.SessionId = null;
                    if (runner.journal.Count == lignesAuDepart)
                    {
                        foreach (Exchange2 reponse in runner.reponses)
                            reponse.EnvoyeLe = null;
                    }

                    string nomIa = ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(reglages));
                    Evenement?.Invoke(projet.Nom + EventTaskOpen() + tache.Titre + CutEventMiddle()
                        + (coupure == CutReasonCredit() ? nomIa + CutCreditLabel() : nomIa + CutOtherLabel()) + CutEventEnd());
                    ErrorLog.WriteLog(
                        LogTaskPrefix() + tache.Titre + LogTaskSeparator() + projet.Nom + LogTaskPausedEnd(),
                        coupure == CutReasonCredit() ? nomIa + CutCreditDetail() : nomIa + CutOtherDetail(),
                        coupure == CutReasonCredit() ? CutCreditHint() : CutOtherHint());
                    Coupure?.Invoke(coupure);
                    return;
                }

                if (runner.CurrentStep != null)
                {
                    // Improvement rounds end in HandleImprovementEndAsync and skip the task result
                    // handling below.
                    await HandleImprovementEndAsync(projet, tache, runner.CurrentStep, fin);
                    return;
                }

                if (!fin.Erreur)
                {
                    // A message queued while the agent ran takes the report and buttons. The task
                    // returns to waiting so that message is sent next, and result, files and
                    // status are left as they were.
                    Exchange2? echange = tache.Echanges.FirstOrDefault(Lookups.Instance.IsNotYetSent);
                    if (echange != null)
                    {
                        echange.CompteRenduAvant ??= fin.Texte;
                        if (echange.Boutons.Count == 0)
                            echange.Boutons = tache.Boutons.ToList();
                        StoreConclusion(tache, fin.Texte);
                        tache.Propositions = new List<string>();
                        tache.Boutons = new List<string>();
                        tache.Statut = JobState.EnAttente;
                        tache.MinutesPrevues = null;
                        return;
                    }
                }

                tache.Resultat = fin.Texte;
                // Changed files are counted before the checks below, because they decide the final
                // status and the workspace removal.
                tache.FichiersModifies = await LoadChangedFilesAsync(tache, projet);

                if (!fin.Erreur)
                {
                    Exchange2? enAttente = tache.Echanges.FirstOrDefault(Lookups.Instance.IsPendingHuman);
                    if (enAttente != null)
                    {
                        Retenir(enAttente);
                        Rouvrir();
                        return;
                    }
                }

                // The subject check runs at most once per task id, because TryAdd fails once an
                // entry exists. It is skipped after errors, continuation or budget requests, quota
                // messages, or when ContextResolver finds no subject.
                if (!fin.Erreur && !suiteDemandee && !relanceBudget && !IsQuotaMessage(fin.Texte) && !VerificationsBoutons.ContainsKey(tache.Id))
                {
                    string? sujet = ContextResolver.BuildPrompt(projet, tache);
                    if (sujet != null && VerificationsBoutons.TryAdd(tache.Id, 0))
                    {
                        string texte = SubjectCheckStart() + Path.GetFileName(sujet) + LogTaskSeparator() + sujet + SubjectCheckMiddle()
                            + ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(reglages)) + SubjectCheckEnd();
                        Noter(texte);
                        runner.suivi.RecordAction(texte);
                        // Concernes is copied before Submit and put back afterwards, so the list
                        // is the same after the check message is submitted.
                        List<string> concernes = tache.Concernes.ToList();
                        Submit(projet, tache, ContextResolver.FormatPromptHeader(sujet, projet.Dossier), Array.Empty<string>(), true, null, false);
                        tache.Concernes = concernes;
                        Exchange2? derniere = tache.Echanges.LastOrDefault(Lookups.Instance.IsPendingAutoMessage);
                        if (derniere != null)
                            Retenir(derniere);
                        Rouvrir();
                        return;
                    }
                }

                // The workspace is removed with a flag telling whether any file changed.
                await RemoveWorkspaceAsync(projet, tache, tache.FichiersModifies > 0);
                tache.FinLe = DateTimeOffset.Now;
                // The delivered version is recorded only when the mod's version label was actually
                // found by ModLocator.
                if (projet.EstMod && tache.Version != null && ModLocator.HasVersion(projet, tache.Version))
                    tache.VersionLivree = tache.Version;

                if (fin.Erreur)
                {
                    tache.Statut = JobState.Echec;
                    tache.Erreur = TextFormatter.Truncate(NormalizeMessage(fin.Texte), 300);
                    Evenement?.Invoke(projet.Nom + EventFailedMiddle() + tache.Titre + GetString294());
                    (string titreErreur, string detailErreur) = ErrorLog.ClassifyError(fin.Texte);
                    ErrorLog.WriteLog(LogTaskPrefix() + tache.Titre + LogTaskSeparator() + projet.Nom + LogTaskFailedEnd(), titreErreur, detailErreur);
                }
                else if (tache.FichiersModifies > 0)
                {
                    tache.Statut = JobState.Terminee;
                    string version = !projet.EstMod || tache.Version == null
                        ? GetString138()
                        : tache.VersionLivree != null
                            ? ListSeparator() + tache.VersionLivree + DeliveredVersionEnd()
                            : PendingVersionStart() + tache.Version + PendingVersionEnd();

                    if (projet.EstMod && tache.Version != null && tache.VersionLivree == null)
                        ErrorLog.WriteLog(
                            LogTaskPrefix() + tache.Titre + LogTaskSeparator() + projet.Nom + UndeliveredVersionMiddle() + tache.Version + PendingVersionEnd(),
                            UndeliveredFolderStart() + Path.Combine(projet.DossierLivraison ?? GetString138(), tache.Version ?? GetString138()) + UndeliveredFolderEnd(),
                            UndeliveredHint());

                    // The merge is attempted only when an apply request was stored for this task,
                    // because Remove returns false otherwise and && skips the call.
                    bool applique = appliquerDemandes.Remove(tache) && await ContinueTaskAsync(projet, tache);
                    reporter.ReportStatus(!applique
                        ? projet.Nom + EventTaskOpen() + tache.Titre + EventFilesChanged() + TextFormatter.CountLabel(tache.FichiersModifies, FileWord())
                            + EventFilesSeparator() + version + GetString232()
                        : projet.Nom + EventTaskOpen() + tache.Titre + EventAppliedFiles() + TextFormatter.CountLabel(tache.FichiersModifies, FileWord())
                            + CloseParenthesis() + version + GetString232());
                }
                else
                {
                    tache.Statut = JobState.AucunChangement;
                    reporter.ReportStatus(projet.Nom + EventTaskOpen() + tache.Titre + EventNoChange());
                }

                // Only a no-change result can be finished; it is finished under auto-run, or when
                // the result does not end with a question mark.
                tache.Finie = tache.Statut == JobState.AucunChangement
                    && (ShouldAutoRun(projet) || !(tache.Resultat?.TrimEnd().EndsWith('?') ?? false));
                SplitTask(projet, tache);

                // A human message still unsent reopens the task and clears its end time, taking
                // priority over the automatic continuations below.
                Exchange2? nonEnvoye = tache.Echanges.FirstOrDefault(Lookups.Instance.IsUnsentHuman);
                if (nonEnvoye != null)
                {
                    Retenir(nonEnvoye);
                    Rouvrir();
                    tache.FinLe = null;
                    return;
                }

                // After a budget raise, a continuation message is submitted automatically so the
                // task resumes with the higher budget.
                if (relanceBudget && !fin.Erreur)
                {
                    Submit(projet, tache, BudgetContinueMessage(), Array.Empty<string>(), true, null, false);
                    tache.MinutesPrevues = null;
                    return;
                }

                if (runner.CurrentStep == null && !fin.Erreur && !suiteDemandee && IsQuotaMessage(fin.Texte))
                {
                    // The first AddOrUpdate stores 1 for the task id. Relaunches continue while
                    // the returned value is at most 2, after that the run ends normally.
                    if (RelancesAttente.AddOrUpdate(tache.Id, 1, Lookups.Instance.IncrementIndex) <= 2)
                    {
                        Evenement?.Invoke(projet.Nom + WaitRelaunchMiddle() + tache.Titre + WaitRelaunchEnd());
                        Submit(projet, tache, WaitRelaunchMessage(), Array.Empty<string>(), true, null, false);
                        tache.MinutesPrevues = null;
                        return;
                    }
                }

                if (!fin.Erreur && ShouldAutoRun(projet))
                {
                    // Under auto-run, a requested continuation or a failure tail without auto mode
                    // submits another turn. This stops once the trailing turns reach
                    // Autonomy.StepCount, and the step limit is then announced.
                    if (suiteDemandee || !auto && HasFailureTail(tache))
                    {
                        int etapes = Autonomy.StepCount(projet);
                        if (CountTrailingTurns(tache) < etapes)
                        {
                            Evenement?.Invoke(projet.Nom + AutoContinueMiddle() + tache.Titre + AutoContinueEnd());
                            Submit(projet, tache, auto ? AutoContinueMessage() : ContinueMessage(), Array.Empty<string>(), true, null, false);
                            tache.MinutesPrevues = null;
                            return;
                        }

                        Evenement?.Invoke(projet.Nom + StepLimitStart() + etapes + StepLimitMiddle() + tache.Titre + StepLimitEnd());
                    }
                }

                OnClaudeFinished(projet, tache, fin);
                TacheFinie?.Invoke(projet, tache);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only sets a flag; the status is chosen after the try, based on stop
                // and suspension requests.
                annule = true;
            }
            catch (Exception ex) when (TryPauseAfterCopyError(tache, ex))
            {
                ErrorReporter.Report(ex, false);
                ErrorLog.WriteLog(LogTaskPrefix() + tache.Titre + LogTaskSeparator() + projet.Nom + LogTaskPausedEnd(),
                    TransientFailureDetail(), TransientFailureHint());
                Evenement?.Invoke(projet.Nom + EventTaskOpen() + tache.Titre + TransientFailureEvent());
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, false);
                ErrorLog.WriteLog(LogTaskPrefix() + tache.Titre + LogTaskSeparator() + projet.Nom + LogTaskErrorEnd(), ex.Message, ErrorHint());
                tache.Statut = JobState.Echec;
                tache.Erreur = NormalizeMessage(ex.Message);
                tache.FinLe = DateTimeOffset.Now;
                // A failed improvement round is closed as Fini with the error text as its end.
                if (tache.EnAmelioration)
                {
                    tache.Amelioration.Etape = ReviewStep.Fini;
                    tache.Amelioration.Fin = ImprovementErrorPrefix() + ex.Message;
                }

                Evenement?.Invoke(projet.Nom + EventFailedMiddle() + tache.Titre + LogTaskSeparator() + ex.Message + CloseParenthesis());
                TacheFinie?.Invoke(projet, tache);
            }

            if (annule)
            {
                // A requested improvement stop pauses with its reason, unless the application is
                // closing. A recorded suspension, without an explicit stop, waits until its resume
                // time and uses a reason when one exists.
                if (tache.EnAmelioration && tache.Amelioration.Stop && !fermeture)
                {
                    arretsDemandes.Remove(tache);
                    await PauseTaskAsync(projet, tache, tache.Amelioration.MotifArret);
                }
                else if (!arretsDemandes.Contains(tache) && suspensions.Remove(tache, out DateTimeOffset reprise))
                {
                    tache.Statut = JobState.AttenteReset;
                    tache.RepriseApres = reprise;
                    Evenement?.Invoke(!raisonsSuspension.Remove(tache, out string? raison)
                        ? projet.Nom + SuspendedEventMiddle() + tache.Titre + SuspendedEventUntil() + TextFormatter.FormatTime(reprise) + SuspendedEventEnd()
                        : projet.Nom + EventTaskOpen() + tache.Titre + SuspendedReasonMiddle() + raison + SuspendedReasonEnd());
                }
                else
                {
                    // An explicit stop gives Arretee only when nothing blocks the task; every
                    // other cancellation puts it back to waiting and unfinished.
                    tache.Statut = arretsDemandes.Remove(tache) && GetFirstBlocker(projet, tache) == null ? JobState.Arretee : JobState.EnAttente;
                    tache.Finie = false;
                }
            }
        }
        finally
        {
            // An apply request survives only while the task is waiting, so a later run can still
            // apply it.
            if (tache.Statut is not (JobState.EnAttente or JobState.AttenteReset))
                appliquerDemandes.Remove(tache);
            // Minutes worked accumulate across runs from this run's start time.
            if (tache.DebutLe is DateTimeOffset debut)
                tache.MinutesTravail += (DateTimeOffset.Now - debut).TotalMinutes;
            // Every per-task map entry is removed whatever the exit path, then projects are saved
            // and the next ready tasks are dispatched.
            suspensions.Remove(tache);
            raisonsSuspension.Remove(tache);
            iasEnCours.Remove(tache);
            enCours.Remove(tache);
            livrent.Remove(tache);
            canaux.Remove(tache);
            journaux.Remove(tache);
            progressions.Remove(tache);
            ProjectStore.SaveProjects(projects);
            Change?.Invoke();
            DispatchReadyTasks();
        }

        string Horodatage() => JournalOpen() + DateTime.Now.ToString(JournalTimeFormat());

        // Writes to the journal file only; the in-memory journal is not updated.
        void Journaliser(string texte) =>
            File.AppendAllText(tache.Journal, Horodatage() + GetString320() + texte + Environment.NewLine);

        // Writes the line both to the file and to the in-memory journal, so the view matches the
        // file.
        void Noter(string texte)
        {
            Journaliser(texte);
            runner.journal.Add(Horodatage() + GetString320() + texte);
        }

        void Annoncer(string texte) =>
            Evenement?.Invoke(projet.Nom + EventTaskOpen() + tache.Titre + EventTaskClose() + texte + GetString232());

        // Gives an exchange the current result and buttons only where it has none yet, so earlier
        // values are kept.
        void Retenir(Exchange2 echange)
        {
            echange.CompteRenduAvant ??= tache.Resultat;
            if (echange.Boutons.Count == 0)
                echange.Boutons = tache.Boutons.ToList();
        }

        // Stores the summary or result as the conclusion, then clears the outputs and estimate so
        // the task waits for the next message.
        void Rouvrir()
        {
            StoreConclusion(tache, tache.Bilan ?? tache.Resultat);
            tache.Erreur = null;
            tache.Bilan = null;
            tache.Resultat = null;
            tache.PourToi = new();
            tache.Propositions = new List<string>();
            tache.Boutons = new List<string>();
            tache.Finie = false;
            tache.Statut = JobState.EnAttente;
            tache.MinutesPrevues = null;
        }
    }
}
