using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using AiSelection;
using App.Drawing;
using App.Planning;
using App.Planning2;
using Dashboard;
using Domain;
using IdeaBoard2;
using TaskDashboard;

namespace Tests;

/// <summary>
/// Quota checks are timed while a project is open, whatever AI answers it. Tasks that ended
/// with no change: every reader of an ended, abandoned or question-asking task tests the
/// state the engine sets, AucunChangement.
/// </summary>
public class RowsATests
{
    /// <summary>
    /// Runs before any test of the class touches the stores.
    /// </summary>
    static RowsATests() => TestData.UseTempFolder();

    [Fact]
    public void PendingRetryIsTimedWhileAProjectOnAnotherAiIsOpen()
    {
        Directory.CreateDirectory(AppPaths.Dossier);
        SynchronizationContext? avant = SynchronizationContext.Current;
        try
        {
            // The window is disposed before finally puts the context back.
            using var fenetre = new MainForm(false);
            List<Project> projets = Field<List<Project>>(fenetre, "projets");
            projets.Clear();
            // The only open project is on ChatGPT.
            projets.Add(new Project { Nom = "ouvert", FournisseurIa = ModelRouter.ProviderKey(AiProvider.ChatGpt) });
            DateTimeOffset essai = DateTimeOffset.Now.AddMinutes(5);
            // A pending retry five minutes ahead.
            Set(fenetre, "prochainEssai", essai);

            Invoke(fenetre, "ScheduleReset");

            // The check is timed at the retry, whatever AI the open project uses.
            Assert.Equal(essai, Field<DateTimeOffset?>(fenetre, "controlePrevu"));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(avant);
        }
    }

    [Fact]
    public async Task AFollowUpToATaskThatEndedWithNoChangeRuns()
    {
        Directory.CreateDirectory(AppPaths.Dossier);
        string dossier = Path.Combine(TestData.UseTempFolder(), "sans-changement-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        // The stand-in writes CHANGES.md, which this project ignores: its runs change no file.
        File.WriteAllText(Path.Combine(dossier, ".gitignore"), "CHANGES.md\n");
        await GitClient.InitializeRepositoryAsync(dossier);
        var projet = new Project { Nom = Path.GetFileName(dossier), Dossier = dossier, GitGereParApp = true, Categorie = ChangeKind.Autre, SkillsAuto = false };
        var orchestrateur = new TaskOrchestrator(new List<Project> { projet }, TestData.ConfigWithTool, () => null!);
        Config2 tache = null!;
        // Each run is given up to 60000 ms.
        await TestData.RunToEndAsync(orchestrateur, projet, () => tache = orchestrateur.AddTask(projet, "relis le titre"), 60000);
        Assert.Equal(JobState.AucunChangement, tache.Statut);

        // A follow-up on a task closed with no change must run, not stay closed.
        await TestData.RunToEndAsync(orchestrateur, projet, () => orchestrateur.Submit(projet, tache, "ajoute un sous-titre", []), 60000);

        Assert.NotNull(Assert.Single(tache.Echanges).EnvoyeLe);
        Assert.Contains("ajoute un sous-titre", tache.Resultat);
    }

    [Fact]
    public void AWaitingTaskClosedWithNoChangeTakesAFollowUp()
    {
        Config2 tache = new() { Consigne = "relancer", Echanges = [new Exchange2 { Auto = true, Message = Resources.StringResources.GetString6543() + " suite" }] };
        Project projet = new() { Nom = "fermee", Dossier = Path.GetTempPath(), Multitache = false, Taches = [tache] };
        // The quota blocker starts nothing: the dispatch only brings the project up to date.
        var orchestrateur = new TaskOrchestrator([projet], () => new AppSettings(), () => "bloque");
        // The dispatch closes the task with no change.
        orchestrateur.DispatchReadyTasks();
        Assert.Equal(JobState.AucunChangement, tache.Statut);

        // The follow-up reopens the task, and its end time is cleared.
        orchestrateur.Submit(projet, tache, "et le pied de page", []);

        Assert.Equal(JobState.EnAttente, tache.Statut);
        Assert.Null(tache.FinLe);
    }

    [Fact]
    public void SwitchingToAutomaticRelaunchesTheChosenTaskThatAskedAQuestion()
    {
        TestData.WithMainWindow(fenetre =>
        {
            Config2 tache = new() { Consigne = "relis le titre", Statut = JobState.AucunChangement, Resultat = "Lequel des deux titres ?", FinLe = DateTimeOffset.Now };
            // The queue is off: the relaunch is queued, not run.
            Project projet = new() { Nom = "question-" + Guid.NewGuid().ToString("N"), Dossier = Path.GetTempPath(), Multitache = false, FileActive = false, Taches = [tache] };
            List<Project> projets = Field<List<Project>>(fenetre, "projets");
            projets.Add(projet);
            try
            {
                // Shown, so that the page's task list has its size when the page opens.
                fenetre.Show();
                TestData.Call(fenetre, "AddProjectPage", projet);
                TaskListPanel page = TestData.Field<List<TaskListPanel>>(fenetre, "pagesProjets").Last();
                TestData.Call(fenetre, "FocusTaskPage", projet, tache);

                // The rank that chains steps on its own, as the autonomy dialog gives it.
                TestData.Call(page, "ApplyAutomaticChange", Array.FindIndex(Animation.Autonomy.Crans, c => c.Etapes > 0));

                Assert.True(Assert.Single(tache.Echanges).Auto);
                Assert.Equal(JobState.EnAttente, tache.Statut);
            }
            finally
            {
                // The project is removed and the list saved, so the project file left for later
                // tests does not keep it.
                projets.Remove(projet);
                ProjectStore.SaveProjects(projets);
                ProjectStore.FlushWrites();
            }
        });
    }

    [Fact]
    public void ATaskThatEndedWithNoChangeShowsAsEnded()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.Config)!);
        string dossier = Path.Combine(TestData.UseTempFolder(), "rien-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        // It ended an hour ago, with a part split from it still waiting.
        var partie = new Config2 { Consigne = "écrire le pied de page" };
        var tache = new Config2 { Consigne = "relis le titre", Statut = JobState.AucunChangement, DebutLe = DateTimeOffset.Now.AddHours(-2), FinLe = DateTimeOffset.Now.AddHours(-1),
            Resultat = "Relu.\nPremière partie :\nle titre\nDeuxième partie :\nle pied de page", Separees = [partie.Id] };
        partie.Parent = tache.Id;
        var projet = new Project { Nom = "rien", Dossier = dossier, Multitache = false, Taches = { tache, partie } };
        var orchestrateur = new TaskOrchestrator([projet], () => new AppSettings(), () => "bloque");
        // A tall client area so every text is laid out.
        using var fenetre = new Form { ClientSize = new Size(900, 2000), ShowInTaskbar = false };
        var apercu = new ProjectOverviewPanel([projet], orchestrateur, () => new AppSettings()) { Dock = DockStyle.Left, Width = 400 };
        var detail = new TaskTimelinePanel(projet, orchestrateur, _ => (Color.Gray, "tâche")) { Dock = DockStyle.Fill };
        // The Fill panel is added first, so it is docked last and takes whatever space the other
        // docked controls leave.
        fenetre.Controls.AddRange([detail, apercu, detail.Entete]);
        using var page = new Form { ClientSize = new Size(900, 2000), ShowInTaskbar = false };
        var ecran = new ProjectScreen([projet], orchestrateur, _ => Task.FromResult<Project?>(null),
            () => ("quota", Color.Empty), () => "compte", () => null, () => new AppSettings()) { Dock = DockStyle.Fill };
        page.Controls.Add(ecran);
        fenetre.Show();
        page.Show();
        detail.SetTask(tache);
        ecran.MontrerReunion(projet, tache);
        TestData.Pump(200);

        // Listed with the ended tasks of the overview, its folder in the task's detail, its result
        // open in full on the project page.
        Assert.Contains(apercu.Textes, t => t.Texte.StartsWith("Relu."));
        Assert.Contains(detail.Textes, t => t.Texte.EndsWith(dossier));
        Assert.Contains(TestData.Descendants(ecran).OfType<PanelBase>().SelectMany(p => p.Textes), t => t.Texte == "le pied de page");
    }

    /// <summary>
    /// Looks on the exact runtime type only, without walking base types.
    /// </summary>
    private static FieldInfo Info(object objet, string nom) =>
        objet.GetType().GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static T Field<T>(object objet, string nom) => (T)Info(objet, nom).GetValue(objet)!;

    private static void Set(object objet, string nom, object valeur) => Info(objet, nom).SetValue(objet, valeur);

    /// <summary>
    /// Type.EmptyTypes selects the parameterless overload.
    /// </summary>
    private static void Invoke(object objet, string nom) =>
        objet.GetType().GetMethod(nom, BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)!.Invoke(objet, null);
}
