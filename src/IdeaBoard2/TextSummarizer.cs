/*
 * Condenses a long thread file into a short text. SummarizeFile reads the file, skips files under
 * TailleMinimale characters, and asks ExtractSummary for an intro and a few scored lines.
 * ExtractSummary treats everything before a marker string as the intro and the cleaned lines after
 * it as candidates. Tokenize reduces each candidate and the statement to sets of truncated words.
 * Candidates sharing at least two words with the statement are ranked by how rare those words are,
 * and at most Lecons of them are kept, in file order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Animation;

using App.Planning;

using Resources;

namespace IdeaBoard2;

// Extrait d'un fil long les lignes qui recoupent le mieux une demande.
internal static class TextSummarizer
{
    // En deçà de cette taille, le fil n'est pas résumé.
    public const int TailleMinimale = 12_000;

    // Nombre maximal de lignes retenues.
    public const int Lecons = 12;

    // Longueur maximale de la demande prise en compte.
    private const int DemandeMax = 8_000;

    /// <summary>
    /// Returns null when the file cannot be read or is too short. The lines are scored against
    /// reponse, while demande and the path are only copied into the result.
    /// </summary>
    public static string? SummarizeFile(string cheminFil,
        string demande, string reponse)
    {
        string texte;
        try
        {
            texte = File.ReadAllText(cheminFil);
        }
        catch (Exception e) when (e is IOException or
                                      UnauthorizedAccessException)
        {
            ErrorReporter.Report(e, false);
            return null;
        }
        if (texte.Length < TailleMinimale)
        {
            return null;
        }
        (string intro, List<string> voulues) = ExtractSummary(texte, reponse);
        // The result is built in a fixed order: request, path, intro, then the selected lines when
        // there are any, each prefixed by the GetString288 string.
        StringBuilder nouvelle = new();
        nouvelle.Append(StringResources.GetString5144()).Append(demande).
            Append(StringResources.GetString5670());
        nouvelle.Append(StringResources.GetString5671()).Append(cheminFil).
            Append(StringResources.GetString5672());
        nouvelle.Append(StringResources.GetString5673()).Append(intro);
        if (voulues.Count > 0)
        {
            nouvelle.Append(StringResources.GetString5674()).Append(
                string.Join(StringResources.GetString242(), voulues.Select(
                    l => StringResources.GetString288() + l)));
        }
        return nouvelle.ToString();
    }

    /// <summary>
    /// Words excluded from tokens. They are checked after lowercasing and accent removal but before
    /// truncation, so only whole words match.
    /// </summary>
    private static readonly HashSet<string> MotsVides = new(StringComparer.Ordinal)
    {
        StringResources.GetString342(), StringResources.GetString346(), StringResources.GetString348(), StringResources.GetString5675(), StringResources.GetString1961(), StringResources.GetString2125(), StringResources.GetString5676(),
        StringResources.GetString2122(), StringResources.GetString5677(), StringResources.GetString295(), StringResources.GetString5002(), StringResources.GetString5678(), StringResources.GetString5679(), StringResources.GetString5680(), StringResources.GetString5681(),
        StringResources.GetString1950(), StringResources.GetString1969(), StringResources.GetString1988(), StringResources.GetString5682(), StringResources.GetString5683(), StringResources.GetString1966(), StringResources.GetString1984(), StringResources.GetString1985(),
        StringResources.GetString5684(), StringResources.GetString5685(), StringResources.GetString5686(), StringResources.GetString5687(), StringResources.GetString5688(), StringResources.GetString5689(), StringResources.GetString5690(),
        StringResources.GetString1965(), StringResources.GetString5691(), StringResources.GetString5692(), StringResources.GetString1766(), StringResources.GetString1952(), StringResources.GetString1894(), StringResources.GetString5693(), StringResources.GetString1114(), StringResources.GetString5694(), StringResources.GetString1880(),
        StringResources.GetString1618(), StringResources.GetString5695(), StringResources.GetString5696(), StringResources.GetString5697(), StringResources.GetString1996(), StringResources.GetString5014(), StringResources.GetString5698(),
        StringResources.GetString5699(), StringResources.GetString5700(), StringResources.GetString5701(), StringResources.GetString5702(), StringResources.GetString5703(),
        StringResources.GetString1958(), StringResources.GetString5704(), StringResources.GetString5705(), StringResources.GetString1982(), StringResources.GetString1980(), StringResources.GetString5706(), StringResources.GetString2123(), StringResources.GetString5707(),
        StringResources.GetString5708(), StringResources.GetString2121(), StringResources.GetString341(),
        StringResources.GetString334(), StringResources.GetString337(), StringResources.GetString345(), StringResources.GetString347(), StringResources.GetString1896(),
        StringResources.GetString1957(), StringResources.GetString1955(), StringResources.GetString1977(), StringResources.GetString1979(),
        StringResources.GetString344(), StringResources.GetString1989(), StringResources.GetString352(), StringResources.GetString354(), StringResources.GetString2010(), StringResources.GetString2015(), StringResources.GetString2024(), StringResources.GetString2006(),
        StringResources.GetString5709(), StringResources.GetString5710(), StringResources.GetString5711(), StringResources.GetString5712(),
        StringResources.GetString585(), StringResources.GetString5713(), StringResources.GetString5714(), StringResources.GetString5715(),
        StringResources.GetString5001(), StringResources.GetString714(), StringResources.GetString329(),
        StringResources.GetString1209(), StringResources.GetString276(), StringResources.GetString802(), StringResources.GetString275(),
    };

    // Mots d'au moins quatre lettres, en minuscules, sans accents, hors mots
    // vides et nombres, tronqués à six caractères.
    internal static HashSet<string> Tokenize(string t)
    {
        StringBuilder propre = new(t.Length);
        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // then drops; other non-alphanumeric characters become spaces. Example: "Préparation!"
        // becomes "preparation ", which yields the token "prepar".
        string minuscules = t.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        for (int n = 0; n < minuscules.Length; n++)
        {
            char c = minuscules[n];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                propre.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
        }
        var mots = new HashSet<string>();
        // The length test runs on the whole word, so a four-letter word is kept whole and a
        // seven-letter word is cut to six characters; words made only of digits are dropped.
        foreach (string m in propre.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).
                     Where(e => e.Length >= 4 &&
                     !MotsVides.Contains(e) && !e.All(char.IsDigit)).
                     Select(e => e.Length > 6 ? e[..6] : e))
        {
            mots.Add(m);
        }
        return mots;
    }

    // L'intro est le texte qui précède la liste ; parmi les lignes de la
    // liste, celles qui partagent au moins deux mots avec l'énoncé sont
    // classées selon la rareté de ces mots, puis rendues dans leur ordre.
    internal static (string Leçon, List<string> Dessus) ExtractSummary(string texte, string enonce)
    {
        texte = texte.ReplaceLineEndings(StringResources.GetString242());
        int debut = texte.IndexOf(StringResources.GetString286(), StringComparison.Ordinal);
        // Intro lines that start with the GetString8504 string are dropped. Without a marker, the
        // whole text becomes the intro and no lines are selected.
        string lecons = string.Join(StringResources.GetString242(),
            (debut < 0 ? texte : texte[..debut]).Split('\n').Where(c =>
                !c.StartsWith(StringResources.GetString8504(), StringComparison.Ordinal))).Trim();
        if (debut < 0)
        {
            return (lecons, []);
        }
        // Candidates come from the text starting at the marker, split by
        // ProfileMemory.SplitCleanLines.
        List<string> toutes = [.. ProfileMemory.SplitCleanLines(texte[debut..])];
        if (toutes.Count == 0)
        {
            return (lecons, []);
        }
        List<HashSet<string>> dejaLa = [.. toutes.Select(Tokenize)];
        // Counts, for each token, how many candidate lines contain it. Each line is a set, so a
        // line counts at most once per token.
        var presences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string m in dejaLa.SelectMany(e => e))
        {
            presences[m] = presences.GetValueOrDefault(m) + 1;
        }
        // The statement is cut to DemandeMax characters before tokenizing.
        HashSet<string> voulus = Tokenize(enonce.Length > DemandeMax
            ? enonce[..DemandeMax] : enonce);
        // Lines sharing fewer than two tokens are discarded. The rest are sorted by rarity, with
        // ties keeping file order because the sort is stable. The top Lecons are taken, and Order
        // puts their indexes back in file order.
        List<int> retenues = [.. dejaLa.
            Select((e, i) =>
            {
                List<string> communs = [.. e.Where(voulus.Contains)];
                // Rarity adds log((lines + 1) / (presence + 0.5)) for each shared token. With 9
                // lines, a token found in 1 line adds log(10 / 1.5) ≈ 1.90, and one found in all 9
                // adds log(10 / 9.5) ≈ 0.05. Presence never exceeds the line count, so each term
                // is positive, and every shared token has an entry in presences.
                return (Index: i, Nb: communs.Count, Rarete: communs.Sum(t =>
                    Math.Log((toutes.Count + 1d) / (presences[t] + 0.5))));
            }).
            Where(g => g.Nb >= 2).
            OrderByDescending(g => g.Rarete).Take(Lecons).
            Select(g => g.Index).
            Order()];
        return (
            lecons,
            [
                ..retenues.Select(m => toutes[m])
            ]);
    }
}
