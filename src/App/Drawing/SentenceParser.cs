using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Resources;

namespace App.Drawing;

/// <summary>Lecture de réponses partielles : texte entre guillemets et fin de phrase.</summary>
internal static class SentenceParser
{
    /// <summary>Début reconnu avant le texte entre guillemets.</summary>
    private static readonly Regex Debut = new(StringResources.tz(), RegexOptions.CultureInvariant);

    /// <summary>Début d'une consigne.</summary>
    private static readonly Regex DebutConsigne = new(StringResources.UA(), RegexOptions.CultureInvariant);

    /// <summary>
    /// True when the partial reply opens the way an instruction does.
    /// </summary>
    public static bool StartsWithInstruction(string partie) => DebutConsigne.IsMatch(partie);

    /// <summary>
    /// Texte entre guillemets qui suit le début reconnu, échappements compris ; AClos dit si le
    /// guillemet fermant a été lu.
    /// </summary>
    public static (string Texte, bool AClos) ReadQuotedText(string partie)
    {
        Match debut = Debut.Match(partie);
        if (!debut.Success) return (StringResources.GetString138(), false);

        var texte = new StringBuilder();
        for (int i = debut.Index + debut.Length; i < partie.Length; i++)
        {
            char c = partie[i];
            if (c == '"') return (texte.ToString(), true);
            if (c != '\\') { texte.Append(c); continue; }
            // A lone backslash at the end is dropped; the reply may still be arriving.
            if (i + 1 >= partie.Length) break;

            switch (partie[++i])
            {
                case '"' or '\\': texte.Append(partie[i]); break;
                case 'n': texte.Append('\n'); break;
                // A tab is read as a plain space.
                case 't': texte.Append(' '); break;
                case 'r': break;
                case 'u': {
                    if (i + 4 >= partie.Length
                        || !int.TryParse(partie.AsSpan(i + 1, 4), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out int code))
                        return (texte.ToString(), false);
                    texte.Append((char)code);
                    i += 4;
                    break;
                }
                default: texte.Append(partie[i]); break;
            }
        }
        return (texte.ToString(), false);
    }

    /// <summary>
    /// La partie entière quand elle est close ; sinon jusqu'à la dernière fin de phrase suivie d'un
    /// blanc (le point d'une abréviation ou d'un petit nombre ne compte pas), vide s'il n'y en a pas.
    /// </summary>
    public static string ExtractFirstSentence(string partie, bool aClos)
    {
        if (aClos)
            return partie.Trim();

        int fin = -1;
        // Stops one short of the end, because a stop mark only counts when followed by whitespace;
        // a mark at the very end of an unclosed part might still be followed by more text.
        for (int i = 0; i + 1 < partie.Length; i++)
        {
            char c = partie[i];
            if (c is not ('!' or '.' or ':' or '?' or '…') || !char.IsWhiteSpace(partie[i + 1]))
                continue;
            if (partie[i] == '.' && Clos(partie, i))
                continue;

            // Keeps the last qualifying end, so every finished sentence so far is returned, not
            // only the first.
            fin = i;
        }
        return fin < 0 ? StringResources.GetString138() : partie[..(fin + 1)].Trim();
    }

    /// <summary>Le mot avant ce point est-il une abréviation ou un nombre d'un ou deux chiffres ?</summary>
    private static bool Clos(string s, int point)
    {
        int debut = point;
        while (debut > 0 && char.IsLetterOrDigit(s[debut - 1])) debut--;
        string mot = s[debut..point];
        bool abr;
        // A dot after these short abbreviations or after a one- or two-digit number ends no
        // sentence; "12. " is kept as one piece, "2024. " is not.
        if (mot is "M" or "p"
            || mot == StringResources.tX() || mot == StringResources.tx()
            || mot == StringResources.tY() || mot == StringResources.ty()
            || mot == StringResources.tZ())
            abr = true;
        else
            abr = mot.Length > 0 && mot.All(char.IsDigit) && mot.Length <= 2;
        return abr;
    }
}
