[assembly: Xunit.TestCollectionOrderer("Tests.StartFirst", "Tests")]

namespace Tests;

/// <summary>
/// What the test classes share. AppPaths picks its data folder from CREW_DATA_FOLDER and
/// CREW_LOCALAPPDATA once: whatever the tests save must land in a temp folder, never in the user's
/// own. .ci/run sets both; a run without it gets a fresh folder here.
/// </summary>
internal static class TestData
{
    private static readonly string Dossier = Prepare();

    public static string UseTempFolder() => Dossier;

    /// <summary>The path of a stand-in in stubs/, found by walking up from the tests' folder.</summary>
    public static string Stub(string nom)
    {
        for (var dossier = new DirectoryInfo(AppContext.BaseDirectory); dossier != null; dossier = dossier.Parent)
        {
            string chemin = Path.Combine(dossier.FullName, "stubs", nom);
            if (File.Exists(chemin))
                return chemin;
        }
        throw new FileNotFoundException("stubs/" + nom);
    }

    /// <summary>Settings whose AI command-line tool is the stand-in (the setting ClaudeExe).</summary>
    public static App.Drawing.AppSettings ConfigWithTool()
    {
        var config = new App.Drawing.AppSettings();
        typeof(App.Drawing.AppSettings).GetProperty(nameof(App.Drawing.AppSettings.ClaudeExe)).SetValue(config, Stub("claude-stub.py"));
        return config;
    }

    /// <summary>The main window as the program creates it; its thread's context is given back after.</summary>
    public static void WithMainWindow(Action<Dashboard.MainForm> test)
    {
        Directory.CreateDirectory(App.Planning.AppPaths.Dossier);
        SynchronizationContext? avant = SynchronizationContext.Current;
        try
        {
            using var fenetre = new Dashboard.MainForm(false);
            test(fenetre);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(avant);
        }
    }

    /// <summary>
    /// The main window as the program creates it, its awaits resuming on this thread as on the program's
    /// one window thread (Mono's window context posts to the thread that first made one, which may be an
    /// earlier test's); its thread's context is given back after.
    /// </summary>
    public static void WithMainWindowOnItsThread(Action<Dashboard.MainForm> test)
    {
        SynchronizationContext? avant = SynchronizationContext.Current;
        bool installe = WindowsFormsSynchronizationContext.AutoInstall;
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(new SurCeFil());
        try
        {
            WithMainWindow(test);
        }
        finally
        {
            WindowsFormsSynchronizationContext.AutoInstall = installe;
            SynchronizationContext.SetSynchronizationContext(avant);
        }
    }

    /// <summary>Posts to a control made on this thread, run when Pump lets the thread's messages through.</summary>
    private sealed class SurCeFil : SynchronizationContext
    {
        private readonly Control cible = new();
        public SurCeFil() => cible.CreateControl();
        public override void Post(SendOrPostCallback d, object state) => cible.BeginInvoke(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>A started timer that closes the modal dialogs a window opens on its own, as they come up.</summary>
    public static System.Windows.Forms.Timer CloseDialogsOver(Form fenetre)
    {
        var fermeDialogues = new System.Windows.Forms.Timer { Interval = 50 };
        fermeDialogues.Tick += (_, _) =>
        {
            foreach (Form dialogue in Application.OpenForms.Cast<Form>().Where(f => f != fenetre && f.Modal).ToList())
                dialogue.Close();
        };
        fermeDialogues.Start();
        return fermeDialogues;
    }

    /// <summary>Runs the window thread for a while.</summary>
    public static void Pump(int ms)
    {
        for (var fin = DateTime.Now.AddMilliseconds(ms); DateTime.Now < fin;)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Hands the engine a task (added or sent a message) through <paramref name="envoi"/>, dispatches
    /// it from the thread pool (no window thread pumps here) and waits until the run has ended.
    /// </summary>
    public static async Task RunToEndAsync(App.Planning.TaskOrchestrator orchestrateur, Domain.Project projet, Action envoi, int ms)
    {
        var fini = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<Domain.Project, Domain.Config2> finie = (_, _) => fini.TrySetResult(true);
        orchestrateur.TacheFinie += finie;
        envoi();
        await Task.Run(orchestrateur.DispatchReadyTasks);
        Assert.True(fini.Task == await Task.WhenAny(fini.Task, Task.Delay(ms)), string.Join(", ", projet.Taches.Select(t => t.Statut + " " + t.Erreur)));
        orchestrateur.TacheFinie -= finie;
        while (projet.Taches.Any(orchestrateur.IsRunning))
            await Task.Delay(50);
    }

    public static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    public static T Field<T>(object objet, string nom) =>
        (T)objet.GetType().GetField(nom, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(objet)!;

    public static object Call(object objet, string nom, params object[] arguments) =>
        objet.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Single(m => m.Name == nom && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(arguments.Select(a => a.GetType())))
            .Invoke(objet, arguments)!;

    private static string Prepare()
    {
        string dossier = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        if (Environment.GetEnvironmentVariable("CREW_DATA_FOLDER") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("CREW_DATA_FOLDER", dossier);
        if (Environment.GetEnvironmentVariable("CREW_LOCALAPPDATA") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("CREW_LOCALAPPDATA", dossier);
        // The skills catalogue is read from this machine, where nothing serves it: no test reaches an outside host.
        if (Environment.GetEnvironmentVariable("CREWMON_SKILLS_URL") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("CREWMON_SKILLS_URL", "http://127.0.0.1:9/skills.zip");
        // Installs go to a test folder that stands for the desktop, the Start menu and the install key; read once.
        Environment.SetEnvironmentVariable(Resources.StringResources.GetString5805(), Path.Combine(dossier, "installation"));
        // The folder goes when the run ends, with the folders and files the tests made in it.
        EventHandler fin = (_, _) => { try { Directory.Delete(dossier, true); } catch (IOException) { } };
        AppDomain.CurrentDomain.DomainUnload += fin;
        AppDomain.CurrentDomain.ProcessExit += fin;
        return dossier;
    }
}

/// <summary>
/// The test classes run in a fixed order, the start of the program first: it opens the main window
/// and runs a task on a data folder that no other test has written to yet.
/// </summary>
public sealed class StartFirst : Xunit.ITestCollectionOrderer
{
    public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.Contains(nameof(StartTests)) ? 0 : 1).ThenBy(c => c.DisplayName, StringComparer.Ordinal);
}
