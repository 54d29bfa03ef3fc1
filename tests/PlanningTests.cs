/*
 * Exercises the planning layer through its public and private entry points: the task
 * orchestrator's queue, prerequisite and cycle rules, the split estimate and the parsing of the
 * model's split reply, plus the module store, the saved work tabs and the project screens. Most
 * tests build a throwaway Project with Projet and an orchestrator whose quota delegate blocks
 * every dispatch, so only the bookkeeping under test runs. The split tests go through
 * AjouteAvecAvis, which installs the static AvisSimule hook in place of the model and removes it
 * afterwards. The UI tests reach private members by reflection through Champ and GetMethod, and
 * pump the window thread with Pump.
 */
using System.Reflection;
using AiSelection;
using App.Drawing;
using App.Planning;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

using static Tests.TestData;

namespace Tests;

/// <summary>
/// The task orchestrator's queue and dependency rules, the split estimate, and the atomic file
/// write the stores rest on.
/// </summary>
public class PlanningTests
{
    /// <summary>
    /// Touching TestData runs its static initialiser, which sets the data folder variables before
    /// AppPaths reads them; the tests' saves then land in a temp folder.
    /// </summary>
    static PlanningTests() => TestData.UseTempFolder();

    // The quota blocker keeps DispatchReadyTasks from starting any session during a test.
    private static TaskOrchestrator Orchestrateur(Project projet) =>
        new(new List<Project> { projet }, () => new AppSettings(), () => "bloque");

    /// <summary>
    /// A single-task project rooted in the system temp folder; the caller's tasks become its list
    /// in the given order.
    /// </summary>
    private static Project Projet(params Config2[] taches) => new()
    {
        Nom = "essai",
        Dossier = Path.GetTempPath(),
        Multitache = false,
        Taches = taches.ToList(),
    };

    [Fact]
    public void AddTaskQueuesTheTrimmedInstructionAsWaiting()
    {
        Project projet = Projet();
        TaskOrchestrator orchestrateur = Orchestrateur(projet);

        // The surrounding spaces must be trimmed, and the task must be appended to the project's
        // list and not just returned.
        Config2 tache = orchestrateur.AddTask(projet, "  corriger le menu  ");

        // Assert.Single hands back the lone element, so this checks that the list holds the very
        // instance AddTask returned.
        Assert.Same(tache, Assert.Single(projet.Taches));
        Assert.Equal("corriger le menu", tache.Consigne);
        Assert.Equal(JobState.EnAttente, tache.Statut);
        Assert.False(orchestrateur.IsRunning(tache));
    }

    [Fact]
    public void SetPrerequisitesRefusesTheTaskItself()
    {
        Config2 tache = new();
        Project projet = Projet(tache);

        // The task's own id, padded with spaces, must still be recognised once trimmed and refused
        // with the resource message.
        string? refus = Orchestrateur(projet).SetPrerequisites(projet, tache, " " + tache.Id + " ");

        Assert.Equal(StringResources.GetString6484(), refus);
        Assert.Null(tache.Apres);
    }

    [Fact]
    public void WouldCreateCycleSeesAnIndirectLoopAndRestoresTheLink()
    {
        // Apres holds the id a task waits for, so after the next two lines the chain is a waits
        // for b, and b waits for c.
        Config2 a = new(), b = new(), c = new();
        Project projet = Projet(a, b, c);
        a.Apres = b.Id;
        b.Apres = c.Id;

        // With c waiting for a the chain closes into c→a→b→c, so true; a waiting for c adds no
        // loop, and a waiting on itself always counts as a cycle.
        Assert.True(TaskOrchestrator.WouldCreateCycle(projet, c, a));
        Assert.False(TaskOrchestrator.WouldCreateCycle(projet, a, c));
        Assert.True(TaskOrchestrator.WouldCreateCycle(projet, a, a));
        // The temporary link is undone, whatever the answer.
        Assert.Null(c.Apres);
        Assert.Equal(b.Id, a.Apres);
    }

    [Fact]
    public void AFinishedPrerequisiteNoLongerBlocks()
    {
        Config2 avant = new(), apres = new();
        Project projet = Projet(avant, apres);
        // Apres can list several ids separated by commas; the unknown id "inconnue" matches no
        // task and never counts as a blocker.
        apres.Apres = avant.Id + ", inconnue";

        Assert.Same(avant, TaskOrchestrator.GetFirstBlocker(projet, apres));
        Assert.True(TaskOrchestrator.DependsOn(projet, apres, avant));

        // Once avant is finished the same link neither blocks nor counts as a dependency, although
        // Apres is unchanged.
        avant.Finie = true;

        Assert.Null(TaskOrchestrator.GetFirstBlocker(projet, apres));
        Assert.False(TaskOrchestrator.DependsOn(projet, apres, avant));
    }

    [Theory]
    [InlineData(nameof(JobState.AValider), true)]
    [InlineData(nameof(JobState.Appliquee), true)]
    [InlineData(nameof(JobState.EnAttente), false)]
    [InlineData(nameof(JobState.Echec), false)]
    public void IsDoneCountsValidationAndAppliedStates(string nom, bool fait)
    {
        // The enum member is rebuilt from its name; the second assertion shows that a removed
        // (Retiree) task counts as done whatever its state.
        var statut = (JobState)Enum.Parse(typeof(JobState), nom);
        Assert.Equal(fait, TaskOrchestrator.IsDone(new Config2 { Statut = statut }));
        Assert.True(TaskOrchestrator.IsDone(new Config2 { Statut = statut, Retiree = true }));
    }

    [Fact]
    public void AWaitingTaskLeftWithOnlyAutomaticMessagesIsAbandonedWithoutChanges()
    {
        // The only exchange is marked Auto, and its message starts with the resource text the
        // orchestrator recognises as automatic.
        Config2 tache = new() { Consigne = "relancer", Echanges = [new Exchange2 { Auto = true, Message = StringResources.GetString6543() + " suite" }] };
        Project projet = Projet(tache);

        // The dispatch first brings the projects up to date; the quota blocker then starts nothing.
        Orchestrateur(projet).DispatchReadyTasks();

        // Dispatch clears the automatic exchanges, closes the task as AucunChangement and stamps
        // its end time.
        Assert.Equal(JobState.AucunChangement, tache.Statut);
        Assert.Empty(tache.Echanges);
        Assert.NotNull(tache.FinLe);
    }

    [Fact]
    public async Task RestartingAnEndedTaskPutsItBackInTheQueueWithoutItsResult()
    {
        Config2 tache = new() { Consigne = "corriger", Statut = JobState.Terminee, Resultat = "fait", Echanges = [new Exchange2 { Message = "encore" }] };
        Project projet = Projet(tache);

        // Reviewing a Terminee task puts it back in the waiting queue, dropping its result and
        // exchanges.
        await Orchestrateur(projet).ReviewTaskAsync(projet, tache);

        Assert.Equal(JobState.EnAttente, tache.Statut);
        Assert.Null(tache.Resultat);
        Assert.Empty(tache.Echanges);
    }

    [Fact]
    public void AMergedPartIsSeenAsCleanedWhenItBecomesATask()
    {
        // Five parts of 1 to 5 minutes with a limit of four force exactly one merge, and the
        // merged text joins two part texts with " + ".
        List<TaskPart> parties = Enumerable.Range(1, 5).Select(i => new TaskPart("partie " + i, false, false, i)).ToList();
        TaskPart fusionnee = TaskOrchestrator.SplitIntoParts(new WorkEstimate("", parties), 4)!.Ensemble.Single(p => p.Texte.Contains(" + "));

        // The empty list stands for the task sources; the merged text counts as having none, while
        // a single part's text does not.
        Assert.True(TaskOrchestrator.HasNoTaskSource(new Config2 { Consigne = fusionnee.Texte }, []));
        Assert.False(TaskOrchestrator.HasNoTaskSource(new Config2 { Consigne = "partie 5" }, []));
    }

    [Theory]
    [InlineData("v7", 7)]
    [InlineData("V12", 12)]
    [InlineData("vX", 0)]
    public void ParseVersionReadsTheNumberAfterTheLetter(string version, int numero)
    {
        // The letter is matched in either case; a non-numeric suffix gives 0 instead of an
        // exception.
        Assert.Equal(numero, TaskOrchestrator.ParseVersion(version));
    }

    [Fact]
    public void EstimateRangeComparesSequentialAndParallelWork()
    {
        List<TaskPart> parties = [new("un", false, false, 10), new("deux", false, false, 8), new("trois", false, false, 6)];

        // The pair is (sequential, parallel); null! stands for the absence of an after part.
        Assert.Equal((27d, 14d), TaskOrchestrator.EstimateRange(parties, null!));
        // An "after" part adds its minutes to both bounds and 3 more of setup to the parallel one.
        Assert.Equal((32d, 22d), TaskOrchestrator.EstimateRange(parties, new TaskPart("fin", true, false, 5)));
    }

    [Fact]
    public void SplitIntoPartsMergesTheShortestPartsDownToTheLimit()
    {
        // Six parts of 6 to 11 minutes, 51 minutes in all.
        List<TaskPart> parties = Enumerable.Range(1, 6).Select(i => new TaskPart("partie " + i, false, false, 5 + i)).ToList();

        // Merging down to four parts must keep every minute: the four parts still add up to 51.
        WorkEstimate? plan = TaskOrchestrator.SplitIntoParts(new WorkEstimate("", parties), 4);

        Assert.NotNull(plan);
        Assert.Equal(4, plan!.Ensemble.Count);
        Assert.Equal(parties.Sum(p => p.Minutes), plan.Ensemble.Sum(p => p.Minutes));
    }

    [Fact]
    public void SplitIntoPartsKeepsTheTaskWholeWithoutEveryEstimate()
    {
        string? raison = null;
        List<TaskPart> parties = [new("un", false, false, 10), new("deux", false, false)];

        // The second part has no minute estimate, so no plan comes back and the reason callback
        // receives the resource message.
        Assert.Null(TaskOrchestrator.SplitIntoParts(new WorkEstimate("", parties), 4, null!, false, r => raison = r));
        Assert.Equal(StringResources.GetString6727(), raison);
    }

    [Fact]
    public void WriteAtomicReplacesTheWholeFile()
    {
        // A fresh subfolder per run, so the file listing below sees only what WriteAtomic left
        // behind.
        string chemin = Path.Combine(TestData.UseTempFolder(), "planning-tests-" + Guid.NewGuid().ToString("N"), "projets.json");

        // The first content is longer than the second, so a write that did not truncate would
        // leave trailing text.
        FileWriter.WriteAtomic(chemin, "premier contenu, plus long");
        FileWriter.WriteAtomic(chemin, "second");

        Assert.Equal("second", File.ReadAllText(chemin));
        // Exactly one file in the folder: no temporary or backup file is left beside the target.
        Assert.Equal(new[] { chemin }, Directory.GetFiles(Path.GetDirectoryName(chemin)!));
    }

    [Fact]
    public void CreateModuleDerivesAnAccentFreeKeyAndNumbersTwins()
    {
        // The random suffix keeps the name unused in the shared data folder; an earlier module
        // with the same name would push the first key to its " 2" twin.
        string nom = "Été Nord " + Guid.NewGuid().ToString("N").Substring(0, 6);
        // Only the first eight characters are predictable: "Été Nord" becomes "ete nord", then
        // "ete-nord" once spaces become dashes, after the resource prefix.
        string attendu = StringResources.aqq() + nom.Substring(0, 8).Replace("Été", "ete").ToLowerInvariant().Replace(' ', '-');

        ModuleManifest premier = ModuleStore.CreateModule(nom, "description");
        // A second module with the same name gets the first key with " 2" appended.
        ModuleManifest second = ModuleStore.CreateModule(nom, "description");

        Assert.StartsWith(attendu, premier.Key);
        Assert.Equal(premier.Key + " 2", second.Key);
        Assert.Equal(nom, premier.Name);
        Assert.True(File.Exists(Path.Combine(premier.Dossier, "module.json")));
    }

    [Fact]
    public void AnExportedModuleComesBackUnderANewNameWithItsFiles()
    {
        ModuleManifest module = ModuleStore.CreateModule("partage " + Guid.NewGuid().ToString("N").Substring(0, 6), "à partager");
        // The page file named by the resource string; without it the import refuses the archive,
        // as the next test shows.
        File.WriteAllText(Path.Combine(module.Dossier, StringResources.BJw()), "<html></html>");
        Directory.CreateDirectory(Path.Combine(module.Dossier, "donnees"));
        File.WriteAllText(Path.Combine(module.Dossier, "donnees", "liste.txt"), "un");
        string zip = Path.Combine(TestData.UseTempFolder(), "planning-tests-" + Guid.NewGuid().ToString("N") + ".zip");

        ModuleStore.ExportModule(module, zip);
        // Importing into the same store while the original still exists must pick a new key and a
        // new name derived from the old one.
        ModuleManifest importe = ModuleStore.ImportModule(zip);

        Assert.NotEqual(module.Key, importe.Key);
        Assert.StartsWith(module.Name, importe.Name);
        Assert.NotEqual(module.Name, importe.Name);
        Assert.Equal("à partager", importe.Description);
        // Files in subfolders travel through the archive with their relative paths.
        Assert.Equal("un", File.ReadAllText(Path.Combine(importe.Dossier, "donnees", "liste.txt")));
    }

    [Fact]
    public void ImportRefusesAZipWithoutItsDescriptionPage()
    {
        ModuleManifest module = ModuleStore.CreateModule("incomplet " + Guid.NewGuid().ToString("N").Substring(0, 6), "sans page");
        string zip = Path.Combine(TestData.UseTempFolder(), "planning-tests-" + Guid.NewGuid().ToString("N") + ".zip");
        ModuleStore.ExportModule(module, zip);
        // The count before the import shows that a refused archive leaves no partial module
        // behind.
        int avant = ModuleStore.GetAllModules().Count;

        Assert.Throws<InvalidDataException>(() => ModuleStore.ImportModule(zip));
        Assert.Equal(avant, ModuleStore.GetAllModules().Count);
    }

    [Fact]
    public void TheSimpleScreenTabsComeBackWithTheActiveOne()
    {
        // The second tab is empty; index 1 is saved as the active tab.
        WorkTab.Save([new WorkTab { Dossier = Path.GetTempPath(), TacheId = "t1" }, new WorkTab()], 1);

        List<WorkTab> relus = WorkTab.Load();

        Assert.Equal(2, relus.Count);
        Assert.Equal("t1", relus[0].TacheId);
        Assert.Null(relus[1].TacheId);
        Assert.Equal(1, WorkTab.ActifEnregistre);
    }

    [Fact]
    public void TheSimpleScreenShowsAnOpenedTaskInOneTabUntilReset()
    {
        Config2 tache = new() { Consigne = "écrire le guide" };
        Project projet = Projet(tache);
        // The delegates supply the project opener, the quota text and colour, the account name, a
        // null value and the settings.
        using var ecran = new ProjectScreen([projet], Orchestrateur(projet), _ => Task.FromResult<Project?>(null),
            () => ("quota", System.Drawing.Color.Empty), () => "compte", () => null, () => new AppSettings());

        ecran.MontrerReunion(projet, tache);
        // Opening the same task twice must reuse its tab instead of adding another.
        ecran.MontrerReunion(projet, tache);

        Assert.Same(projet, ecran.Affichee.Item1);
        Assert.Same(tache, ecran.Affichee.Item2);
        Assert.Same(projet, ecran.ProjetCourant);
        // The opened task is written to the saved tabs exactly once.
        Assert.Single(WorkTab.Load(), onglet => onglet.TacheId == tache.Id);

        ecran.ResetView();

        Assert.Null(ecran.Affichee.Item2);
    }

    [Fact]
    public void AQueueYieldsToTheTaskAnotherQueueWouldPickWithoutAskingBack()
    {
        // Two plain queues, each with one waiting task: asking one for its reason asks the other
        // queue what it would pick next, which must not ask the first one back.
        Config2 a = new() { Consigne = "a" }, b = new() { Consigne = "b" };
        Project pa = new() { Nom = "a", Dossier = Path.Combine(Path.GetTempPath(), "queue-a"), Taches = [a] };
        Project pb = new() { Nom = "b", Dossier = Path.Combine(Path.GetTempPath(), "queue-b"), Taches = [b] };
        // This quota delegate returns null instead of the blocking text Orchestrateur uses.
        var orchestrateur = new TaskOrchestrator(new List<Project> { pa, pb }, () => new AppSettings(), () => null!);

        // With both projects independent, neither waiting task has a blocking reason.
        Assert.Null(orchestrateur.GetBlockingReason(pa, a));
        Assert.Null(orchestrateur.GetBlockingReason(pb, b));

        // Once b's project is a mod whose next task changes a's folder, a's task waits for it.
        (pb.Categorie, pb.NomMod, pb.DossierLivraison) = (ChangeKind.Mod, "mod-b", Path.GetTempPath());
        b.Concernes = [pa.Dossier];
        // The reason names the blocking project; b still has no reason, so the two queues do not
        // ask each other back endlessly.
        Assert.Contains(pb.Nom, orchestrateur.GetBlockingReason(pa, a));
        Assert.Null(orchestrateur.GetBlockingReason(pb, b));
    }

    [Fact]
    public async Task TwoProjectPagesOpenWithTheirWaitingTasksAndSendAddsOne()
    {
        // The window and the stores need the data folder to exist before anything is saved.
        Directory.CreateDirectory(AppPaths.Dossier);
        var projets = new List<Project>();
        foreach (string nom in new[] { "page-un", "page-deux" })
        {
            string dossier = Path.Combine(TestData.UseTempFolder(), nom + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            // Each project gets a real git repository, as the app manages git for projects marked
            // GitGereParApp.
            await GitClient.InitializeRepositoryAsync(dossier);
            projets.Add(new Project { Nom = nom, Dossier = dossier, GitGereParApp = true, Categorie = ChangeKind.Autre,
                Taches = [new Config2 { Consigne = "en attente " + nom }] });
        }
        ProjectStore.SaveProjects(projets);
        // The queued save must reach the disk before the window reads the projects file.
        ProjectStore.FlushWrites();
        // The window installs its own synchronisation context on this thread; the finally block
        // restores this one.
        SynchronizationContext? avant = SynchronizationContext.Current;
        var fenetre = new MainForm(false);
        // The dialogs the window opens on its own (and a close confirmation) are closed as they come up.
        using var fermeDialogues = CloseDialogsOver(fenetre);
        try
        {
            fenetre.Show();
            Pump(400);
            // A copy of the window's private page list, so later changes to the window's list do
            // not disturb the loop.
            var pages = ((List<TaskListPanel>)Champ(fenetre, "pagesProjets")).ToList();
            Assert.Equal(2, pages.Count);
            foreach (TaskListPanel page in pages)
            {
                // The page menu's entry shows the page.
                typeof(MainForm).GetMethod("NavigateToPage", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(fenetre, [page]);
                Pump(400);
                var liste = (ListBox)page.ListeDesTaches;
                // The list's bounds go into the failure message, to show a list laid out with no
                // height.
                Assert.True(liste.Visible && liste.Height > 0, "list bounds " + liste.Bounds);
                Assert.Contains(page.Projet.Taches[0], liste.Items.Cast<object>());
                liste.SelectedIndex = 0;
                Pump(100);
                Assert.IsType<Config2>(liste.SelectedItem);

                int nombre = page.Projet.Taches.Count;
                // StartNewTask opens the input box that the send button reads.
                page.StartNewTask();
                page.ZoneNouvelle.Text = "nouvelle tâche";
                ((Button)Champ(page, "boutonEnvoyer")).PerformClick();
                Pump(200);
                // The send adds exactly one task to this page's project.
                Assert.Equal(nombre + 1, page.Projet.Taches.Count);
            }
            // The tasks the window started end before the next tests read the projects file.
            var orchestrateur = (TaskOrchestrator)Champ(fenetre, "orchestrateur");
            // Waits up to 1200 × 50 ms, a minute, for every task the window started to stop
            // running.
            for (int i = 0; i < 1200 && pages.SelectMany(p => p.Projet.Taches).Any(orchestrateur.IsRunning); i++)
                Pump(50);
        }
        finally
        {
            fenetre.Close();
            fenetre.Dispose();
            // Flushes the saves the window queued before the next tests read the projects file.
            ProjectStore.FlushWrites();
            SynchronizationContext.SetSynchronizationContext(avant);
        }
    }

    // A reply in the format the split prompt asks for: the works, the decision, one line per part
    // with its minutes, the part that waits for the others last.
    private const string ReponseDecoupe = "travaux : menu de l'accueil, indépendant ; tableau des scores, indépendant\n"
        + "decoupe : deux écrans différents\n- [15 min] Refais le menu de l'accueil avec trois boutons\n"
        + "- [15 min] Ajoute le tableau des scores avec le classement\n- apres : [5 min] Change la version et exporte";

    /// <summary>
    /// Two numbered requests in one message, the case that makes AddTask ask the model whether to
    /// split.
    /// </summary>
    private const string DeuxDemandes = "Deux choses sur le jeu :\n1. refais le menu de l'accueil avec trois boutons\n"
        + "2. ajoute un tableau des scores avec le classement des joueurs";

    /// <summary>
    /// A project whose Multitache flag is on, the setting used by the split tests.
    /// </summary>
    private static Project ProjetMultitache()
    {
        Project projet = Projet();
        projet.Multitache = true;
        return projet;
    }

    /// <summary>Adds the task as a page or the pilot chat does, the model answering through the hook, and waits for the split decision.</summary>
    private static async Task<Project> AjouteAvecAvis(string consigne, Func<string, string> avis, List<string>? demandes = null)
    {
        Directory.CreateDirectory(AppPaths.Dossier);
        Project projet = ProjetMultitache();
        TaskOrchestrator orchestrateur = Orchestrateur(projet);
        // The hook replaces the model call: it records each prompt sent and answers with avis
        // applied to it.
        TaskOrchestrator.AvisSimule = (_, contenu, _) => { demandes?.Add(contenu); return Task.FromResult(avis(contenu)); };
        try
        {
            Config2 tache = orchestrateur.AddTask(projet, consigne);
            // Polls every 50 ms for up to 10 seconds until the split decision has finished.
            for (int i = 0; i < 200 && orchestrateur.GetSplitElapsedSeconds(tache) != null; i++)
                await Task.Delay(50);
            Assert.Null(orchestrateur.GetSplitElapsedSeconds(tache));
            return projet;
        }
        finally
        {
            // AvisSimule is static, so it is cleared even when an assertion fails, leaving later
            // tests on the real path.
            TaskOrchestrator.AvisSimule = null;
        }
    }

    [Fact]
    public async Task ALongInstructionIsQueuedAndSplitWhenItAsksForSeveralWorks()
    {
        var demandes = new List<string>();

        // One long request is queued whole, without asking the model.
        Project seule = await AjouteAvecAvis("Corrige le bouton d'envoi de la page d'accueil qui ne réagit plus quand on clique dessus depuis la dernière mise à jour du jeu", _ => ReponseDecoupe, demandes);
        Assert.Equal(JobState.EnAttente, Assert.Single(seule.Taches).Statut);
        Assert.Empty(demandes);

        // Two numbered requests: the model is asked, and the task becomes its parts.
        Project projet = await AjouteAvecAvis(DeuxDemandes, _ => ReponseDecoupe, demandes);
        Assert.Contains(demandes, d => d.Contains("tableau des scores"));
        // The original task plus two tasks made from the reply's parts.
        Assert.Equal(3, projet.Taches.Count);
        Assert.StartsWith(DeuxDemandes, projet.Taches[0].Consigne);
        Assert.Contains("Ajoute le tableau des scores", projet.Taches[1].Consigne);
        // The scores part is independent, so it waits for nothing.
        Assert.Null(projet.Taches[1].Apres);
        // The part that waits for the others starts after both.
        Assert.Contains("Change la version", projet.Taches[2].Consigne);
        // The apres part waits for both the first and the second task.
        Assert.Contains(projet.Taches[0].Id, projet.Taches[2].Apres);
        Assert.Contains(projet.Taches[1].Id, projet.Taches[2].Apres);
    }

    [Fact]
    public void TheSplitReplyIsReadIntoPartsWithTheirMinutesAndKinds()
    {
        // The false argument marks a reply outside a conversation.
        WorkEstimate plan = TaskOrchestrator.ParsePlan(ReponseDecoupe, false)!;
        // The bracketed minutes give 15, 15 and 5; only the line starting "- apres :" is flagged
        // as an after part.
        Assert.Equal(new int?[] { 15, 15, 5 }, plan.Parties.Select(p => p.Minutes));
        Assert.Equal(new[] { false, false, true }, plan.Parties.Select(p => p.Apres));
        Assert.EndsWith("Refais le menu de l'accueil avec trois boutons", plan.Parties[0].Texte);

        // In a conversation a "suite :" part stays in it; a numbered line is a part too.
        const string conversation = "travaux : la dictée, indépendant ; le réglage de la voix, indépendant\ndecoupe : deux fonctions\n"
            + "1. suite : [5 min] Corrige la dictée qui coupe les phrases\n2. [10 min] Ajoute un réglage de la voix";
        // The "suite :" marker is kept only when the reply is read for a conversation; otherwise
        // no part is marked Suite.
        Assert.Equal(new[] { true, false }, TaskOrchestrator.ParsePlan(conversation, true)!.Parties.Select(p => p.Suite));
        Assert.Equal(new[] { false, false }, TaskOrchestrator.ParsePlan(conversation, false)!.Parties.Select(p => p.Suite));

        // An "entier" decision yields no plan.
        Assert.Null(TaskOrchestrator.ParsePlan("travaux : couleur du titre ; taille du titre\nentier : même écran d'accueil", false));
    }

    [Theory]
    [InlineData("travaux : menu de l'accueil (même app que les scores) ; tableau des scores\nentier : tout est lié", true)]
    [InlineData("travaux : menu de l'accueil, indépendant ; tableau des scores, indépendant\nentier : une seule demande", true)]
    [InlineData("travaux : couleur du titre ; taille du titre\nentier : même écran d'accueil", false)]
    public async Task AFalseReasonToKeepTheMessageWholeIsAskedAgain(string reponse, bool decoupee)
    {
        // Asked again, the model answers with the split.
        Project projet = await AjouteAvecAvis(DeuxDemandes, contenu => contenu.Contains(StringResources.SplitRetryPrefix()) ? ReponseDecoupe : reponse);

        // The first two reasons are asked again and end split into three tasks; the same-screen
        // reason is kept, leaving one task.
        Assert.Equal(decoupee ? 3 : 1, projet.Taches.Count);
    }

    [Fact]
    public void ANewTaskGoesIntoTheEmptyActiveTabAndLeavesTheLastTabAlone()
    {
        Config2 autre = new() { Consigne = "autre tâche" };
        Project projet = Projet(autre);
        // Tab 0 is empty and active; tab 1 already shows the other task.
        WorkTab.Save([new WorkTab(), new WorkTab { Dossier = projet.Dossier, TacheId = autre.Id }], 0);
        using var ecran = new ProjectScreen([projet], Orchestrateur(projet), _ => Task.FromResult<Project?>(null),
            () => ("quota", System.Drawing.Color.Empty), () => "compte", () => null, () => new AppSettings());

        // The private overload that takes a Project, chosen by its parameter type.
        typeof(ProjectScreen).GetMethod("StartNewTask", BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(Project)], null)!
            .Invoke(ecran, [projet]);

        List<WorkTab> onglets = WorkTab.Load();
        Assert.Equal(2, onglets.Count);
        // The new task fills the empty active tab, and tab 1 keeps its task.
        Assert.Equal(projet.Taches.Single(t => t != autre).Id, onglets[0].TacheId);
        Assert.Equal(autre.Id, onglets[1].TacheId);
        Assert.Equal(0, WorkTab.ActifEnregistre);
    }

    [Fact]
    public void TheSimpleScreenListsTopLevelTasksAndNotTheirParts()
    {
        Config2 partie = new() { Consigne = "partie" }, seule = new() { Consigne = "seule" };
        // partie appears in racine's Separees list, which marks it as one of racine's parts.
        Config2 racine = new() { Consigne = "racine", Separees = [partie.Id] };
        Project projet = Projet(racine, partie, seule);

        // GetVisibleTasks is a private static method of the private nested TaskListPanel type.
        var visibles = (IEnumerable<Config2>)typeof(ProjectScreen).GetNestedType("TaskListPanel", BindingFlags.NonPublic)!
            .GetMethod("GetVisibleTasks", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [projet])!;

        // Only top-level tasks are listed, in project order; the part is left out.
        Assert.Equal(new[] { racine, seule }, visibles);
    }

    private static object Champ(object o, string nom)
    {
        // GetField does not return private fields declared on a base type, so each type up the
        // hierarchy is searched in turn.
        for (Type? t = o.GetType(); t != null; t = t.BaseType)
            if (t.GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) is { } f)
                return f.GetValue(o)!;
        // Raised when no type in the chain has the field, naming the runtime type.
        throw new MissingFieldException(o.GetType().Name, nom);
    }
}
