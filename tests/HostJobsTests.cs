using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Animation;
using App.Drawing;
using App.Planning;
using ClaudeRunner;
using Cloud.Providers;
using Dashboard;
using Domain;
using Resources;

namespace Tests;

/// <summary>
/// The jobs that reach a web host, each through the host's stand-in (stubs/web_standin.py on the port
/// that the placeholders name, the licence stand-in for the support request): cloud storage sign-in
/// and files, updates, community feedback pages, the AI comparison and a support request.
/// </summary>
public class HostJobsTests : IDisposable
{
    /// <summary>
    /// A fixed port. Each test starts its own server on it, and Dispose waits for that server to
    /// exit before the next one binds.
    /// </summary>
    private const int Port = 47970;
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own folder and server.
    /// </summary>
    private readonly string dossier = Path.Combine(TestData.UseTempFolder(), "web-" + Guid.NewGuid().ToString("N"));
    private readonly Process serveur;

    public HostJobsTests()
    {
        Directory.CreateDirectory(dossier);
        serveur = Start("web_standin.py", $"{Port} \"{dossier}\"", Port);
    }

    public void Dispose()
    {
        if (!serveur.HasExited)
            serveur.Kill();
        // The next test's stand-in takes the same port.
        serveur.WaitForExit();
        serveur.Dispose();
    }

    private static Process Start(string stub, string arguments, int port)
    {
        var processus = Process.Start(new ProcessStartInfo("python3", $"\"{TestData.Stub(stub)}\" {arguments}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        // The redirected error stream is drained, so a full pipe cannot block the server.
        processus.BeginErrorReadLine();
        // Up to 50 tries, 100 ms apart, about 5 s in all.
        for (int essai = 0; essai < 50; essai++)
        {
            try { using var sonde = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        // A stand-in that could not take its port (another one holds it) has ended.
        Assert.False(processus.HasExited, stub + " could not listen on port " + port);
        return processus;
    }

    private string Fichier(string chemin, string texte)
    {
        string complet = Path.Combine(dossier, chemin);
        Directory.CreateDirectory(Path.GetDirectoryName(complet));
        File.WriteAllText(complet, texte);
        return complet;
    }

    private static void Set(object objet, string propriete, object valeur)
        => objet.GetType().GetProperty(propriete).SetValue(objet, valeur);

    /// <summary>A Drive account added through the stand-in's sign-in, as the account window adds it.</summary>
    private static Task<ProviderAccount> SignInToDriveAsync()
    {
        // The API address the build names (a test of DomainTests points it at its own server).
        GoogleDriveProvider.Api = StringResources.bkq();
        AccountStore.SetCredentials(GoogleDriveProvider.Instance.ProviderId, "test" + StringResources.bkN(), "secret");
        // The browser step: the consent page of the stand-in sends the browser on to the loopback listener.
        OAuthAuthorizer.OuvrirNavigateur = adresse =>
        {
            // Fired without waiting, so the sign-in goes on to its loopback listener while the
            // request is made.
            _ = Task.Run(async () => { using var navigateur = new HttpClient(); await navigateur.GetAsync(adresse); });
            return true;
        };
        return AccountService.AddAccountAsync(GoogleDriveProvider.Instance, CancellationToken.None);
    }

    [Fact]
    public async Task DriveAccountSignsInWithPkceAndItsFilesAreListedAndWritten()
    {
        Fichier("drive/Notes/idea.txt", "an idea");
        Fichier("drive/readme.txt", "hello drive");
        var compte = await SignInToDriveAsync();
        Assert.EndsWith("@127.0.0.1", compte.Email);
        Assert.Contains(AccountStore.LoadAccounts(), c => c.AccountId == compte.AccountId);

        var espace = GoogleDriveProvider.Instance.OpenSession(compte);
        var rapport = await AccountService.ScanWorkspaceAsync(espace, CancellationToken.None);
        Assert.Null(rapport.Probleme);
        // Only the top level is counted: Notes and readme.txt. "hello drive" is 11 bytes.
        Assert.Equal((1, 1, "readme.txt", 11L), (rapport.Dossiers, rapport.Fichiers, rapport.Exemple, rapport.Octets));

        var rapports = await espace.CreateFolder(espace.RacineId, "Reports", CancellationToken.None);
        var envoye = await espace.UploadFile(rapports.Id, "week.txt", Encoding.UTF8.GetBytes("done"), "text/plain", CancellationToken.None);
        // The upload lands in the server's folder on disk, under the new folder's name.
        Assert.Equal("done", File.ReadAllText(Path.Combine(dossier, "drive", "Reports", "week.txt")));
        Assert.Equal("done", Encoding.UTF8.GetString((await espace.ExportItem(envoye, null, CancellationToken.None)).Octets));
        // The search also finds files inside subfolders.
        Assert.Equal(["idea.txt"], (await espace.SearchItems(["idea"], false, 10, CancellationToken.None)).Select(f => f.Name));
    }

    [Fact]
    public async Task ToolWritesInALinkedDriveSpaceThenReadsAndDeletesWhatItsSearchFinds()
    {
        Directory.CreateDirectory(Path.Combine(dossier, "drive"));
        ProviderAccount compte = await SignInToDriveAsync();
        var projet = new Project { Nom = "espace58", Dossier = Path.Combine(dossier, "projet58"), EspacesLiesAutorises = true };
        Directory.CreateDirectory(projet.Dossier);
        projet.EspacesLies.Add(await CloudPaths.OpenProjectAsync(compte, projet.Nom, CancellationToken.None));
        List<SpaceEntry> espaces = CloudPaths.LoadSpaceEntries(CloudPaths.WriteRulesFile(projet));

        // The tool's calls as the program's tool server runs them: a write into the space's
        // write folder, a search, then the address that the search prints.
        string Outil(string nom, string adresse) => CloudPaths.CallTool(espaces, nom, p => p == "adresse" ? adresse : p == "requete" ? "note" : "bonjour");
        Outil("ecrire", espaces[0].MatchKey + StringResources.GetString297() + "note.txt");
        string ligne = Outil("chercher", "").Split('\n').First(l => l.Contains("note.txt"));
        // The third field of a result line, split on " | ", is the address the other calls take.
        string trouvee = ligne.Split(new[] { " | " }, StringSplitOptions.None)[2];
        Assert.Contains("bonjour", Outil("lire", trouvee));
        Outil("supprimer", trouvee);
        // The delete must remove the file on disk, wherever it sits under the drive folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(dossier, "drive"), "note.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task UpdateIsFoundAndDownloadedInBlocks()
    {
        // Releases as the update site keeps them: the exe under the name the check looks for, and
        // the block manifest that the program's own command makes.
        string exe = typeof(UpdateService).Assembly.Location;
        // Three fields: major.minor.build.
        string actuelle = UpdateService.Actuelle.ToString(3);
        // The current version and a higher one, so the check has something newer to find.
        foreach (string version in new[] { actuelle, "99.0.0" })
        {
            string publie = Path.Combine(dossier, "releases", version, StringResources.aBh());
            Directory.CreateDirectory(Path.GetDirectoryName(publie));
            File.Copy(exe, publie);
            Assert.True(ChunkedDownloader.CreateManifest([StringResources.FR(), publie, publie + StringResources.buf()]));
        }
        var config = new AppSettings();
        Set(config, nameof(AppSettings.DepotGitHub), $"http://127.0.0.1:{Port}/releases/latest");

        var derniere = await UpdateService.FindLatestPublicationAsync(config, CancellationToken.None);
        Assert.Equal(new Version(99, 0, 0), derniere.Numero);
        Assert.NotNull(derniere.UrlBlocs);

        // The current version is downloaded, so its bytes can be compared with this build's.
        var publiee = (await UpdateService.FetchAllVersionsAsync(config, CancellationToken.None)).Single(v => v.Publication.Numero == UpdateService.Actuelle).Publication;
        var recus = new List<(long, long)>();
        Assert.True(await UpdateService.DownloadPublicationAsync(publiee, new Progress<(long, long)>(recus.Add), CancellationToken.None));
        Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(AppPaths.Dossier, "Workbench.nouveau.exe")));
    }

    [Fact]
    public async Task FeedbackPagesAreReadThroughTheReaderService()
    {
        // The page's path mirrors the URL's host and path, plus ".md".
        Fichier("pages/forum.example.org/topic/1.md", "# Feedback\n\nThe export button does nothing on big projects.");
        var projet = new Project { Nom = "Feedback test", NexusUrl = "https://forum.example.org/topic/1" };
        // The server holds no file for this page, so reading it fails.
        projet.PagesCommunaute.Add(new CommunityPage { Nom = "Gone", Url = "https://forum.example.org/topic/2" });

        await Feedback.AnalyseCommunityAsync(projet, TestData.ConfigWithTool());

        // The page that the reader holds is read and analysed into the project's feedback; the one
        // it doesn't hold is reported by name.
        Assert.DoesNotContain(StringResources.GetString8824(), projet.NexusErreur ?? "");
        Assert.Contains("Gone", projet.NexusErreur);
        Assert.Contains(projet.Communaute, p => p.Titre.Contains("The export button does nothing"));
    }

    [Fact]
    public async Task ComparisonIsFetchedFromTheAddressTheVariableNames()
    {
        JsonObject Valeur(string ia, double note) => new() { [StringResources.Gt()] = ia, [StringResources.bHA()] = note };
        string[] ias = [StringResources.lg(), StringResources.lH(), StringResources.lh()];
        var comparatif = new JsonObject
        {
            [StringResources.ky()] = 1000,
            [StringResources.kz()] = new JsonArray([.. ias.Select(ia => (JsonNode)new JsonObject { [StringResources.jw()] = ia })]),
            [StringResources.La()] = new JsonArray([.. new[] { "code", "math", "speed" }.Select(d => (JsonNode)new JsonObject
            {
                [StringResources.jw()] = d, [StringResources.Lb()] = d, [StringResources.LC()] = "points",
                [StringResources.Ld()] = new JsonArray([.. ias.Select((ia, i) => (JsonNode)Valeur(ia, 50 + i))]),
            })]),
            [StringResources.LF()] = new JsonArray([.. ias.Select(ia => (JsonNode)new JsonObject { [StringResources.Lb()] = "model " + ia, [StringResources.Gt()] = ia })]),
        };
        Fichier("media/comparatif/benchmarks-ia-v2.json", comparatif.ToJsonString());
        // The variable is process-wide and is cleared in the finally block so other tests read the
        // default address.
        Environment.SetEnvironmentVariable("CREWMON_COMPARATIF_URL", $"http://127.0.0.1:{Port}{AiBenchmarkSync.Chemin}");
        try
        {
            Assert.True(await AiBenchmarkSync.UpdateAsync(AiBenchmarkSync.Adresse));
            // The copy kept for the window (which the window's thread then reads in).
            Assert.Equal(1000, AiBenchmarkSync.LoadCache().Version);
            Assert.Equal(1000, AiBenchmarkSync.ParseReport().Version);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CREWMON_COMPARATIF_URL", null);
        }
    }

    [Fact]
    public async Task SupportRequestIsReceivedByTheSite()
    {
        string recus = Path.Combine(dossier, "support");
        // A second server on its own port. The request folder is where received requests are
        // written.
        using var licence = Start("licence_server_refuse_all.py", $"47950 \"\" \"{recus}\"", 47950);
        try
        {
            var config = new AppSettings();
            Set(config, nameof(AppSettings.LicenceCle), "ABCDE-FGHIJ-KLMNO-PQRST");
            // The method is private and static, so it is reached through reflection.
            var envoi = typeof(CaptureForm).GetMethod("TransmettreAsync", BindingFlags.NonPublic | BindingFlags.Static);
            var (quota, erreur) = await (Task<(int?, string)>)envoi.Invoke(null, [config, "The export fails", "log lines", "system", new List<byte[]> { new byte[] { 1, 2, 3 } }]);

            // A quota of 1 and an empty error mean the request was accepted.
            Assert.Equal((1, ""), (quota, erreur));
            string demande = Directory.GetDirectories(recus).Single();
            Assert.Contains(Directory.GetFiles(demande), f => File.ReadAllText(f) == "The export fails");
            Assert.Contains(Directory.GetFiles(demande), f => File.ReadAllBytes(f).SequenceEqual(new byte[] { 1, 2, 3 }));
        }
        finally
        {
            // Waited for as well as killed, so the port is free for the next run.
            if (!licence.HasExited)
                licence.Kill();
            licence.WaitForExit();
        }
    }
}
