using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using AiSelection;
using App.Planning;
using ClaudeRunner;
using Cloud.Providers;
using Domain;
using IdeaBoard2;
using Resources;
using Storage.GoogleDrive;

namespace Tests;

/// <summary>
/// The data model and its stores: the projects file, the local storage account that stands for a
/// cloud drive, the improvement cycle, the split note of a task, the AI account files, the "own AI"
/// address rules, the dictation hotkeys and noise filter.
/// </summary>
public class DomainTests
{
    /// <summary>
    /// Runs once, before any test of this class touches a store, so the temporary folder is set up
    /// first.
    /// </summary>
    static DomainTests() => TestData.UseTempFolder();

    private static string NewFolder(string prefixe)
    {
        // The "N" format gives 32 hex digits and no hyphens. A fresh folder per call keeps tests
        // from seeing each other's files.
        string dossier = Path.Combine(TestData.UseTempFolder(), prefixe + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        return dossier;
    }

    // ----- Projects file -----

    [Fact]
    public void SavedProjectsReloadWithRunningTasksRequeuedAndSameFolderProjectsMerged()
    {
        string racine = NewFolder("domain-projet-");
        Project ouvert = new() { Nom = "A", Dossier = racine };
        ouvert.Taches.Add(new Config2 { Consigne = "un", Statut = JobState.EnCours });
        // The trailing separator spells the same folder another way, so the merge has to compare
        // normalized paths.
        Project ferme = new() { Nom = "B", Dossier = racine + Path.DirectorySeparatorChar, OngletFerme = true };
        ferme.Taches.Add(new Config2 { Consigne = "deux" });

        ProjectStore.SaveProjects([ouvert, ferme]);
        // Flushed before the load, so the load reads what was just saved and not an earlier file.
        ProjectStore.FlushWrites();
        List<Project> lus = ProjectStore.LoadProjects();

        // Both projects collapse into one. The open one keeps its name, and its tasks come before
        // the closed one's.
        Project garde = Assert.Single(lus, p => ProjectStore.NormalizePath(p.Dossier) == ProjectStore.NormalizePath(racine));
        Assert.Equal("A", garde.Nom);
        Assert.Equal(new[] { "un", "deux" }, garde.Taches.Select(t => t.Consigne));
        // A task saved as EnCours comes back EnAttente.
        Assert.All(garde.Taches, t => Assert.Equal(JobState.EnAttente, t.Statut));
    }

    // ----- Local storage account -----

    private static async Task<IAccountService> OpenLocalSpace(string dossier)
    {
        // The provider is picked by the folder path. The session opens only after the account
        // authenticates.
        StorageProvider fournisseur = StorageProvider.GetInstance(dossier);
        ProviderAccount compte = await fournisseur.AuthenticateAsync(CancellationToken.None);
        return fournisseur.OpenSession(compte);
    }

    [Fact]
    public async Task LocalSpaceRenamesMovesAndTrashesItems()
    {
        IAccountService espace = await OpenLocalSpace(NewFolder("domain-espace-"));
        FileEntry sous = await espace.CreateFolder(espace.RacineId, "sous", default);
        FileEntry fichier = await espace.UploadFile(espace.RacineId, "note.txt", Encoding.UTF8.GetBytes("bonjour"), "text/plain", default);
        // The listing keeps creation order: the folder first, then the file.
        Assert.Equal(new[] { "sous", "note.txt" }, (await espace.GetItem(espace.RacineId, default)).Select(e => e.Name));

        // Renaming keeps the folder; moving keeps the name.
        Assert.Equal("lettre.txt", (await espace.RenameItem(fichier.Id, "lettre.txt", default)).Name);
        FileEntry deplace = await espace.MoveItem(fichier.Id, sous.Id, default);
        Assert.Equal(("lettre.txt", sous.Id), (deplace.Name, Assert.Single(deplace.Parents)));
        Assert.Equal(new[] { "sous" }, (await espace.GetItem(espace.RacineId, default)).Select(e => e.Name));

        // After the delete the folder's listing is empty, not just short of the name.
        await espace.DeleteItem(fichier.Id, default);
        Assert.Empty(await espace.GetItem(sous.Id, default));
    }

    [Fact]
    public async Task LocalSpaceSearchFindsByNameOrContentAndExportsTheText()
    {
        IAccountService espace = await OpenLocalSpace(NewFolder("domain-recherche-"));
        FileEntry parNom = await espace.UploadFile(espace.RacineId, "plan.txt", Encoding.UTF8.GetBytes("rien"), "text/plain", default);
        await espace.UploadFile(espace.RacineId, "autre.txt", Encoding.UTF8.GetBytes("le plan du jour"), "text/plain", default);
        FileEntry jete = await espace.UploadFile(espace.RacineId, "plan2.txt", Encoding.UTF8.GetBytes("plan"), "text/plain", default);
        // The deleted file also matches "plan" by name and by content, so it checks that trashed
        // items stay out of both searches.
        await espace.DeleteItem(jete.Id, default);

        List<FileEntry> nomsSeuls = await espace.SearchItems(["plan"], false, 10, default);
        List<FileEntry> avecContenu = await espace.SearchItems(["plan"], true, 10, default);

        Assert.Equal(new[] { "plan.txt" }, nomsSeuls.Select(e => e.Name));
        // Name hits come before content hits, and ParContenu marks only the content hit.
        Assert.Equal(new[] { ("plan.txt", false), ("autre.txt", true) }, avecContenu.Select(e => (e.Name, e.ParContenu)));
        Assert.Equal("rien", Encoding.UTF8.GetString((await espace.ExportItem(parNom, null, default)).Octets));
    }

    [Fact]
    public async Task OfflineLocalSpaceFailsAsANetworkError()
    {
        string dossier = NewFolder("domain-horsligne-");
        IAccountService espace = await OpenLocalSpace(dossier);
        // Writing this file after the session opened makes the next call fail.
        File.WriteAllText(Path.Combine(dossier, StringResources.bkB()), StringResources.bkb());

        ProviderException erreur = await Assert.ThrowsAsync<ProviderException>(() => espace.GetItem(espace.RacineId, default));

        // The failure is classed as a network error, not as an account or not-found error.
        Assert.Equal(ErrorKind.Reseau, erreur.Genre);
    }

    /// <summary>A drive on 127.0.0.1 that records each request and answers with the given JSON.</summary>
    private sealed class LocalDrive : IDisposable
    {
        private readonly HttpListener ecoute = new();
        public readonly List<(string Methode, string Adresse, string Jeton, string Corps)> Recues = new();
        public string Adresse { get; }

        public LocalDrive(Func<string, (int Code, string Corps)> repondre)
        {
            // Port 0 lets the system pick a free port. The listener is stopped so that
            // HttpListener can take the same number.
            TcpListener libre = new(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // HttpListener prefixes must end with a slash.
            Adresse = $"http://127.0.0.1:{port}/";
            ecoute.Prefixes.Add(Adresse);
            ecoute.Start();
            _ = Task.Run(async () =>
            {
                while (ecoute.IsListening)
                {
                    HttpListenerContext c;
                    // Dispose closes the listener, which makes GetContextAsync throw. That ends
                    // the loop.
                    try { c = await ecoute.GetContextAsync(); } catch (Exception) { return; }
                    string corps = new StreamReader(c.Request.InputStream).ReadToEnd();
                    // Requests are added from the listener's task, so the list is locked.
                    lock (Recues) Recues.Add((c.Request.HttpMethod, c.Request.RawUrl, c.Request.Headers["Authorization"], corps));
                    (int code, string reponse) = repondre(c.Request.HttpMethod);
                    byte[] octets = Encoding.UTF8.GetBytes(reponse);
                    c.Response.StatusCode = code;
                    c.Response.OutputStream.Write(octets, 0, octets.Length);
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => ecoute.Close();
    }

    [Fact]
    public async Task DriveRenamesThroughTheNameAndMovesThroughTheParents()
    {
        // One body answers every request. The rename reads back "nouveau", and the move's GET sees
        // two current parents, p1 and p2.
        string fiche = $"{{\"{StringResources.jw()}\": \"f1\", \"{StringResources.St()}\": \"nouveau\", \"{StringResources.bke()}\": [\"p1\", \"p2\"]}}";
        using LocalDrive drive = new(_ => (200, fiche));
        // Api is static, so it stays pointed at this server after the test until something sets it
        // again.
        GoogleDriveProvider.Api = drive.Adresse;
        // The token expires an hour from now, so the session sees it as current.
        DriveProvider espace = new(new ProviderAccount { AccountId = "drive-test", Acces = "jeton", Expire = DateTimeOffset.UtcNow.AddHours(1) });

        Assert.Equal("nouveau", (await espace.RenameItem("f1", "nouveau", default)).Name);
        await espace.MoveItem("f1", "d9", default);

        var (methode, adresse, jeton, corps) = drive.Recues[0];
        Assert.Equal(("PATCH", StringResources.BEO() + " jeton"), (methode, jeton));
        Assert.Contains("nouveau", corps);
        // A rename sends the new name in the body and leaves the address alone.
        Assert.DoesNotContain("d9", adresse);
        // A move first reads the current parents, then swaps them all for the target.
        Assert.Equal(new[] { "PATCH", "GET", "PATCH" }, drive.Recues.Select(r => r.Methode));
        Assert.Contains("d9", drive.Recues[2].Adresse);
        // The old parents go in the address, joined by the separator and escaped as one value.
        Assert.Contains(Uri.EscapeDataString("p1" + StringResources.PK() + "p2"), drive.Recues[2].Adresse);
        // The move's PATCH carries no name, so a move never renames.
        Assert.DoesNotContain("nouveau", drive.Recues[2].Corps);
    }

    [Theory]
    [InlineData(401, nameof(ErrorKind.Compte))]
    [InlineData(404, nameof(ErrorKind.Introuvable))]
    [InlineData(429, nameof(ErrorKind.Quota))]
    [InlineData(403, nameof(ErrorKind.Refus))]
    [InlineData(503, nameof(ErrorKind.Reseau))]
    [InlineData(418, nameof(ErrorKind.Autre))]
    public void DriveErrorsAreSortedByStatus(int statut, string genre)
    {
        // The body is not JSON, so the kind comes from the status alone. Any status not listed,
        // such as 418, falls to Autre.
        Assert.Equal(genre, DriveProvider.BuildHttpError((HttpStatusCode)statut, "<html>").Genre.ToString());
    }

    // ----- Improvement loops -----

    [Fact]
    public void ImprovementKeepsTheBestRatedVersionAndStopsCountingPastItsRounds()
    {
        Improvement cycle = new() { ToursMax = 2 };
        cycle.Versions.AddRange([
            new Attempt { Numero = 1, Score = 70 },
            new Attempt { Numero = 2, Score = 85 },
            new Attempt { Numero = 3, Score = 85 },
            new Attempt { Numero = 4 },
        ]);

        // Versions 2 and 3 tie at 85 and the later one wins. Version 4 has no score and counts for
        // neither.
        Assert.Equal(3, cycle.Meilleure!.Numero);
        Assert.Equal(3, cycle.DerniereNotee!.Numero);
        // Four versions against ToursMax 2 gives the fixed text. With ToursMax 0 the text carries
        // the count, 4.
        Assert.Equal(StringResources.GetString8234(), cycle.TexteTour);
        cycle.ToursMax = 0;
        Assert.Equal(StringResources.GetString8233() + 4, cycle.TexteTour);
    }

    [Fact]
    public void ImprovementProgressTextPutsStopBeforePause()
    {
        // Stop wins even while a pause reason is set.
        Improvement cycle = new() { Stop = true, Pause = "p" };
        Assert.Equal(StringResources.GetString8239(), cycle.TexteEnCours);
        cycle.Stop = false;
        Assert.Equal(StringResources.GetString398(), cycle.TexteEnCours);
    }

    [Theory]
    [InlineData("Un mod pour le jeu", null, true)]
    [InlineData("Outil perso de notes", null, false)]
    [InlineData("Outil perso de notes", "https://exemple/1", true)]
    public void ImprovementTargetIsGuessedFromTheProjectsWords(string description, string nexus, bool public_)
    {
        var analyse = Dashboard.ProjectAnalyzer.Analyse(new Project { Nom = "p", Description = description, NexusUrl = nexus }, "");

        // A Nexus address alone makes a private-sounding project public.
        Assert.Equal((public_, public_ ? Dashboard.ProjectAnalyzer.ScorePublic : Dashboard.ProjectAnalyzer.ScorePrive), (analyse.Public, analyse.Score));
    }

    // ----- Quota tracking and displays -----

    [Theory]
    [InlineData(300, "GetString4524", "GetString2321")]
    [InlineData(1440, "GetString7464", "GetString7465")]
    [InlineData(10080, "GetString3479", "GetString2322")]
    [InlineData(43200, "GetString7466", "GetString7466")]
    [InlineData(4320, "3+GetString7468", "3+GetString7469")]
    [InlineData(200, "3+GetString7467", "3+GetString6827")]
    [InlineData(0, "GetString7443", "GetString7443")]
    public void QuotaWindowsAreNamedAfterTheirLength(int minutes, string nom, string court)
    {
        static string Texte(string modele)
        {
            // "3+Name" means the literal "3" followed by the accessor's text. A bare name is the
            // accessor's text alone.
            string[] parties = modele.Split('+');
            string accessor = parties[^1];
            // Both public and non-public accessors are searched.
            string valeur = (string)typeof(StringResources).GetMethod(accessor, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!.Invoke(null, null)!;
            return parties.Length == 2 ? parties[0] + valeur : valeur;
        }

        // 4320 minutes is 3 × 1440 and 200 minutes is 3 h 20, so both read a count of 3 ahead of
        // their text. Zero minutes has a text of its own.
        Assert.Equal((Texte(nom), Texte(court)), SuiviClaude.FenetreQuota.Noms(minutes));
    }

    [Fact]
    public void QuotaReadsZeroOncePastItsResetAndStaysReachedOnlyUntilIt()
    {
        DateTimeOffset maintenant = DateTimeOffset.Now;
        SuiviClaude.QuotaIa quota = new(AiProvider.Claude, [
            SuiviClaude.FenetreQuota.Create(300, 95, maintenant.AddMinutes(-1)),
            SuiviClaude.FenetreQuota.Create(10080, 40, maintenant.AddDays(2)),
        ], LastUpdate: maintenant.AddHours(-1), Atteint: true);

        // The 95 belongs to a window whose reset has already passed, so it reads zero and the
        // weekly 40 is the highest.
        Assert.Equal(40, quota.PlusHaut);
        Assert.True(quota.EstAtteint);
        // The same flag no longer holds once the last update is six hours old.
        Assert.False((quota with { LastUpdate = maintenant.AddHours(-6) }).EstAtteint);
    }

    // ----- Task split note -----

    [Fact]
    public void SplitNoteBecomesAShortReminderWithCountAndOwnInstruction()
    {
        // The double space and the trailing space must not survive into the reminder.
        string texte = "Le brief  " + StringResources.bcY() + " en 3 tâches. Ici, fais seulement : lire le code ";

        string rappel = TaskSummary.AppendSplitNote(texte);

        Assert.Equal("Le brief" + StringResources.GetString274() + StringResources.awG() + Translator.Translate(StringResources.bcz())
            + StringResources.GetString197() + "3" + StringResources.GetString197() + Translator.Translate(StringResources.bcZ())
            + StringResources.GetString314() + Translator.Translate(StringResources.BcW()) + StringResources.GetString235() + "lire le code", rappel);
        // A text with no split note comes back unchanged.
        Assert.Equal("Un brief sans note", TaskSummary.AppendSplitNote("Un brief sans note"));
    }

    // ----- AI account files -----

    [Fact]
    public void SignedInAccountsAreReadFromTheToolsOwnFiles()
    {
        string claude = NewFolder("domain-claude-"), chatGpt = NewFolder("domain-chatgpt-");
        File.WriteAllText(Path.Combine(claude, StringResources.bCD()),
            $"{{\"{StringResources.bbZ()}\": {{\"{StringResources.bbz()}\": \" Pro \", \"{StringResources.bCA()}\": \"x{StringResources.bby()}\"}}}}");
        // The plan sits in the middle part of a JWT, base64url without padding.
        string charge = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"{StringResources.bCa()}\": {{\"{StringResources.bCB()}\": \" Plus \"}}}}"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        File.WriteAllText(Path.Combine(chatGpt, StringResources.aEf()),
            $"{{\"{StringResources.aEG()}\": {{\"{StringResources.aEg()}\": \"e30.{charge}.sig\"}}}}");
        Environment.SetEnvironmentVariable(StringResources.ma(), claude);
        Environment.SetEnvironmentVariable(StringResources.aEe(), chatGpt);
        // Cleared after the variables change, so the reader looks in the new folders and not at
        // results kept from before.
        AiAuthReader.ClearAuthCache();

        Assert.Equal(("pro", StringResources.eV()), AiAuthReader.GetClaudeAccount());
        Assert.Equal("plus", AiAuthReader.LoadChatGptPlan());
    }

    // ----- Own AI served over the OpenAI protocol -----

    [Theory]
    [InlineData("", "")]
    [InlineData("  srv{bBW}/ ", "{aZV}srv")]
    [InlineData("srv{bBw}{bBW}", "{aZV}srv")]
    [InlineData("{BSa}:1234", "{bBY}{BSa}:1234")]
    [InlineData("a{bBX}b/", "a{bBX}b")]
    public void OwnAiAddressIsNormalized(string saisie, string attendu)
    {
        // The placeholders are filled in on both sides, so input and expected value use the same
        // texts.
        static string Remplir(string s) => s.Replace("{bBW}", StringResources.bBW()).Replace("{bBw}", StringResources.bBw())
            .Replace("{aZV}", StringResources.aZV()).Replace("{BSa}", StringResources.BSa()).Replace("{bBY}", StringResources.bBY())
            .Replace("{bBX}", StringResources.bBX());

        Assert.Equal(Remplir(attendu), ClaudeProbe.NormalizeEndpoint(Remplir(saisie)));
    }

    [Fact]
    public void UnknownAddressesFallBackToTheOpenRouterOrTheLastStart()
    {
        // An exact address returns the very same entry.
        Assert.Same(ClaudeProbe.Departs[0], ClaudeProbe.FindDeparture(ClaudeProbe.Departs[0].Adresse));
        // An address that contains the known part finds its entry by that part.
        Assert.Equal(StringResources.mv(), ClaudeProbe.FindDeparture("x" + StringResources.bBy() + "/v1").Cle);
        // An address matching nothing falls back to the last entry.
        Assert.Same(ClaudeProbe.Departs[^1], ClaudeProbe.FindDeparture("inconnue"));
    }

    // ----- Dictation hotkeys and noise filter -----

    [Theory]
    [InlineData("{alt}+K", Keys.Alt | Keys.K)]
    [InlineData(" {alt} + f5 ", Keys.Alt | Keys.F5)]
    [InlineData("{alt}", Keys.None)]
    [InlineData("{alt}+nimporte", Keys.None)]
    public void DictationHotkeyIsParsed(string texte, Keys attendu)
    {
        // A modifier with no key, or a key name that does not parse, gives Keys.None.
        Assert.Equal(attendu, HotkeyFilter.ParseHotkey(texte.Replace("{alt}", StringResources.bcj())));
    }

    [Fact]
    public void DictationHotkeyIsShownModifiersFirst()
    {
        // Modifiers are written before the key, whatever order the flags were combined in.
        Assert.Equal(StringResources.bck() + StringResources.aNt() + StringResources.bcl() + StringResources.aNt() + "K",
            HotkeyFilter.FormatHotkey(Keys.K | Keys.Shift | Keys.Control));
    }

    [Theory]
    [InlineData("", 0.1, false)]
    [InlineData("un deux trois", 0.1, true)]
    [InlineData("un deux trois", 0.5, false)]
    [InlineData("un deux trois quatre", 0.1, false)]
    public void VeryShortSpeechIsTreatedAsNoise(string texte, double secondes, bool bruit)
    {
        // Three words in 0.1 s is noise; the same words over 0.5 s are not. Four words are never
        // noise here, and empty text is not noise either.
        Assert.Equal(bruit, Dictation.IsNoise(texte, TimeSpan.FromSeconds(secondes)));
    }
}
