/*
 * Handles the main window's startup and intake paths: typed subjects and ideas, module import, the
 * guided tour, update installs and project pages built from module manifests. Subjects and ideas
 * follow one pattern: reload settings, start the service task, redraw the bubble view at once,
 * then redraw again when the task ends. An imported module gets a block, then a project page, then
 * a place on the active desktop. The two update paths set installationMiseAJour before calling
 * Quit, and only when the install dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Domain;
using IdeaBoard2;
using Resources;
using Idea = IdeaBoard2.Idea;

namespace Dashboard;

internal sealed partial class MainForm : Form {

    /// <summary>
    /// The task is started before the first refresh and awaited only afterwards, so the bubble view
    /// is redrawn while refinement is still pending and again when it completes.
    /// </summary>
    internal async Task HandleSubjectAsync(Project projet, Topic sujet) {

        config = AppSettings.LoadSettings();

        Task traitement = IdeaService.RefineSubjectAsync(config, projet, sujet, ouverts);
        bulles.RefreshContent();

        await traitement;
        bulles.RefreshContent();
    }

    private async Task SubmitSubjectAsync() {

        string tache = barreSujet.Text.Trim();

        // If the trimmed text equals this resource string, the method returns before anything
        // else, leaving the bar and the bubbles untouched.
        if (tache == StringResources.GetString138()) return;

        (Project? projet, string requete) = ParseProjectTarget(tache);

        // When no project can be resolved, the typed text stays in the bar and only the bubble
        // message changes.
        if (projet is null) {

            bulles.Message = StringResources.bQj();
            bulles.RefreshContent();
            return;
        }

        // The bar is cleared only once a target project exists, so rejected input is never lost.
        barreSujet.Clear();

        Topic sujet = IdeaService.AddSubject(projet, requete);

        UpdateSubjectPlaceholder();
        // The subject is stored and the placeholder updated before the busy mark, so the bubbles
        // show the new entry before refinement starts.
        bulles.MarkBusy();

        await HandleSubjectAsync(projet, sujet);
    }

    private async void OnImportModuleClick(object? sender, EventArgs e) {

        // The dialog opens in that subfolder of the user profile when it exists, and otherwise
        // uses the resource string as the initial directory.
        string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        using OpenFileDialog o = new() {
            Title = Translator.Translate(StringResources.bQK()),
            Filter = Translator.Translate(StringResources.bQk()),
            InitialDirectory = Directory.Exists(Path.Combine(profil, StringResources.aiP()))
                ? Path.Combine(profil, StringResources.aiP())
                : StringResources.GetString138()
        };

        if (o.ShowDialog(this) != DialogResult.OK) return;

        ModuleManifest module;

        // Only these four exception kinds are reported and shown as a warning; the import then
        // stops, with no block created and no key recorded.
        try {

            module = ModuleStore.ImportModule(o.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException) {

            ErrorReporter.Report(ex, false);

            MessageDialog.Ask(
                this,
                StringResources.bQL() + ex.Message,
                StringResources.aTb(),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );

            return;
        }

        CollapsiblePanel bloc = CreateBloc(module, null);
        AddBloc(bloc);

        // The key is recorded in connus only after the block has been added.
        connus.Add(module.Key);

        await LoadPageAsync(module);

        PlaceBloc(bloc, SurfaceCourante, SurfaceCourante.BureauActif, null, null, true);

        LogEvent(StringResources.atV() + module.Name + StringResources.bQl());
        pageModules.RefreshContent();
    }

    internal async Task RunStartupAsync(bool auto) {

        // visiteEnCours blocks a second tour while one runs, and the finally block resets it even
        // when the check or the tour throws.
        if (visiteEnCours) return;

        visiteEnCours = true;

        try {

            if (!await CheckPendingWorkAsync()) return;

            Version? version = UpdateService.Actuelle;

            // Only an automatic run saves the version data, and it does so before the tour
            // appears.
            if (auto) {

                AppSettings.SaveOverrides(UpdateNotifier.BuildVersionData(version));
            }

            ShowAndActivate();

            // Waits 150 ms after the window is shown and activated before the overlay is built.
            await Task.Delay(150);

            // Main steps when the simple screen is visible; onboarding steps otherwise, including
            // when ecranSimple is null.
            List<TourOverlay.Etape> etapes = ecranSimple?.Visible == true
                ? BuildMainSteps()
                : BuildOnboardingSteps();

            using TourOverlay visite = new(this, etapes, StringResources.bQM());

            bool fait = await visite.ShowAsync();
            // Overrides are saved only when the returned dictionary is non-empty, and settings are
            // reloaded afterwards so config includes them.
            Dictionary<string, string>? reglages = UpdateNotifier.BuildOptionalVersionData(fait, version);

            if (reglages != null && reglages.Count > 0) AppSettings.SaveOverrides(reglages);

            config = AppSettings.LoadSettings();

            // The notification is hidden only when the tour reports that it finished.
            if (fait) HideNotification();
        }
        finally {
            visiteEnCours = false;
        }
    }

    protected override async void OnShown(EventArgs e) {

        base.OnShown(e);
        FreezeMonitor.StartMonitor();
        // The phone remote listens once the window is up, when its setting says so.
        RemotePhone.PhoneBridge.Start(this, orchestrateur, RefreshProjects, LogEvent);

        try {

            // The copy accepted at launch (BackupRecovery.ProcessLaunch) is taken over now that the
            // projects are loaded; the notices of an automatic restart or an update follow.
            if (AiSelection.BackupRecovery.AReprendre is { } copie) ImportCopies(copie, this, true);
            // Each notice is independent, so a restart and a fresh update can both be announced.
            if (AiSelection.RestartWatchdog.Redemarree is { } relance) Notify(relance + " a redémarré automatiquement.");
            if (UpdateService.VientDEtreInstallee) Notify("Mise à jour installée : version " + UpdateService.NomActuel);

            await RunPromptAsync(projets, StringResources.bQm(), true);

            await RunAsyncOperation();

            // The default group is opened only when no pages are open and the simple screen is not
            // showing.
            if (ouverts.Count != 0) return;
            if (ecranSimple?.Visible == true) return;

            await SwitchGroupAsync(ModListStore.GetDefaultName(GetProjects()));
        }
        catch (Exception ex) {
            // Every exception from this async void handler is caught and reported here.
            ErrorReporter.Report(ex, true);
        }
    }

    internal async Task LoadStateAsync() {

        // Without a pending publication, the tour runs in non-automatic mode instead.
        if (miseAJourDisponible is not UpdateService.Publication publication) {
            await RunStartupAsync(false);
            return;
        }

        using InstallDialog dialogue = new(publication, orchestrateur.NombreEnCours, SetUpdateBlock);

        // The window owns the dialog only when it is visible and not minimized; otherwise the
        // dialog is centred on screen, shown in the taskbar and kept on top.
        Form? proprietaire = Visible && WindowState != FormWindowState.Minimized
            ? this
            : null;

        dialogue.StartPosition = proprietaire == null
            ? FormStartPosition.CenterScreen
            : FormStartPosition.CenterParent;

        dialogue.ShowInTaskbar = proprietaire == null;
        dialogue.TopMost = proprietaire == null;

        if (dialogue.ShowDialog(proprietaire) != DialogResult.OK) return;

        installationMiseAJour = true;

        Quit();
    }

    internal async Task RunBackgroundWorkAsync() {

        UpdateService.Publication choisie;

        using (VersionPickerForm selecteur = new(GetConfigForEditor)) {

            // The picker is disposed before the install dialog opens; cancelling or picking no
            // publication ends the method.
            if (selecteur.ShowDialog(this) != DialogResult.OK || selecteur.Choisie is not { } publication) return;

            choisie = publication;
        }

        using InstallDialog dialogue = new(choisie, orchestrateur.NombreEnCours, SetUpdateBlocked);

        dialogue.StartPosition = FormStartPosition.CenterParent;

        if (dialogue.ShowDialog(this) != DialogResult.OK) return;

        installationMiseAJour = true;

        // Yields once so this call returns to the message loop before Quit runs.
        await Task.Yield();
        Quit();
    }

    internal async Task ProcessIdeaAsync(Project projet, Idea idee) {

        config = AppSettings.LoadSettings();

        Task traitement = IdeaService.ExpandIdeaAsync(config, projet, idee, ouverts);
        bulles.RefreshContent();

        await traitement;
        bulles.RefreshContent();
    }

    internal async Task<TaskListPanel?> LoadPageAsync(ModuleManifest module) {

        // Pages are matched by folder, so loading a module a second time returns its existing
        // page.
        if (pagesProjets.FirstOrDefault(page => page.Projet.Dossier == module.Dossier) is TaskListPanel existante)
            return existante;

        try {

            // A repository is initialized only when neither a directory nor a file with that
            // resource name exists in the module folder.
            if (!Directory.Exists(Path.Combine(module.Dossier, StringResources.aDw())) &&
                !File.Exists(Path.Combine(module.Dossier, StringResources.aDw())))

                await GitClient.InitializeRepositoryAsync(module.Dossier);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception) {

            ErrorReporter.Report(ex, true);

            MessageDialog.Ask(this, StringResources.bQN() + ex.Message,
                StringResources.aTb(),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            // On failure the caller receives null and no project is created.
            return null;
        }

        SyncConsigne();

        Project projet = new() {
            Nom = module.Name,
            Description = module.Description,
            Groupe = StringResources.aTb(),
            Dossier = module.Dossier,
            GitGereParApp = true,
            Categorie = ChangeKind.Autre
        };

        ModelRouter.SelectDefaultProvider(AppSettings.LoadSettings(), projet);

        projets.Add(projet);
        // The project list is saved right after the new entry is added, before its page exists.
        ProjectStore.SaveProjects(projets);

        TaskListPanel page = CreateProjectPage(projet);

        pagesProjets.Add(page);

        CollapsiblePanel? bloc = FindBloc2(module.Key);

        // The link is the aqj resource when the module has no block, the block is already on a
        // desktop or it sits in a window; otherwise it is built around the module key.
        string lien = bloc == null ||
                      FindBureauFor(bloc).HasValue ||
                      fenetres.ContainsKey(bloc)
            ? StringResources.aqj()
            : StringResources.bQn() + module.Key + StringResources.di();

        CreateSurface(page, new SavedLayout {
            Bureaux = new List<SavedDesktop> {
                new() {
                    Nom = StringResources.bQO(),
                    Disposition = lien
                }
            }
        });

        RebuildTabs();
        RefreshCategoryButton();

        return page;
    }

    internal async Task LoadModulePagesAsync() {

        // SyncConsigne runs once before the loop when any module exists; modules whose folder
        // already has a page are skipped.
        if (ModuleStore.GetAllModules().Count > 0) SyncConsigne();

        foreach (ModuleManifest module in ModuleStore.GetAllModules()) {

            if (pagesProjets.Any(page => page.Projet.Dossier == module.Dossier)) continue;

            await LoadPageAsync(module);
        }
    }
}
