using System.Globalization;
using System.Text.RegularExpressions;
using IdeaBoard2;
using Resources;

namespace App.Planning;

/// <summary>
/// Présentation des durées, des dates d'activité et des citations.
/// </summary>
static class TextFormatter
{
    /// <summary>
    /// Culture française commune.
    /// </summary>
    public static readonly CultureInfo Fr = CultureInfo.GetCultureInfo(StringResources.FrenchCultureName());

    /// <summary>
    /// Laps de temps avec le mot de l'unité principale.
    /// </summary>
    public static string FormatDuration(TimeSpan aa)
    {
        // Negative spans are clamped, so a clock skew shows zero instead of a minus sign.
        aa = aa < TimeSpan.Zero ? TimeSpan.Zero : aa;
        if (aa.TotalDays >= 1)
        {
            // Whole days plus leftover hours: 26h30 gives 1 day and 2 hours, and the minutes are
            // dropped.
            return $"{(int)aa.TotalDays}{StringResources.GetString197()}{(Translator.Anglais ? StringResources.GetString349() : StringResources.DayUnitFrench())}{StringResources.GetString197()}{aa.Hours}{StringResources.HourSuffix()}";
        }

        if (aa.TotalHours >= 1)
        {
            // Total hours, not the hours component: 90 minutes gives 1 with 30 minutes.
            return $"{(int)aa.TotalHours}{StringResources.HourSeparator()}{aa.Minutes.ToString(StringResources.MinutesFormat())}";
        }

        // Under an hour, seconds are dropped: 45 seconds shows 0.
        return $"{aa.Minutes}{StringResources.MinuteSuffix()}";
    }

    /// <summary>
    /// Horodatage affiché : heure seule aujourd'hui, date avant.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset aa)
    {
        DateTimeOffset ab = aa.ToLocalTime();
        return ab.Date == DateTime.Today
            ? ab.ToString(StringResources.TimeFormat(), Translator.Culture)
            : ab.ToString(StringResources.DateTimeFormat(), Translator.Culture);
    }

    /// <summary>
    /// Raccourcit un texte trop long, avec des points de suspension à la fin.
    /// </summary>
    public static string Truncate(string aa, int ab)
    {
        // Keeps ab − 1 characters before the ellipsis. For non-empty text, ab must be at least 1
        // or the range throws.
        return aa.Length <= ab ? aa : aa[..(ab - 1)] + StringResources.Ellipsis();
    }

    /// <summary>
    /// Coupe une citation à sa première phrase, raccourcie au dernier mot entier si elle reste trop longue.
    /// </summary>
    /// <param name="aa">Texte de la citation telle qu'elle est rapportée.</param>
    /// <returns>Une phrase dont le sens est complet, ou son début.</returns>
    public static string FirstSentence(string? aa, int ab)
    {
        string ac = Regex.Replace(aa ?? StringResources.GetString138(), StringResources.WhitespacePattern(), StringResources.GetString197()).Trim();
        Match ae = Regex.Match(ac, StringResources.SentenceEndPattern());
        int ad = ae is { Success: true } ? ae.Index : -1;
        // A sentence end before index 12 is ignored, so a very short opening does not become the
        // whole quote.
        if (ad >= 12)
        {
            ac = ac[..ad]; // au moins une phrase complète
        }

        ac = ac.Trim().TrimEnd(',', '-', '–', '—', ' ');
        if (ac.Length <= ab)
        {
            return ac;
        }

        // Coupe au dernier mot entier, sauf s'il laisse moins de la moitié du texte.
        int af = ac.LastIndexOf(' ', ab - 1);
        // Example with ab = 40: if the last space sits at 15, below 20, the cut is made at 39
        // mid-word.
        if (af < ab / 2)
        {
            af = ab - 1;
        }

        return ac[..af].TrimEnd(',', '-', '–', '—', ' ', '(', '«') + StringResources.Ellipsis();
    }

    /// <summary>
    /// Unité assortie à son compte, dans la langue de l'interface.
    /// </summary>
    public static string FormatCount(int aa, string ab)
    {
        if (!Translator.Anglais)
        {
            // In French, 0 and 1 stay singular; only counts above 1 take the plural suffix.
            return $"{aa}{StringResources.GetString197()}{ab}{(aa > 1 ? StringResources.PluralSuffix() : StringResources.GetString138())}";
        }

        string ac = Translator.Translate(ab);
        if (aa <= 1)
        {
            return $"{aa}{StringResources.GetString197()}{ac}";
        }

        // An English "y" after a consonant becomes "ies"; after a vowel, the plain suffix is
        // added.
        string ad = ac.EndsWith('y') && !StringResources.VowelList().Contains(ac[^2]) ? ac[..^1] + StringResources.IesSuffix() : ac + StringResources.PluralSuffix();
        return $"{aa}{StringResources.GetString197()}{ad}";
    }

    // ---- the same four formatters under the names their callers use ----

    public static string Abbreviate(string aa, int ab) => Truncate(aa, ab);
    public static string Abreger(string aa, int ab) => Truncate(aa, ab);
    public static string Tronquer(string aa, int ab) => Truncate(aa, ab);
    public static string Prolonger(string aa, int ab) => Truncate(aa, ab);
    public static string Shorten(string aa, int ab) => Truncate(aa, ab);

    public static string Format(int aa, string ab) => FormatCount(aa, ab);
    public static string Plural(int aa, string ab) => FormatCount(aa, ab);
    public static string Pluralize(int aa, string ab) => FormatCount(aa, ab);
    public static string CountLabel(int aa, string ab) => FormatCount(aa, ab);

    public static string Format(TimeSpan aa) => FormatDuration(aa);
    public static string Duree(TimeSpan aa) => FormatDuration(aa);
    public static string FormatDelay(TimeSpan aa) => FormatDuration(aa);

    public static string Format(DateTimeOffset aa) => FormatTimestamp(aa);
    public static string FormatDate(DateTimeOffset aa) => FormatTimestamp(aa);
    public static string FormatTime(DateTimeOffset aa) => FormatTimestamp(aa);
    public static string FormatRelative(DateTimeOffset aa) => FormatTimestamp(aa);
    public static string FormatReset(DateTimeOffset aa) => FormatTimestamp(aa);
    public static string FormatRemaining(DateTimeOffset aa) => FormatTimestamp(aa);
}
