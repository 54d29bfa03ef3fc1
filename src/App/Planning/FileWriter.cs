using System.IO;
using System.Text.RegularExpressions;
using App.Drawing;
using Domain;
using Resources;

namespace App.Planning;

/// <summary>
/// Mécaniques de fichiers : retrouver les dossiers cités dans un texte, écrire un fichier sans
/// jamais le laisser à moitié écrit, conserver des sauvegardes des données.
/// </summary>
static partial class FileWriter
{
    /// <summary>
    /// Cherche un chemin commençant par une lettre de lecteur dans un texte.
    /// </summary>
    private static Regex? drivePathPatternCache;
    private static Regex DrivePathPattern() => drivePathPatternCache ??= new Regex(@"[A-Za-z]:\\[^\r\n«»""<>|*?]*");

    /// <summary>
    /// Returns each existing folder once, compared case-insensitively, in order of first mention.
    /// Blank or null text gives an empty list, and a bare drive root such as "C:\" is never kept.
    /// </summary>
    public static List<string> FindFolders(string texte)
    {
        List<string> aa = [];
        if (string.IsNullOrWhiteSpace(texte))
        {
            return aa;
        }

        foreach (Match ah in DrivePathPattern().Matches(texte))
        {
            string ac = TrimPunctuation(ah.Value);

            // Le texte capturé peut déborder du chemin (nom de fichier, mots collés derrière) : on
            // remonte jusqu'à un dossier qui existe vraiment.
            while (ac.Length > 3 && !Directory.Exists(ac))
            {
                // A match that names a file resolves to the folder holding it, without trimming
                // further.
                if (File.Exists(ac))
                {
                    ac = Path.GetDirectoryName(ac) ?? StringResources.GetString138();
                    break;
                }

                // On retire le dernier élément (séparé par espace ou barre inverse) et on réessaie.
                int ad = ac.LastIndexOfAny([' ', '\\']);
                // A cut at index 2 or less would remove the drive prefix itself, so the candidate
                // is abandoned instead.
                ac = ad > 2 ? TrimPunctuation(ac[..ad]) : StringResources.GetString138();
            }

            // The trailing backslash is dropped so "C:\a\" and "C:\a" count as one folder.
            ac = ac.TrimEnd('\\');
            if (ac.Length > 3 && Directory.Exists(ac) && !aa.Contains(ac, StringComparer.OrdinalIgnoreCase))
            {
                aa.Add(ac);
            }
        }

        return aa;
    }

    /// <summary>
    /// Écrit un fichier en passant par un fichier jumeau puis un remplacement : un crash ne laisse
    /// jamais un JSON tronqué derrière lui.
    /// </summary>
    public static void WriteAtomic(string aa, string ab)
    {
        // Fichiers jumeaux de même dossier que la cible : l'écriture atomique ne fonctionne que si les
        // données temporaires partagent leur volume avec leur destination.
        Directory.CreateDirectory(Path.GetDirectoryName(aa)!);
        string ac = aa + StringResources.TempSuffix();
        // Content goes to the twin first. If the write fails, the target keeps its previous
        // content.
        File.WriteAllText(ac, ab);
        // Overwrite is required: the target usually exists already, and the move replaces it in
        // one step.
        File.Move(ac, aa, true);
    }

    /// <summary>
    /// Copie les fichiers de données dans un dossier de sauvegarde horodaté.
    /// </summary>
    public static void Backup(string aa)
    {
        // Pending project writes are flushed first so the copies hold the latest state.
        ProjectStore.FlushWrites();
        try
        {
            string aj = AppPaths.Sauvegardes;
            // Pruning below sorts folders by name, so this date prefix must sort in chronological
            // order.
            string ab = Path.Combine(aj, $"{DateTime.Now.ToString(StringResources.BackupDateFormat())}{StringResources.BackupNameSeparator()}{aa}");
            Directory.CreateDirectory(ab);
            foreach (string af in Directory.GetFiles(AppPaths.Donnees, StringResources.ProjectFilePattern()))
            {
                File.Copy(af, Path.Combine(ab, Path.GetFileName(af)), true);
            }

            // Vingt sauvegardes suffisent : on écarte les plus anciennes.
            foreach (string al in Directory.GetDirectories(AppPaths.Sauvegardes).Order().SkipLast(20))
            {
                Directory.Delete(al, true);
            }
        }
        catch (Exception ah) when (ah is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ah);
        }
    }

    /// <summary>
    /// Garde une sauvegarde des fichiers avant qu'une nouvelle version ne les touche, et en fait une
    /// nouvelle quand la dernière a plus d'un jour.
    /// </summary>
    public static void BackupIfNeeded(AppSettings aa)
    {
        // Three components, e.g. 2.4.1, so a change in the fourth component does not count as a
        // new version.
        string ab = UpdateService.Actuelle.ToString(3);
        if (!File.Exists(AppPaths.Projets))
        {
            return;
        }

        // After a version change, the daily check is skipped; the pre-update backup covers that
        // day.
        if (aa.DerniereVersion != ab)
        {
            // Mise à jour : on conserve l'état d'avant sa propre migration.
            Backup(StringResources.UpdateBackupPrefix() + ab);
            AppSettings.SaveOverrides(new Dictionary<string, string> { [StringResources.VersionKey()] = ab });
            return;
        }

        // With no backup folder, the date is default, which is far enough in the past that a
        // backup is always taken.
        DateTime ac = Directory.Exists(AppPaths.Sauvegardes)
            ? Directory.GetDirectories(AppPaths.Sauvegardes).Select(Directory.GetCreationTime).DefaultIfEmpty().Max()
            : default;
        if (DateTime.Now - ac > TimeSpan.FromDays(1))
        {
            Backup(StringResources.DailyBackupLabel());
        }
    }

    /// <summary>
    /// Retire la ponctuation et les espaces qui suivent un chemin cité dans une phrase.
    /// </summary>
    internal static string TrimPunctuation(string aa)
    {
        // Example: "C:\Projets\app)." becomes "C:\Projets\app".
        return aa.TrimEnd().TrimEnd('.', ',', ';', ':', ')', '\'').TrimEnd();
    }
}
