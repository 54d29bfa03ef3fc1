/*
 * Runs the main form's asynchronous workflows: waiting for blocking windows, checking model
 * providers, refreshing the usage quota, creating modules and projects, closing projects and
 * sending chat messages. RefreshUsageAsync uses the actualisationEnCours flag to refuse a second
 * concurrent refresh, and every path through it ends by calling ScheduleReset. Project creation
 * and closing update the shared projets, pagesProjets and ouverts collections, which later saves
 * and tab rebuilds rely on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Polls, waiting Largeur between checks, while another window blocks. Returns false if the
    /// form was disposed or quitter was set during the wait.
    /// </summary>
    private async Task<bool> CheckPendingWorkAsync()
    {
        while (!IsDisposed && !quitter && IsAnotherWindowBlocking())
            await Task.Delay(Largeur);
        return !IsDisposed && !quitter;
    }

    /// <summary>
    /// Returns true at once when no provider passes IsAbsent. Otherwise all checks run
    /// concurrently, and Task.WhenAll returns results in the same order as fournisseurs. The result
    /// is true only if every check reports absent.
    /// </summary>
    private async Task<bool> CheckProvidersAbsentAsync()
    {
        var checker = new AbsenceChecker();
        checker.conf = AppSettings.LoadSettings();
        var fournisseurs = ModelRouter.Toutes.Where(checker.IsAbsent).ToList();
        if (fournisseurs.Count == 0) return true;
        checker.absentes = await Task.WhenAll(fournisseurs.Select(checker.CheckAbsentAsync));
        WriteGate.SetAbsences(fournisseurs.Select(checker.PairWithAbsence));
        return checker.absentes.All(absente => absente);
    }

    public async Task RefreshUsageAsync()
    {
        minuterieReset.Stop();
        controlePrevu = null;
        // && binds tighter than ||, so this exits when there are no open projects of either kind,
        // or when a refresh is already running.
        if (!HasOpenProjects() && !HasOpenClaudeProjects() || actualisationEnCours) { ScheduleReset(); return; }
        config = AppSettings.LoadSettings();
        // When the quota page should not be opened, the usage read is skipped, but ready tasks are
        // still dispatched.
        if (!ShouldOpenQuotaPage())
        {
            Notify(StringResources.ClaudeUnavailableStart() + ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(config)) + StringResources.ClaudeUnavailableEnd());
            orchestrateur.DispatchReadyTasks();
            RefreshStatus();
            ScheduleReset();
            return;
        }
        // The flag is set before the first await, so a call that overlaps this one stops at the
        // guard above.
        actualisationEnCours = true;
        UpdateQuotaDisplay();

        try
        {
            var mesure = await ClaudeUsageReader.ReadUsageAsync(config.ResolveClaudeExe());
            actualisationEnCours = false;
            derniereErreur = null;
            ApplyMeasure(mesure);
            if (mesure.Bloque)
            {
                // Takes the latest reset time among blocked windows. For example, resets at 14:00
                // and 16:00 give 16:00 plus MargeReset. With no blocked window, DefaultIfEmpty
                // yields DateTimeOffset's default, which is earlier than now, so the retry is
                // scheduled without a time.
                var bloque = UsageWindows.GetWindowRows(mesure).Select(x => x.Item2)
                    .Where(f => f is { Bloque: true } && f.Reinitialisation.HasValue)
                    .Select(f => f!.Reinitialisation!.Value).DefaultIfEmpty().Max();
                await ScheduleRetryAsync(StringResources.UsageLimitReached(), bloque > DateTimeOffset.Now ? bloque + MargeReset : null);
            }
            else
            {
                // A successful unblocked read clears the failure count and the pending retry time.
                // A missing window is shown as the unknown-percent text.
                echecsControle = 0; prochainEssai = null; var cinqHeures = mesure.CinqHeures; var ch = cinqHeures != null ? (cinqHeures.Pourcentage.ToString(StringResources.GetString236()) + StringResources.PercentSign()) : StringResources.UnknownPercent();
                var septJours = mesure.SeptJours; var lt = septJours != null ? (septJours.Pourcentage.ToString(StringResources.GetString236()) + StringResources.PercentSign()) : StringResources.UnknownPercent();
                Notify(StringResources.UsageStatusStart() + ch + StringResources.UsageStatusMiddle() + lt + StringResources.UsageStatusEnd());
                orchestrateur.DispatchReadyTasks();
            }
        }
        catch (Exception ex)
        {
            // A read failure is logged and a retry is scheduled with the exception message and no
            // reset time.
            ErrorReporter.Report(ex, false);
            ErrorLog.WriteLog(StringResources.UsageReadErrorTitle(), ex.Message, StringResources.UsageReadErrorHint());
            actualisationEnCours = false;
            await ScheduleRetryAsync(ex.Message, null);
        }
        finally
        {
            // Runs on every outcome, so the display, the status and the reset timer are refreshed
            // even after an exception.
            actualisationEnCours = false;
            UpdateQuotaDisplay();
            RefreshStatus();
            ScheduleReset();
        }
    }

    public async Task CreateModulePageAsync(string nom, string demande)
    {
        // The module block and its key are registered before the page loads. If LoadPageAsync
        // returns null, the method returns without creating a task, and the module stays
        // registered.
        var module = ModuleStore.CreateModule(nom, demande);
        AddBloc(CreateBloc(module, null));
        connus.Add(module.Key);
        var page = await LoadPageAsync(module);
        if (page == null) return;
        // The module request is queued as a waiting task and dispatched at once, before the view
        // navigates to the page.
        orchestrateur.CreateTask(page.Projet, StringResources.ModuleRequestPrefix() + demande, JobState.EnAttente, null, null, null, false, null, null, null);
        orchestrateur.DispatchReadyTasks();
        NavigateToPage(page);
        LogEvent(StringResources.ModuleCreatedStart() + module.Name + StringResources.ModuleCreatedEnd());
        pageModules.RefreshContent();
    }

    private async Task<Project?> CreateProjectFromIdeaAsync(string idee)
    {
        var matcher = new FolderProjectMatcher();
        var nom = MakeSafeFileName(idee);
        matcher.dossier = Path.Combine(config.DossierProjets, nom);
        var suffixe = 2;
        // Adds a growing suffix until the folder is free both on disk and among known projects.
        // For example, "nom" is taken, then "nom" plus separator plus 2, then 3.
        while (Directory.Exists(matcher.dossier) || projets.Any(matcher.IsSameFolder))
        {
            matcher.dossier = Path.Combine(config.DossierProjets, nom + StringResources.GetString197() + suffixe);
            suffixe++;
        }

        // If creating the folder, the idea file or the git repository fails, the user is warned
        // and null is returned, and no project is registered.
        try
        {
            Directory.CreateDirectory(matcher.dossier);
            var fichier = Path.Combine(matcher.dossier, StringResources.IdeaFileName());
            await File.WriteAllTextAsync(fichier,
                StringResources.IdeaFileHeader() + Path.GetFileName(matcher.dossier) + Environment.NewLine + Environment.NewLine + idee.Trim() + Environment.NewLine);
            await GitClient.InitializeRepositoryAsync(matcher.dossier);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, true);
            MessageDialog.Ask(this, ex.Message, StringResources.ErrorTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        var projet = new Project
        {
            Nom = Path.GetFileName(matcher.dossier),
            Description = idee.Trim(),
            Dossier = matcher.dossier,
            GitGereParApp = true,
            Categorie = ChangeKind.Autre,
            ARanger = true,
            Groupe = ModListStore.GetDefaultName(GetProjects())
        };
        // Autonomy and the default provider are set before the project is added, saved and given a
        // page.
        ApplyAutonomySetting(projet);
        ModelRouter.SelectDefaultProvider(AppSettings.LoadSettings(), projet);
        projets.Add(projet);
        RecentProjectStore.Record(projet, projets);
        ProjectStore.SaveProjects(projets);
        AddProjectPage(projet);
        RebuildTabs();
        LogEvent(StringResources.ProjectCreatedStart() + projet.Nom + StringResources.ProjectCreatedMiddle() + matcher.dossier + StringResources.SentenceEnd());
        return projet;
    }

    public async Task<bool> ConfirmCloseProjectsAsync()
    {
        var pages = pagesProjets.Where(ShouldClosePage).ToList();
        string detail;
        if (pages.Count != 0)
        {
            // The wording depends on the count: one running project is named, and several are
            // counted.
            var enCours = pages.Count != 1
                ? StringResources.ProjectsRunningStart() + pages.Count + StringResources.ProjectsRunningEnd()
                : StringResources.ProjectRunningStart() + pages[0].Projet.Nom + StringResources.ProjectRunningEnd();
            detail = StringResources.GetString274() + enCours + StringResources.CloseProjectsWarningEnd();
        }
        else
        {
            detail = StringResources.GetString138();
        }
        var question = StringResources.CloseProjectsQuestion() + detail;
        // Any answer other than Yes cancels the close, and nothing is changed.
        if (MessageDialog.Ask(ActiveForm ?? this, question, StringResources.ConfirmTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return false;

        // Pages are processed one at a time, each awaited before the next.
        foreach (var page in pages)
            await ProcessPageKeepRecentAsync(page, false);

        RecentProjectStore.PruneOpenProjects(ouverts);
        LogEvent(pages.Count != 0
            ? StringResources.ProjectsClosedStart() + TextFormatter.Pluralize(pages.Count, StringResources.ProjectWord()) + StringResources.ClosedWord() + (pages.Count > 1 ? StringResources.PluralSuffix() : StringResources.GetString138()) + StringResources.SentenceEnd()
            : StringResources.NoProjectClosed());
        return true;
    }

    private async Task SubmitChatAsync()
    {
        var envoi = new AnalysisHelper();
        envoi.owner = this;
        envoi.texte = saisieChat.Text.Trim();
        envoi.pieces = saisieChat.Pieces.Chemins.ToList();
        // Returns when there is neither text nor attachments, or while a chat is already in
        // progress. A message with only attachments gets the default text.
        if (envoi.texte == StringResources.GetString138() && envoi.pieces.Count == 0 || chatEnCours) return;
        if (envoi.texte == StringResources.GetString138())
            envoi.texte = StringResources.DefaultChatText();
        saisieChat.Clear();
        saisieChat.Pieces.ClearPaths();
        config = AppSettings.LoadSettings();
        // The history is copied before the user message is added, so it holds only the earlier
        // messages.
        envoi.historique = messages.ToList();
        AddMessage(StringResources.UserRole(), envoi.texte, envoi.pieces);
        envoi.analyseDemandee = false;
        // If sending the message set analyseDemandee, maintenance runs afterwards.
        await RunWithAnnouncementAsync(null, envoi.SendMessage);
        if (envoi.analyseDemandee)
            await ExecuteMaintenanceAsync();
    }
}
