using System.Reflection;
using System.Windows.Forms;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using Resources;
using Xunit;

namespace Tests;

/// <summary>
/// Calls put back under the names the first commit gives them: pausing a task, the news
/// saved as seen, the settings' notes and the timer's dated copies; and
/// the pilot chat's tasks with the stand-in as the AI tool.
/// </summary>
public class AssistantJoinsTests
{
    /// <summary>
    /// The temp folder must be in place before any test reads AppPaths, and the main window and
    /// settings write into these two folders.
    /// </summary>
    static AssistantJoinsTests()
    {
        TestData.UseTempFolder();
        Directory.CreateDirectory(AppPaths.Dossier);
        Directory.CreateDirectory(AppPaths.Donnees);
    }

    /// <summary>Runs a member of a main window made as the program makes it.</summary>
    private static async Task Call(string nom, params object[] arguments)
    {
        // Constructing a Windows Forms window installs its own synchronization context on this
        // thread, so the one in place beforehand is kept to be put back.
        SynchronizationContext? avant = SynchronizationContext.Current;
        MainForm fenetre;
        try
        {
            fenetre = new MainForm(false);
        }
        finally
        {
            // Nothing pumps the window's messages here, so its context must not take the awaits.
            SynchronizationContext.SetSynchronizationContext(avant);
        }
        // The window is disposed only after the awaited member finishes. A renamed member makes
        // GetMethod return null, and the test then fails on the Invoke.
        using (fenetre)
            await (Task)typeof(MainForm).GetMethod(nom, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(fenetre, arguments);
    }

    [Fact]
    public void PausingAWaitingTaskStopsItAndHoldsItAsPaused()
    {
        var tache = new Config2 { Consigne = "attente", Statut = JobState.EnAttente };
        var projet = new Project { Nom = "pause", Taches = [tache] };
        // Empty settings and an empty string are enough here, since only the task's own state is
        // checked.
        var orchestrateur = new TaskOrchestrator([projet], () => new AppSettings(), () => "");

        TaskControl.IsPaused(orchestrateur, tache);

        Assert.Equal(JobState.Arretee, tache.Statut);
        Assert.Equal(ActionThrottle.HoldKind.Pause, ActionThrottle.TryGetState(tache, false)?.Genre);
        // The hold is kept in ActionThrottle's static state, so it is released to keep it out of
        // the other tests.
        ActionThrottle.Release([tache]);
    }

    [Fact]
    public async Task OpenedNewsAreSavedAsSeenForThisVersion()
    {
        await Call("SaveStateAsync", true);
        Assert.Equal(UpdateService.Actuelle.ToString(3), AppSettings.LoadSettings().NouveautesVues);
    }

    [Fact]
    public void SettingsNotesStayClearOfTheCardEdge()
    {
        using var dialogue = new SettingsForm(AppSettings.LoadSettings(), true, false, [], [], true);
        var notes = new List<(Label, SettingsForm.CardDescriptor)>();
        void Walk(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Label { Tag: string marque } note && marque == StringResources.GetString666()
                    && note.Parent?.Parent is SettingsForm.CardDescriptor carte)
                    notes.Add((note, carte));
                Walk(c);
            }
        }
        Walk(dialogue);

        Assert.NotEmpty(notes);
        var (etiquette, cadre) = notes[0];
        cadre.SetWidth(600);
        Assert.Equal(600 - cadre.Padding.Horizontal - 8, etiquette.MaximumSize.Width);
    }

    [Fact]
    public async Task TimerKeepsADatedCopyOfTheDataFiles()
    {
        // SaveHistoryAsync needs a projects file to copy, and "[]" is an empty list.
        if (!File.Exists(AppPaths.Projets))
            File.WriteAllText(AppPaths.Projets, "[]");
        // Existing copies are moved aside so that Assert.Single counts only the copy this call
        // makes. The finally block puts them back.
        string ecartees = AppPaths.Sauvegardes + ".tests";
        if (Directory.Exists(AppPaths.Sauvegardes))
            Directory.Move(AppPaths.Sauvegardes, ecartees);
        try
        {
            await Call("SaveHistoryAsync");
            Assert.Single(Directory.GetDirectories(AppPaths.Sauvegardes));
        }
        finally
        {
            if (Directory.Exists(ecartees))
            {
                Directory.Delete(AppPaths.Sauvegardes, true);
                Directory.Move(ecartees, AppPaths.Sauvegardes);
            }
        }
    }

    [Fact]
    public async Task PilotChatMakesATaskInTheProjectTheMessageNames()
    {
        var avant = ContextResolver.ConnecteeSimulee;
        // The check is static and shared by every test, so it is forced to true for this test and
        // restored in finally.
        ContextResolver.ConnecteeSimulee = _ => true;
        try
        {
            Project alpha = new() { Nom = "Alpha" }, beta = new() { Nom = "Beta" };
            var nomme = await AssistantService.SendChatMessageAsync(TestData.ConfigWithTool(), "Alpha : ajoute un mode sombre", [], [], [alpha, beta], new MonitorState());
            Assert.Equal(alpha, Assert.Single(nomme.Taches).Projet);

            // This message names no project, so no task may come of it.
            var aucun = await AssistantService.SendChatMessageAsync(TestData.ConfigWithTool(), "Quelle heure est-il à Paris ?", [], [], [alpha, beta], new MonitorState());
            Assert.Empty(aucun.Taches);
        }
        finally
        {
            ContextResolver.ConnecteeSimulee = avant;
        }
    }
}
