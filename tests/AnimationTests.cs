using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AiSelection;
using Animation;
using App.Drawing;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Tests;

/// <summary>
/// Animation and AiSelection: the licence key rules, the throttle of paused and stopped tasks, the
/// conversation's pending and set-aside instructions, the block-wise update download, the phone
/// server's pairing and API, the research agent and the provider fallback of AI calls.
/// </summary>
public class AnimationTests
{
    /// <summary>
    /// The static constructor points the tests at a temporary folder before any of them runs.
    /// </summary>
    static AnimationTests() => TestData.UseTempFolder();

    // ── Licence ──

    [Theory]
    [InlineData("abcde-fghij-klmno-pqrst", true, "ABCDE-FGHIJ-KLMNO-PQRST")]
    [InlineData(" ab cd ef gh ij kl mn op qr st ", true, "ABCDE-FGHIJ-KLMNO-PQRST")]
    [InlineData("ABCDE-FGHIJ-KLMNO-PQRS", false, "ABCDE-FGHIJ-KLMNO-PQRS")]
    [InlineData("ÉBCDE-FGHIJ-KLMNO-PQRST", false, "BCDEF-GHIJK-LMNOP-QRST")]
    public void LicenceKeysAreNormalisedToTwentyAsciiCharacters(string saisie, bool valide, string affichee)
    {
        // Spaces are dropped, letters are upper-cased and grouped by five. A non-ASCII letter is
        // removed, so the last row keeps only 19 characters and is invalid, yet it is still
        // grouped for display.
        Assert.Equal(valide, LicenseGate.IsValidKeyFormat(saisie));
        Assert.Equal(affichee, LicenseGate.FormatKeyForDisplay(saisie));
    }

    // ── Pause and stop throttle ──

    [Fact]
    public void PausedTaskRampsUpAndReleaseClearsIt()
    {
        var tache = new Config2 { Consigne = "pause" };
        ActionThrottle.PauseEntries([tache]);
        Assert.True(ActionThrottle.IsHeld(tache));
        ActionThrottle.Impulse? etat = ActionThrottle.TryGetState(tache, false);
        Assert.NotNull(etat);
        Assert.Equal(ActionThrottle.HoldKind.Pause, etat.Value.Genre);
        // A fresh pause starts at half force or below and ramps up.
        Assert.InRange(etat.Value.Force, 0f, 0.5f);
        Assert.True(etat.Value.Anime);

        // A stop replaces a pause; a later pause does not weaken the stop.
        ActionThrottle.StopEntries([tache]);
        ActionThrottle.PauseEntries([tache]);
        Assert.Equal(ActionThrottle.HoldKind.Arret, ActionThrottle.TryGetState(tache, false).Value.Genre);

        ActionThrottle.Release([tache]);
        Assert.False(ActionThrottle.IsHeld(tache));
        Assert.Null(ActionThrottle.TryGetState(tache, false));
        // After a release, passing true gives a full, unanimated pause instead of null.
        Assert.Equal(new ActionThrottle.Impulse(ActionThrottle.HoldKind.Pause, 1, false), ActionThrottle.TryGetState(tache, true));
    }

    [Fact]
    public void CombinedHoldsKeepTheWeakestAndRefuseMixedKinds()
    {
        var pause = new ActionThrottle.Impulse(ActionThrottle.HoldKind.Pause, 0.8f, false);
        var faible = new ActionThrottle.Impulse(ActionThrottle.HoldKind.Pause, 0.3f, true);
        var arret = new ActionThrottle.Impulse(ActionThrottle.HoldKind.Arret, 1f, false);

        // Nulls are skipped and the lowest force wins with its own flag: 0.8 and 0.3 give 0.3.
        // Mixing kinds, or passing only nulls, gives null.
        Assert.Equal(new ActionThrottle.Impulse(ActionThrottle.HoldKind.Pause, 0.3f, true), ActionThrottle.Combine([pause, null, faible]));
        Assert.Null(ActionThrottle.Combine([pause, arret]));
        Assert.Null(ActionThrottle.Combine([(ActionThrottle.Impulse?)null]));
    }

    // ── Conversation ──

    [Fact]
    public void RefusedInstructionBringsBackTheOldestSetAside()
    {
        var conversation = new Animation.Conversation();
        conversation.KeepAside("première");
        // A padded duplicate is not set aside a second time.
        conversation.KeepAside(" première ");
        conversation.KeepAside("seconde");
        Assert.Equal(new[] { "première", "seconde" }, conversation.DeCote);

        var refus = new VoiceAssistant.Reponse("non", null, false, Refus: true);
        // A refusal returns true; the reply with a new proposal below returns false.
        Assert.True(conversation.ApplyReply(refus, "en attente"));
        Assert.Equal("première", conversation.Proposition);
        Assert.Equal(new[] { "seconde" }, conversation.DeCote);

        // Swapping keeps the current instruction instead of losing it.
        Assert.True(conversation.PromoteAside("actuelle"));
        Assert.Equal("seconde", conversation.Proposition);
        Assert.Equal(new[] { "actuelle" }, conversation.DeCote);
    }

    [Fact]
    public void NewProposalSetsThePendingOneAsideWhenAsked()
    {
        var conversation = new Animation.Conversation();
        var reponse = new VoiceAssistant.Reponse("ok", "nouvelle", false, DeCote: true);
        Assert.False(conversation.ApplyReply(reponse, "ancienne"));
        Assert.Equal("nouvelle", conversation.Proposition);
        Assert.Equal(new[] { "ancienne" }, conversation.DeCote);
    }

    // ── Block-wise update download ──

    private sealed class BlockServer(string manifeste, byte[] contenu, bool ignoreRange) : HttpMessageHandler
    {
        /// <summary>
        /// Only bytes served through ranges are counted, so whole-file answers add nothing.
        /// </summary>
        public long Servis;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken annulation)
        {
            if (requete.RequestUri.AbsolutePath.EndsWith("blocs"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifeste) });
            if (ignoreRange || requete.Headers.Range is null)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(contenu) });
            RangeItemHeaderValue plage = requete.Headers.Range.Ranges.First();
            long debut = plage.From.Value, fin = plage.To.Value;
            // Range bounds are inclusive: 0–65 535 gives 65 536 bytes.
            byte[] morceau = new byte[fin - debut + 1];
            Array.Copy(contenu, debut, morceau, 0, morceau.Length);
            Servis += morceau.Length;
            var reponse = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(morceau) };
            reponse.Content.Headers.ContentRange = new ContentRangeHeaderValue(debut, fin, contenu.Length);
            return Task.FromResult(reponse);
        }
    }

    private static (string Manifeste, byte[] Neuf, string Dossier) BuildImage()
    {
        string dossier = Path.Combine(TestData.UseTempFolder(), "blocs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        byte[] neuf = new byte[200_000];
        // A fixed seed makes the image the same on every run.
        new Random(7).NextBytes(neuf);
        string image = Path.Combine(dossier, "neuf.exe"), sortie = Path.Combine(dossier, "neuf.json");
        File.WriteAllBytes(image, neuf);
        Assert.True(ChunkedDownloader.CreateManifest([StringResources.FR(), image, sortie]));

        // The manifest is written by the publishing command and read back under the keys the
        // downloader expects.
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(sortie));
        JsonElement r = doc.RootElement;
        Assert.Equal(200_000, r.GetProperty("taille").GetInt64());
        // The manifest keys come from StringResources, the same names the downloader reads.
        string manifeste = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            [StringResources.FS()] = r.GetProperty("taille").GetInt64(),
            [StringResources.Fs()] = r.GetProperty("bloc").GetInt32(),
            [StringResources.FT()] = r.GetProperty("sha256").GetString(),
            [StringResources.Fr()] = r.GetProperty("faibles").GetString(),
            [StringResources.Ft()] = r.GetProperty("forts").GetString(),
        });
        return (manifeste, neuf, dossier);
    }

    [Fact]
    public async Task UpdateReusesShiftedBlocksOfTheOldCopyAndFetchesOnlyTheRest()
    {
        var (manifeste, neuf, dossier) = BuildImage();
        // The old copy holds the first 150 000 bytes of the new one, 3 000 bytes further on.
        byte[] ancien = new byte[3_000 + 150_000 + 500];
        new Random(3).NextBytes(ancien);
        Array.Copy(neuf, 0, ancien, 3_000, 150_000);
        string cheminAncien = Path.Combine(dossier, "ancien.exe"), cible = Path.Combine(dossier, "cible.exe");
        File.WriteAllBytes(cheminAncien, ancien);

        var serveur = new BlockServer(manifeste, neuf, false);
        using var http = new HttpClient(serveur);
        bool fait = await ChunkedDownloader.DownloadAsync(http, "http://127.0.0.1/blocs", "http://127.0.0.1/image", cheminAncien, cible,
            new Progress<(long, long)>(), CancellationToken.None);

        Assert.True(fait);
        Assert.Equal(neuf, File.ReadAllBytes(cible));
        // The two whole 64 KiB blocks found in the old copy are not downloaded again.
        Assert.Equal(200_000 - 2 * 65_536, serveur.Servis);
    }

    [Fact]
    public async Task UpdateFailsWhenTheServerIgnoresRanges()
    {
        var (manifeste, neuf, dossier) = BuildImage();
        string cheminAncien = Path.Combine(dossier, "vide.exe");
        File.WriteAllBytes(cheminAncien, new byte[10]);
        using var http = new HttpClient(new BlockServer(manifeste, neuf, true));
        // A server that answers a range request with the whole file makes the download fail.
        Assert.False(await ChunkedDownloader.DownloadAsync(http, "http://127.0.0.1/blocs", "http://127.0.0.1/image", cheminAncien,
            Path.Combine(dossier, "cible.exe"), new Progress<(long, long)>(), CancellationToken.None));
    }

    // ── Phone server ──

    private sealed class FakePhone : ITelephoneService
    {
        public event Action Change;
        public string Derniere;

        public Task<byte[]> RenderView(VueTelephone vue) => Task.FromResult(Encoding.UTF8.GetBytes("{\"projets\":[]}"));

        public Task<ReponseTelephone> SendCommand(string commande, JsonElement parametres)
        {
            Derniere = commande;
            return Task.FromResult(new ReponseTelephone(true, "ok"));
        }

        public string GetStatusLabel(bool actif) => null;

        public void Raise() => Change?.Invoke();
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so the server under
        // test can bind it.
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        return port;
    }

    /// <summary>
    /// One raw request to the phone server, written and read with the same line and header words
    /// the server itself uses, so it works whatever those words hold.
    /// </summary>
    private static async Task<(int Code, string Corps)> Send(int port, string methode, string chemin, string corps = "", string autorisation = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        using NetworkStream flux = client.GetStream();
        byte[] octets = Encoding.UTF8.GetBytes(corps);
        var lignes = new List<string> { methode + " " + chemin + " HTTP/1.1", StringResources.CBU() + ": " + octets.Length };
        if (autorisation != null)
            lignes.Add(StringResources.BSC() + ": " + autorisation);
        byte[] tete = Encoding.ASCII.GetBytes(string.Join(StringResources.Fp(), lignes) + "\r\n\r\n");
        await flux.WriteAsync(tete, 0, tete.Length);
        await flux.WriteAsync(octets, 0, octets.Length);
        using var lu = new MemoryStream();
        // Reading to the end relies on the server closing the connection after its answer.
        await flux.CopyToAsync(lu);
        string texte = Encoding.UTF8.GetString(lu.ToArray());
        // The status code is the three characters right after the status-line prefix.
        int code = int.Parse(texte.Substring(StringResources.bkr().Length, 3));
        // The body is the last Content-Length bytes of the answer.
        int debut = texte.IndexOf(StringResources.CBq(), StringComparison.Ordinal) + StringResources.CBq().Length;
        int longueur = int.Parse(new string(texte.Skip(debut).TakeWhile(char.IsDigit).ToArray()));
        byte[] tout = lu.ToArray();
        // Content-Length counts bytes, so the body is cut from the byte array, not from the
        // decoded text.
        return (code, Encoding.UTF8.GetString(tout, tout.Length - longueur, longueur));
    }

    [Fact]
    public async Task PairingCodeIsSingleUseAndGivesTheToken()
    {
        const string jeton = "jeton-de-test-0123456789";
        int port = FreePort();
        using var serveur = new PairedPageServer(new FakePhone(), port, jeton);
        string route = StringResources.PhonePairRoute();
        string code = serveur.GetPairingCode().code;
        // The next code modulo 1 000 000, padded to six digits, always differs from the real one;
        // 999999 gives 000000.
        string faux = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");

        Assert.Equal(401, (await Send(port, "POST", route, "{\"code\":\"" + faux + "\"}")).Code);
        var accord = await Send(port, "POST", route, "{\"code\":\"" + code + "\"}");
        Assert.Equal(200, accord.Code);
        using (JsonDocument doc = JsonDocument.Parse(accord.Corps))
            Assert.Equal(jeton, doc.RootElement.GetProperty(StringResources.BSI()).GetString());
        // A code already used is refused.
        Assert.Equal(401, (await Send(port, "POST", route, "{\"code\":\"" + code + "\"}")).Code);
    }

    [Fact]
    public async Task PairingCodeIsRefusedAfterFiveWrongTries()
    {
        int port = FreePort();
        using var serveur = new PairedPageServer(new FakePhone(), port, "jeton");
        string route = StringResources.PhonePairRoute();
        string code = serveur.GetPairingCode().code;
        string faux = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");
        // Five wrong tries use up the code.
        for (int i = 0; i < 5; i++)
            await Send(port, "POST", route, "{\"code\":\"" + faux + "\"}");

        // The exhausted code no longer opens anything, even when right.
        Assert.Equal(401, (await Send(port, "POST", route, "{\"code\":\"" + code + "\"}")).Code);
    }

    [Fact]
    public async Task ApiNeedsTheTokenAndRelaysCommands()
    {
        const string jeton = "jeton-api-0123456789";
        int port = FreePort();
        var telephone = new FakePhone();
        using var serveur = new PairedPageServer(telephone, port, jeton);

        // Without an authorization header the view is refused.
        Assert.Equal(401, (await Send(port, "GET", StringResources.PhoneViewRoute())).Code);

        // The token follows the scheme word of the authorization header.
        string entete = StringResources.BSc() + " " + jeton;
        var vue = await Send(port, "GET", StringResources.PhoneViewRoute(), autorisation: entete);
        Assert.Equal(200, vue.Code);
        using (JsonDocument doc = JsonDocument.Parse(vue.Corps))
            Assert.True(doc.RootElement.GetProperty(StringResources.GetString328()).TryGetProperty("projets", out _));

        var commande = await Send(port, "POST", StringResources.PhoneCommandRoute(), "{\"" + StringResources.BtF() + "\":\"lancer\"}", entete);
        Assert.Equal(200, commande.Code);
        Assert.Equal("lancer", telephone.Derniere);
    }

    // ── Research agent ──

    [Fact]
    public async Task ResearchWithoutProjectAsksTheAgentAndRecordsWhatItFound()
    {
        // The static hook is restored in finally so other tests see the real agent.
        var avant = ResearchAgent.Simulation;
        try
        {
            // The answer has surrounding spaces to show the result is trimmed. An empty answer
            // must set Rien.
            ResearchAgent.Simulation = (message, ia, _) => Task.FromResult(message.Contains("météo") ? " il fera beau " : "");
            AppSettings config = new();
            ResultatRecherche trouve = await ResearchAgent.RunResearchAsync(config, null, "la météo de demain", [], null, CancellationToken.None);
            Assert.Equal("il fera beau", trouve.Texte);
            Assert.False(trouve.Rien);
            Assert.Contains(ModelRouter.ProviderDisplayName(ModelRouter.ProviderOf(config)), trouve.Sources);

            ResultatRecherche vide = await ResearchAgent.RunResearchAsync(config, null, "rien du tout", [], null, CancellationToken.None);
            Assert.True(vide.Rien);
        }
        finally
        {
            ResearchAgent.Simulation = avant;
        }
    }

    // ── AI calls through the command-line tool ──

    [Fact]
    public async Task ClaudeCodeAnswerStreamsAndEndsWithTheResult()
    {
        var morceaux = new List<string>();
        ClaudeClient.Partiel.Value = texte => morceaux.Add(texte);
        try
        {
            string reponse = await ClaudeClient.CompleteAsync(TestData.ConfigWithTool(), "Résume ce compte rendu", "le menu est refait", 200,
                null, null, false, true, true, null);
            Assert.Contains("Résume ce compte rendu", reponse);
            // Each partial carries the whole text so far, and the last one is the final answer.
            Assert.True(morceaux.Count > 1);
            Assert.Equal(reponse, morceaux[morceaux.Count - 1].Trim());
        }
        finally
        {
            // Partiel is reset so later calls in this context stream nowhere.
            ClaudeClient.Partiel.Value = null;
        }
    }

    // ── AI calls with provider fallback ──

    [Fact]
    public async Task OutOfQuotaProviderIsMarkedAndTheNextOneAnswers()
    {
        var avant = ContextResolver.ConnecteeSimulee;
        AppSettings config = new();
        var essayes = new List<AiProvider>();
        try
        {
            // Every provider counts as connected, so the fallback is not skipped for lack of a
            // connection.
            ContextResolver.ConnecteeSimulee = _ => true;
            string reponse = await ContextResolver.RunAsync(config, null, (conf, ia) =>
            {
                essayes.Add(ia);
                if (essayes.Count == 1)
                    throw new InvalidOperationException("quota " + StringResources.BzL());
                return Task.FromResult("réponse de " + ia);
            }, CancellationToken.None);

            Assert.Equal(2, essayes.Count);
            Assert.Equal("réponse de " + essayes[1], reponse);
            Assert.True(QuotaTracker.IsExhausted(config, essayes[0]));

            // Any other failure is not a reason to try another provider.
            var autres = new List<AiProvider>();
            await Assert.ThrowsAsync<InvalidOperationException>(() => ContextResolver.RunAsync<string>(config, null, (conf, ia) =>
            {
                autres.Add(ia);
                throw new InvalidOperationException("panne");
            }, CancellationToken.None));
            Assert.Single(autres);
        }
        finally
        {
            ContextResolver.ConnecteeSimulee = avant;
            // Exhaustion marks live outside this test and are cleared so they do not leak into
            // other tests.
            foreach (AiProvider ia in essayes)
                QuotaTracker.ClearExhausted(ia);
        }
    }
}
