using System.Reflection;
using AiSelection;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using Resources;

using static Tests.TestData;

namespace Tests;

/// <summary>
/// Jobs of the main window whose calls were joined again to the members the first commit names:
/// the account list of the sign-in dialog, a preset that names the usage desk,
/// the second chat box and a project pause that comes due. Each goes through the window the program creates.
/// </summary>
public class DashboardJoinsTests
{
    static DashboardJoinsTests() => TestData.UseTempFolder();

    [Fact]
    public void AccountDialogListsTheCurrentAccountWithItsMeasureAndTheOthersByName()
    {
        WithMainWindow(fenetre =>
        {
            MonitorState etat = Field<MonitorState>(fenetre, "etat");
            etat.Compte = "moi@exemple";
            etat.Derniere = null;
            etat.Comptes.Clear();
            etat.Comptes["ancien@exemple"] = new AccountSnapshot { RangeeLe = DateTimeOffset.Now.AddDays(-2) };
            etat.Comptes["moi@exemple"] = new AccountSnapshot { RangeeLe = DateTimeOffset.Now };
            etat.Comptes["recent@exemple"] = new AccountSnapshot { RangeeLe = DateTimeOffset.Now.AddHours(-1) };

            // What AccountDialog shows as the kept accounts (ShowAccountDialog hands it this method).
            string resume = (string)Call(fenetre, "BuildAccountSummary");

            Assert.Equal(StringResources.GetString4600() + StringResources.GetString4599() + "moi@exemple" + StringResources.GetString235() + StringResources.GetString4601()
                + StringResources.GetString242() + "recent@exemple" + StringResources.GetString242() + "ancien@exemple", resume);
        });
    }

    [Fact]
    public void PresetNamingTheUsageDeskOpensThatDesk()
    {
        WithMainWindow(fenetre =>
        {
            WindowSlot surface = Field<WindowSlot>(fenetre, "surfaceWorkspace");
            surface.Bureaux.RemoveAll(b => b.Nom == StringResources.GetString3552());

            // The modules drawer applies a preset through this slot (DeskPresetPanel's Appliquer).
            Call(fenetre, "ApplyPreset", new WorkspaceSettings { Bureau = StringResources.GetString3552() });

            Assert.Contains(surface.Bureaux, b => b.Nom == StringResources.GetString3552());
        });
    }

    [Fact]
    public void DueProjectPauseStopsItsQueueAndSuspendsTheTasksStillRunning()
    {
        WithMainWindow(fenetre =>
        {
            List<Project> projets = Field<List<Project>>(fenetre, "projets");
            TaskOrchestrator orchestrateur = Field<TaskOrchestrator>(fenetre, "orchestrateur");
            var enCours = Field<Dictionary<Config2, CancellationTokenSource>>(orchestrateur, "enCours");
            Project projet = new() { Nom = "pause-" + Guid.NewGuid().ToString("N"), Dossier = Path.Combine(Path.GetTempPath(), "pause-" + Guid.NewGuid().ToString("N")), FileActive = true, PauseLe = DateTimeOffset.Now.AddMinutes(-1) };
            Config2 enMarche = new() { Consigne = "refaire le menu" };
            Config2 dejaSuspendue = new() { Consigne = "refaire la carte" };
            Config2 enFile = new() { Consigne = "refaire le titre" };
            projet.Taches.AddRange(new[] { enMarche, dejaSuspendue, enFile });
            using CancellationTokenSource runEnMarche = new(), runSuspendue = new();
            // Two runs are under way; the credit limiter already suspended one of them.
            enCours[enMarche] = runEnMarche;
            enCours[dejaSuspendue] = runSuspendue;
            orchestrateur.SuspendTask(dejaSuspendue, DateTimeOffset.Now.AddHours(2), null);
            projets.Add(projet);
            try
            {
                Call(fenetre, "ApplyPauseExpiry");

                Assert.Null(projet.PauseLe);
                Assert.False(projet.FileActive);
                Assert.True(runEnMarche.IsCancellationRequested);
                // The notice counts only the task this pause suspended.
                var evenements = Field<List<(DateTime qui, string texte)>>(fenetre, "evenements");
                Assert.Equal(StringResources.GetString4645() + projet.Nom + StringResources.GetString4646() + StringResources.GetString262()
                    + TextFormatter.FormatCount(1, StringResources.GetString4099()) + StringResources.GetString4647() + StringResources.GetString4648(), evenements[0].texte);
            }
            finally
            {
                enCours.Clear();
                projets.Remove(projet);
                ProjectStore.SaveProjects(projets);
                ProjectStore.FlushWrites();
            }
        });
    }

    [Fact]
    public void SecondChatBoxEnterHandsItsTextToTheMainChat()
    {
        WithMainWindow(fenetre =>
        {
            // A chat is still answering, so the main input keeps the text until it ends.
            typeof(MainForm).GetField("chatEnCours", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(fenetre, true);
            using var bloc = (CollapsiblePanel)Call(fenetre, "CreateBloc", StringResources.aqP() + "~9");
            SpellCheckTextBox saisie = Descendants(bloc).OfType<SpellCheckTextBox>().First();
            saisie.Text = "relis le plan";

            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(saisie, new object[] { new KeyEventArgs(Keys.Enter) });

            Assert.Equal("", saisie.Text);
            Assert.Equal("relis le plan", Field<SpellCheckTextBox>(fenetre, "saisieChat").Text);
        });
    }
}
