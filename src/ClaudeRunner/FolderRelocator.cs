using System;
using System.Linq;
using Resources;
using IdeaBoard2;
using App.Drawing;
using App.Planning;

namespace ClaudeRunner;

/// <summary>
/// Déplacement du dossier de données vers une autre cible : contrôle de la
/// cible, copie vérifiée des éléments, puis reprise au démarrage d'un
/// déplacement demandé ou d'un dossier introuvable.
/// </summary>
internal static class FolderRelocator
{
    /// <summary>Le nom du fichier d'emplacement.</summary>
    public const string Renvoi = "emplacement.txt";
    private const string Ordre = "deplacement.txt";
    private const string NomDossier = "Crew Workbench";

    /// <summary>
    /// Le chemin du dossier dans la cible choisie : son nom y est ajouté
    /// s'il n'y figure pas déjà.
    /// </summary>
    public static string ResolveFolderPath(string path) {
        path = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
        if (!System.IO.Path.GetFileName(path).Equals(StringResources.GetString161(), System.StringComparison.OrdinalIgnoreCase)) {
            return System.IO.Path.Combine(path, StringResources.GetString161());
        }
        // If the last segment already carries the folder name, the path is returned as is, so
        // choosing the folder itself does not nest it twice.
        return path;
    }

    /// <summary>
    /// Trailing separators are dropped so that "D:\x\" and "D:\x" compare equal; a drive root keeps
    /// its separator because GetFullPath leaves it.
    /// </summary>
    private static string NormalizePath(string path) => System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);

    /// <summary>
    /// Paths are compared without regard to case, as on the Windows file system.
    /// </summary>
    private static bool IsSamePath(string first, string second) => string.Equals(NormalizePath(first), NormalizePath(second), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// La raison pour laquelle le dossier ne peut pas partir vers la cible,
    /// ou null s'il peut.
    /// </summary>
    public static string? CheckDestination(string target, long size) {
        string current = NormalizePath(AppPaths.Dossier);
        // Moving the folder onto itself is refused before any disk check.
        if (IsSamePath(target, current)) return StringResources.XI();
        string normalized = NormalizePath(target);
        // A target inside the current folder is refused, since copying the folder into itself
        // would recurse through the new copies.
        if (normalized.StartsWith(current + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase)) return StringResources.Xi();
        // An existing data folder elsewhere would be overwritten; the origin is exempt because
        // moving back home is allowed.
        if (!IsSamePath(target, AppPaths.Origine) && AppPaths.IsDataFolder(target)) return StringResources.uW() + target + StringResources.XJ();
        try {
            // GetPathRoot can reject a malformed target with ArgumentException, which the filter
            // below turns into a message instead of a crash.
            System.IO.DriveInfo drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(NormalizePath(target)));
            if (!drive.IsReady) return StringResources.Xj() + drive.Name + StringResources.XK();
            // The data size plus a 50 MiB margin (52428800 bytes) must fit, so a 1 GB folder needs
            // about 1.05 GB free.
            if (drive.AvailableFreeSpace < size + 52428800L) {
                return StringResources.Xk() + drive.Name + StringResources.XL() + FormatSize(size) + StringResources.Xl() + FormatSize(drive.AvailableFreeSpace) + StringResources.GetString232();
            }
        } catch (System.Exception error) when (error is System.ArgumentException or System.IO.IOException or System.UnauthorizedAccessException) {
            return StringResources.XM();
        }
        return null;
    }

    /// <summary>Enregistre la demande de déplacement, appliquée au prochain démarrage.</summary>
    public static void WritePendingRequest(string target) => System.IO.File.WriteAllText(System.IO.Path.Combine(AppPaths.Dossier, StringResources.Xm()), NormalizePath(target));

    /// <summary>
    /// La taille des éléments, le poids qu'il coûte de les déplacer.
    /// </summary>
    public static long MeasureFolderSize(string folder) => Elements.Sum(element => MeasureEntry(System.IO.Path.Combine(folder, element)));

    /// <summary>
    /// An unreadable entry counts as zero rather than aborting the whole measurement.
    /// </summary>
    private static long MeasureEntry(string path) {
        try {
            return System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length :
                System.IO.Directory.Exists(path) ? new System.IO.DirectoryInfo(path).EnumerateFiles(StringResources.wy(), System.IO.SearchOption.AllDirectories).Sum(file => file.Length) : 0;
        } catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException) {
            return 0;
        }
    }

    /// <summary>
    /// A single file counts as one, a missing entry as zero, so source and copy compare the same
    /// way in the check after copying.
    /// </summary>
    private static int CountFiles(string path) {
        if (System.IO.File.Exists(path)) return 1;
        if (!System.IO.Directory.Exists(path)) return 0;
        return System.IO.Directory.EnumerateFiles(path, StringResources.wy(), System.IO.SearchOption.AllDirectories).Count();
    }

    /// <summary>La taille lisible d'un nombre d'octets.</summary>
    public static string FormatSize(long bytes) {
        if (bytes < 1L * 1024 * 1024 * 1024) {
            return bytes < 1L * 1024 * 1024
                ? $"{System.Math.Max(1L, bytes / 1024)}{StringResources.XN()}"
                : $"{(bytes / 1048576.0).ToString(StringResources.GetString236())}{StringResources.Xn()}";
        }
        return $"{(bytes / 1073741824.0).ToString(StringResources.pl())}{StringResources.XO()}";
    }

    public static readonly string[] Elements = new[] { StringResources.Xv(), StringResources.XW(), StringResources.Pe(), StringResources.Xw(), StringResources.XX() };

    /// <summary>
    /// Applique au démarrage un déplacement demandé puis relance le programme,
    /// ou traite le cas d'un dossier introuvable. Vrai si le programme doit
    /// s'arrêter.
    /// </summary>
    public static bool TryApplyPendingMove(string[] args) {
        // A moved folder that no longer exists takes precedence over any pending request, since
        // the request file would live in it.
        if (AppPaths.Deplace && !System.IO.Directory.Exists(AppPaths.Dossier)) return HandleMissingFolder(args);
        string requestFile = System.IO.Path.Combine(AppPaths.Dossier, StringResources.Xm());
        if (!System.IO.File.Exists(requestFile)) return false;
        // Le programme n'a pas encore lu sa langue, on la prend où il la met.
        Translator.SetLanguage(AppSettings.LoadSettings().Langue);
        string target;
        try {
            target = System.IO.File.ReadAllText(requestFile).Trim();
            // The request is deleted before the move starts, so a failed or interrupted move is
            // not retried at every start.
            System.IO.File.Delete(requestFile);
        } catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException) {
            ErrorReporter.Report(error, false);
            return false;
        }
        if (target == StringResources.GetString138()) return false;
        // ShowDialog blocks until the dialog closes itself after the copy, successful or not.
        using (ProgressDialog dialog = new ProgressDialog(AppPaths.Dossier, target)) {
            dialog.ShowDialog();
            if (dialog.Erreur is not null) {
                System.Windows.Forms.MessageBox.Show(Translator.Translate(StringResources.Xo() + target + StringResources.dy() + dialog.Erreur + StringResources.XP() + AppPaths.Dossier + StringResources.Xp()), StringResources.GetString161(),
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                // On failure the program carries on from the current folder, which the move has
                // left untouched.
                return false;
            }
        }
        // Restarting lets the program read its paths afresh from the new location; true tells the
        // caller to stop this instance.
        Restart(args);
        return true;
    }

    private static void Restart(string[] args) {
        // Arguments containing spaces are quoted again so the new process receives them as they
        // were split.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.Environment.ProcessPath!,
            string.Join(StringResources.GetString197(), args.Select(arg => arg.Contains(' ') ? StringResources.GetString196() + arg + StringResources.GetString196() : arg))) { UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>
    /// Le dossier de données est introuvable : l'utilisateur réessaie, revient
    /// au dossier d'origine ou quitte.
    /// </summary>
    private static bool HandleMissingFolder(string[] args) {
        Translator.SetLanguage(StringResources.fZ());
        // The three choices are the message box's Retry (the folder may have been brought back),
        // Ignore (go back to the origin folder) and Abort (quit); the text names them.
        // Retrying simply shows the dialog again; the loop ends once the folder reappears, and
        // false lets startup continue.
        while (!System.IO.Directory.Exists(AppPaths.Dossier)) {
            // Le dialogue se construit à chaque tour.
            var rep = System.Windows.Forms.MessageBox.Show(
                Translator.Translate(StringResources.XR()) + System.Environment.NewLine + System.Environment.NewLine
                + Translator.Translate(StringResources.Xr() + AppPaths.Dossier + StringResources.XS() + StringResources.Xs()
                    + AppPaths.Origine + StringResources.XT() + StringResources.Xt())
                + System.Environment.NewLine + System.Environment.NewLine
                + Translator.Translate(StringResources.XQ()) + " / " + Translator.Translate(StringResources.Xq()) + " / " + Translator.Translate(StringResources.GetString173()),
                StringResources.GetString161(), System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore, System.Windows.Forms.MessageBoxIcon.Warning);
            if (rep == System.Windows.Forms.DialogResult.Abort) return true;
            if (rep == System.Windows.Forms.DialogResult.Ignore) {
                try {
                    // Deleting the location file at the origin makes the next start use the origin
                    // folder again.
                    System.IO.File.Delete(System.IO.Path.Combine(AppPaths.Origine, StringResources.XU()));
                } catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException) {
                    System.Windows.Forms.MessageBox.Show(error.Message, StringResources.GetString161(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return true;
                }
                Restart(args);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Copie les éléments puis les contrôle ; en cas d'échec les copies sont
    /// retirées. Ensuite l'emplacement est noté à l'origine et les éléments
    /// de la source sont supprimés.
    /// </summary>
    public static void MoveElements(string source, string destination, IProgress<double> progress) {
        System.IO.Directory.CreateDirectory(destination);
        // The total is at least 1 so progress never divides by zero when the elements are empty.
        long total = Math.Max(1, MeasureFolderSize(source));
        long copied = 0;
        try {
            foreach (string element in Elements) {
                string sourcePath = System.IO.Path.Combine(source, element);
                string destinationPath = System.IO.Path.Combine(destination, element);
                void CopyFile(string from, string to) {
                    // Existing files at the target are overwritten, so a leftover partial copy
                    // does not block a new attempt.
                    System.IO.File.Copy(from, to, true);
                    copied += new System.IO.FileInfo(from).Length;
                    progress.Report(Math.Min(1, (double)copied / total));
                }
                if (System.IO.File.Exists(sourcePath)) {
                    CopyFile(sourcePath, destinationPath);
                } else if (System.IO.Directory.Exists(sourcePath)) {
                    System.IO.Directory.CreateDirectory(destinationPath);
                    // Subfolders are created first so that empty folders are copied too, not just
                    // those holding files.
                    foreach (string subfolder in System.IO.Directory.EnumerateDirectories(sourcePath, StringResources.wy(), System.IO.SearchOption.AllDirectories)) {
                        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(destinationPath, System.IO.Path.GetRelativePath(sourcePath, subfolder)));
                    }
                    foreach (string file in System.IO.Directory.EnumerateFiles(sourcePath, StringResources.wy(), System.IO.SearchOption.AllDirectories)) {
                        CopyFile(file, System.IO.Path.Combine(destinationPath, System.IO.Path.GetRelativePath(sourcePath, file)));
                    }
                }
            }
            // Le nombre et la taille des fichiers par élément font foi
            // contre toute disparition.
            foreach (string element in Elements) {
                if (CountFiles(System.IO.Path.Combine(source, element)) != CountFiles(System.IO.Path.Combine(destination, element))
                    || MeasureEntry(System.IO.Path.Combine(source, element)) != MeasureEntry(System.IO.Path.Combine(destination, element))) {
                    throw new System.IO.IOException(Translator.Translate(StringResources.Xu() + element + StringResources.XV()));
                }
            }
        } catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException) {
            // Cleanup failures are ignored so the original error is the one rethrown.
            foreach (string element in Elements) {
                try {
                    string copyPath = System.IO.Path.Combine(destination, element);
                    if (System.IO.File.Exists(copyPath)) {
                        System.IO.File.Delete(copyPath);
                    } else if (System.IO.Directory.Exists(copyPath)) {
                        System.IO.Directory.Delete(copyPath, true);
                    }
                } catch (System.Exception cleanupError) when (cleanupError is System.IO.IOException or System.UnauthorizedAccessException) {
                }
            }
            throw;
        }

        // The location file is written only after the copy is checked, so the pointer never leads
        // to an incomplete copy.
        string locationFile = System.IO.Path.Combine(AppPaths.Origine, StringResources.XU());
        if (IsSamePath(destination, AppPaths.Origine)) {
            // Chez soi le déplacement est fini, il ne reste rien à rapporter.
            System.IO.File.Delete(locationFile);
        } else {
            System.IO.File.WriteAllText(locationFile, NormalizePath(destination));
        }
        // A source element that cannot be deleted is reported but does not undo the move, since
        // the copy is already in use.
        foreach (string element in Elements) {
            try {
                string oldPath = System.IO.Path.Combine(source, element);
                if (System.IO.File.Exists(oldPath)) {
                    System.IO.File.Delete(oldPath);
                } else if (System.IO.Directory.Exists(oldPath)) {
                    System.IO.Directory.Delete(oldPath, true);
                }
            } catch (System.Exception deleteError) when (deleteError is System.IO.IOException or System.UnauthorizedAccessException) {
                ErrorReporter.Report(deleteError, false);
            }
        }
        try {
            // The origin folder is kept even when empty because it holds the location file.
            if (!IsSamePath(source, AppPaths.Origine) && System.IO.Directory.Exists(source) && !System.IO.Directory.EnumerateFileSystemEntries(source).Any()) {
                System.IO.Directory.Delete(source);
            }
        } catch (System.Exception folderError) when (folderError is System.IO.IOException or System.UnauthorizedAccessException) {
            // Resté seul, un dossier vide ne gêne pas.
        }
    }
}
