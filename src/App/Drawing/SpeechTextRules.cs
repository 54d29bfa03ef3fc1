using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Resources;
using static IdeaBoard2.Translator;

namespace App.Drawing;

/// <summary>Silences de la dictée vocale.</summary>
internal static class SpeechTextRules
{
    /// <summary>Silence supplémentaire accordé quand la phrase semble inachevée.</summary>
    public static readonly TimeSpan SupplementInachevee = TimeSpan.FromSeconds(1);

    /// <summary>Mots de liaison français qui annoncent une suite (comparés sans casse).</summary>
    private static readonly HashSet<string> Liaisons = new(StringComparer.OrdinalIgnoreCase)
    {
        StringResources.GetString338(), StringResources.sN(), StringResources.sn(), StringResources.sO(),
        StringResources.so(), StringResources.sP(), StringResources.qZ(), StringResources.sp(),
        StringResources.sQ(), StringResources.sq(), StringResources.sR(), StringResources.GetString332(),
        StringResources.sr(), StringResources.sS(), StringResources.GetString342(), StringResources.GetString348(),
        StringResources.ss(), StringResources.GetString346(), StringResources.GetString345(), StringResources.sT(),
        StringResources.GetString347(), StringResources.st(), StringResources.sU(), StringResources.su(),
        StringResources.sV(), StringResources.sv(), StringResources.sW(), StringResources.sw(),
        StringResources.GetString336(), StringResources.GetString335(), StringResources.sX(), StringResources.GetString337(),
        StringResources.GetString340(), StringResources.GetString341(), StringResources.GetString334(), StringResources.GetString333(),
        StringResources.GetString343(), StringResources.GetString344(), StringResources.sx(), StringResources.sY(),
        StringResources.sy(), StringResources.sZ(), StringResources.sz(), StringResources.TA(),
        StringResources.Ta(), StringResources.TB(), StringResources.Tb(), StringResources.TC(),
        StringResources.Tc(), StringResources.TD(), StringResources.Td(), StringResources.TE(),
        StringResources.Te(), StringResources.TF(), StringResources.Tf(), StringResources.TG(),
        StringResources.Tg(), StringResources.GetString339(), StringResources.TH(), StringResources.Th(),
        StringResources.TI(), StringResources.Ti(), StringResources.TJ(), StringResources.Tj(),
        StringResources.TK(), StringResources.Tk(), StringResources.TL(), StringResources.Tl(),
        StringResources.TM(),
    };

    /// <summary>Mots de liaison anglais qui annoncent une suite (comparés sans casse).</summary>
    private static readonly System.Collections.Generic.HashSet<string> LiaisonsAnglais = new(System.StringComparer.OrdinalIgnoreCase)
    {
        StringResources.DV(), StringResources.Tm(), StringResources.TN(), StringResources.Tn(),
        StringResources.TO(), StringResources.To(), StringResources.TP(), StringResources.Tp(),
        StringResources.TQ(), StringResources.GetString353(), StringResources.GetString112(), StringResources.Tq(),
        StringResources.TR(), StringResources.Tr(), StringResources.TS(), StringResources.Ts(),
        StringResources.TT(), StringResources.Tt(), StringResources.TU(), StringResources.GetString352(),
        StringResources.GetString351(), StringResources.Tu(), StringResources.TV(), StringResources.Tv(),
        StringResources.TW(), StringResources.Tw(), StringResources.TX(), StringResources.Tx(),
        StringResources.TY(), StringResources.Ty(), StringResources.TZ(), StringResources.Tz(),
        StringResources.tA(), StringResources.ta(), StringResources.JP(), StringResources.tB(),
        StringResources.tb(), StringResources.tC(),
    };

    /// <summary>Silence choisi : le réglage fixe, ou celui calculé d'après la parole quand il s'adapte.</summary>
    public static TimeSpan SelectPauseDuration(bool adaptatif, TimeSpan fixe, TimeSpan dureeParole, float niveau, float seuil, string rythme)
    {
        if (!adaptatif) return fixe;
        return ComputePauseDuration(dureeParole, niveau, seuil, rythme);
    }

    /// <summary>
    /// Silence qui clôt la dictée selon le rythme : plus court après une longue parole, allongé
    /// quand le niveau reste proche du seuil.
    /// </summary>
    public static TimeSpan ComputePauseDuration(TimeSpan dureeParole, float niveau, float seuil, string rythme = "normal")
    {
        // The three durations apply to long, medium and short speech; one rhythm preset shortens
        // them, another lengthens them, and any other value, including "normal", gets the middle
        // set.
        var (longue, moyenne, courte) =
            rythme == StringResources.gK() ? (0.7, 0.85, 1.1)
            : rythme == StringResources.gk() ? (2.2, 2.4, 2.7)
            : (1.0, 1.2, 1.5);

        // Worked example: 2 s of speech in the middle set falls between 1.2 s and 3 s, so 1.2 s of
        // silence.
        double secondes = dureeParole >= TimeSpan.FromSeconds(3) ? longue
            : dureeParole >= TimeSpan.FromSeconds(1.2) ? moyenne
            : courte;
        // A level still above 60% of the threshold suggests the speaker is trailing off, so 0.2 s
        // more is granted; float.MaxValue acts as "no level known" and never adds time.
        if (niveau < float.MaxValue && niveau > seuil * 0.6f)
            secondes += 0.2;
        return TimeSpan.FromSeconds(secondes);
    }

    /// <summary>Rythme suivant dans le cycle des réglages.</summary>
    public static string MapSpeedPreset(string rythme) =>
        rythme == StringResources.gK() ? StringResources.gL()
        : rythme == StringResources.gL() ? StringResources.gk()
        : StringResources.gK();

    /// <summary>Libellé traduit du rythme.</summary>
    public static string ResolveVoiceName(string rythme) =>
        rythme == StringResources.gK() ? Translate(StringResources.sl())
        : rythme == StringResources.gk() ? Translate(StringResources.sM())
        : Translate(StringResources.sm());

    /// <summary>
    /// La phrase finit-elle sur un mot de liaison qui annonce une suite, ou sur une hésitation
    /// précédée de texte ? Une question, une exclamation ou un mot coupé par un tiret n'attendent rien.
    /// </summary>
    public static bool IsLiaisonWord(string texte)
    {
        // Closing punctuation, dashes and quotes are stripped first so that "et..." or "mais »"
        // still end on the linking word.
        string t = texte.Trim().TrimEnd('.', ',', ';', ':', '…', '-', '–', ' ', '"', '»');
        if (t == StringResources.GetString138()
            || t.EndsWith('?') || t.EndsWith('!')) return false;

        // Walks back over letters and apostrophes to isolate the last word; debut stays at
        // t.Length when the text ends on a digit or symbol, leaving an empty word.
        int debut = t.Length;
        while (debut > 0 && (char.IsLetter(t[debut - 1])
            || t[debut - 1] is '\'' or '’')) debut--;
        string mot = t[debut..].Replace('’', '\'');
        // A trailing hesitation only signals more to come when some real text precedes it; a
        // hesitation alone is not an unfinished phrase.
        if (mot != StringResources.GetString138() && debut > 0 && HesitationSeule.IsMatch(mot))
            // Hésitation finale : la phrase attend la suite s'il y a du texte avant.
            return t[..debut].Trim().TrimEnd(',', '.', '…') != StringResources.GetString138();
        // A word glued to a dash is a cut-off word, not a linking word.
        if (mot == StringResources.GetString138() || debut > 0 && t[debut - 1] == '-') return false;

        // Keeps only the part after an inner apostrophe so elided forms match the bare word in the
        // sets; a leading or trailing apostrophe is left as is.
        int apostrophe = mot.IndexOf('\'');
        if (apostrophe > 0 && apostrophe < mot.Length - 1)
            mot = mot[(apostrophe + 1)..];
        // The word set follows the current interface language, not the language of the text.
        var liaisons = Anglais ? LiaisonsAnglais : Liaisons;
        return liaisons.Contains(mot);
    }

    /// <summary>
    /// Texte sans contenu : hésitation seule ou sans lettre ni chiffre, à moins d'être un oui ou un non.
    /// </summary>
    public static bool IsIncompleteToken(string texte)
    {
        string t = texte.Trim();
        // Empty text is never incomplete; a bare yes or no counts as a full reply even when it
        // would match the hesitation pattern.
        return t.Length > 0 && (HesitationSeule.IsMatch(t) || !t.Any(char.IsLetterOrDigit))
            && !FillerWords.IsYesOrNo(t);
    }

    private static readonly System.Text.RegularExpressions.Regex HesitationSeule = new System.Text.RegularExpressions.Regex(StringResources.tc(), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
