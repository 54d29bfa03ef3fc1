using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Tests;

/// <summary>
/// The common pieces every folder calls: error capture (the error file and the log), the
/// log's duplicate filter and size cap, the classification of download failures, the shared text
/// formatting, the gauge colours and the message box answered by a callback.
/// </summary>
public class CommonTests
{
    /// <summary>
    /// The error file and the log are written under the temp folder, away from real data.
    /// </summary>
    static CommonTests() => TestData.UseTempFolder();

    /// <summary>
    /// The 32-digit GUID makes every entry distinct, so the log's duplicate filter and earlier runs
    /// cannot hide it.
    /// </summary>
    private static string Unique(string debut) => debut + " " + Guid.NewGuid().ToString("N");

    /// <summary>
    /// A log that is not there yet reads as empty, so DoesNotContain still holds.
    /// </summary>
    private static string LireJournal() => File.Exists(ErrorLog.Chemin) ? File.ReadAllText(ErrorLog.Chemin) : "";

    // ----- Error capture -----

    [Fact]
    public void ReportedErrorGoesToTheErrorFileAndToTheLogWithItsPlainCause()
    {
        string nom = Unique("absent");
        Exception erreur;
        // The exception is thrown and caught so that it carries a stack trace, unlike the one in
        // the next test.
        try { throw new FileNotFoundException(nom); }
        catch (FileNotFoundException e) { erreur = e; }

        // Passing true forwards the error to the log as well. The later test passes false and
        // expects the log left alone.
        ErrorReporter.Report(erreur, true);

        Assert.Contains(nom, File.ReadAllText(AppPaths.Erreurs));
        Assert.Contains(StringResources.ErrorEntryPrefix(), File.ReadAllText(AppPaths.Erreurs));
        Assert.Contains("Un fichier ou un dossier était introuvable : " + nom + ".", LireJournal());
    }

    [Fact]
    public void ErrorNeverThrownIsStillLogged()
    {
        // An exception built but never thrown has no stack frames at all.
        string message = Unique("jamais levée");

        ErrorLog.ReportException(new InvalidOperationException(message));

        Assert.Contains(message, LireJournal());
    }

    [Fact]
    public void ReportWithoutForwardingLeavesTheLogAlone()
    {
        string nom = Unique("seulement-fichier");

        ErrorReporter.Report(new IOException(nom), false);

        Assert.Contains(nom, File.ReadAllText(AppPaths.Erreurs));
        Assert.DoesNotContain(nom, LireJournal());
    }

    [Fact]
    public void SameEntryIsLoggedOnceWithinTenMinutesWithItsDetailAndHint()
    {
        string quoi = Unique("Coupure");

        ErrorLog.WriteLog(quoi, "le détail", "le conseil");
        ErrorLog.WriteLog(quoi, "le détail", "le conseil");
        ErrorLog.WriteLog(quoi, "autre détail", null);

        string journal = LireJournal();
        // Splitting the log on the entry and subtracting one counts its occurrences. The second
        // identical write is dropped, while the third has a different detail and is kept, so the
        // count is 2.
        Assert.Equal(2, journal.Split(new[] { quoi }, StringSplitOptions.None).Length - 1);
        Assert.Contains("Détail le détail", journal);
        Assert.Contains("Conseil le conseil", journal);
    }

    [Fact]
    public void LogPastOneMegabyteIsSetAsideAndStartsAgainWithItsHeader()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ErrorLog.Chemin)!);
        // Each 'x' is one byte, so the file is 1,000,001 bytes. That is one byte over the cap, and
        // the next write sets it aside.
        File.WriteAllText(ErrorLog.Chemin, new string('x', 1_000_001));
        string quoi = Unique("Après rotation");

        ErrorLog.WriteLog(quoi);

        string ancien = Path.Combine(AppPaths.Dossier, "Journal.ancien.txt");
        // The set-aside file keeps the oversized content whole.
        Assert.True(new FileInfo(ancien).Length > 1_000_000);
        string journal = LireJournal();
        Assert.StartsWith("Journal de CrewPreferences", journal);
        Assert.Contains(quoi, journal);
    }

    /// <summary>
    /// Blank text and null both fall back to the same generic interruption message.
    /// </summary>
    [Theory]
    [InlineData("stream error HTTP2_PROTOCOL_ERROR", "L'internet a coupé en plein téléchargement du listing.")]
    [InlineData("   ", "L'internet s'est interrompu en plein téléchargement.")]
    [InlineData(null, "L'internet s'est interrompu en plein téléchargement.")]
    public void DownloadFailureIsExplainedInPlainWords(string texte, string attendu)
    {
        Assert.Equal(attendu, ErrorLog.ClassifyError(texte).Quoi);
    }

    [Fact]
    public void UnknownDownloadFailureKeepsItsFirstFourHundredCharactersOnOneLine()
    {
        // The newline has to become a space, and the 600 'y' characters push the text past the
        // 400-character cut, so it ends with the ellipsis.
        string texte = "ligne un\nligne deux " + new string('y', 600);

        var (quoi, _) = ErrorLog.ClassifyError(texte);

        Assert.StartsWith("Le téléchargement du listing s'est mal passé : ligne un ligne deux", quoi);
        Assert.DoesNotContain("\n", quoi);
        Assert.EndsWith(StringResources.Ellipsis(), quoi);
    }

    // ----- Shared formatting -----

    [Theory]
    [InlineData(26.5 * 60, "1|DayUnitFrench|2|HourSuffix")]
    [InlineData(-5, "0|MinuteSuffix")]
    [InlineData(0.75, "0|MinuteSuffix")]
    public void DurationShowsItsMainUnitAndDropsTheRest(double minutes, string forme)
    {
        // A four-piece form means the day-and-hour result. 26.5 × 60 = 1590 minutes, which is 1
        // day, 2 hours and 30 minutes, and the 30 minutes are dropped. -5 and 0.75 minutes both
        // show as 0 minutes.
        string[] morceaux = forme.Split('|');
        string attendu = morceaux.Length == 4
            ? morceaux[0] + StringResources.GetString197() + StringResources.DayUnitFrench() + StringResources.GetString197() + morceaux[2] + StringResources.HourSuffix()
            : morceaux[0] + StringResources.MinuteSuffix();

        Assert.Equal(attendu, TextFormatter.FormatDuration(TimeSpan.FromMinutes(minutes)));
    }

    [Fact]
    public void DurationOverAnHourCountsTotalHours()
    {
        // 90 minutes shows as 1 hour, then 30 written with the minutes format.
        Assert.Equal("1" + StringResources.HourSeparator() + 30.ToString(StringResources.MinutesFormat()),
            TextFormatter.FormatDuration(TimeSpan.FromMinutes(90)));
    }

    [Theory]
    [InlineData("abcdef", 4, "abc", true)]
    [InlineData("abc", 3, "abc", false)]
    public void LongTextIsCutWithAnEllipsis(string texte, int longueur, string debut, bool coupe)
    {
        // "abcdef" cut to 4 keeps three characters before the ellipsis. "abc" at length 3 already
        // fits and is returned unchanged.
        Assert.Equal(coupe ? debut + StringResources.Ellipsis() : debut, TextFormatter.Truncate(texte, longueur));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, false)]
    [InlineData(2, true)]
    public void FrenchCountTakesThePluralAboveOne(int nombre, bool pluriel)
    {
        // 0 and 1 take the singular and 2 takes the plural suffix.
        Assert.Equal(nombre + StringResources.GetString197() + "fichier" + (pluriel ? StringResources.PluralSuffix() : StringResources.GetString138()),
            TextFormatter.FormatCount(nombre, "fichier"));
    }

    [Theory]
    [InlineData(79.9, "Vert")]
    [InlineData(80, "Orange")]
    [InlineData(95, "Rouge")]
    public void GaugeTurnsOrangeAtEightyAndRedAtNinetyFive(double pourcentage, string couleur)
    {
        // Both thresholds are inclusive: 79.9 stays green, 80 is orange and 95 is red.
        var attendue = couleur switch { "Vert" => Palette2.Vert, "Orange" => Palette2.Orange, _ => Palette2.Rouge };
        Assert.Equal(attendue, Palette2.GaugeColor(pourcentage));
    }

    // ----- Message box and translation -----

    [Fact]
    public void MessageBoxAnsweredByTheCallbackGetsTheUntranslatedMessage()
    {
        string recu = null;
        var avant = MessageDialog.Reponse;
        // The callback is static, so the previous one is restored in finally even when the
        // assertion fails.
        MessageDialog.Reponse = message => { recu = message; return DialogResult.Yes; };
        try
        {
            // The owner can be null because the callback answers instead of a real box.
            Assert.Equal(DialogResult.Yes, MessageDialog.Ask(null!, "Supprimer ?", "Titre", MessageBoxButtons.YesNo, MessageBoxIcon.Question));
        }
        finally { MessageDialog.Reponse = avant; }
        Assert.Equal("Supprimer ?", recu);
    }

    [Fact]
    public void FrenchInterfaceShowsTheSourceTextAsItIs()
    {
        Assert.Equal("", Translator.Translate(null));
        // Translate(null) gives the empty string in either language. The unchanged source text is
        // checked only when the interface is French.
        if (!Translator.Anglais)
            Assert.Equal("Le délai d'attente a expiré.", Translator.Translate("Le délai d'attente a expiré."));
    }
}
