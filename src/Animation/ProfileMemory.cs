/*
 * Keeps what tasks learn in a profile file shared by every project and in one sheet file per
 * project, both under the app data folder. BuildLearningPrompt reads both files into prompt parts.
 * ParseLearnedLines takes "key: text" lines, routes each to the profile, the project sheet or a
 * guide file, and appends it through AppendLearned. AppendLearned skips text whose letters and
 * digits already match an existing bullet. When config.Apprendre is off, prompt building and
 * folder creation do nothing. File and access errors are reported through ErrorReporter and do not
 * propagate, except in AppendLearned, whose caller catches them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using App.Drawing;
using App.Planning;
using Domain;
using Resources;

namespace Animation;

/// <summary>Ce que les tâches retiennent : le profil commun à tous les projets et une fiche par projet.</summary>
internal static class ProfileMemory
{
    public const string Marque = "<<APPRIS>>";
    public const string SectionGuide = "## Ce que les tâches ont appris";
    /// <summary>
    /// A file longer than 6000 characters is not inlined in the prompt; only its path is given.
    /// </summary>
    private const int TailleDansConsigne = 6000;
    /// <summary>
    /// Above 4500 characters, an extra part naming the file is added, whether or not the file was
    /// inlined.
    /// </summary>
    private const int TailleAResserrer = 4500;

    public static string DossierProfil => Path.Combine(AppPaths.Donnees, StringResources.GetString258());

    public static string Profil => Path.Combine(DossierProfil, StringResources.GetString259());

    public static string DossierFiches => Path.Combine(AppPaths.Donnees, StringResources.GetString260());

    public static string GetSheetPath(Project projet)
    {
        // Characters that are invalid in file names become '_'.
        var nom = string.Concat(projet.Nom.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        // The suffix is the first 6 hex digits of a SHA-1 of the folder path, trimmed, without
        // trailing separators and lowercased. "C:\Proj\" and "c:\proj" therefore share a sheet,
        // while two projects with the same name in different folders get separate files.
        var empreinte = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(projet.Dossier.Trim().TrimEnd('\\', '/').ToLowerInvariant()))).Substring(0, 6).ToLowerInvariant();
        // When the cleaned name equals the GetString138 resource, a fallback name resource is used
        // instead.
        return Path.Combine(DossierFiches, (nom == StringResources.GetString138() ? StringResources.GetString261() : nom) + StringResources.GetString262() + empreinte + StringResources.GetString263());
    }

    private static string ReadFile(string chemin)
    {
        try
        {
            // A missing file and a read failure both return the GetString138 resource, so callers
            // treat them the same way.
            return File.Exists(chemin) ? File.ReadAllText(chemin).Trim() : StringResources.GetString138();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
            return StringResources.GetString138();
        }
    }

    public static IEnumerable<string> EnsureLearningFolders(AppSettings config)
    {
        // Returns the two folders only when both were created; otherwise returns nothing.
        if (!config.Apprendre)
        {
            return Array.Empty<string>();
        }
        try
        {
            Directory.CreateDirectory(DossierProfil);
            Directory.CreateDirectory(DossierFiches);
            return [DossierProfil, DossierFiches];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
            return Array.Empty<string>();
        }
    }

    public static string? BuildLearningPrompt(Project projet, AppSettings config, string? guide)
    {
        if (!config.Apprendre)
        {
            return null;
        }

        var parties = new List<string>();
        var fiche = GetSheetPath(projet);
        // Parts are ordered profile, then project sheet, then the instructions part.
        AddPart(Profil, StringResources.GetString264());
        AddPart(fiche, StringResources.GetString265());
        // The guide-specific pieces are included only when a guide path is given. The part ends
        // with both file paths, so the model knows where to write.
        parties.Add(string.Concat(
            StringResources.GetString266(),
            guide == null ? StringResources.GetString138() : StringResources.GetString267(),
            StringResources.GetString268(),
            guide == null ? StringResources.GetString138() : StringResources.GetString269(),
            StringResources.GetString270(),
            StringResources.GetString271() + Profil + StringResources.GetString272() + fiche + StringResources.GetString273()));
        return string.Join(StringResources.GetString274(), parties);

        void AddPart(string chemin, string titre)
        {
            var texte = ReadFile(chemin);
            // Lines that start with any of the three resource prefixes are ignored when judging
            // content. If nothing is left, the file adds no part at all.
            var utile = string.Join(StringResources.GetString242(), texte.ReplaceLineEndings(StringResources.GetString242()).Split('\n')
                .Where(ligne => !ligne.StartsWith(StringResources.GetString8504()) && !ligne.StartsWith(StringResources.GetString8505()) && !ligne.StartsWith(StringResources.GetString8506()))).Trim();
            if (utile == StringResources.GetString138())
            {
                return;
            }

            // The size tests use the raw text, not the filtered text. A 7000-character file gets
            // the path-only part plus the extra part. A 5000-character file is inlined and also
            // gets the extra part.
            parties.Add(texte.Length > TailleDansConsigne
                ? titre + StringResources.GetString289() + chemin + StringResources.GetString290()
                : titre + StringResources.GetString291() + chemin + StringResources.GetString292() + utile);
            if (texte.Length > TailleAResserrer)
            {
                parties.Add(StringResources.GetString293() + chemin + StringResources.GetString294());
            }
        }
    }

    public static List<string> ParseLearnedLines(Project projet, string? guide, IEnumerable<string> lignes)
    {
        var retenues = new List<string>();
        foreach (var ligne in lignes)
        {
            // The key ends at the first ':' or '|'. A line with no separator, or one at position
            // 0, is skipped.
            var separateur = ligne.IndexOfAny(new[] { ':', '|' });
            if (separateur <= 0)
            {
                continue;
            }

            var cle = ligne.Substring(0, separateur).Trim().ToLowerInvariant();
            // Surrounding guillemets, double quotes and spaces are stripped. Text shorter than 4
            // characters is dropped.
            var texte = ligne.Substring(separateur + 1).Trim().Trim('«', '»', '"', ' ');
            if (texte.Length < 4)
            {
                continue;
            }

            // Line breaks are replaced so that each note stays on one bullet line, capped at 300
            // characters.
            texte = TextFormatter.Truncate(texte.ReplaceLineEndings(StringResources.GetString197()), 300);

            (string? Chemin, string Nom, string Entete) cible;
            // Keys are compared after lowercasing. Two keys target the profile and two target the
            // sheet. The guide key counts only when a guide path is given, and any other key
            // leaves the path null so the line is skipped.
            if (cle == StringResources.GetString258() || cle == StringResources.GetString275())
            {
                cible = (Profil, StringResources.GetString279(), StringResources.GetString280());
            }
            else if (cle == StringResources.GetString276() || cle == StringResources.GetString277())
            {
                cible = (GetSheetPath(projet), StringResources.GetString281(), string.Concat(StringResources.GetString282(), projet.Nom, StringResources.GetString283()));
            }
            else if (cle == StringResources.GetString278() && guide != null)
            {
                cible = (guide, StringResources.GetString284(), StringResources.GetString138());
            }
            else
            {
                cible = (null, StringResources.GetString138(), StringResources.GetString138());
            }

            if (cible.Chemin == null)
            {
                continue;
            }

            try
            {
                // Only newly written notes are reported back, because duplicates return false. A
                // write error on one line is reported, and the remaining lines are still
                // processed.
                if (AppendLearned(cible.Chemin, cible.Entete, texte, cible.Chemin == guide))
                {
                    retenues.Add(string.Concat(StringResources.GetString285(), cible.Nom, StringResources.GetString235(), texte));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorReporter.Report(ex, false);
            }
        }
        return retenues;
    }

    private static bool AppendLearned(string chemin, string entete, string texte, bool estGuide)
    {
        // A file that does not exist yet starts from the header.
        var contenu = File.Exists(chemin) ? File.ReadAllText(chemin).ReplaceLineEndings(StringResources.GetString242()) : entete;
        // Duplicates are detected by the letters and digits of existing bullet lines only, not of
        // headers or other text.
        if (SplitCleanLines(contenu).Any(existante => IsSameKey(existante, texte)))
        {
            return false;
        }

        contenu = contenu.TrimEnd();
        // A guide without the marker text first gets a section resource appended, and only once.
        if (estGuide && !contenu.Contains(StringResources.GetString286(), StringComparison.Ordinal))
        {
            contenu += StringResources.GetString287();
        }

        var lignes = contenu.Split('\n');
        // The separator before the new bullet depends on whether the last line is already a
        // bullet.
        contenu = contenu
            + (lignes[lignes.Length - 1].TrimStart().StartsWith(StringResources.GetString288()) ? StringResources.GetString242() : StringResources.GetString274())
            + StringResources.GetString288()
            + texte
            + StringResources.GetString242();
        // The directory is created because a new profile or sheet folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        FileWriter.WriteAtomic(chemin, contenu);
        return true;
    }

    public static void OpenProfile()
    {
        try
        {
            // The profile is seeded with its header on first open, so the shell has a file to
            // open.
            if (!File.Exists(Profil))
            {
                Directory.CreateDirectory(DossierProfil);
                FileWriter.WriteAtomic(Profil, StringResources.GetString280());
            }
            // UseShellExecute opens the file with its default handler. A missing handler surfaces
            // as the Win32Exception caught below.
            Process.Start(new ProcessStartInfo(Profil) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            ErrorReporter.Report(ex, true);
        }
    }

    public static void OpenSheetsFolder()
    {
        try
        {
            Directory.CreateDirectory(DossierFiches);
            Process.Start(new ProcessStartInfo(DossierFiches) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            ErrorReporter.Report(ex, true);
        }
    }

    public static IEnumerable<string> SplitCleanLines(string texte)
    {
        // Only lines that start with either bullet prefix are kept, and their first two characters
        // are removed.
        return texte.ReplaceLineEndings(StringResources.GetString242()).Split('\n')
            .Select(ligne => ligne.Trim())
            .Where(ligne => ligne.StartsWith(StringResources.GetString288()) || ligne.StartsWith(StringResources.GetString8507()))
            .Select(ligne => ligne.Substring(2).Trim());
    }

    /// <summary>
    /// Case, spaces and punctuation are ignored, so "Use tabs." and "use  TABS" are the same note.
    /// </summary>
    public static bool IsSameKey(string premier, string second)
        => KeyOf(premier) == KeyOf(second);

    private static string KeyOf(string texte)
        => string.Concat(texte.ToLowerInvariant().Where(char.IsLetterOrDigit));
}
