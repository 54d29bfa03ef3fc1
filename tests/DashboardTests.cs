using System.Text.Json;
using App.Drawing;
using Dashboard;
using Resources;
using Xunit;

namespace Tests;

/// <summary>
/// The main window's part: what the start-up offers after an install or an update (release news,
/// beginners' tour, news button) and how a finished tour is recorded in the settings; and the
/// dictation dictionary that the settings window edits and the voice assistant feeds.
/// </summary>
public class DashboardTests
{
    static DashboardTests() => TestData.UseTempFolder();

    private static readonly Version Installee = new(2, 4, 1);

    // ----- Start-up introduction (onboarding and release news) -----

    [Theory]
    // A fresh install, and the debug flag, get the beginners' tour.
    [InlineData(false, false, 0, false, false, null, null, "DeBase")]
    [InlineData(true, false, 5, true, true, "2.4.1", "2.4.1", "DeBase")]
    // On the simple screen, its own tour counts.
    [InlineData(false, true, 0, true, false, null, null, "DeBase")]
    // After an update the news open once; once offered, only the news button remains.
    [InlineData(false, false, 3, true, false, "2.3.0", null, "Nouveautes")]
    [InlineData(false, false, 3, true, false, "2.3.0", "2.4.1", "Notification")]
    // The news of this version already seen: nothing.
    [InlineData(false, false, 3, true, false, "2.4.1", "2.4.1", "Aucune")]
    public void StartUpOffersWhatWasNotSeenYet(bool debug, bool ecranSimple, int projets, bool visiteVue, bool visiteSimpleVue,
        string nouveautesVues, string nouveautesProposees, string attendu)
    {
        Assert.Equal(attendu, UpdateNotifier.ComputeNoticeLevel(debug, ecranSimple, projets, visiteVue, visiteSimpleVue, nouveautesVues, nouveautesProposees, Installee).ToString());
    }

    [Fact]
    public void FreshInstallCountsTheNewsAsSeenAndOpenedNewsAreRecordedAsOffered()
    {
        bool vide = UpdateNotifier.IsEmptyState(0, false, false, null);
        Assert.True(vide);
        var fraiche = UpdateNotifier.BuildReportData(UpdateNotifier.NoticeLevel.DeBase, vide, false, 0, false, Installee);
        Assert.Equal("2.4.1", fraiche[StringResources.GetString1508()]);
        Assert.False(fraiche.ContainsKey(StringResources.GetString1419()));

        var ouvertes = UpdateNotifier.BuildReportData(UpdateNotifier.NoticeLevel.Nouveautes, false, false, 3, true, Installee);
        Assert.Equal("2.4.1", ouvertes[StringResources.GetString1419()]);
        Assert.False(ouvertes.ContainsKey(StringResources.GetString1508()));
    }

    [Fact]
    public void FinishedTourIsSavedAsSeenAndAbandonedTourSavesNothing()
    {
        Assert.Null(UpdateNotifier.BuildOptionalVersionData(false, Installee));

        AppSettings.SaveOverrides(UpdateNotifier.BuildOptionalVersionData(true, Installee)!);
        AppSettings relus = AppSettings.LoadSettings();
        Assert.True(relus.VisiteVue);
        Assert.Equal("2.4.1", relus.NouveautesVues);
    }

    // ----- Dictation dictionary -----

    private static string Unique(string debut) => debut + Guid.NewGuid().ToString("N").Substring(0, 8);

    [Fact]
    public void DictionaryKeepsPairsReplacesByHeardSideAndRefusesBlankOrIdentical()
    {
        string entendu = Unique("cloude");
        Assert.True(PhraseStore.TryAddEntry(entendu, "Claude", out _));
        Assert.True(PhraseStore.TryAddEntry(entendu.ToUpperInvariant(), "Claude Code", out _));
        Assert.Contains(PhraseStore.GetEntries(), e => e.Key == entendu && e.Value == "Claude Code");
        Assert.Contains(entendu + " → Claude Code", PhraseStore.DescribeAll());

        Assert.False(PhraseStore.TryAddEntry("  ", "x", out string erreur));
        Assert.NotNull(erreur);
        Assert.False(PhraseStore.TryAddEntry("même", "même", out _));

        Assert.True(PhraseStore.TryRemoveEntry(entendu));
        Assert.False(PhraseStore.TryRemoveEntry(entendu));
    }

    [Fact]
    public void ImportCountsAddedChangedAndRefusedEntries()
    {
        string connu = Unique("kit"), nouveau = Unique("gite");
        PhraseStore.TryAddEntry(connu, "Git", out _);
        string fichier = Path.Combine(TestData.UseTempFolder(), Unique("phrases-") + ".json");
        File.WriteAllText(fichier, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            [connu] = "GitHub",     // changed
            [nouveau] = "GitLab",   // added
            [Unique("vide")] = " ", // refused
        }));

        PhraseStore.Import resultat = PhraseStore.ImportFile(fichier);

        Assert.Equal(new PhraseStore.Import(1, 1, 1), resultat);
        Assert.Contains(PhraseStore.GetEntries(), e => e.Key == connu && e.Value == "GitHub");
    }

    [Fact]
    public void AssistantLearnsOnlyWordsHeardInTheConversation()
    {
        string entendu = Unique("pastis"), jamaisDit = Unique("absent");
        using JsonDocument mots = JsonDocument.Parse(JsonSerializer.Serialize(new Dictionary<string, string> { [entendu] = "Python", [jamaisDit] = "Rust" }));

        string bilan = PhraseStore.SummarizeImport(mots.RootElement, "écris un script " + entendu, null);

        Assert.NotNull(bilan);
        Assert.Contains(PhraseStore.GetEntries(), e => e.Key == entendu && e.Value == "Python");
        Assert.DoesNotContain(PhraseStore.GetEntries(), e => e.Key == jamaisDit);
        // The same words a second time change nothing and report nothing.
        Assert.Null(PhraseStore.SummarizeImport(mots.RootElement, "écris un script " + entendu, null));
    }
}
