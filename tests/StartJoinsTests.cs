using System.Reflection;
using System.Text.Json;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Dashboard;
using Domain;
using Resources;

using static Tests.TestData;

namespace Tests;

/// <summary>
/// Start, backups and updates: the launch mode chosen from the Options, a copy accepted at
/// launch taken over, the notices after an automatic restart or an update, and the
/// projects read back from the rolling backups.
/// </summary>
public class StartJoinsTests
{
    static StartJoinsTests()
    {
        TestData.UseTempFolder();
        Directory.CreateDirectory(AppPaths.Dossier);
    }

    private const BindingFlags Prive = BindingFlags.Instance | BindingFlags.NonPublic;

    [Fact]
    public void LaunchModeChosenFromTheOptionsIsSavedAsPicked()
    {
        // The saved value decides the prompt text, which is also the text of the Options button
        // looked up below.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString215()] = StringResources.GetString217() });
        string libelle = ElevationDialog.GetPromptText(AppSettings.LoadSettings());
        bool choisi = false;
        int pas = 0;
        WithMainWindow(false, fenetre =>
        {
            // The timer acts while ShowOptionsDialog runs below, ticking inside the windows' own
            // message loops.
            using var pilote = new System.Windows.Forms.Timer { Interval = 100 };
            pilote.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<ElevationDialog>().FirstOrDefault(f => f.Visible) is { } boite)
                {
                    // The user picks the second card ("no"), then OK.
                    Click(Descendants(boite).OfType<ChoiceCard>().Last());
                    // The second card is the "no" choice, so the saved setting must come out
                    // false.
                    Click((Button)boite.AcceptButton);
                    choisi = true;
                }
                else if (Application.OpenForms.OfType<SettingsForm>().FirstOrDefault(f => f.Visible) is { } options)
                {
                    // After 100 ticks, about ten seconds, the options are closed anyway so the
                    // test cannot hang. The choice is then missing and the assertion fails.
                    if (choisi || ++pas > 100)
                        options.Close();
                    else if (pas == 1)
                        options.BeginInvoke(new Action(() => Click(Descendants(options).OfType<Button>().First(b => b.Text.Contains(libelle)))));
                }
            };
            pilote.Start();
            fenetre.GetType().GetMethod("ShowOptionsDialog", Prive)!.Invoke(fenetre, null);
        });
        Assert.True(choisi);
        Assert.False(AppSettings.LoadSettings().LancerAdmin);
    }

    [Fact]
    public void CopyAcceptedAtLaunchIsTakenOverWhenTheWindowOpens()
    {
        // An earlier data folder whose projects file is newer than this one's.
        string ailleurs = Path.Combine(Path.GetTempPath(), "copie-" + Guid.NewGuid().ToString("N"));
        string fichier = Path.Combine(ailleurs, StringResources.XW(), StringResources.Bne());
        string dossierProjet = Path.Combine(ailleurs, "repris");
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        File.WriteAllText(fichier, JsonSerializer.Serialize(new[] { new Project { Nom = "repris", Dossier = dossierProjet } }));
        // A day ahead, the copy's projects file is newer than this folder's.
        File.SetLastWriteTime(fichier, DateTime.Now.AddDays(1));

        // The launch finds the last one ran on that folder; the user answers yes.
        using (var oui = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // Setting DialogResult closes forms, so the list is copied before the loop.
            oui.Tick += (_, _) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.DialogResult = DialogResult.Yes; };
            oui.Start();
            BackupRecovery.ProcessLaunch(false, new BackupRecovery.LaunchHistory.LaunchRecord { Exe = AppPaths.Exe, Donnees = ailleurs, Version = "1.0.0" });
        }
        try
        {
            WithMainWindow(true, fenetre =>
                Assert.Contains((List<Project>)typeof(MainForm).GetField("projets", Prive)!.GetValue(fenetre), p => p.Dossier == dossierProjet));
            // The taken-over project is also written to this folder's projects file.
            Assert.Contains(ProjectStore.ReadProjects(AppPaths.Projets), p => p.Dossier == dossierProjet);
        }
        finally
        {
            // The pending copy is static. It is cleared so later windows do not take it over
            // again.
            BackupRecovery.AReprendre = null;
            Directory.Delete(ailleurs, true);
        }
    }

    [Fact]
    public void AutomaticRestartIsNoticedAfterTheStart()
    {
        // Relaunching is replaced by nothing, so the program is not started again.
        RestartWatchdog.Relancer = _ => { };
        RestartWatchdog.Start2(["--redemarre-auto", "1"], AppSettings.LoadSettings);
        WithMainWindow(true, fenetre => Assert.Contains(Journal(fenetre), e => e.StartsWith(RestartWatchdog.Redemarree!)));
    }

    [Fact]
    public void UpdateIsNoticedAfterTheStartThatFollowsIt()
    {
        // As the update's relaunch starts the program (UpdateService.ApplyUpdateFromArgs).
        UpdateService.HandleInstalledArg(["--mise-a-jour-remplacee"]);
        WithMainWindow(true, fenetre => Assert.Contains("Mise à jour installée : version " + UpdateService.NomActuel, Journal(fenetre)));
    }

    [Fact]
    public void ProjectsAreReadBackFromTheRollingBackups()
    {
        // The existing projects are kept and saved again in finally. ProjectStore.FlushWrites then
        // completes the writes before later tests read the file.
        List<Project> projets = ProjectStore.LoadProjects();
        var projet = new Project { Nom = "sauvegardé", Dossier = Path.Combine(Path.GetTempPath(), "sauve-" + Guid.NewGuid().ToString("N")) };
        ProjectStore.SaveProjects([.. projets, projet]);
        FileWriter.Backup(StringResources.DailyBackupLabel());
        // With the projects file gone, the load has to come from the backup taken just before.
        File.Delete(AppPaths.Projets);
        try
        {
            Assert.Contains(ProjectStore.LoadProjects(), p => p.Dossier == projet.Dossier);
        }
        finally
        {
            ProjectStore.SaveProjects(projets);
            ProjectStore.FlushWrites();
        }
    }

    private static List<string> Journal(MainForm fenetre) =>
        ((List<(DateTime qui, string texte)>)typeof(MainForm).GetField("evenements", Prive)!.GetValue(fenetre)).Select(e => e.texte).ToList();

    /// <summary>
    /// OnClick raises Click on any control, including cards, which have no PerformClick.
    /// </summary>
    private static void Click(Control controle) =>
        typeof(Control).GetMethod("OnClick", Prive)!.Invoke(controle, [EventArgs.Empty]);

    /// <summary>The main window as Main creates it; shown, its start's dialogs are closed as they come up.</summary>
    private static void WithMainWindow(bool montrer, Action<MainForm> test)
    {
        SynchronizationContext? avant = SynchronizationContext.Current;
        try
        {
            using var fenetre = new MainForm(false);
            using var fermeDialogues = montrer ? CloseDialogsOver(fenetre) : null;
            if (montrer)
            {
                fenetre.Show();
                // About 200 ms of pumping lets the start's queued work run before the test looks.
                for (int i = 0; i < 10; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            }
            test(fenetre);
            fenetre.Close();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(avant);
        }
    }
}
