/*
 * Launches the installed Claude Code program and turns what it writes into values the application
 * can use. BuildClaudeStartInfo prepares the process with all three streams redirected.
 * ReadResultText, ReadTodoSteps, LastLines and ClassifyFailure with ParseResetTime read its JSON
 * results and error output. A set of Extract methods, most built on ExtractBulletSection, cut the
 * reply's marked sections (summary block, bullet and numbered lists, choices, flags) out of the
 * text and return them apart from the remaining prose. The class is static and keeps no mutable
 * state; only its constants are shared with the rest of the partial class.
 */
using App.Drawing;
using App.Planning;
using IdeaBoard2;
using Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ClaudeRunner;

/// <summary>
/// Pilotage de Claude Code : l'application lance le programme installé et lit ce
/// qu'il écrit.
/// </summary>
internal static partial class ClaudeRunner2
{
    /// <summary>
    /// La consigne que l'application ajoute pour un travail fait dans une copie du projet.
    /// </summary>
    private const string Consignes =
        "Tu travailles dans une copie de travail du projet créée pour cette tâche. " +
        "Pendant ton travail, personne ne valide tes actions ni ne répond à tes questions : " +
        "fais des choix raisonnables et note-les ; l'utilisateur lit ta réponse à la fin et peut te répondre. " +
        "Ne fais ni commit ni push : l'application enregistre ton travail. " +
        "L'application ne t'interdit rien d'autre : installer un outil, lancer un programme, tester, lire ou vérifier le dossier du projet, tu peux le faire ; ne réponds jamais que Workbench t'en empêche. " +
        "Termine par un court résumé en français : ce que tu as fait et ce qu'il faut vérifier.";

    /// <summary>
    /// Les marques qu'une réponse peut contenir.
    /// </summary>
    public const string MarqueAppliquer = "<<APPLIQUER_AU_PROJET>>";

    public const string MarqueContinuer = "<<CONTINUER>>";
    public const string MarqueBudget = "<<PLUS_DE_BUDGET>>";
    public const string MarquePropositions = "<<PROPOSITIONS>>";
    public const string MarqueReponse = "<<REPONSE_AUX_GENS>>";
    public const string MarqueBoutons = "<<BOUTONS>>";
    public const string MarqueArbre = "<<ARBRE>>";

    public const string ConsigneSousAgents =
        "Tes sous-agents tournent sur Sonnet, moins cher. Pour un wagon qui écrit du code délicat " +
        "(bug difficile, fils d'exécution, sécurité, changement qui touche beaucoup de fichiers), " +
        "passe model: \"opus\" à l'outil Agent. Avant de compiler, relis ce que chaque wagon a changé.";

    /// <summary>
    /// Trims and lowercases the input, then maps it onto one of three effort values, with two
    /// accepted spellings both giving ER(). Any other input gives null, so a caller can tell an
    /// unknown effort from a valid one.
    /// </summary>
    private static string? NormalizeEffort(string effort)
    {
        string result;
        string valeur = effort.Trim().ToLowerInvariant();

        if (valeur == StringResources.EP())
            result = StringResources.EP();
        else if (valeur == StringResources.Ep())
            result = StringResources.Ep();
        else if (valeur == StringResources.EQ())
            result = StringResources.EQ();
        else if (valeur == StringResources.ER() || valeur == StringResources.Eq())
            result = StringResources.ER();
        else
            return null;

        return result;
    }

    private static ProcessStartInfo BuildClaudeStartInfo(string executable, string dossier, IEnumerable<string> arguments)
    {
        // Standard input, output and error are all redirected, and both output streams are decoded
        // as UTF-8, so the caller must read the output streams itself to get the program's
        // replies.
        var process = new ProcessStartInfo(executable)
        {
            WorkingDirectory = dossier,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

        // ArgumentList passes each item as a separate argument, so values with spaces or quotes
        // need no manual quoting.
        foreach (var item in arguments)
            process.ArgumentList.Add(item);

        // Le dossier de Git passe devant le PATH hérité.
        try
        {
            // Sets the variable named by adj() to the Git client's directory, then adH(), then the
            // inherited value, so that directory is searched first. If the inherited value is
            // null, the result is only the directory followed by adH().
            process.Environment[StringResources.adj()] =
                Path.GetDirectoryName(GitClient.Chemin) + StringResources.adH() + Environment.GetEnvironmentVariable(StringResources.adj());
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            // PATH impossible à lire ou répertoire invalide : on garde le
            // comportement courant.
        }

        return process;
    }

    // Le texte de la réponse : un tableau de morceaux, une chaîne, ou rien. Si le
    // motif le trouve, on n'en garde que la partie retenue, sans guillemets.
    private static string ReadResultText(JsonElement resultat)
    {
        string text;

        // The property can hold an array of parts, a single string or something else. Array parts
        // without a string "text" property count as GetString138(), and the remaining parts are
        // joined with GetString197().
        if (resultat.TryGetProperty(StringResources.aBP(), out JsonElement element))
        {
            text = element.ValueKind switch
            {
                JsonValueKind.Array => string.Join(StringResources.GetString197(), element.EnumerateArray()
                    .Select(static part => part.TryGetProperty("text", out JsonElement value) &&
                                           value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? StringResources.GetString138()
                        : StringResources.GetString138())),

                JsonValueKind.String => element.GetString() ?? StringResources.GetString138(),
                _ => StringResources.GetString138(),
            };
        }
        else
        {
            text = StringResources.GetString138();
        }

        string textEnFrancais = text;
        // Group 1 of the adK() pattern, when it matches, replaces the whole text. Searching is
        // case-insensitive, and with Singleline the pattern's dots also cross line breaks.
        var match = Regex.Match(textEnFrancais, StringResources.adK(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (match.Success)
        {
            textEnFrancais = match.Groups[1].Value.Trim();
            // Strips one pair of matching outer quotes only. For example, "Bonjour" becomes
            // Bonjour, while "Bonjour' is kept as it is because the two ends differ.
            if (textEnFrancais.Length >= 2 &&
                ((textEnFrancais[0] == '"' && textEnFrancais[^1] == '"') ||
                 (textEnFrancais[0] == '\'' && textEnFrancais[^1] == '\'')))
                textEnFrancais = textEnFrancais[1..^1];
        }

        // Line endings are normalised to GetString197() before the final trim, so the caller gets
        // one uniform separator whatever the platform.
        return textEnFrancais.ReplaceLineEndings(StringResources.GetString197()).Trim();
    }

    // Les étapes d'une liste de tâches : la première étape non faite a son propre
    // statut, les suivantes un autre.
    private static List<SuiviClaude.EtapeTodo>? ReadTodoSteps(JsonElement entree)
    {
        if (!entree.TryGetProperty(StringResources.adk(), out JsonElement todos) || todos.ValueKind != JsonValueKind.Array)
            return null;

        var etapes = new List<SuiviClaude.EtapeTodo>();
        // Stays false until the first step that is not done has been seen. With steps [done, open,
        // open], the statuses are adL(), adl(), adM().
        bool premiere = false;

        foreach (var item in todos.EnumerateArray())
        {
            string texte = GetStringProperty(item, StringResources.Sv()) ?? StringResources.GetString138();
            // A step counts as done only when the property is the JSON literal true; a missing
            // property, a string or false all count as not done.
            bool fait = item.TryGetProperty(StringResources.adL(), out JsonElement value) &&
                        value.ValueKind is JsonValueKind.True;
            string statut = fait ? StringResources.adL() : premiere ? StringResources.adM() : StringResources.adl();
            if (!fait) premiere = true;
            etapes.Add(new SuiviClaude.EtapeTodo(texte, statut));
        }

        return etapes.Count > 0 ? etapes : null;
    }

    // Les trois dernières lignes non vides d'une sortie, celles qui passent le filtre
    // en priorité ; rien s'il n'y a aucune ligne.
    private static string? LastLines(string sortie)
    {
        // Lines are split on GetString242(), trimmed, and dropped when empty, so blank output
        // gives null.
        string[] lines = sortie.ReplaceLineEndings(StringResources.GetString242()).Split('\n')
            .Select(static line => line.Trim()).Where(static line => line.Length > 0).ToArray();
        List<string> errors = lines.Where(static part => part.Contains(StringResources.GetString220(), StringComparison.OrdinalIgnoreCase)).ToList();
        // Lines containing GetString220() take priority over all others. For example, with ten
        // lines of which one matches, only that line is returned; with no match, the last three
        // lines are returned.
        List<string> dernieres = (errors.Count > 0 ? errors : lines.ToList()).TakeLast(3).ToList();
        return dernieres.Count != 0 ? string.Join(StringResources.GetString197(), dernieres) : null;
    }

    /// <summary>
    /// The checks run in a fixed order and the first one that matches decides the result, so moving
    /// a test changes how overlapping messages are classified. Vrai is true only for the first
    /// case, which is also the only one that can give a resume date.
    /// </summary>
    private static (bool Vrai, DateTimeOffset? Date, string? Motif, string? Precision) ClassifyFailure(string message, string modele)
    {
        // A message that also contains adm() skips this case and falls through to the later
        // adm()/adp() check.
        if (MatchesAnySign(message, SignesLimiteCodex) &&
            !message.Contains(StringResources.adm(), StringComparison.OrdinalIgnoreCase))
        {
            DateTimeOffset? reprise = ParseResetTime(message, DateTimeOffset.Now);
            // The text gives the local resume time in the FZ() format when a time could be read,
            // and adn() otherwise.
            return (true, reprise, null, StringResources.adN() + (reprise is { } date
                ? StringResources.adO() + date.ToLocalTime().ToString(StringResources.FZ()) + StringResources.GetString232()
                : StringResources.adn()));
        }

        if (MatchesAnySign(message, SignesConnexionCodex))
            return (false, null, StringResources.ado(), StringResources.adP());
        if (message.Contains(StringResources.adm(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringResources.adp(), StringComparison.OrdinalIgnoreCase))
            return (false, null, null, StringResources.adQ());
        if (message.Contains(StringResources.adq(), StringComparison.OrdinalIgnoreCase))
            return (false, null, null, StringResources.adR());
        if (message.Contains(StringResources.adr(), StringComparison.OrdinalIgnoreCase))
            return (false, null, null, StringResources.adS());
        if (message.Contains(StringResources.ads(), StringComparison.OrdinalIgnoreCase) && (
            message.Contains(StringResources.adT(), StringComparison.OrdinalIgnoreCase) ||
            message.Contains(StringResources.adt(), StringComparison.OrdinalIgnoreCase) ||
            message.Contains(StringResources.adU(), StringComparison.OrdinalIgnoreCase) ||
            message.Contains(StringResources.adu(), StringComparison.OrdinalIgnoreCase)))
        {
            // When modele equals GetString138() a generic wording is used; otherwise the model
            // name is placed between adV() and fV().
            return (false, null, null, (modele == StringResources.GetString138() ? StringResources.adv() : StringResources.adV() + modele + StringResources.fV()) + StringResources.adW());
        }
        if (message.Contains(StringResources.adw(), StringComparison.OrdinalIgnoreCase) &&
            message.Contains(StringResources.adX(), StringComparison.OrdinalIgnoreCase))
            return (false, null, null, StringResources.adx());
        if (MatchesAnySign(message, SignesReseauCodex) || MatchesAnySign(message, SignesReseau))
            return (false, null, StringResources.adY(), StringResources.ady());

        return (false, null, null, StringResources.adZ());
    }

    // L'heure de reprise annoncée : une heure murale, un délai relatif ou un
    // horodatage Unix.
    private static DateTimeOffset? ParseResetTime(string message, DateTimeOffset maintenant)
    {
        // Tries three forms in turn: a wall-clock time, then a relative delay, then a Unix
        // timestamp. The first form that yields a value wins.
        Match wall = Regex.Match(message,
            StringResources.adz(),
            RegexOptions.IgnoreCase);
        if (wall.Success)
        {
            // Hour 24 becomes 0. With an am/pm group, the hour is taken modulo 12 and 12 is added
            // for p: 3 pm gives 15, 12 pm gives 12 and 12 am gives 0.
            int hour = int.Parse(wall.Groups[StringResources.pW()].Value, CultureInfo.InvariantCulture) % 24;
            int minute = int.Parse(wall.Groups[StringResources.ii()].Value, CultureInfo.InvariantCulture);
            if (wall.Groups[StringResources.aEA()].Success)
            {
                hour %= 12;
                if (wall.Groups[StringResources.aEA()].Value.StartsWith('p') || wall.Groups[StringResources.aEA()].Value.StartsWith('P'))
                    hour += 12;
            }

            // Le jour part de l'heure locale.
            DateTimeOffset apresMaintenant = maintenant.ToLocalTime();
            DateTime day = apresMaintenant.Date;
            // When day, month and year groups are all present, they are joined with GetString197()
            // and parsed with the aEB() format. If parsing fails, today's local date is kept.
            if (wall.Groups[StringResources.Tu()].Success)
            {
                string provided = $"{wall.Groups[StringResources.aEa()].Value}{StringResources.GetString197()}" +
                                  $"{wall.Groups[StringResources.py()].Value}{StringResources.GetString197()}" +
                                  wall.Groups[StringResources.Tu()].Value;
                if (DateTime.TryParseExact(provided, StringResources.aEB(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                    day = parsed;
            }

            // The offset is taken from the local time zone at the computed hour, so a time on the
            // far side of a daylight-saving change gets that day's offset.
            DateTimeOffset result = new(day.AddHours(hour).AddMinutes(minute), TimeZoneInfo.Local.GetUtcOffset(day.AddHours(hour)));

            // Sans date, une heure déjà passée vise le lendemain.
            return !wall.Groups[StringResources.Tu()].Success && result < maintenant.AddMinutes(-1) ? result.AddDays(1) : result;
        }

        Match relative = Regex.Match(message, StringResources.aEb(), RegexOptions.IgnoreCase);
        if (relative.Success)
        {
            TimeSpan delai = TimeSpan.Zero;
            // Each part is added to the delay according to the first letter of its unit: d for
            // days, h for hours, m for minutes, anything else for seconds. For example, parts 1
            // with h and 30 with m add up to 90 minutes.
            foreach (Match part in Regex.Matches(relative.Groups[StringResources.aEC()].Value, StringResources.aEc(), RegexOptions.IgnoreCase))
            {
                int quantite = int.Parse(part.Groups[StringResources.aED()].Value, CultureInfo.InvariantCulture);
                delai += char.ToLowerInvariant(part.Groups[StringResources.aEd()].Value[0]) switch
                {
                    'd' => TimeSpan.FromDays(quantite),
                    'h' => TimeSpan.FromHours(quantite),
                    'm' => TimeSpan.FromMinutes(quantite),
                    _ => TimeSpan.FromSeconds(quantite),
                };
            }

            // A total of zero does not return here, so the method goes on to look for a Unix
            // timestamp.
            if (delai > TimeSpan.Zero)
                return maintenant + delai;
        }

        Match epoch = Regex.Match(message, StringResources.aEE());
        // The timestamp is read as seconds since the Unix epoch, in UTC.
        return !epoch.Success ? null :
            DateTimeOffset.FromUnixTimeSeconds(long.Parse(epoch.Groups[StringResources.Fd()].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Lit, dans le fichier de réglages de Claude Code, le jeton rangé dans son
    /// environnement, et en tire une valeur de sa partie centrale.
    /// </summary>
    private static string? ReadOAuthToken()
    {
        try
        {
            // The folder comes from the aEe() variable when it is set and not empty; otherwise it
            // is the aEF() folder under the user profile.
            string? configDir = Environment.GetEnvironmentVariable(StringResources.aEe());
            string settings = Path.Combine(
                configDir is { Length: > 0 } ? configDir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringResources.aEF()),
                StringResources.aEf());
            if (!File.Exists(settings))
                return null;

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settings));
            // Returns null when the aEg() string inside the aEG() object is missing. Read, JSON
            // and base64 errors also give null through the catch below, so a caller only ever sees
            // a value or null.
            if (!document.RootElement.TryGetProperty(StringResources.aEG(), out JsonElement env))
                return null;
            string? value = GetStringProperty(env, StringResources.aEg());
            if (value == null)
                return null;

            // La partie centrale du jeton est du JSON en base64url.
            string[] parts = value.Split('.');
            // Only the second dot-separated part is decoded; a value with no dot gives null.
            if (parts.Length < 2)
                return null;
            string padded = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64url is converted to standard base64 and padded to a multiple of four. For
            // example, a 22-character part gets (4 - 22 % 4) % 4 = 2 '=' signs, and a 24-character
            // part gets none.
            padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
            using JsonDocument token = JsonDocument.Parse(Convert.FromBase64String(padded));
            string? jeton = GetStringProperty(token.RootElement, StringResources.abV());
            // An empty or missing abV() value gives null; otherwise the result is aEH() followed
            // by the value.
            return jeton is { Length: > 0 } ? StringResources.aEH() + jeton : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Demande rapide sans mémoire : la consigne de base passe avec la demande.
    /// </summary>
    public static Task<string?> AskClaudeQuickAsync(
        string chemin,
        string? systeme,
        string? consigne,
        string? contenu,
        TimeSpan delai,
        CancellationToken jeton)
    {
        // Passes systeme as the only set field of the quick-request record; every other argument
        // goes unchanged to AskClaudeAsync.
        return AskClaudeAsync(chemin, consigne, contenu, delai, jeton, new SuiviClaude.DemandeRapide(systeme, null, null, null));
    }

    internal static string? ChooseEffortForBudget(int? budget, string? effort)
    {
        // Without a budget, the effort passed in is returned as it is, even if null. A budget of
        // 2048 or less gives EP(), up to 8192 gives Ep(), and anything larger gives EQ(); for
        // example, 5000 gives Ep().
        if (budget is not { } valeur)
            return effort;
        if (valeur <= 2048)
            return StringResources.EP();
        if (valeur <= 8192)
            return StringResources.Ep();
        return StringResources.EQ();
    }

    internal static List<string> WriteAttachments(IReadOnlyList<string> pieces, string dossier)
    {
        var fichiers = new List<string>();
        // The folder is created before any piece is read, so it exists even when every piece is
        // skipped.
        Directory.CreateDirectory(dossier);

        foreach (string piece in pieces)
        {
            int virgule = piece.IndexOf(',');
            // Skips pieces that lack the aEh() prefix or have no comma, since the type and the
            // base64 data are split at the first comma.
            if (!piece.StartsWith(StringResources.aEh()) || virgule < 0)
                continue;

            // The type is the text from index 5 up to the comma, with every aEI() occurrence
            // removed. A type that matches none of the known values gets the aEN() extension.
            string type = piece.Substring(5, virgule - 5).Replace(StringResources.aEI(), StringResources.GetString138());
            string extension;
            if (type == StringResources.aEi() || type == StringResources.aEJ())
                extension = StringResources.aEL();
            else if (type == StringResources.aEj())
                extension = StringResources.aEl();
            else if (type == StringResources.aEK())
                extension = StringResources.aEM();
            else if (type == StringResources.aEk())
                extension = StringResources.aEm();
            else
                extension = StringResources.aEN();

            try
            {
                // Files are numbered from the count already written, so a skipped or undecodable
                // piece leaves no gap: three pieces where the second fails give files 1 and 2.
                string fichier = Path.Combine(dossier, $"{StringResources.aEn()}{fichiers.Count + 1}{extension}");
                File.WriteAllBytes(fichier, Convert.FromBase64String(piece.Substring(virgule + 1)));
                fichiers.Add(fichier);
            }
            catch (FormatException ex)
            {
                // Invalid base64 is reported without stopping the loop, and that piece is left out
                // of the returned list.
                ErrorReporter.Report(ex, false);
            }
        }

        return fichiers;
    }

    internal static void DeleteDirectoryIfExists(string? dossier)
    {
        if (dossier == null)
            return;

        try
        {
            // Deletes the folder and all of its contents. An IO or access error leaves it in place
            // and is not passed on.
            if (Directory.Exists(dossier))
                Directory.Delete(dossier, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Le dossier reste ; il sera retiré une autre fois.
        }
    }

    public static (string Texte, string? Bloc) ExtractSummaryBlock(string texte)
    {
        // Without the start marker, the text comes back unchanged with a null block. Without the
        // end marker, everything after the start marker becomes the block.
        int debut = texte.IndexOf(StringResources.aEO(), StringComparison.Ordinal);
        if (debut < 0)
            return (texte, null);

        string suite = texte.Substring(debut + StringResources.aEO().Length);
        int fin = suite.IndexOf(StringResources.aEo(), StringComparison.Ordinal);
        // Surrounding whitespace and backticks are removed, so a fenced block keeps only its inner
        // text; an empty result gives a null block.
        string bloc = (fin < 0 ? suite : suite.Substring(0, fin)).Trim().Trim('`').Trim();
        // The rest starts at the end marker itself, and is joined back after the text before the
        // block with GetString274() in between.
        string reste = fin < 0 ? StringResources.GetString138() : suite.Substring(fin);
        string avant = texte.Substring(0, debut).TrimEnd() +
                       (reste == StringResources.GetString138() ? StringResources.GetString138() : StringResources.GetString274() + reste);
        return (avant.Trim(), bloc == StringResources.GetString138() ? null : bloc);
    }

    private static (string Texte, List<string> Elements) ExtractBulletSection(string texte, string marque)
    {
        var elements = new List<string>();
        int debut = texte.IndexOf(marque, StringComparison.Ordinal);
        if (debut < 0)
            return (texte, elements);

        // Reading starts right after the marker, so whatever follows the marker on its own line is
        // the first line read. lues counts the consumed lines so that the rest of the text can be
        // rebuilt without them.
        string[] lignes = texte.Substring(debut + marque.Length).ReplaceLineEndings(StringResources.GetString242()).Split('\n');
        int lues = 0;
        foreach (string brute in lignes)
        {
            string ligne = brute.Trim().Trim('`');
            // Blank lines before the first item are consumed and skipped; the first blank line
            // after an item is consumed and ends the section.
            if (ligne == StringResources.GetString138())
            {
                lues++;
                if (elements.Count > 0)
                    break;
                continue;
            }

            Match element = Regex.Match(ligne, StringResources.aEP());
            // The first line that does not match the aEP() pattern ends the section and is kept in
            // the remaining text.
            if (!element.Success)
                break;

            lues++;
            elements.Add(element.Groups[1].Value.Replace(StringResources.kQ(), StringResources.GetString138()).Trim());
        }

        // For example, a marker at the end of its line followed by two items, a blank line and a
        // tail gives lues = 1 + 2 + 1 = 4, so only the tail remains after the section.
        string apres = string.Join(StringResources.GetString242(), lignes.Skip(lues)).Trim();
        string avant = texte.Substring(0, debut).TrimEnd();
        return (apres == StringResources.GetString138() ? avant : avant + StringResources.GetString274() + apres, elements);
    }

    public static (string Texte, List<string> Choix) Diagnostics(string texte)
    {
        (string reste, List<string> elements) = ExtractBulletSection(texte, StringResources.mh());
        var choix = new List<string>();

        foreach (string element in elements)
        {
            // An item is marked as advised when it starts with ★ or contains aEp(). The ★ is
            // removed, aEQ() matches are replaced, and advised items are prefixed with aEq().
            bool conseille = element.StartsWith('★') || element.Contains(StringResources.aEp(), StringComparison.OrdinalIgnoreCase);
            string libelle = Regex.Replace(element.TrimStart('★', ' '), StringResources.aEQ(), StringResources.GetString197(), RegexOptions.IgnoreCase).Trim();
            // Empty labels are dropped, and at most four choices are kept; items after the fourth
            // are ignored but still removed from the text.
            if (libelle != StringResources.GetString138() && choix.Count < 4)
                choix.Add(conseille ? StringResources.aEq() + libelle : libelle);
        }

        return (reste, choix);
    }

    public static (string Texte, List<string> Elements) ExtractBulletList(string texte)
    {
        return ExtractBulletSection(texte, StringResources.mi());
    }

    public static (string Texte, List<string> Elements) ExtractNumberedList(string texte)
    {
        return ExtractBulletSection(texte, StringResources.mJ());
    }

    public static (string Texte, string? Premier) ExtractFirstMatch(string texte)
    {
        (string reste, List<string> elements) = ExtractBulletSection(texte, StringResources.mj());
        // Returns the first item with content once its bullets are stripped, or null when none has
        // any.
        return (reste, elements.Select(DelegateCache.Instance.StripBullets).FirstOrDefault(DelegateCache.Instance.HasContent));
    }

    public static (string Texte, List<string> Elements) ExtractCheckItems(string texte)
    {
        (string reste, List<string> elements) = ExtractBulletSection(texte, StringResources.mI());
        // Keeps at most eight items that pass HasLaunchButton; all items of the section are still
        // removed from the text.
        return (reste, elements.Where(DelegateCache.Instance.HasLaunchButton).Take(8).ToList());
    }

    public static (string Texte, bool Premier, bool Second, bool Troisieme) ExtractFlags(string texte)
    {
        (string reste, bool premier, bool second, bool troisieme) = ExtractFlagsAndStrip(texte);
        return (reste, premier, second, troisieme);
    }

    public static (string Texte, bool Premier, bool Second, bool Troisieme) ExtractFlagsAndStrip(string texte)
    {
        bool premier = texte.Contains(StringResources.aER());
        bool second = texte.Contains(StringResources.aEr());
        bool troisieme = texte.Contains(StringResources.aES());
        if (!premier && !second && !troisieme)
            return (texte, false, false, false);

        // For each marker, the copy wrapped in mg() on both sides is removed first, then any bare
        // copy, so no stray mg() is left around a removed marker.
        foreach (string marque in new[] { StringResources.aER(), StringResources.aEr(), StringResources.aES() })
        {
            texte = texte.Replace(StringResources.mg() + marque + StringResources.mg(), StringResources.GetString138())
                         .Replace(marque, StringResources.GetString138());
        }

        // Only trailing whitespace is trimmed. When no marker is present, the text comes back
        // untouched, trailing whitespace included.
        return (texte.TrimEnd(), premier, second, troisieme);
    }

    internal static string? ResolveCreditBanner(AppSettings config, string erreur)
    {
        // The banner is shown only when all of these hold: credit saving is on, the provider is
        // the default one, the current model is not accessible, the error is empty or contains
        // GetString220() or GetString221(), and the aEs() variable is unset or empty.
        if (!config.EconomiserCredit
            || ModelRouter.ProviderOf(config) != default
            || ModelRouter.HasAccessToCurrent(config)
            || (erreur != StringResources.GetString138()
                && !erreur.Contains(StringResources.GetString220(), StringComparison.OrdinalIgnoreCase)
                && !erreur.Contains(StringResources.GetString221(), StringComparison.OrdinalIgnoreCase))
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(StringResources.aEs())))
            return null;

        return StringResources.GetString222();
    }
}
