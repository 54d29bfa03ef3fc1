using System.Reflection;
using App.Canvas;
using App.Drawing;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;

namespace Tests;

/// <summary>
/// Jobs that ran into the Windows stand-in or into Mono's COM activation: the tours after the
/// welcome, the quota read of the 30-second timer, the install with a shortcut, the
/// mind map, the voice settings and dictation up to the model download.
/// </summary>
public class MonoHostTests
{
    static MonoHostTests()
    {
        TestData.UseTempFolder();
        Directory.CreateDirectory(App.Planning.AppPaths.Dossier);
    }

    private const BindingFlags Prive = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

    private static object Lire(object objet, string nom) =>
        (objet as Type ?? objet.GetType()).GetField(nom, Prive)!.GetValue(objet is Type ? null : objet);

    /// <summary>Runs the window thread's messages until the condition holds or the time is up.</summary>
    private static bool Pomper(Func<bool> condition, int ms = 20000)
    {
        var fin = DateTime.Now.AddMilliseconds(ms);
        while (!condition() && DateTime.Now < fin)
        {
            (SynchronizationContext.Current as FilDuTest)?.Executer();
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return condition();
    }

    private sealed class FilDuTest : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Suite, object? Etat)> suites = new();
        public override void Post(SendOrPostCallback d, object? state) => suites.Enqueue((d, state));
        public override SynchronizationContext CreateCopy() => this;
        public void Executer()
        {
            while (suites.TryDequeue(out var suite))
                suite.Suite(suite.Etat);
        }
    }

    /// <summary>Opens the main window as Main does, on the tests' data folder, its modal dialogs closed as they come.</summary>
    private static void AvecFenetre(Action<MainForm> essai)
    {
        SurCeFil(() =>
        {
            using var fenetre = new MainForm(false);
            using var fermeDialogues = TestData.CloseDialogsOver(fenetre);
            fenetre.Show();
            Pomper(() => false, 500);
            essai(fenetre);
            fenetre.Close();
        });
    }

    /// <summary>
    /// Runs with a context of this thread's own, so the awaits of the forms made here resume on it when
    /// Pomper runs (Mono's window context posts to the thread that first made one, which may be another test's).
    /// </summary>
    private static void SurCeFil(Action essai)
    {
        SynchronizationContext? avant = SynchronizationContext.Current;
        bool installe = WindowsFormsSynchronizationContext.AutoInstall;
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(new FilDuTest());
        try
        {
            essai();
        }
        finally
        {
            WindowsFormsSynchronizationContext.AutoInstall = installe;
            SynchronizationContext.SetSynchronizationContext(avant);
        }
    }

    [Fact]
    public void TourAfterTheWelcomeStepsToItsEndAndIsSavedAsSeen()
    {
        AvecFenetre(fenetre =>
        {
            Func<Form?> bulle = () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == StringResources.anE() && f.Visible && f.Controls.Count > 0);
            Func<bool> enCours = () => (bool)Lire(fenetre, "visiteEnCours");
            // The start may open a tour itself after the welcome; otherwise the beginners' tour is asked for.
            Pomper(() => bulle() != null || !enCours(), 15000);
            if (bulle() == null)
                typeof(MainForm).GetMethod("RunOnboardingAsync", Prive)!.Invoke(fenetre, null);
            // The window no dialog covers must not count as blocked, or the tour waits for ever.
            int pas = 0;
            Pomper(() =>
            {
                if (bulle() is { } ouverte && Enumerer(ouverte).OfType<Button>().LastOrDefault(b => b.Visible) is { } suivant)
                {
                    suivant.PerformClick();
                    pas++;
                }
                return !enCours() && bulle() == null;
            }, 30000);
            Assert.False(enCours());
            Assert.True(pas > 1, "steps " + pas);
            AppSettings reglages = AppSettings.LoadSettings();
            Assert.True(Lire(fenetre, "ecranSimple") is Control { Visible: true } ? reglages.VisiteSimpleVue : reglages.VisiteVue);
        });
    }

    private static IEnumerable<Control> Enumerer(Control racine) =>
        racine.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Enumerer(c)));

    [Fact]
    public void QuotaReadRunsAgainAfterItsFirstTick()
    {
        File.WriteAllText(App.Planning.AppPaths.Config, "getstring1365=" + TestData.Stub("claude-stub.py") + Environment.NewLine);
        // A project open in the window: the read runs only for one.
        var projets = ProjectStore.LoadProjects();
        if (projets.Count == 0)
        {
            string dossier = Path.Combine(TestData.UseTempFolder(), "quota-projet");
            Directory.CreateDirectory(dossier);
            projets.Add(new Project { Nom = "quota-projet", Dossier = dossier, Categorie = ChangeKind.Autre });
            ProjectStore.SaveProjects(projets);
            ProjectStore.FlushWrites();
        }
        AvecFenetre(fenetre =>
        {
            var etat = Lire(fenetre, "etat");
            // The taskbar state is forgotten, so the read shows it again as the first read of a start does.
            Animation.TaskbarProgress.Reset();
            Task lecture = fenetre.RefreshUsageAsync();
            Assert.True(Pomper(() => lecture.IsCompleted, 60000));
            Assert.False((bool)Lire(fenetre, "actualisationEnCours"));
            object premiere = etat.GetType().GetProperty("Derniere")!.GetValue(etat);
            Assert.NotNull(premiere);
            lecture = fenetre.RefreshUsageAsync();
            Assert.True(Pomper(() => lecture.IsCompleted, 60000));
            Assert.NotSame(premiere, etat.GetType().GetProperty("Derniere")!.GetValue(etat));
        });
    }

    [Fact]
    public void VoiceSettingsDialogOpens()
    {
        using var proprietaire = new Form();
        proprietaire.Show();
        Form? ouverte = null;
        using var fermeture = new System.Windows.Forms.Timer { Interval = 100 };
        fermeture.Tick += (_, _) =>
        {
            ouverte = Application.OpenForms.OfType<VoiceSettingsForm>().FirstOrDefault(f => f.Visible);
            ouverte?.Close();
        };
        fermeture.Start();
        Assert.False(VoiceSettingsForm.OpenModal(proprietaire));
        Assert.NotNull(ouverte);
    }

    [Fact]
    public void MindMapPaintsTheProjects()
    {
        var projets = new List<Project> { new() { Nom = "carte", Dossier = TestData.UseTempFolder(), Categorie = ChangeKind.Autre } };
        using var fenetre = new Form { Width = 800, Height = 600 };
        // As OpenTreeWindow makes it.
        var vue = new MindMapView(() => projets, () => projets, _ => false, true) { Dock = DockStyle.Fill };
        fenetre.Controls.Add(vue);
        Exception? erreur = null;
        ThreadExceptionEventHandler capture = (_, e) => erreur ??= e.Exception;
        Application.ThreadException += capture;
        try
        {
            fenetre.Show();
            vue.Invalidate();
            Pomper(() => erreur != null || Lire(vue, "rendu") != null, 10000);
        }
        finally
        {
            Application.ThreadException -= capture;
        }
        Assert.Null(erreur);
        Assert.NotNull(Lire(vue, "rendu"));
    }

    [Fact]
    public void InstallWithADesktopShortcutEnds()
    {
        // The test folder stands for the desktop, the Start menu and the install key.
        string essai = Path.Combine(TestData.UseTempFolder(), "installation");
        Environment.SetEnvironmentVariable(StringResources.GetString5805(), essai);
        Assert.Equal(essai, Lire(typeof(InstallManager), "DossierEssai"));
        SurCeFil(() =>
        {
            using var form = new InstallForm(null, true);
            form.Show();
            ((TextBox)Lire(form, "dossier")).Text = Path.Combine(essai, "cible");
            ((CheckBox)Lire(form, "bureau")).Checked = true;
            ((CheckBox)Lire(form, "menu")).Checked = false;
            ((Button)Lire(form, "installer")).PerformClick();
            // Where no shortcut can be made, the form says so and lets the user go on.
            Assert.True(Pomper(() => form.IsDisposed || !(bool)Lire(form, "enCours"), 60000));
            Assert.True(form.IsDisposed || ((Button)Lire(form, "installer")).Enabled);
        });
    }

    [Fact]
    public async Task DictationReachesTheModelDownload()
    {
        // The default engine is the one dictation runs the local speech engine for.
        Assert.Equal(StringResources.mz(), new AppSettings().DicteeMoteur);
        // Nothing serves the model here: the preparation ends at the download, past the engine's libraries.
        var erreur = await Assert.ThrowsAnyAsync<Exception>(() => WhisperEngine.StartPreparationAsync(new AppSettings().DicteePrecision));
        Assert.Contains("HttpRequestException", erreur.GetType().Name);
        string moteur = Path.GetDirectoryName(Whisper.net.LibraryLoader.RuntimeOptions.LibraryPath)!;
        Assert.All(new[] { "BIBLIOTHEQUES", "ggml.dll", "ggml-base.dll", "ggml-cpu.dll" }, nom => Assert.True(new FileInfo(Path.Combine(moteur, nom)).Length > 0, nom));
    }
}
