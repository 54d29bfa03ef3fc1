using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Dashboard;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Tests;

/// <summary>
/// Where one part of the program writes a key, file name, marker or JSON name that another part
/// reads, through placeholders of the hidden strings: each job gets past that point. The settings
/// file is put back after each test.
/// </summary>
public class PlaceholderJoinsTests : IDisposable
{
    static PlaceholderJoinsTests() => TestData.UseTempFolder();

    /// <summary>
    /// xUnit creates a new instance for each test, so this snapshot of the settings file is taken
    /// before every test.
    /// </summary>
    private readonly string? reglages = File.Exists(AppPaths.Config) ? File.ReadAllText(AppPaths.Config) : null;

    private readonly List<string> dossiers = [];

    public void Dispose()
    {
        // Folders made by TempFolder are deleted with their contents.
        dossiers.Where(Directory.Exists).ToList().ForEach(d => Directory.Delete(d, true));
        // When no settings file existed before the test, nothing is written back.
        if (reglages == null)
            return;
        File.WriteAllText(AppPaths.Config, reglages);
        AppSettings.SaveOverrides(new Dictionary<string, string>());
    }

    /// <summary>
    /// The method is looked up by name alone, so an overloaded name would make GetMethod throw.
    /// </summary>
    private static object? CallStatic(Type type, string methode, params object?[] args) =>
        type.GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)!.Invoke(null, args);

    private string TempFolder(string nom)
    {
        // Eight hex characters of a GUID keep parallel folders apart.
        string dossier = Path.Combine(Path.GetTempPath(), nom + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dossier);
        dossiers.Add(dossier);
        return dossier;
    }

    // ── Settings written by one part, read at the next start ──

    [Fact]
    public void WizardChoiceIsReadBackSoTheWizardDoesNotOpenAgain()
    {
        Abonnement abonnement = ModelRouter.Abonnements.First(a => a.Fournisseur == AiProvider.Claude);
        using var assistant = new SetupWizardForm(AppSettings.LoadSettings());
        var choix = new Dictionary<string, string>
        {
            [StringResources.Nd()] = ModelRouter.ProviderKey(abonnement.Fournisseur),
            [StringResources.NH()] = abonnement.Cle,
        };
        // SaveChoice returns true when the choice was saved.
        Assert.True((bool)typeof(SetupWizardForm).GetMethod("SaveChoice", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(assistant, [choix])!);

        AppSettings relus = AppSettings.LoadSettings();
        Assert.Equal(ModelRouter.ProviderKey(AiProvider.Claude), relus.FournisseurIa);
        // Assert.Same requires the very entry from ModelRouter.Abonnements, not an equal copy.
        Assert.Same(abonnement, ModelRouter.ActiveSubscription(relus));
    }

    [Fact]
    public void FlagsAndChoicesSavedByTheWindowsAreReadBack()
    {
        // As the main window saves the tours seen and the autonomy asked, and the providers dialog
        // the access mode and the API key of a provider.
        AppSettings.SaveOverrides(new Dictionary<string, string>
        {
            [StringResources.OT()] = StringResources.GetString217(),
            [StringResources.ns()] = StringResources.GetString217(),
            [StringResources.Om()] = StringResources.GetString217(),
            [StringResources.AutonomyDefaultKey()] = "3",
            [StringResources.AutonomyAskedKey()] = StringResources.GetString217(),
            [StringResources.GetString3964() + ModelRouter.ProviderKey(AiProvider.Glm)] = StringResources.GetString1535(),
            [StringResources.GetString9663() + ModelRouter.ProviderKey(AiProvider.Kimi)] = "cle-kimi",
            [StringResources.GetString1472()] = StringResources.GetString670(),
        });
        AppSettings relus = AppSettings.LoadSettings();
        Assert.True(relus.ClaudeRequisVu && relus.VisiteVue && relus.VisiteSimpleVue);
        Assert.True(relus.AutonomieDemandee);
        // The stored text "3" must come back as the number 3.
        Assert.Equal(3, relus.AutonomieDefaut);
        Assert.Equal(StringResources.GetString1535(), relus.AccesGlm);
        Assert.Equal("cle-kimi", relus.CleKimi);
        // The settings text names the chosen voice engine by its long label.
        Assert.Contains(StringResources.GetString262() + StringResources.ByX() + StringResources.di(), SettingsCatalog.BuildSettingsText(relus));
    }

    [Fact]
    public void VersionSeenByTheDailyBackupIsReadBack()
    {
        // The backup needs a projects file, so an empty JSON array is written when none exists.
        Directory.CreateDirectory(AppPaths.Donnees);
        if (!File.Exists(AppPaths.Projets))
            File.WriteAllText(AppPaths.Projets, "[]");
        FileWriter.BackupIfNeeded(AppSettings.LoadSettings());
        // ToString(3) compares major, minor and build only.
        Assert.Equal(UpdateService.Actuelle.ToString(3), AppSettings.LoadSettings().DerniereVersion);
    }

    // ── Data folder: a copy found elsewhere, a move ──

    [Fact]
    public void CopyOfTheDataFolderIsFoundAndAMoveTakesItsParts()
    {
        string copie = TempFolder("copie-donnees");
        Directory.CreateDirectory(Path.Combine(copie, "Données"));
        File.WriteAllText(Path.Combine(copie, "Données", "projets.json"),
            JsonSerializer.Serialize(new List<Project> { new() { Nom = "ailleurs", Dossier = copie } }));
        // Paths are compared in full form without a trailing '/', matching how the copy's folder
        // was built.
        Assert.Contains(BackupRecovery.FindCopies(), c => Path.GetFullPath(c.Dossier).TrimEnd('/') == copie);

        // A file at the root and a second folder make the move carry more than the data folder.
        File.WriteAllText(Path.Combine(copie, StringResources.Xv()), "");
        Directory.CreateDirectory(Path.Combine(copie, "Espaces"));
        File.WriteAllText(Path.Combine(copie, "Espaces", "liens.json"), "{}");
        string cible = TempFolder("deplace");
        FolderRelocator.MoveElements(copie, cible, new Progress<double>());
        Assert.True(File.Exists(Path.Combine(cible, "Données", "projets.json")));
        Assert.True(File.Exists(Path.Combine(cible, StringResources.Xv())));
        Assert.True(File.Exists(Path.Combine(cible, "Espaces", "liens.json")));
    }

    // ── Update: the block manifest and the product name ──

    [Fact]
    public void BlockManifestOfTheCommandIsReadAndTheExeIsThisProduct()
    {
        string dossier = TempFolder("manifeste");
        string image = Path.Combine(dossier, "image.exe"), sortie = Path.Combine(dossier, "blocs.json");
        // 150,000 zero bytes; the manifest must record that size split into 3 blocks.
        File.WriteAllBytes(image, new byte[150_000]);
        // The arguments are given as on a command line: the switch, the input file, the output
        // file.
        Assert.True(ChunkedDownloader.CreateManifest([StringResources.FR(), image, sortie]));

        object manifeste = CallStatic(typeof(ChunkedDownloader), "LireManifeste", File.ReadAllText(sortie))!;
        Assert.Equal(150_000L, manifeste.GetType().GetProperty("Taille")!.GetValue(manifeste));
        Assert.Equal(3, manifeste.GetType().GetProperty("Nombre")!.GetValue(manifeste));

        // The exe's file version must equal the running version to three parts.
        Assert.Equal(UpdateService.Actuelle.ToString(3), UpdateService.GetFileVersion(typeof(AiSelection.Program).Assembly.Location)?.ToString(3));
    }

    // ── A module's export ──

    [Fact]
    public void ProgramNamedInAModuleDescriptionGoesWithItsExport()
    {
        ModuleManifest module = ModuleStore.CreateModule("logiciels " + Guid.NewGuid().ToString("N").Substring(0, 6), "Convertit les vidéos avec FFmpeg, puis les range.");
        // FFmpeg is the only program named in the description, so it is the only one listed.
        Assert.Equal(["FFmpeg"], ModuleStore.FindMentionedSoftware(module).Select(l => l.DisplayName));
    }

    // ── Restart after a crash ──

    [Fact]
    public void RestartedProgramKnowsItWasRestartedAndItsCount()
    {
        string? arguments = null;
        // Relancer is replaced so no new process starts; it only captures the arguments.
        RestartWatchdog.Relancer = a => arguments = a;
        CallStatic(typeof(RestartWatchdog), "Notifier", "essai ", true);
        Assert.NotNull(arguments);

        // The new process gets the arguments as the system splits a command line.
        RestartWatchdog.Start2(arguments!.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries), AppSettings.LoadSettings);
        Assert.NotNull(RestartWatchdog.Redemarree);
        // After one restart the private counter is 1.
        Assert.Equal(1, typeof(RestartWatchdog).GetField("compteur", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null));
    }

    // ── End-of-task sound ──

    [Fact]
    public void BuiltInSoundIsTakenOutOfTheProgram()
    {
        // SonParDefaut returns the path of the sound file it wrote out.
        string son = (string)CallStatic(typeof(SoundFileWriter), "SonParDefaut")!;
        Assert.True(new FileInfo(son).Exists);
    }

    // ── Skills ──

    [Fact]
    public void SkillFileOfAProjectIsReadWithItsNameAndDescription()
    {
        string dossier = TempFolder("projet-skill");
        string skill = Path.Combine(dossier, ".claude", "skills", "relecture");
        Directory.CreateDirectory(skill);
        // The name and description sit in front matter between the "---" lines; the quoted
        // description must come back without its quotes.
        File.WriteAllText(Path.Combine(skill, "SKILL.md"), "---\nname: relecture\ndescription: \"Relit un texte\"\n---\n\nCorps.\n");

        // The list may also hold skills from other sources, so only the project's own skill is
        // taken.
        SkillManager.Skill lu = Assert.Single(SkillManager.GetAllSkills(new Project { Nom = "p", Dossier = dossier }), s => s.Source == SkillManager.SkillSource.Projet);
        Assert.Equal("relecture", lu.Nom);
        Assert.Equal("Relit un texte", lu.Description);
    }

    // ── The AI tool's guard on linked spaces ──

    [Fact]
    public void GuardRefusesAWriteIntoAReadOnlySpaceAndNamesItsWriteFolder()
    {
        string racine = TempFolder("espace"), ecriture = Path.Combine(racine, "ecriture");
        string regles = Path.Combine(racine, "regles.json");
        // The rules give one space whose root is read-only and whose writes go to the ecriture
        // folder.
        File.WriteAllText(regles, new System.Text.Json.Nodes.JsonObject
        {
            [StringResources.GetString2831()] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
            {
                [StringResources.GetString1147()] = "Docs",
                [StringResources.GetString2741()] = racine,
                [StringResources.GetString2825()] = racine,
                [StringResources.GetString2826()] = ecriture,
            }),
        }.ToJsonString());
        // The hook's command line: this exe, the guard's switch, the rules.
        Assert.EndsWith(" " + regles.Replace('\\', '/'), CloudPaths.BuildCommand(regles));

        // What the AI tool sends before a write: the tool's name and its input.
        var erreur = new StringWriter();
        string demande = "{\"tool_name\":\"Write\",\"tool_input\":{\"file_path\":" + JsonSerializer.Serialize(Path.Combine(racine, "note.txt")) + "}}";
        // Exit code 2 refuses the write, and the error text names the same file in the write
        // folder.
        Assert.Equal(2, CloudPaths.RunToolCheck(regles, new StringReader(demande), erreur));
        Assert.Contains(Path.Combine(ecriture, "note.txt"), erreur.ToString());
        // The same write aimed inside the write folder gives 0.
        Assert.Equal(0, CloudPaths.RunToolCheck(regles, new StringReader(demande.Replace("note.txt", "ecriture/note.txt")), new StringWriter()));
    }

    // ── Phone page and server ──

    private sealed class Telephone : ITelephoneService
    {
        public event Action? Change;
        public string? Commande;
        /// <summary>
        /// The view is always "{}"; the test only checks the name it is wrapped in.
        /// </summary>
        public Task<byte[]> RenderView(VueTelephone vue) => Task.FromResult(Encoding.UTF8.GetBytes("{}"));

        public Task<ReponseTelephone> SendCommand(string commande, JsonElement parametres)
        {
            Commande = commande;
            // Change is raised on every command, as a real service would on a change.
            Change?.Invoke();
            return Task.FromResult(new ReponseTelephone(true, "ok"));
        }

        public string GetStatusLabel(bool actif) => "";
    }

    [Fact]
    public async Task NamesOfThePhonePageAreTheOnesTheServerReads()
    {
        using Stream flux = typeof(PairedPageServer).Assembly.GetManifestResourceStream(StringResources.PhonePageResource())!;
        string page = new StreamReader(flux).ReadToEnd();
        // The page's routes (R) and names (K): key: "text" /*Accessor*/.
        Dictionary<string, string> Noms(string bloc) => Regex.Matches(bloc, "(\\w+): (\"(?:[^\"\\\\]|\\\\.)*\") /\\*\\w+\\*/").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value, m => JsonSerializer.Deserialize<string>(m.Groups[2].Value)!);
        // Routes come before "const K = {" and names after it; without that marker IndexOf gives
        // -1 and Substring throws.
        int debutK = page.IndexOf("const K = {", StringComparison.Ordinal);
        var r = Noms(page.Substring(0, debutK));
        var k = Noms(page.Substring(debutK));

        // Port 0 has the system pick a free port; the listener is stopped so the server can bind
        // it.
        var ecoute = new TcpListener(System.Net.IPAddress.Loopback, 0);
        ecoute.Start();
        int port = ((System.Net.IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        var telephone = new Telephone();
        using var serveur = new PairedPageServer(telephone, port, "jeton-du-telephone");
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };

        // The pairing code comes from the server itself, so pairing succeeds and returns the
        // token.
        var jumelage = await http.PostAsync(r["pair"], new StringContent("{\"code\":\"" + serveur.GetPairingCode().code + "\"}", Encoding.UTF8, "application/json"));
        string jeton = JsonDocument.Parse(await jumelage.Content.ReadAsStringAsync()).RootElement.GetProperty(k["token"]).GetString()!;
        // PadRight(7) adds spaces after the scheme up to seven characters, separating it from the
        // token.
        http.DefaultRequestHeaders.TryAddWithoutValidation(k["authHeader"], k["authScheme"].PadRight(7) + jeton);

        var vue = await http.GetAsync(r["view"] + "?" + k["version"] + "=0");
        Assert.Equal(200, (int)vue.StatusCode);
        Assert.True(JsonDocument.Parse(await vue.Content.ReadAsStringAsync()).RootElement.TryGetProperty(k["view"], out _));
        var commande = await http.PostAsync(r["command"], new StringContent("{\"" + k["command"] + "\":\"chat\"}", Encoding.UTF8, "application/json"));
        Assert.Equal("chat", telephone.Commande);
        Assert.True(JsonDocument.Parse(await commande.Content.ReadAsStringAsync()).RootElement.GetProperty(k["ok"]).GetBoolean());
    }

    // ── Desks of the main window ──

    private static object? Member(object o, string nom, params object?[] args)
    {
        const BindingFlags tous = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        if (o.GetType().GetField(nom, tous) is { } champ)
            return champ.GetValue(o);
        // Fields are tried first; otherwise the first method with that name and argument count is
        // invoked.
        return o.GetType().GetMethods(tous).First(m => m.Name == nom && m.GetParameters().Length == args.Length).Invoke(o, args);
    }

    private static void WithMainWindow(Action<MainForm, WindowSlot> essai)
    {
        // Creating a form installs a Forms synchronization context on this thread; the previous
        // one is put back afterwards so later tests do not run on it.
        SynchronizationContext? avant = SynchronizationContext.Current;
        try
        {
            using var fenetre = new MainForm(false);
            essai(fenetre, (WindowSlot)Member(fenetre, "surfaceWorkspace")!);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(avant);
        }
    }

    private static List<string> Keys(Workspace bureau) => bureau.Disposition.Blocs.Select(b => b.Key).ToList();

    [Fact]
    public void DrawerPanelsGoOnADeskAndAModuleIsListedAsPersonal()
    {
        ModuleManifest module = ModuleStore.CreateModule("tiroir " + Guid.NewGuid().ToString("N").Substring(0, 6), "module du tiroir");
        WithMainWindow((fenetre, s) =>
        {
            // The second key is already on the desk, so it is placed again as a copy.
            foreach (string cle in new[] { StringResources.aqi(), StringResources.aqp(), StringResources.aqp(), module.Key })
                Member(fenetre, "OpenBloc", cle, s, s.BureauActif, null);
            // A panel already placed elsewhere comes as a copy: its key, '~', its number.
            List<string> cles = Keys(s.BureauActif).Select(c => c.Split('~')[0]).ToList();
            Assert.Contains(StringResources.aqi(), cles);
            // The original and its copy both count once their '~' suffix is stripped.
            Assert.True(cles.Count(c => c == StringResources.aqp()) >= 2);
            Assert.Contains(module.Key, cles);

            var fenetres = (IReadOnlyList<FenetreModule>)Member(fenetre, "GetModuleWindows")!;
            Assert.Equal(StringResources.om(), fenetres.First(f => f.Cle.Split('~')[0] == module.Key).Section);
            Assert.Equal(StringResources.aRs(), fenetres.First(f => f.Cle.Split('~')[0] == StringResources.aqi()).Section);
        });
    }

    [Fact]
    public void UsageDeskAndTheFirstWorkDeskHoldTheirBlocks()
    {
        WithMainWindow((fenetre, s) =>
        {
            var globaux = ((List<CollapsiblePanel>)Member(fenetre, "blocsGlobaux")!).Select(b => b.Key).ToList();
            object etat = Member(fenetre, "BuildDefaultState")!;
            // This is the first desk of the work surface in the default state.
            var travail = ((System.Collections.IDictionary)etat.GetType().GetProperty("Surfaces")!.GetValue(etat)!)[StringResources.aql()]!;
            string disposition = ((List<SavedDesktop>)travail.GetType().GetProperty("Bureaux")!.GetValue(travail)!)[0].Disposition;
            Assert.NotEmpty(DockLayoutPanel.ExtractKeys(disposition));
            // Every key in the default layout must be a block the window actually holds.
            Assert.All(DockLayoutPanel.ExtractKeys(disposition), cle => Assert.Contains(cle, globaux));

            // Showing the usage desk creates it, so it can be looked up by name.
            Member(fenetre, "ShowUsageBureau", null, null);
            Workspace usage = s.Bureaux.Single(b => b.Nom == StringResources.GetString3552());
            Assert.Contains(usage.Disposition.Blocs, DelegateCache.Instance.IsActivityBlock);
            Assert.Contains(usage.Disposition.Blocs, DelegateCache.Instance.IsProviderBlock);
        });
    }

    // ── Usage report: the global cap ──

    [Fact]
    public void GlobalCapChosenInTheUsageReportIsReadBack()
    {
        // The report opens with no owner window.
        UsageForm.OpenForAll(AppSettings.LoadSettings());
        using UsageForm rapport = Application.OpenForms.OfType<UsageForm>().First();
        // What the cap menu's "10" entry does.
        typeof(UsageForm).GetMethod("SetQuota", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(rapport, [true, (double?)10]);
        // The cap of 10 is read back as a double.
        Assert.Equal(10d, AppSettings.LoadSettings().QuotaGlobalSessions);
    }

    // ── Improvement loop: the score of a version ──

    [Fact]
    public async Task ScoreInTheFormTheRetryAsksIsTheVersionsScore()
    {
        // A loop whose version 0 is being scored (it is not queued: nothing here runs the AI tool).
        var am = new Improvement { Reference = "une page d'accueil claire", ToursMax = 2, Budget = 0, Versions = [new Attempt { Numero = 0 }] };
        var boucle = new Config2 { Amelioration = am };
        var projet = new Project { Nom = "amelioration", Dossier = TempFolder("amelioration"), Taches = [boucle] };
        var orchestrateur = new TaskOrchestrator(new List<Project> { projet }, TestData.ConfigWithTool, () => null!);
        // The AI tool's reply to the retry: the block that the code's retry note shows, filled.
        var reponse = new FinClaude("```json\n{\"fonctionnalites\": 45, \"design\": 30, \"problemes\": [\"le titre manque\"]}\n```", false, false, null, 0, "session");
        // The private handler is invoked through reflection and awaited as a Task.
        await (Task)typeof(TaskOrchestrator).GetMethod("HandleImprovementEndAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(orchestrateur, [projet, boucle, am, reponse])!;
        // The version's score is the sum of the two parts: 45 + 30 = 75.
        Assert.Equal(75, am.Versions[0].Score);
        // Because a problem is listed, the loop moves to correction, carrying that problem.
        Assert.Equal(ReviewStep.Correction, am.Etape);
        Assert.Equal(["le titre manque"], am.EnCorrection);
    }
}
