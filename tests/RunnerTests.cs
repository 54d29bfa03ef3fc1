using System.Reflection;
using System.Text.Json.Nodes;
using App.Drawing;
using ClaudeRunner;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace Tests;

/// <summary>
/// The task runner driving the AI command-line tool (through the stand-in in stubs/), the linked
/// spaces' tool server that the tool starts, the reply rules the task loop reads, and the token
/// counts behind the quota windows.
/// </summary>
public class RunnerTests
{
    static RunnerTests() => TestData.UseTempFolder();

    /// <summary>
    /// Progress reports may arrive from other threads, so additions are locked.
    /// </summary>
    private sealed class Releve : IProgress<Avancement>
    {
        public readonly List<Avancement> Recus = new();
        public void Report(Avancement value) { lock (Recus) Recus.Add(value); }
    }

    [Fact]
    public async Task TaskRunReadsTheToolStreamIntoItsOutcome()
    {
        // Each run gets its own folder so journals and sessions are not shared.
        string dossier = Path.Combine(TestData.UseTempFolder(), "runner-task-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        // The journal's subfolder is not created here. The last assertion reads the file, so the
        // run has to create it.
        string journal = Path.Combine(dossier, "journal", "tache.log");
        var releve = new Releve();

        FinClaude fin = await ClaudeRunner2.ExecuterAsync(dossier, "Ajoute un bouton Exporter", TestData.ConfigWithTool(),
            StringResources.GetString138(), StringResources.GetString138(), releve, journal, CancellationToken.None, new List<string>());

        Assert.False(fin.Erreur, fin.Texte);
        Assert.Contains("Ajoute un bouton Exporter", fin.Texte);
        Assert.False(string.IsNullOrEmpty(fin.SessionId));
        // The session id reaches the caller as soon as the tool announces it.
        Assert.Contains(releve.Recus, a => a.SessionId == fin.SessionId);
        // The journal keeps the assistant text and the final result.
        Assert.Contains("Ajoute un bouton Exporter", File.ReadAllText(journal));
    }

    [Fact]
    public async Task ResumedTaskKeepsItsSession()
    {
        string dossier = Path.Combine(TestData.UseTempFolder(), "runner-resume-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);

        FinClaude fin = await ClaudeRunner2.ExecuterAsync(dossier, "Continue", TestData.ConfigWithTool(),
            StringResources.GetString138(), StringResources.GetString138(), new Releve(), Path.Combine(dossier, "j.log"),
            CancellationToken.None, new List<string>(), sessionAReprendre: "session-42");

        // The resumed session's id is returned as given, not replaced by a new one.
        Assert.Equal("session-42", fin.SessionId);
    }

    [Theory]
    [InlineData("initialize")]
    [InlineData("tools/list")]
    public void ToolServerAnswersTheProtocol(string methode)
    {
        // The rules file does not exist. Protocol answers must not depend on it.
        JsonNode? reponse = CloudPaths.AnswerRequest("regles-absentes.json", "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"" + methode + "\"}");

        // The answer carries the request's id back.
        Assert.Equal(7, (int)reponse!["id"]!);
        if (methode == "initialize")
            Assert.Equal(CloudPaths.Serveur, (string?)reponse["result"]!["serverInfo"]!["name"]);
        else
            Assert.Equal(5, reponse["result"]!["tools"]!.AsArray().Count);
    }

    [Theory]
    [InlineData("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", null)]
    [InlineData("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"nope\"}", -32601)]
    [InlineData("pas du json", -32700)]
    public void ToolServerRejectsWhatItCannotServe(string ligne, int? code)
    {
        JsonNode? reponse = CloudPaths.AnswerRequest("regles-absentes.json", ligne);

        if (code is null)
            Assert.Null(reponse);
        else
            Assert.Equal(code, (int)reponse!["error"]!["code"]!);
    }

    [Fact]
    public void ToolCommandIsRecognisedOnlyWithItsSwitch()
    {
        // Both calls return false.
        Assert.False(CloudPaths.RunCommand(["--autre", "x"]));
        Assert.False(CloudPaths.RunCommand([StringResources.GetString2840()]));
    }

    [Theory]
    [InlineData("drive:abcdefghijklmnopqrstuvwxyz", "link")]
    [InlineData("\"drive:/a/b\"", "path")]
    [InlineData("autre:/a", null)]
    public void CloudAddressesResolveToTheirSpace(string adresse, string? attendu)
    {
        var espace = new SpaceEntry { DisplayName = "Drive", MatchKey = "drive", Cloud = "gdrive", Ecriture = "drive" + StringResources.GetString2739() + "projet" };

        AddressInfo? info = CloudPaths.ResolveCloudAddress([espace], adresse);

        if (attendu is null)
        {
            Assert.Null(info);
            return;
        }
        Assert.Same(espace, info!.Espace);
        Assert.Equal(attendu == "link" ? "abcdefghijklmnopqrstuvwxyz" : null, info.LinkId);
        // Path parts are joined back with the separator the resolver uses.
        Assert.Equal(attendu == "path" ? string.Join(StringResources.GetString846(), "a", "b") : null, info.Chemin);
    }

    [Fact]
    public void FlagsAreReadAndStrippedFromTheReply()
    {
        // The marked flag is set and its marker is removed. The text is trimmed to "Fini." with no
        // trailing space.
        var (texte, premier, second, troisieme) = ClaudeRunner2.ExtractFlagsAndStrip("Fini. " + StringResources.mg() + StringResources.aER() + StringResources.mg() + " ");

        Assert.Equal("Fini.", texte);
        Assert.True(premier);
        Assert.False(second);
        Assert.False(troisieme);
    }

    [Fact]
    public void SummaryBlockIsCutOutOfTheReply()
    {
        // The block between the markers is returned without its backticks. Text without markers
        // comes back unchanged, with a null block.
        var (texte, bloc) = ClaudeRunner2.ExtractSummaryBlock("Fait." + StringResources.aEO() + " `bloc` " + StringResources.aEo() + " suite");
        var (sansMarque, aucun) = ClaudeRunner2.ExtractSummaryBlock("Rien");

        Assert.Equal("bloc", bloc);
        Assert.StartsWith("Fait.", texte);
        Assert.DoesNotContain("bloc", texte);
        Assert.Equal("Rien", sansMarque);
        Assert.Null(aucun);
    }

    [Fact]
    public void QuotaIsDetectedOnlyWithItsSigns()
    {
        Assert.True(ClaudeRunner2.DetectQuotaLimit("x " + StringResources.pr() + " y").changementReconnu);
        Assert.False(ClaudeRunner2.DetectQuotaLimit("tout va bien").changementReconnu);
    }

    [Fact]
    public void CumulativeCountsAddOnlyTheirIncrease()
    {
        var config = new AppSettings();
        string cle = Guid.NewGuid().ToString("N");
        // Window totals are shared across tests, so only the change from this starting value is
        // checked.
        long avant = UsageLimits.TokensInWindow(AiProvider.Kimi, true);

        // Counts for one key are cumulative. 100 adds 100, 80 is lower and adds nothing, and 250
        // adds 150, giving 250 in all.
        UsageLimits.RecordPeak(config, AiProvider.Kimi, cle, 100);
        UsageLimits.RecordPeak(config, AiProvider.Kimi, cle, 80);
        UsageLimits.RecordPeak(config, AiProvider.Kimi, cle, 250);

        Assert.Equal(avant + 250, UsageLimits.TokensInWindow(AiProvider.Kimi, true));
        Assert.Equal(avant + 250, UsageLimits.TokensInWindow(AiProvider.Kimi, false));
    }
}
