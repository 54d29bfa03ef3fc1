/*
 * Each test builds the real main window through TestData's WithMainWindow and works on it by
 * reflection. Call and Field reach private methods and fields by name, protected handlers such as
 * OnClick or OnDoubleClick are invoked directly in place of real input, and the result is read
 * back from window state such as the event log, the visible page or a timer's interval. Projects
 * added to the window's shared "projets" list are removed and saved again in finally blocks, so
 * later tests load the store without them. Handlers taken from the orchestrator are called on pool
 * threads, and the window thread is pumped before anything is checked.
 */
using System.Reflection;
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
/// Parts of the main window that nothing created, opened or read, and two slips: the
/// categories button, a click on a usage card, the end of a task, the
/// permission mode of the tasks, the usage report's size and the connection poll;
/// and the project tabs and arrows of a project page, the engine's
/// events and its cuts. Each goes through the window the program creates.
/// </summary>
public class MainWindowJoinsTests
{
    /// <summary>
    /// Runs once before any test of the class, so every test here uses the same folder that
    /// TestData sets.
    /// </summary>
    static MainWindowJoinsTests() => TestData.UseTempFolder();

    [Fact]
    public void ClosingAProjectPageRefreshesTheCategoriesButtonAndLogsIt()
    {
        WithMainWindow(fenetre =>
        {
            List<Project> projets = Field<List<Project>>(fenetre, "projets");
            // A Guid suffix makes the name and the folder unique, so the logged text and the page
            // cannot match projects that other tests left in the store.
            Project projet = new() { Nom = "fermer-" + Guid.NewGuid().ToString("N"), Dossier = Path.Combine(Path.GetTempPath(), "fermer-" + Guid.NewGuid().ToString("N")) };
            projets.Add(projet);
            try
            {
                // The page is appended to pagesProjets, so Last() on the next line picks the page
                // just opened.
                Call(fenetre, "AddProjectPage", projet);
                Call(fenetre, "ClosePage", Field<List<TaskListPanel>>(fenetre, "pagesProjets").Last());

                Assert.True(projet.OngletFerme);
                // Index 0 is read as the entry just written: the project name set between two
                // resource strings.
                Assert.Equal(StringResources.GetString4711() + projet.Nom + StringResources.GetString4712(), Field<List<(DateTime qui, string texte)>>(fenetre, "evenements")[0].texte);
                Assert.Equal(StringResources.ata(), Field<Button>(fenetre, "boutonCategories").Text);
            }
            finally
            {
                // The project is removed and saved, then writes are flushed, so the next test to
                // load the store no longer finds it.
                projets.Remove(projet);
                ProjectStore.SaveProjects(projets);
                ProjectStore.FlushWrites();
            }
        });
    }

    [Fact]
    public void ClickOnAUsageCardOpensTheUsageDesk()
    {
        WithMainWindow(fenetre =>
        {
            WindowSlot surface = Field<WindowSlot>(fenetre, "surfaceWorkspace");
            // Any usage desk already there is removed first, so the assertion shows the click
            // added one rather than finding one from start-up.
            surface.Bureaux.RemoveAll(b => b.Nom == StringResources.GetString3552());
            UsageCard carte = Descendants(Field<Control>(fenetre, "blocQuota")).OfType<UsageCard>().First();

            // OnClick is protected, so reflection raises the card's Click as a user click would.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(carte, new object[] { EventArgs.Empty });

            Assert.Contains(surface.Bureaux, b => b.Nom == StringResources.GetString3552());
        });
    }

    [Fact]
    public void EndOfATaskPlaysTheEndSoundAndStartsTheMusic()
    {
        WithMainWindow(fenetre =>
        {
            // Reading Handle creates the window handle, which anything posted to the form through
            // BeginInvoke or Invoke needs.
            _ = fenetre.Handle;
            string son = Path.Combine(AppPaths.Donnees, StringResources.bav());
            // The sound file is deleted first, so its existence afterwards shows the end-of-task
            // path wrote it again.
            File.Delete(son);
            TaskOrchestrator orchestrateur = Field<TaskOrchestrator>(fenetre, "orchestrateur");
            var tacheFinie = Field<Action<Project, Config2>>(orchestrateur, "TacheFinie");

            tacheFinie(new Project { Nom = "fin" }, new Config2 { Consigne = "finir" });
            // About 200 ms of pumping, in ten rounds of 20 ms, lets work queued to the window
            // thread run.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(20); }

            // The built-in end sound was taken out to be played; the music folder has no track here.
            Assert.True(File.Exists(son));
            // The newest log line is the music folder from the saved settings, set between two
            // resource strings.
            Assert.Equal(StringResources.asl() + AppSettings.LoadSettings().DossierMusique + StringResources.GetString294(), Field<List<(DateTime qui, string texte)>>(fenetre, "evenements")[0].texte);
        });
    }

    [Fact]
    public void PermissionModeChosenInTheOptionsIsSavedForTheTasks()
    {
        WithMainWindow(fenetre =>
        {
            string actuel = AppSettings.LoadSettings().PermissionsTaches;
            // voulu is whichever non-auto mode is not the current one, so saving is always a
            // change; for example, a current 4414 gives 4413.
            string voulu = actuel == StringResources.GetString4414() ? StringResources.GetString4413() : StringResources.GetString4414();
            bool demande = false;
            // The timer keeps ticking inside the modal loops that the Options click starts, and
            // answers each dialog as it appears.
            using var dialogues = new System.Windows.Forms.Timer { Interval = 50 };
            dialogues.Tick += (_, _) =>
            {
                // The permission cards come in the order auto, 4413, 4414; a double-click chooses and confirms.
                if (Application.OpenForms.OfType<PermissionModeDialog>().FirstOrDefault() is { } choix)
                {
                    // Card 1 is chosen for 4413 and card 2 for 4414; card 0 is auto.
                    Control carte = Descendants(choix).OfType<ChoiceCard>().ElementAt(voulu == StringResources.GetString4413() ? 1 : 2);
                    typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(carte, new object[] { EventArgs.Empty });
                }
                else if (Application.OpenForms.OfType<SettingsForm>().FirstOrDefault(f => f.Visible) is { } options)
                {
                    // On the first tick demande is false, so the button showing the current mode
                    // is clicked, which opens the permission dialog; on later ticks bouton is null
                    // and the settings form is closed, ending the modal loop.
                    Button? bouton = demande ? null : Descendants(options).OfType<Button>().FirstOrDefault(b => b.Text == PermissionModeDialog.GetModeText(actuel));
                    demande = true;
                    // BeginInvoke lets the tick handler return before PerformClick opens another
                    // modal dialog.
                    if (bouton is null) options.Close(); else options.BeginInvoke(new Action(bouton.PerformClick));
                }
            };
            dialogues.Start();

            try
            {
                // The toolbar's Options tab, clicked.
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Field<Button>(fenetre, "ongletOptions"), new object[] { EventArgs.Empty });

                // Both the settings on disk and the window's own config field must hold the new
                // mode.
                Assert.Equal(voulu, AppSettings.LoadSettings().PermissionsTaches);
                Assert.Equal(voulu, Field<AppSettings>(fenetre, "config").PermissionsTaches);
            }
            finally { AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1482()] = actuel }); }
        });
    }

    [Fact]
    public void UsageReportContentFillsItsWindow()
    {
        WithMainWindow(fenetre =>
        {
            // The report is then found in OpenForms, and the using disposes it at the end of the
            // test.
            UsageForm.OpenForAll(AppSettings.LoadSettings(), fenetre);
            using UsageForm rapport = Application.OpenForms.OfType<UsageForm>().First();
            Control contenu = Field<Control>(rapport, "contenu");

            // The content fills the client area less the padding; for example, an 800-wide client
            // with 10 of padding on each side gives 780.
            Assert.Equal(rapport.ClientSize.Width - rapport.Padding.Horizontal, contenu.Width);
            Assert.Equal(rapport.ClientSize.Height - rapport.Padding.Vertical, contenu.Height);
        });
    }

    [Fact]
    public void WithNoAiReachableTheConnectionsArePolledEveryTwentyMinutes()
    {
        WithMainWindow(fenetre =>
        {
            // The gate acts as if no AI is reachable; the finally block clears this again without
            // awaiting it.
            WriteGate.SimuleAucuneIa = true;
            try
            {
                // Under this simulation the background run must already be complete when the call
                // returns.
                Assert.True(((Task)Call(fenetre, "RunBackgroundAsync")).IsCompleted);
                // 1,200,000 ms is 20 minutes.
                Assert.Equal(1200000, Field<System.Windows.Forms.Timer>(fenetre, "veilleConnexions").Interval);
            }
            finally { WriteGate.ClearSimulationAsync(); }
        });
    }

    [Fact]
    public void OnAProjectPageItsCategoryTabsShowAndTabOrArrowSwitchesProject()
    {
        WithMainWindow(fenetre =>
        {
            using var fermeDialogues = CloseDialogsOver(fenetre);
            fenetre.Show();
            List<Project> projets = Field<List<Project>>(fenetre, "projets");
            string groupe = "onglets-" + Guid.NewGuid().ToString("N");
            // The two projects share one unique Groupe, so their tabs show together in the
            // category strip and no other project's tab joins them.
            List<Project> deux = new[] { "un", "deux" }.Select(nom => new Project { Nom = nom + "-" + groupe, Groupe = groupe, Dossier = Path.Combine(Path.GetTempPath(), nom + "-" + groupe) }).ToList();
            projets.AddRange(deux);
            try
            {
                deux.ForEach(projet => Call(fenetre, "AddProjectPage", projet));
                List<TaskListPanel> pages = Field<List<TaskListPanel>>(fenetre, "pagesProjets").Where(page => deux.Contains(page.Projet)).ToList();
                // NavigateToPage is private and takes the page to show.
                typeof(MainForm).GetMethod("NavigateToPage", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(fenetre, new object[] { pages[0] });
                Pump(1500);
                // Finds the tab whose Tag is the given page, and fails if there is not exactly
                // one.
                PillButton Onglet(TaskListPanel page) => Field<SlidingTabPanel>(fenetre, "bandeSous").Onglets.Single(o => o.Tag == page);

                // The category's tabs show above the project page; a click on the other tab opens its project.
                Assert.True(Onglet(pages[0]).Visible && Onglet(pages[1]).Visible);
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Onglet(pages[1]), new object[] { EventArgs.Empty });
                Pump(1500);
                Assert.Same(pages[1], Field<Control>(fenetre, "pageVisible"));

                // A button-down on a project tab (as the window's message loop filters it), then Left.
                var clic = Message.Create(Onglet(pages[1]).Handle, 0x201, IntPtr.Zero, IntPtr.Zero);
                // The button-down goes through the application's message filters, as the message
                // loop would route it before dispatch.
                Application.FilterMessage(ref clic);
                fenetre.ActiveControl = Onglet(pages[1]);
                // This is a key-down for Left addressed to the tab's handle; ProcessCmdKey
                // returning true means the window handled the key.
                var touche = Message.Create(Onglet(pages[1]).Handle, 0x100, (IntPtr)(int)Keys.Left, IntPtr.Zero);
                object[] arguments = { touche, Keys.Left };
                Assert.True((bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(fenetre, arguments));
                Pump(1500);
                Assert.Same(pages[0], Field<Control>(fenetre, "pageVisible"));

                // Right twice: to the last project tab, then it stays there (the category's add tab is no project).
                for (int i = 0; i < 2; i++)
                    Assert.True((bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(fenetre, new object[] { touche, Keys.Right }));
                // The first Right moves to pages[1]; the second finds no further project tab, so
                // pages[1] stays shown.
                Pump(1500);
                Assert.Same(pages[1], Field<Control>(fenetre, "pageVisible"));
            }
            finally
            {
                // RemoveAll(deux.Contains) drops both test projects before the list is saved.
                projets.RemoveAll(deux.Contains);
                ProjectStore.SaveProjects(projets);
                ProjectStore.FlushWrites();
            }
        });
    }

    [Fact]
    public void AnEventOfTheEngineOnItsThreadReachesTheEventLog()
    {
        WithMainWindow(fenetre =>
        {
            _ = fenetre.Handle;
            TaskOrchestrator orchestrateur = Field<TaskOrchestrator>(fenetre, "orchestrateur");
            string message = "projet : tâche finie " + Guid.NewGuid().ToString("N");

            // The handler is called from a pool thread, as the engine would call it; the window
            // thread is then pumped before the log is read.
            Task.Run(() => Field<Action<string>>(orchestrateur, "Evenement")(message)).Wait();
            Pump(200);

            Assert.Equal(message, Field<List<(DateTime qui, string texte)>>(fenetre, "evenements")[0].texte);
        });
    }

    [Fact]
    public void ACutOfTheEngineOnItsThreadStartsTheWaitAfterALostConnection()
    {
        WithMainWindow(fenetre =>
        {
            _ = fenetre.Handle;
            TaskOrchestrator orchestrateur = Field<TaskOrchestrator>(fenetre, "orchestrateur");

            // The pause is read on the engine's thread as soon as the handler returns, before the engine
            // dispatches the ready tasks again; the window thread pumps meanwhile.
            Task<DateTimeOffset?> coupure = Task.Run(() =>
            {
                // pauseConnexion is read on the same thread right after the handler returns.
                Field<Action<string>>(orchestrateur, "Coupure")(StringResources.ado());
                return Field<DateTimeOffset?>(fenetre, "pauseConnexion");
            });
            // Blocking here with Wait would stop the window thread from running anything the
            // handler sends to it, so the window thread is pumped in 10 ms steps until the task
            // ends.
            while (!coupure.IsCompleted)
                Pump(10);

            // The wait must end in the future, not already be over.
            Assert.True(coupure.Result > DateTimeOffset.Now);
            Assert.Equal(StringResources.aSH(), Field<string>(fenetre, "raisonConnexion"));
            Assert.StartsWith(StringResources.aSH(), Field<List<(DateTime qui, string texte)>>(fenetre, "evenements")[0].texte);
        });
    }

    [Fact]
    public void AFileAttachedToTheChatByItsPathIsThatFile()
    {
        WithMainWindow(fenetre =>
        {
            using var fermeDialogues = CloseDialogsOver(fenetre);
            string fichier = Path.Combine(Path.GetTempPath(), "joint-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(fichier, "contenu");
            try
            {
                // AttachFile is private; the exact path given must appear in the chat box's
                // attached paths.
                Call(fenetre, "AttachFile", fichier);

                Assert.Contains(fichier, Field<SpellCheckTextBox>(fenetre, "saisieChat").Pieces.Chemins);
            }
            finally { File.Delete(fichier); }
        });
    }
}
