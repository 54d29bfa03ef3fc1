using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace Tests;

/// <summary>
/// The start behind the licence check: the licence site refuses an unknown key, a task runs through
/// the AI tool to its end state, and the main window opens with its panels on a fresh data folder.
/// </summary>
public class StartTests
{
    static StartTests() => TestData.UseTempFolder();

    [Fact]
    public async Task LicenceSiteRefusesAnUnknownKey()
    {
        using var serveur = Process.Start(new ProcessStartInfo("python3", $"\"{TestData.Stub("licence_server_refuse_all.py")}\" 47950")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        try
        {
            // The stand-in listens once it has started; the gate is asked only then.
            for (int essai = 0; essai < 50; essai++)
            {
                try { using var sonde = new TcpClient("127.0.0.1", 47950); break; }
                catch (SocketException) { await Task.Delay(100); }
            }
            LicenseGate.Resultat resultat = await LicenseGate.CheckKeyAsync("ABCDE-FGHIJ-KLMNO-PQRST");
            Assert.Equal(LicenseGate.ResponseCode.CleInconnue, resultat.Reponse);
            // The site asked is the one the build names (AssemblyMetadata).
            string site = typeof(LicenseGate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(a => a.Key == StringResources.GetString8454()).Value.TrimEnd('/');
            Assert.Equal(site, LicenseGate.Site);
            Assert.Contains(":47950/", site);
        }
        finally
        {
            if (!serveur.HasExited)
                serveur.Kill();
        }
    }

    [Fact]
    public async Task TaskRunsThroughTheToolToItsEndState()
    {
        // The settings file points the tool setting at the stand-in, as the settings dialog writes it.
        Directory.CreateDirectory(AppPaths.Dossier);
        File.WriteAllText(AppPaths.Config, "getstring1365=" + TestData.Stub("claude-stub.py") + Environment.NewLine);
        Assert.Equal(TestData.Stub("claude-stub.py"), AppSettings.LoadSettings().ClaudeExe);

        // A project is created the way the main window creates one: its folder, a git repository, then the entry.
        string dossier = Path.Combine(TestData.UseTempFolder(), "start-projet-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        File.WriteAllText(Path.Combine(dossier, "idee.txt"), "un menu" + Environment.NewLine);
        await GitClient.InitializeRepositoryAsync(dossier);
        var projet = new Project { Nom = Path.GetFileName(dossier), Dossier = dossier, GitGereParApp = true, Categorie = ChangeKind.Autre };
        var projets = new List<Project> { projet };
        ProjectStore.SaveProjects(projets);

        var orchestrateur = new TaskOrchestrator(projets, AppSettings.LoadSettings, () => null!);
        var fini = new TaskCompletionSource<Config2>(TaskCreationOptions.RunContinuationsAsynchronously);
        orchestrateur.TacheFinie += (_, t) => fini.TrySetResult(t);
        Config2 tache = orchestrateur.AddTask(projet, "ajoute un menu");
        // Dispatched from the thread pool: with no window thread pumping here, the run's continuations
        // must not wait for one.
        await Task.Run(orchestrateur.DispatchReadyTasks);

        Assert.True(fini.Task == await Task.WhenAny(fini.Task, Task.Delay(90000)), "statut " + tache.Statut + " " + tache.Erreur);
        Assert.Same(tache, fini.Task.Result);
        // The tool's session was read from its answer (kept as the last one once the copy is cleaned
        // up); the tool changed a file in the task's copy, so the task ends with its branch kept, and
        // applying it merges that branch into the project.
        Assert.Equal(JobState.Terminee, tache.Statut);
        Assert.Equal(1, tache.FichiersModifies);
        Assert.NotNull(tache.SessionId ?? tache.DerniereSession);
        while (orchestrateur.IsRunning(tache))
            await Task.Delay(50);
        Assert.True(await orchestrateur.ContinueTaskAsync(projet, tache));
        Assert.Equal(JobState.Appliquee, tache.Statut);
        Assert.Contains("ajoute un menu", File.ReadAllText(Path.Combine(dossier, "CHANGES.md")));
        // The run's last saves land before the other tests read the shared projects file.
        ProjectStore.FlushWrites();
    }

    [Fact]
    public void MainWindowOpensWithItsPanels()
    {
        Directory.CreateDirectory(AppPaths.Dossier);
        // The window installs its thread's synchronisation context; the next tests get theirs back.
        SynchronizationContext? avant = SynchronizationContext.Current;
        try
        {
            OpenMainWindow();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(avant);
        }
    }

    private static void OpenMainWindow()
    {
        using var fenetre = new MainForm(false);
        // Once shown, the window opens its dialogs (missing tools, tour) modally: they are closed as
        // they come up, so the loop below goes on.
        using var fermeDialogues = TestData.CloseDialogsOver(fenetre);
        fenetre.Show();
        for (int i = 0; i < 20; i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(fenetre.Visible);
        Assert.Contains(fenetre.Controls.Cast<Control>(), c => c is ProjectScreen && c.Visible && c.Controls.Count > 0);
        Assert.Contains(fenetre.Controls.Cast<Control>(), c => c is TableLayoutPanel && c.Controls.Count > 0);
        fenetre.Close();
    }
}
