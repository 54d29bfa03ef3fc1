using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using AiSelection;
using Animation;
using SuiviClaude;

namespace Tests;

/// <summary>
/// Jobs that rest on the AI tool's answers: signing in opens writing, applying a task's
/// branch, and a project made on a folder that is not yet a repository.
/// </summary>
public class ToolJobsTests
{
    static ToolJobsTests() => TestData.UseTempFolder();

    [Fact]
    public async Task SignedInAccountWithItsPlanOpensWriting()
    {
        Directory.CreateDirectory(AppPaths.Dossier);
        AppSettings config = TestData.ConfigWithTool();
        await ClaudeCli.LoginAsync(config, null);
        EtatCompte compte = await ClaudeCli.GetAccountStatusAsync(config);
        WriteGate.UpdateFromAccount(compte);
        Assert.True(compte.Connecte);
        Assert.False(WriteGate.SansAbonnement);
        Assert.False(WriteGate.Deconnecte);
    }

    /// <summary>
    /// Two tasks that changed the same lines from the same base: the first applies, the second's
    /// merge clashes, is undone, and names the file that clashed.
    /// </summary>
    [Fact]
    public async Task ClashingTaskIsNotAppliedAndNamesItsFile()
    {
        Directory.CreateDirectory(AppPaths.Dossier);
        string dossier = Path.Combine(TestData.UseTempFolder(), "fusion-projet-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        await GitClient.InitializeRepositoryAsync(dossier);
        // No skills are chosen for these tasks: the runs don't wait on the skills catalogue that the
        // windows of other tests may still be refreshing.
        var projet = new Project { Nom = Path.GetFileName(dossier), Dossier = dossier, GitGereParApp = true, Categorie = ChangeKind.Autre, SkillsAuto = false };
        var orchestrateur = new TaskOrchestrator(new List<Project> { projet }, TestData.ConfigWithTool, () => null!);
        // One after the other (with no window thread here, two runs at once would share its state
        // across threads); the first is not applied yet, so both start from the same commit.
        Config2 premiere = await RunAsync(orchestrateur, projet, "ajoute un titre");
        Config2 seconde = await RunAsync(orchestrateur, projet, "ajoute un pied de page");
        Assert.Equal(premiere.BaseCommit, seconde.BaseCommit);

        Assert.True(await orchestrateur.ContinueTaskAsync(projet, premiere));
        var clash = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => TaskOrchestrator.MergeTaskBranchAsync(projet, seconde, seconde.Titre));
        Assert.Equal(new[] { "CHANGES.md" }, (IEnumerable<string>)clash.GetType().GetProperty("Fichiers").GetValue(clash));
        // The clash was undone: the project holds the first task's change alone, and no merge is pending.
        Assert.False(File.Exists(Path.Combine(dossier, ".git", "MERGE_HEAD")));
        Assert.DoesNotContain("pied de page", File.ReadAllText(Path.Combine(dossier, "CHANGES.md")));
        Assert.False(await orchestrateur.ContinueTaskAsync(projet, seconde));
        Assert.NotEqual(JobState.Appliquee, seconde.Statut);
    }

    /// <summary>
    /// A project made on a chosen folder that is not a git repository gets one, as a new folder does,
    /// and its first task runs; a folder that is a repository keeps its history.
    /// </summary>
    [Fact]
    public async Task ProjectOnAPlainFolderRunsItsFirstTaskAndARepositoryKeepsItsHistory()
    {
        Directory.CreateDirectory(AppPaths.Dossier);
        string simple = Path.Combine(TestData.UseTempFolder(), "simple-projet-" + Guid.NewGuid().ToString("N"));
        string depot = Path.Combine(TestData.UseTempFolder(), "depot-projet-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(simple);
        File.WriteAllText(Path.Combine(simple, "notes.txt"), "un menu" + Environment.NewLine);
        await GitClient.InitializeRepositoryAsync(depot);
        File.WriteAllText(Path.Combine(depot, "notes.txt"), "pas encore enregistré" + Environment.NewLine);
        string head = await GitClient.RunGitAsync(depot, "rev-parse", "HEAD");
        Project projet = null!;
        try
        {
            TestData.WithMainWindowOnItsThread(fenetre =>
            {
                using var fermeDialogues = TestData.CloseDialogsOver(fenetre);
                List<Project> projets = TestData.Field<List<Project>>(fenetre, "projets");
                object barre = Activator.CreateInstance(typeof(Dashboard.MainForm).GetNestedType("ToolbarHandlers", System.Reflection.BindingFlags.NonPublic)!)!;
                barre.GetType().GetField("window")!.SetValue(barre, fenetre);
                string groupe = ModListStore.GetDefaultName((List<ModEntry>)TestData.Call(fenetre, "GetProjects"));
                Project Creer(string dossier)
                {
                    var choix = new ChoixProjet(ChangeKind.Autre, false, false, dossier, Path.GetFileName(dossier), "", groupe, false, null!, null!, null!, null!, null!, null!);
                    var creation = (Task<Project?>)TestData.Call(barre, "CreateProjectAsync", choix);
                    while (!creation.IsCompleted)
                        TestData.Pump(50);
                    return creation.Result!;
                }
                try
                {
                    projet = Creer(simple);
                    Creer(depot);
                }
                finally
                {
                    projets.RemoveAll(p => p.Dossier == simple || p.Dossier == depot);
                    ProjectStore.SaveProjects(projets);
                    ProjectStore.FlushWrites();
                }
            });
            Assert.Equal(head, await GitClient.RunGitAsync(depot, "rev-parse", "HEAD"));
            projet.SkillsAuto = false;
            await RunAsync(new TaskOrchestrator(new List<Project> { projet }, TestData.ConfigWithTool, () => null!), projet, "ajoute un menu");
        }
        finally
        {
            Directory.Delete(simple, true);
            Directory.Delete(depot, true);
        }
    }

    private static async Task<Config2> RunAsync(TaskOrchestrator orchestrateur, Project projet, string demande)
    {
        Config2 tache = null!;
        await TestData.RunToEndAsync(orchestrateur, projet, () => tache = orchestrateur.AddTask(projet, demande), 90000);
        Assert.Equal(JobState.Terminee, tache.Statut);
        return tache;
    }
}
