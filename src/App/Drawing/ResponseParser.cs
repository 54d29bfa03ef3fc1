/*
 * Splits an AI reply into typed sections and reads the lines of a request checklist. ParseSections
 * first cuts the text at end markers. It then walks the lines, keeping fenced code intact, and
 * opens a new section whenever a line is taken as a heading. Heading text passes through
 * CleanHeading, ClassifyHeading and ExtractTitle, and only steps receive a running number.
 * ParseDemand turns one checklist line into a state, a text and an optional comment, and
 * DescribeDemands builds the translated summary from those results.
 */
using System.Text.RegularExpressions;
using IdeaBoard2;

namespace App.Drawing;

/// <summary>
/// Découpe une réponse IA en étapes, choix et vérifications, et lit le bilan des demandes.
/// </summary>
internal static partial class ResponseParser
{
    public const string TitreVerification = "Vérification";

    public enum SectionKind { Introduction, Etape, Choix, AVerifier, Probleme, Suite, Verification, Resultat }
    public enum DemandeState { Fait, EnPartie, PasFait }

    public sealed record Demande(DemandeState Etat, string Texte, string? Comment);
    /// <summary>
    /// Numero is the running step counter, 1-based for Etape sections and 0 for every other kind;
    /// Lignes is filled during parsing and trimmed at the end.
    /// </summary>
    public sealed record Section(SectionKind Genre, string? Titre, int Numero, List<string> Lignes);

    private static Regex? verificationRegexCache;
    /// <summary>
    /// Built on first call and reused afterwards; the pattern is anchored at the start, so only
    /// titles that begin with one of these phrases count as verification.
    /// </summary>
    private static Regex VerificationRegex() => verificationRegexCache ??= new Regex("^\\s*(?:v[ée]rification|contr[ôo]le final|rien (?:n\'a [ée]t[ée]|de) perdu|ta demande,? point par point|point par point|ce que tu (?:m\'?)?as demand|check-?list|tout ce qui (?:[ée]tait|a [ée]t[ée]) demand)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    //    "étape 16 · Santé corporelle (1/5)"
    private static Regex? stepRegexCache;
    /// <summary>
    /// Group 1 is the number and group 2 is the rest; "étape 16 · Santé corporelle (1/5)" gives
    /// "16" and "Santé corporelle (1/5)". A bare "étape 3" does not match, because a separator or
    /// whitespace must follow the digits.
    /// </summary>
    private static Regex StepRegex() => stepRegexCache ??= new Regex("^\\s*(?:[ée]tape|step)\\s*(\\d+)\\s*(?:[·:.\\-–—)]\\s*|\\s+)(.*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    //    "1. Ouvre le fichier" / "2) Relance"
    private static Regex? numberedListRegexCache;
    /// <summary>
    /// The separator must be followed by whitespace, so "1.5" is not taken as an item, while "2)
    /// Relance" gives group 2 "Relance".
    /// </summary>
    private static Regex NumberedListRegex() => numberedListRegexCache ??= new Regex("^\\s*(\\d+)\\s*[.)·–—-]\\s+(.+)$");

    /// <summary>Genre d'une section d'après son titre.</summary>
    public static SectionKind ClassifyTitle(string? titre)
    {
        if (titre == null) return SectionKind.Introduction;
        var minuscules = titre.ToLowerInvariant();
        // Tested before the resource patterns, so a title matching several kinds takes the first
        // in this order. Lowercasing matters for those patterns, which are matched without
        // IgnoreCase.
        if (VerificationRegex().IsMatch(minuscules)) return SectionKind.Verification;
        if (Regex.IsMatch(minuscules, Resources.StringResources.GetString1309())) return SectionKind.Probleme;
        if (Regex.IsMatch(minuscules, Resources.StringResources.GetString1310())) return SectionKind.AVerifier;
        if (Regex.IsMatch(minuscules, Resources.StringResources.GetString1311())) return SectionKind.Choix;
        if (Regex.IsMatch(minuscules, Resources.StringResources.GetString1312())) return SectionKind.Suite;
        // Any non-null title that matches nothing above is treated as a step.
        return SectionKind.Etape;
    }

    /// <summary>Type d'en-tête</summary>
    public static SectionKind ClassifyHeading(string enTete) => enTete != null && StepRegex().IsMatch(enTete) ? SectionKind.Etape : ClassifyTitle(enTete == null ? null : ExtractTitle(enTete));

    /// <summary>Titre sans son préfixe d'étape ou de numéro.</summary>
    public static string ExtractTitle(string enTete)
    {
        var etape = StepRegex().Match(enTete);
        // When the step prefix is followed by nothing, as in "Étape 3:", group 2 is blank and the
        // whole heading is kept.
        if (etape is { Success: true }) return etape.Groups[2].Value.Trim() is { Length: > 0 } titre ? titre : enTete;
        var liste = NumberedListRegex().Match(enTete);
        return liste is { Success: true } ? liste.Groups[2].Value.Trim() : enTete;
    }
    private static string CleanHeading(string texte) => texte.Replace(Resources.StringResources.GetString1124(), Resources.StringResources.GetString138()).Replace(Resources.StringResources.GetString1313(), Resources.StringResources.GetString138()).Trim();
    private static bool LooksLikeListItem(string texte) => Regex.IsMatch(texte, Resources.StringResources.GetString1314());

    /// <summary>
    /// These three are built once when the type is initialised, unlike the lazily cached patterns
    /// above; group 1 of each is the text that ParseSections keeps.
    /// </summary>
    private static readonly Regex ReFlecheEtDepl = new(Resources.StringResources.GetString1325());
    private static readonly Regex ReChevron = new(Resources.StringResources.GetString1324());
    private static readonly Regex RePropBornee = new(Resources.StringResources.GetString1322(), RegexOptions.IgnoreCase);

    /// <summary>
    /// Découpe le texte en sections ; tout ce qui suit un marqueur de fin est ignoré.
    /// </summary>
    public static List<Section> ParseSections(string texte)
    {
        // Each marker cuts the already shortened text, so the earliest occurrence of any marker
        // ends up as the cut point, whatever the array order.
        foreach (var marqueur in new[] { Resources.StringResources.GetString1315(), Resources.StringResources.GetString1316(), Resources.StringResources.GetString1317(), Resources.StringResources.GetString1318(), Resources.StringResources.GetString1319() })
        {
            var idx = texte.IndexOf(marqueur, StringComparison.Ordinal);
            if (idx >= 0) texte = texte[..idx];
        }
        var lignes = Regex.Replace(texte, Resources.StringResources.GetString1320(), Resources.StringResources.GetString138()).ReplaceLineEndings(Resources.StringResources.GetString242()).Split('\n');
        // An untitled Introduction is always present, so sections[^1] exists and lines before the
        // first heading have a home.
        var sections = new List<Section> { new(SectionKind.Introduction, null, 0, new List<string>()) };
        var dansCode = false;
        var numeroEtape = 0;
        // Computed once over the whole reply; when any marker line exists, the plain-line heading
        // heuristic is switched off.
        var avecMarqueurs = HasSectionMarker(lignes);
        for (var i = 0; i < lignes.Length; i++)
        {
            var ligne = lignes[i].TrimEnd();
            var nette = ligne.Trim();
            var courante = sections[^1];

            if (nette.StartsWith(Resources.StringResources.GetString1321(), StringComparison.Ordinal)) dansCode = !dansCode;
            // The second test also catches the closing fence after it has switched dansCode off,
            // so both fence lines stay in the section with the code between them.
            if (dansCode || nette.StartsWith(Resources.StringResources.GetString1321(), StringComparison.Ordinal)) { courante.Lignes.Add(ligne); continue; }

            var proposition = RePropBornee.Match(nette);
            if (proposition is { Success: true })
            {
                sections.Add(new Section(SectionKind.Resultat, Resources.StringResources.GetString1323(), 0, [CleanHeading(proposition.Groups[1].Value)]));
                // A fresh Introduction follows, so later body lines do not attach to the one-line
                // Resultat section.
                sections.Add(new Section(SectionKind.Introduction, null, 0, new List<string>()));
                continue;
            }

            // This is the next non-blank line, which the heuristic below uses to spot a heading
            // that introduces a list.
            var suivante = lignes.Skip(i + 1).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? Resources.StringResources.GetString138();

            var chevron = ReChevron.Match(nette);
            var fleche = chevron is { Success: true } ? null : ReFlecheEtDepl.Match(nette);
            // The chevron is tried first, then the arrow. Without markers, a plain line becomes a
            // heading when it is not a list item, has 1 to 60 characters, and does not end with
            // '.' or start with '|' or '>'. It must also end with ':' or be followed by a list
            // item. "Prérequis:" becomes a heading, while "Installe le paquet." stays body text.
            var titreBrut = chevron is { Success: true } ? chevron.Groups[1].Value : fleche is { Success: true } ? fleche.Groups[1].Value : !avecMarqueurs && !LooksLikeListItem(nette) && nette.Length is > 0 and <= 60 && !nette.EndsWith('.') && !nette.StartsWith('|') && !nette.StartsWith('>') && (nette.EndsWith(':') || LooksLikeListItem(suivante)) ? nette : null;
            if (titreBrut is not null)
            {
                // Trailing colons, spaces and no-break spaces go, so "Prérequis :" becomes
                // "Prérequis".
                var titre = CleanHeading(titreBrut).TrimEnd(':', ' ', '\u00A0');
                var genre = ClassifyHeading(titre);
                // Only steps advance the counter: headings classed Etape, Choix, Etape get 1, 0
                // and 2.
                var numero = genre == SectionKind.Etape ? ++numeroEtape : 0;
                // The stored number comes from the counter and not from the text, so a first
                // heading "Étape 16 · Santé" is stored as "Santé" with Numero 1.
                sections.Add(new Section(genre, ExtractTitle(titre), numero, new List<string>()));
            }
            else
            {
                courante.Lignes.Add(ligne);
            }
        }

        foreach (var section in sections)
        {
            while (section.Lignes.Count > 0 && section.Lignes[^1].Trim() == Resources.StringResources.GetString138()) section.Lignes.RemoveAt(section.Lignes.Count - 1);
            while (section.Lignes.Count > 0 && section.Lignes[0].Trim() == Resources.StringResources.GetString138()) section.Lignes.RemoveAt(0);
        }
        // Sections with lines are kept, and so are empty titled sections other than Introduction
        // and Resultat; an empty step heading therefore survives, while an emptied Introduction is
        // dropped.
        return sections.Where(s => s.Lignes.Count > 0 || s.Genre is not (SectionKind.Introduction or SectionKind.Resultat) && s.Titre is not null).ToList();
    }

    /// <summary>Vrai si une ligne hors bloc de code porte un marqueur de section.</summary>
    public static bool HasSectionMarker(IEnumerable<string> lignes)
    {
        bool dansCode = false;
        foreach (var ligne in lignes)
        {
            var nette = ligne.Trim();
            // Fence lines only toggle the state and are never tested, so a marker inside a code
            // block does not count.
            if (nette.StartsWith(Resources.StringResources.GetString1321(), StringComparison.Ordinal)) { dansCode = !dansCode; continue; }
            if (dansCode) continue;
            if (Regex.IsMatch(nette, Resources.StringResources.GetString1326())) return true;
        }
        return false;
    }

    /// <summary>Vrai si la réponse compte au moins deux étapes ou une section de vérification.</summary>
    public static bool NeedsVerification(List<Section> sections)
        => sections.Count(s => s.Genre is SectionKind.Etape) >= 2
           || sections.Any(s => s.Genre is SectionKind.Verification);

#region "Points à vérifier" 
    /// <summary>Lit une ligne du bilan : son état, son texte et son commentaire éventuel.</summary>
    public static Demande? ParseDemand(string ligne)
    {
        // The line is trimmed, a resource pattern is removed, and the two values that CleanHeading
        // also replaces are replaced here too.
        var texte = Regex.Replace(ligne.Trim(), Resources.StringResources.GetString1327(), Resources.StringResources.GetString138()).Replace(Resources.StringResources.GetString1124(), Resources.StringResources.GetString138()).Replace(Resources.StringResources.GetString1313(), Resources.StringResources.GetString138()).Trim();
        DemandeState? etat = null;
        // States are tried in the order Fait, EnPartie, PasFait; the first match wins, and that
        // many characters are cut from the front.
        var fait = Regex.Match(texte, Resources.StringResources.GetString1328(), RegexOptions.IgnoreCase);
        if (fait is { Success: true }) { etat = DemandeState.Fait; texte = texte[fait.Length..]; }
        else
        {
            var enPartie = Regex.Match(texte, Resources.StringResources.GetString1329(), RegexOptions.IgnoreCase);
            if (enPartie is { Success: true }) { etat = DemandeState.EnPartie; texte = texte[enPartie.Length..]; }
            else
            {
                var pasFait = Regex.Match(texte, Resources.StringResources.GetString1330(), RegexOptions.IgnoreCase);
                if (pasFait is { Success: true }) { etat = DemandeState.PasFait; texte = texte[pasFait.Length..]; }
            }
        }
        // Lines with no recognised state, or with nothing left after the state, give null.
        if (etat is null || texte.Trim() == Resources.StringResources.GetString138()) return null;
        var separateur = Regex.Match(texte, Resources.StringResources.GetString1331());
        // With a separator at index 10 of length 3, Texte is texte[..10] and Comment is
        // texte[13..]; without one, Comment is null.
        return separateur.Success ? new Demande(etat.Value, texte[..separateur.Index].Trim(), texte[(separateur.Index + separateur.Length)..].Trim()) : new Demande(etat.Value, texte.Trim(), null);
    }

    /// <summary>
    /// Texte du bilan des demandes ; le booléen est vrai quand il ne reste rien à reprendre.
    /// </summary>
    public static (string Texte, bool Transmise) DescribeDemands(IReadOnlyList<Demande> demandes, int tentatives)
    {
        var faites = demandes.Count(d => d.Etat == DemandeState.Fait);
        var total = demandes.Count;

        // The attempt count is added only from the second attempt on; with 0 or 1 the suffix is a
        // fixed resource value.
        var suffixe = tentatives < 2 ? Resources.StringResources.GetString138() : $"{Resources.StringResources.GetString314()}{tentatives}{Resources.StringResources.GetString197()}{Translator.Translate(Resources.StringResources.GetString1332())}";
        // An empty list has nothing left to redo, so it reports true.
        if (total == 0) return (Translator.Translate(Resources.StringResources.GetString1333()), true);
        if (faites == total)
        {
            // The wording differs for one, two or more requests, and the count is inserted only
            // when there are three or more.
            var texte = (total == 1 ? Translator.Translate(Resources.StringResources.GetString1338()) : Translator.Translate(Resources.StringResources.GetString1334()) + Resources.StringResources.GetString235() + Translator.Translate(total == 2 ? Resources.StringResources.GetString1337() : $"{Resources.StringResources.GetString1335()}{total}{Resources.StringResources.GetString1336()}")) + suffixe;
            return (texte, true);
        }
        var restantes = total - faites;
        // Singular or plural is chosen separately for done and remaining requests; 3 of 5 done
        // uses the plural for both 3 and 2, and the flag is false.
        return ($"{faites}{Resources.StringResources.GetString197()}{Translator.Translate(Resources.StringResources.GetString345())}{Resources.StringResources.GetString197()}{total}{Resources.StringResources.GetString197()}{Translator.Translate(faites > 1 ? Resources.StringResources.GetString1340() : Resources.StringResources.GetString1339())}{Resources.StringResources.GetString314()}{restantes}{Resources.StringResources.GetString197()}{Translator.Translate(restantes > 1 ? Resources.StringResources.GetString1342() : Resources.StringResources.GetString1341())}{suffixe}", false);
    }
#endregion
}
