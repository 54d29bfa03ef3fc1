/*
 * Decides whether a short reply is only yes-words or only no-words, possibly with politeness words
 * around them. Each public check normalizes the text, then ContientSeulement wraps it in
 * GetString197 separators and strips whole-word matches of the given list and of Politesse, pass
 * after pass, until nothing changes. The result is true only if at least one listed word was
 * removed and only whitespace remains. IsYesOrNo builds a new merged array on every call.
 */
using System;
using System.Text.RegularExpressions;
using Resources;

namespace App.Drawing;

/// <summary>Réponses brèves par oui ou par non.</summary>
internal static class FillerWords
{
    /// <summary>Formes de oui acceptées.</summary>
    public static readonly string[] AffirmativeWords =
    [
        StringResources.tD(), StringResources.td(), StringResources.tE(), StringResources.te(),
        StringResources.tF(), StringResources.tf(), StringResources.tG(), StringResources.SB(),
        StringResources.Sa(), StringResources.tg(), StringResources.tH(), StringResources.th(),
        StringResources.Sc(), StringResources.tI(), StringResources.Sf(), StringResources.ti(),
        StringResources.tJ(), StringResources.tj(), StringResources.tK(), StringResources.tk(),
        StringResources.tL(), StringResources.tl(), StringResources.tM(), StringResources.Rh(),
        StringResources.tm(), StringResources.tN(), StringResources.tn(), StringResources.SG(),
        StringResources.tO(), StringResources.to(), StringResources.tP(), StringResources.tp(),
        StringResources.tQ(), StringResources.tq(), StringResources.tR(), StringResources.tr(),
        StringResources.SF(), StringResources.tS(), StringResources.Se(), StringResources.ts(),
    ];

    /// <summary>
    /// Forms of no, matched the same way as AffirmativeWords.
    /// </summary>
    public static readonly string[] NegativeWords =
    [
        StringResources.Ri(), StringResources.RJ(), StringResources.tT(), StringResources.tt(),
        StringResources.Rm(), StringResources.RO(), StringResources.tU(), StringResources.Rj(),
        StringResources.tu(), StringResources.tV(), StringResources.Ro(), StringResources.RQ(),
        StringResources.tv(), StringResources.Rq(), StringResources.qY(), StringResources.qX(),
        StringResources.qx(), StringResources.tW(),
    ];

    /// <summary>
    /// Words that may surround an answer. Removing them never sets trouve, so a text made only of
    /// these words is not an answer.
    /// </summary>
    private static readonly string[] Politesse =
        [StringResources.Rb(), StringResources.tw(), StringResources.Ra(), StringResources.RB()];

    /// <summary>Le texte est-il un oui, à part les politesses autour ?</summary>
    public static bool IsAffirmative(string texte) => ContientSeulement(texte, AffirmativeWords);

    public static bool IsNegative(string texte) => ContientSeulement(texte, NegativeWords);

    /// <summary>Le texte est-il un oui ou un non ?</summary>
    public static bool IsYesOrNo(string texte) => ContientSeulement(texte, [.. AffirmativeWords, .. NegativeWords]);

    /// <summary>
    /// Le texte, de six mots au plus, ne tient-il qu'aux mots donnés et aux politesses, avec au moins
    /// un des mots donnés ?
    /// </summary>
    private static bool ContientSeulement(string texte, string[] mots)
    {
        string t = Normalize(texte);
        // Texts with more than six space-separated pieces are rejected before any matching. For
        // example, a seven-word reply returns false even if every word is listed.
        if (t == StringResources.GetString138() || t.Split(' ').Length > 6) return false;

        // Wrapping the text in separators lets words at the very start and end match the
        // separator-word-separator pattern too. Each replacement leaves one separator behind for
        // the next word to use.
        string appel = StringResources.GetString197() + t + StringResources.GetString197();
        bool trouve = false;

        string avant = StringResources.GetString138();
        // String.Replace does not find overlapping matches. With two listed words in a row, the
        // first match consumes the separator they share, so the second word survives that pass.
        // Repeating the passes until the text stops changing removes it.
        while (appel != avant)
        {
            avant = appel;
            foreach (string mot in mots)
                appel = appel.Replace(StringResources.GetString197() + mot + StringResources.GetString197(), StringResources.GetString197());
            // Only changes made by the answer words count here; the politeness replacements below
            // are left out on purpose.
            trouve |= avant != appel;
            foreach (string p in Politesse)
                appel = appel.Replace(StringResources.GetString197() + p + StringResources.GetString197(), StringResources.GetString197());
        }

        return trouve && appel.Trim() == StringResources.GetString138();
    }

    /// <summary>Texte ramené en minuscules, apostrophe droite, avant comparaison.</summary>
    public static string Normalize(string texte) =>
        Regex.Replace(
            Regex.Replace(texte.ToLowerInvariant().Replace('’', '\''), StringResources.qw(), StringResources.GetString197()),
            StringResources.hh(), StringResources.GetString197()).Trim();
}
