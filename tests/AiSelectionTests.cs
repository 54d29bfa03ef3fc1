using AiSelection;
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Tests;

/// <summary>
/// The desks file upgraded from an older series, a skill installed again from its own installed
/// copy, and a phone notification sent while a subscribed push service is unreachable. The settings and desks files are put back after each test.
/// </summary>
public class AiSelectionTests : IDisposable
{
    static AiSelectionTests() => TestData.UseTempFolder();

    private readonly string? reglages = File.Exists(AppPaths.Config) ? File.ReadAllText(AppPaths.Config) : null;

    private static readonly string FichierBureaux = Path.Combine(AppPaths.Donnees, StringResources.Bsx());

    private readonly string? bureaux = File.Exists(FichierBureaux) ? File.ReadAllText(FichierBureaux) : null;

    private readonly string dossier = Path.Combine(Path.GetTempPath(), "skills-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(dossier))
            Directory.Delete(dossier, true);
        if (bureaux != null)
            File.WriteAllText(FichierBureaux, bureaux);
        else if (File.Exists(FichierBureaux))
            File.Delete(FichierBureaux);
        if (reglages == null)
            return;
        File.WriteAllText(AppPaths.Config, reglages);
        AppSettings.SaveOverrides(new Dictionary<string, string>());
    }

    [Fact]
    public void SeriesThreeDesksWithTheOldHomeDeskLoad()
    {
        Directory.CreateDirectory(AppPaths.Donnees);
        DeskPresets.SavePresets([new WorkspaceSettings { Nom = StringResources.BsY() }]);
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1437()] = "3" });

        List<WorkspaceSettings> lus = DeskPresets.LoadPresets();

        Assert.Contains(lus, b => b.Nom == StringResources.aII());
        // The upgraded series is read back, so the next start does not upgrade again.
        Assert.Equal(7, AppSettings.LoadSettings().PresetsBase);
    }

    [Fact]
    public void SkillInstalledAgainFromItsInstalledCopyIsKept()
    {
        string installe = Path.Combine(dossier, "relecture");
        Directory.CreateDirectory(installe);
        File.WriteAllText(Path.Combine(installe, "SKILL.md"), "---\nname: relecture\ndescription: Relit un texte\n---\n\nCorps.\n");

        Assert.Equal("relecture", SkillManager.InstallSkillFromSource(installe, dossier));
        Assert.True(File.Exists(Path.Combine(installe, "SKILL.md")));
    }

    [Fact]
    public void NotificationToAnUnreachablePushServiceEndsWithoutError()
    {
        string avant = PushService.Fichier;
        PushService.Fichier = Path.Combine(dossier, "webpush.json");
        string point = "https://127.0.0.1:1/" + Guid.NewGuid().ToString("N");
        try
        {
            PushService.Subscribe(point, PushService.GetPublicKey(), "AAAAAAAAAAAAAAAAAAAAAA", "https://127.0.0.1");

            Assert.True(PushService.SendNotificationAsync("titre", "texte", "/", null, "arret").Wait(TimeSpan.FromSeconds(60)));
        }
        finally
        {
            PushService.Unsubscribe(point);
            PushService.Fichier = avant;
        }
    }

    [Fact]
    public void TokenBilledProviderGetsTheRankedSummary()
    {
        Directory.CreateDirectory(AppPaths.Donnees);
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1397()] = StringResources.GetString1535() });
        AppSettings config = AppSettings.LoadSettings();

        string resume = RankingEngine.BuildSummary(config, AiProvider.ChatGpt);

        // Token billing goes through OpenRouter: the line is the provider's own offer, not a local one.
        Assert.True(ModelRouter.HasAccess(config, AiProvider.ChatGpt));
        Assert.StartsWith(ModelRouter.ProviderDisplayName(AiProvider.ChatGpt) + " · ", resume);
    }
}
