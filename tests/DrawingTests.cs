using System.Drawing;
using System.Text.Json;
using App.Drawing;
using Domain;
using Resources;

namespace Tests;

/// <summary>
/// The settings file, the Claude usage records, the AI comparison schedule, the embedded site's
/// conversation library, the voice activity detector and the assistant's reply reading, the parsing
/// of a task answer into sections, and the animated team scenes.
/// </summary>
public class DrawingTests
{
    /// <summary>
    /// Runs once, before any test of this class, so the temporary folder is set up first.
    /// </summary>
    static DrawingTests() => TestData.UseTempFolder();

    // ----- Settings file -----

    [Theory]
    [InlineData("30", 30)]
    [InlineData("99", 50)]
    [InlineData("0", 1)]
    public void SavedSettingIsReadBackClampedAndCommentsStay(string ecrit, int lu)
    {
        // A unique line, so the check finds this run's comment and not one left by an earlier run.
        string note = "# drawing-tests " + Guid.NewGuid().ToString("N");
        AppSettings.LoadSettings();
        File.AppendAllText(App.Planning.AppPaths.Config, note + Environment.NewLine);

        // Saved values are clamped to 1..50 on reading: 99 reads 50 and 0 reads 1.
        AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.GetString1422()] = ecrit });

        Assert.Equal(lu, AppSettings.LoadSettings().DicteeSeuil);
        // Saving overrides keeps lines it does not own, comments included.
        Assert.Contains(note, File.ReadAllLines(App.Planning.AppPaths.Config));
    }

    // ----- Claude usage records -----

    [Fact]
    public void ProjectRecordsAddUnloggedTasksWithoutCountingLoggedOnesTwice()
    {
        // A unique name keeps records from other runs out of this project's count.
        var projet = new Project { Nom = "usage-" + Guid.NewGuid().ToString("N") };
        var notee = new Config2 { Consigne = "notée", CoutUsd = 2, Consommation = 10 };
        var sansReleve = new Config2 { Consigne = "sans relevé", CoutUsd = 3 };
        projet.Taches.Add(notee);
        projet.Taches.Add(sansReleve);

        ClaudeUsage.AppendRecord(projet.Nom, notee, "anthropic/claude-opus", 10);
        var releves = ClaudeUsage.ReadProjectRecords(projet, new AppSettings());

        // Two records: the logged task once, and a record built for the unlogged one from its own
        // CoutUsd of 3.
        Assert.Equal(2, releves.Count);
        Assert.Single(releves, r => r.Tache == notee.Id);
        Assert.Equal(3, releves.Single(r => r.Tache == sansReleve.Id).Cout);
    }

    [Theory]
    [InlineData("anthropic/claude-3-opus", "opus")]
    [InlineData("claude-sonnet-4", "sonnet")]
    [InlineData("openai/gpt-4o", "gpt")]
    [InlineData("mistral large", "mistral")]
    public void ModelFamilyIsTheKnownNameOrTheFirstWord(string modele, string famille)
    {
        Assert.Equal(famille, ClaudeUsage.GetModelFamily(modele));
    }

    // ----- AI comparison schedule -----

    [Theory]
    [InlineData("2026-12-15 08:00", "2026-12-15 07:00")]
    [InlineData("2026-12-15 06:59", "2026-12-08 07:00")]
    [InlineData("2026-12-13 12:00", "2026-12-08 07:00")]
    [InlineData("2026-12-21 23:00", "2026-12-15 07:00")]
    public void WeeklyCheckStartsAtTheLastTuesdaySevenOClock(string maintenant, string debut)
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // One hour after the start still falls in the same week. A minute before seven on that day
        // belongs to the week before, seven days earlier.
        Assert.Equal(DateTime.Parse(debut, culture), AiBenchmarkSync.GetMondayMorning(DateTime.Parse(maintenant, culture)));
    }

    // ----- Conversation library of the embedded site -----

    [Fact]
    public void ImportAddsNewConversationsReplacesChangedOnesAndKeepsLocalEdits()
    {
        // Unique ids, because the conversation store is shared with other runs.
        string a = "a-" + Guid.NewGuid().ToString("N"), b = "b-" + Guid.NewGuid().ToString("N");
        string premier = Export(
            Conv(a, "2026-01-01T10:00:00Z", Msg("toi", "bonjour"), Segments("a", "", "b")),
            Conv(b, "2026-01-01T10:00:00Z", Msg("toi", "salut")));

        Assert.Equal((2, 0, 0), ConversationStore.ImportFile(premier));
        var lue = ConversationStore.Load().Single(c => c.Uuid == a);
        // Segments are joined with one space, and the empty segment adds nothing: "a", "", "b"
        // gives "a b".
        Assert.Equal(new[] { "bonjour", "a b" }, lue.Messages.Select(m => m.Texte).ToArray());
        Assert.True(lue.Messages[0].IsFromUser);

        var locales = ConversationStore.Load();
        locales.Single(c => c.Uuid == b).Modifiee = true;
        ConversationStore.Save(locales);
        string second = Export(
            Conv(a, "2026-01-01T10:00:00Z", Msg("toi", "bonjour"), Segments("a", "b"), Msg("claude", "suite")),
            Conv(b, "2026-02-01T10:00:00Z", Msg("toi", "autre")));

        // Conversation a has the same modification time but one more message and is replaced. b is
        // newer but was edited here, so it is kept.
        Assert.Equal((0, 1, 1), ConversationStore.ImportFile(second));
        var apres = ConversationStore.Load();
        Assert.Equal(3, apres.Single(c => c.Uuid == a).Messages.Count);
        Assert.Equal("salut", apres.Single(c => c.Uuid == b).Messages.Single().Texte);
    }

    private static Dictionary<string, object> Msg(string de, string texte) => new() { ["de"] = de, ["texte"] = texte };

    private static Dictionary<string, object> Segments(params string[] segments) =>
        new() { ["de"] = "claude", ["segments"] = segments.Select(s => new Dictionary<string, object> { ["texte"] = s }).ToArray() };

    private static Dictionary<string, object> Conv(string uuid, string modifiee, params Dictionary<string, object>[] messages) =>
        new() { ["uuid"] = uuid, ["titre"] = uuid, ["cree_le"] = "2026-01-01T09:00:00Z", ["modifiee_le"] = modifiee, ["messages"] = messages };

    private static string Export(params Dictionary<string, object>[] conversations)
    {
        string chemin = Path.Combine(TestData.UseTempFolder(), "drawing-tests-export-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(chemin, JsonSerializer.Serialize(conversations));
        return chemin;
    }

    // ----- Voice activity detection -----

    private static VoiceActivityDetector Calm()
    {
        // 300 ms of room noise at 0.01 set the noise floor, below the 0.05 base threshold.
        var detecteur = new VoiceActivityDetector(0.05f);
        // 15 chunks of 20 ms make 300 ms of quiet.
        for (int i = 0; i < 15; i++) Assert.False(detecteur.Process(0.01f, 0, 20));
        return detecteur;
    }

    [Fact]
    public void SpeechIsConfirmedAfter350MillisecondsAboveTheThreshold()
    {
        var detecteur = Calm();
        // 17 chunks make 340 ms, still short of 350. The 18th reaches 360.
        for (int i = 0; i < 17; i++) Assert.False(detecteur.Process(0.2f, 0, 20));
        Assert.True(detecteur.Process(0.2f, 0, 20));
    }

    [Fact]
    public void ABriefDipStaysInsideTheWordAndALongerOneEndsAShortWord()
    {
        var coupe = Calm();
        for (int i = 0; i < 10; i++) coupe.Process(0.2f, 0, 20);
        for (int i = 0; i < 5; i++) Assert.False(coupe.Process(0.01f, 0, 20));
        // The 100 ms dip counts as speech: 200 + 120 + 20 + 20 reaches 350 on the third chunk.
        Assert.False(coupe.Process(0.2f, 0, 20));
        Assert.False(coupe.Process(0.2f, 0, 20));
        Assert.True(coupe.Process(0.2f, 0, 20));

        var court = Calm();
        for (int i = 0; i < 10; i++) court.Process(0.2f, 0, 20);
        // Six quiet chunks (120 ms) keep the word open. The seventh, at 140 ms, ends it, and 200
        // ms of speech makes it a short word.
        for (int i = 0; i < 6; i++) { court.Process(0.01f, 0, 20); Assert.False(court.MotCourt); }
        court.Process(0.01f, 0, 20);
        Assert.True(court.MotCourt);
    }

    [Fact]
    public void PlaybackHeardByTheMicrophoneRaisesTheThreshold()
    {
        var detecteur = Calm();
        // Playback at the same level as the microphone, for 40 chunks (800 ms), never counts as
        // speech and lifts the threshold above 0.2.
        for (int i = 0; i < 40; i++) Assert.False(detecteur.Process(0.2f, 0.2f, 20));
        Assert.True(detecteur.Seuil > 0.2f);
    }

    // ----- Voice conversation: reading the model's reply -----

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    public void SendFlagCountsOnlyAsJsonTrueAndOnlyWithAPendingConsigne(bool enAttente, bool litteral, bool envoye)
    {
        var json = new Dictionary<string, object>
        {
            [StringResources.GetString590()] = "C'est parti.",
            [StringResources.GetString1744()] = "Corrige le menu des réglages.",
            [StringResources.GetString1741()] = litteral ? true : "true",
        };

        // The JSON sits between plain words, so it has to be cut out of the text before it is
        // read.
        var reponse = VoiceAssistant.ParseAssistantReply("avant " + JsonSerializer.Serialize(json) + " après",
            enAttente ? "Corrige le menu des réglages." : null);

        // Only a JSON true sends, never the string "true", and only while an instruction is
        // pending. The proposal is read in every case.
        Assert.Equal(envoye, reponse.Envoyer);
        Assert.Equal("Corrige le menu des réglages.", reponse.Proposition);
    }

    [Fact]
    public void JsonObjectsAreCutOutOfTextIgnoringBracesInStrings()
    {
        // The braces and the escaped quote inside the first string are not counted. The stray
        // closing brace at the end starts nothing.
        var objets = VoiceAssistant.SplitJsonObjects("a {\"x\":\"}\\\"{\"} b {\"y\":{\"z\":1}} c }").ToList();

        Assert.Equal(new[] { "{\"x\":\"}\\\"{\"}", "{\"y\":{\"z\":1}}" }, objets);
    }

    // ----- Answer of a task read into sections -----

    [Theory]
    [InlineData("étape 3 · Préparer", "Etape")]
    [InlineData("Step 2: Build", "Etape")]
    [InlineData("Vérification finale", "Verification")]
    [InlineData("Contrôle final", "Verification")]
    public void HeadingsAreClassifiedAsStepsOrVerification(string entete, string genre)
    {
        Assert.Equal(genre, ResponseParser.ClassifyHeading(entete).ToString());
    }

    [Theory]
    [InlineData("étape 16 · Santé corporelle (1/5)", "Santé corporelle (1/5)")]
    [InlineData("2) Relance", "Relance")]
    [InlineData("1. Ouvre le fichier", "Ouvre le fichier")]
    [InlineData("étape 4", "étape 4")]
    public void HeadingTitleLosesItsStepOrNumberPrefix(string entete, string titre)
    {
        // A step heading with nothing after its number keeps the whole text as the title.
        Assert.Equal(titre, ResponseParser.ExtractTitle(entete));
    }

    // ----- Animated team scenes -----

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TeamSceneDrawsEveryStateOfItsTasks(bool chantier)
    {
        var taches = new List<SceneRenderer2.TaskState>
        {
            new("au travail", 0.4, true, false, false, false) { Id = Guid.NewGuid().ToString("N"), Debut = DateTimeOffset.Now },
            new("finie", 1, false, true, false, false) { Id = Guid.NewGuid().ToString("N") },
            new("en échec", 0.5, false, false, true, false) { Id = Guid.NewGuid().ToString("N") },
            new("après", 0, false, false, false, true) { Id = Guid.NewGuid().ToString("N") },
        };
        using var image = new Bitmap(640, 220);
        using (var g = Graphics.FromImage(image))
        {
            // Magenta marks untouched pixels, so any other colour was painted by the scene.
            g.Clear(Color.Magenta);
            SceneRenderer2.DrawScene(g, new Rectangle(0, 0, 640, 220), taches, chantier ? SceneRenderer2.SceneStyle.Chantier : SceneRenderer2.SceneStyle.Atelier);
        }

        int repeints = 0;
        // The grid samples 60 × 18 = 1080 points. More than 900 means over 83% of them were
        // repainted.
        for (int x = 20; x < 620; x += 10)
            for (int y = 20; y < 200; y += 10)
                if (image.GetPixel(x, y).ToArgb() != Color.Magenta.ToArgb()) repeints++;
        Assert.True(repeints > 900, repeints.ToString());
    }
}
