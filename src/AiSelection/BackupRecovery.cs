/*
 * Looks for earlier copies of the application's data, lets the user pick one, restores it, and
 * keeps a JSON history of launches. FindCopies runs ScanFolder over a fixed list of root folders,
 * each with its own depth limit, under one shared visited set and an 8-second deadline. ReadCopy
 * checks a single folder with the same file test. ProcessLaunch compares a launch record with the
 * current exe and data folder, then either logs, asks the user, or calls OfferRestore to copy
 * files with CopyFolder. RegisterLaunch returns the most recent record stored before the current
 * launch, after merging any pending draft.
 */
using System.Text.Json;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace AiSelection;

internal static class BackupRecovery
{
    /// <summary>
    /// Returns every copy found, newest first. Depth 0 checks only the root itself, and depth 1
    /// also checks its direct subfolders.
    /// </summary>
    public static List<Copie> FindCopies()
    {
        // Holds normalized full paths, compared case-insensitively, so a folder reached from two
        // roots is scanned once. For example, Desktop is scanned at depth 3 first and is then
        // skipped when the user profile scan reaches it.
        HashSet<string> vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<Copie> trouvees = new List<Copie>();
        // One deadline covers all roots, so later roots in the list may never be scanned if
        // earlier ones use up the time.
        DateTime limite = DateTime.Now.AddSeconds(8);
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        List<(string, int)> racines = new List<(string, int)>
        {
            (AppPaths.Exe, 0),
            (AppPaths.Commun, 0)
        };
        // The trailing separator is trimmed first so that GetDirectoryName returns the parent
        // folder rather than the same folder. It falls back to Exe when there is no parent.
        racines.Add((Path.GetDirectoryName(AppPaths.Exe.TrimEnd(Path.DirectorySeparatorChar)) ?? AppPaths.Exe, 2));
        racines.Add((Path.Combine(userProfile, StringResources.aiP()), 3));
        racines.Add((Path.GetTempPath(), 2));
        racines.Add((Environment.GetFolderPath(Environment.SpecialFolder.Desktop), 3));
        racines.Add((Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), 3));
        racines.Add((userProfile, 1));
        foreach (var (racine, profondeur) in racines)
        {
            // GetFolderPath returns an empty string for a special folder that is not available, so
            // such roots are skipped.
            if (racine.Length > 0 && Directory.Exists(racine))
            {
                ScanFolder(racine, profondeur, vus, trouvees, limite);
            }
        }
        // Sorted by the copy's last write time, so OfferRestore's FirstOrDefault picks the newest
        // one.
        return trouvees.OrderByDescending(g => g.Le).ToList();
    }

    /// <summary>
    /// Compares full paths with trailing separators removed and ignores case, so "C:\Data\" and
    /// "c:\data" are equal.
    /// </summary>
    private static bool SamePath(string premier, string second)
    {
        return string.Equals(
            Path.GetFullPath(premier).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These are folder names that ScanFolder never enters. Each is matched against a subfolder's
    /// own name, ignoring case.
    /// </summary>
    private static readonly HashSet<string> Ignores = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        StringResources.aDX(), StringResources.adc(), StringResources.oz(), StringResources.aDz(), StringResources.aGg(),
        StringResources.aDw(), StringResources.aGG(), StringResources.bAB(), StringResources.bAb(), StringResources.bAC(), StringResources.bAc()
    };

    /// <summary>
    /// Returns a sort key from 0 to 2, and lower values are scanned first. Because of the deadline,
    /// the rank decides which subfolders are reached before time runs out. A name matching none of
    /// the tests gets 2.
    /// </summary>
    internal static int RankFolder(string nom)
    {
        if (nom.Contains(StringResources.bAD(), StringComparison.OrdinalIgnoreCase) || nom.Contains(StringResources.lg(), StringComparison.OrdinalIgnoreCase)
            || nom.Contains(StringResources.bAd(), StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (nom.Contains(StringResources.Sr(), StringComparison.OrdinalIgnoreCase) || nom.StartsWith(StringResources.bAE(), StringComparison.OrdinalIgnoreCase)
            || nom.StartsWith(StringResources.bAe(), StringComparison.OrdinalIgnoreCase) || nom.StartsWith(StringResources.bAF(), StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        return 2;
    }

    private static void ScanFolder(string dossier, int profondeur, HashSet<string> vus, List<Copie> trouvees, DateTime limite)
    {
        // HashSet.Add both tests and records the folder, so a revisit or an expired deadline ends
        // the branch at once.
        if (DateTime.Now > limite || !vus.Add(Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar)))
        {
            return;
        }
        // A folder counts as a copy when this file exists under its XW() subfolder.
        string copie = Path.Combine(dossier, StringResources.XW(), StringResources.Bne());
        if (File.Exists(copie))
        {
            // The application's current data folder is never reported as a copy of itself.
            if (!SamePath(dossier, AppPaths.Dossier))
            {
                try
                {
                    // Only copies with at least one project are kept. An unreadable or malformed
                    // file is skipped without an error.
                    int projets = ProjectStore.ReadProjects(copie).Count;
                    if (projets > 0)
                    {
                        trouvees.Add(new Copie(dossier, projets, File.GetLastWriteTime(copie)));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                }
            }
            // When a folder holds the file, its subfolders are not searched, even if the folder
            // itself was not added.
            return;
        }
        if (profondeur == 0)
        {
            return;
        }
        List<string> enfants;
        try
        {
            // Skips ignored names, dot-prefixed names, system folders and reparse points such as
            // junctions. OrderBy is stable, so folders of equal rank keep their enumeration order.
            // ToList reads the whole listing inside the try block, so listing errors are caught
            // here.
            enfants = new DirectoryInfo(dossier).EnumerateDirectories()
                .Where(d => !Ignores.Contains(d.Name) && !d.Name.StartsWith('.') && (d.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                .OrderBy(d => RankFolder(d.Name))
                .Select(d => d.FullName)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // An unreadable folder ends only this branch. The scan goes on with sibling folders.
            return;
        }
        foreach (string enfant in enfants)
        {
            // Depth drops by one per level. A root at depth 3 leads to children at 2,
            // grandchildren at 1, and great-grandchildren at 0, which are only tested for the
            // file.
            ScanFolder(enfant, profondeur - 1, vus, trouvees, limite);
        }
    }

    /// <summary>
    /// Applies ScanFolder's file test to one folder, without the deadline or the current-folder
    /// check. Returns null when the file is missing, has no projects, or cannot be read.
    /// </summary>
    public static Copie ReadCopy(string dossier)
    {
        string copie = Path.Combine(dossier, StringResources.XW(), StringResources.Bne());
        try
        {
            if (File.Exists(copie) && ProjectStore.ReadProjects(copie) is {Count: > 0} projets)
            {
                return new Copie(dossier, projets.Count, File.GetLastWriteTime(copie));
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>La copie que l'utilisateur a choisi de reprendre au démarrage.</summary>
    public static Copie AReprendre { get; set; }

    /// <summary>Vrai quand l'application doit redémarrer après une reprise de copie.</summary>
    public static bool ProcessLaunch(bool reprendre, LaunchHistory.LaunchRecord vive)
    {
        // The property pattern matches any non-null record. The copy is therefore null when there
        // is no record, or when the record's data folder is the current one.
        Copie copie = vive is {Donnees: var donnees} && !SamePath(donnees, AppPaths.Dossier) ? ReadCopy(donnees) : null;
        // When the user asked for a restore, the offer goes ahead even with a null copy, and
        // OfferRestore then falls back to a full scan.
        if (reprendre)
        {
            return OfferRestore(copie);
        }
        // && binds tighter than ||, so this returns when there is no record, or when both the exe
        // and the data folder match the current ones.
        if (vive is null || SamePath(vive.Exe, AppPaths.Exe) && SamePath(vive.Donnees, AppPaths.Dossier))
        {
            return false;
        }
        // Same data folder but a different exe: the change is only logged.
        if (SamePath(vive.Donnees, AppPaths.Dossier))
        {
            ErrorLog.WriteLog(StringResources.BzQ() + AppPaths.Exe, $"{StringResources.Bzq()}{vive.Version}{StringResources.BzR()}{vive.Dernier:dd/MM/yyyy HH:mm}{StringResources.aCw()}{vive.Exe}{StringResources.GetString232()}", StringResources.Bzr() + AppPaths.Dossier + StringResources.GetString232());
            return false;
        }
        // A different data folder is logged before deciding whether to offer its copy.
        ErrorLog.WriteLog(StringResources.BzS(), $"{StringResources.Bzq()}{vive.Version}{StringResources.BzR()}{vive.Dernier:dd/MM/yyyy HH:mm}{StringResources.Bzs()}{vive.Exe}{StringResources.BzT()}{vive.Donnees}{StringResources.Bzt()}{AppPaths.Dossier}{StringResources.GetString232()}", StringResources.BzU());
        // The offer is made only when the copy is newer than the current projects file, or that
        // file is missing. For example, a copy written at 10:00 against a current file written at
        // 11:00 gives no offer.
        if (copie is null || File.Exists(AppPaths.Projets) && File.GetLastWriteTime(AppPaths.Projets) >= copie.Le)
        {
            return false;
        }
        // A Yes only stores the copy in AReprendre. Nothing is copied here, and false is still
        // returned, so no restart follows.
        if (MessageBox.Show(
            Translator.Translate($"{StringResources.Bzq()}{vive.Version}{StringResources.BzR()}{vive.Dernier:dd/MM/yyyy HH:mm}{StringResources.Bzu()}{vive.Exe}{StringResources.GetString274()}{StringResources.BzV()}{TextFormatter.FormatCount(copie.Projets, StringResources.GetString276())}{StringResources.Bzv()}{copie.Le:dd/MM/yyyy HH:mm}{StringResources.BzW()}{copie.Dossier}{StringResources.Bzw()}" + StringResources.BzX()),
            StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            AReprendre = copie;
        }
        return false;
    }

    /// <summary>
    /// Returns true when the caller should restart, which means after the files were copied or
    /// after a copy attempt failed. Returns false when there is nothing to restore or the user
    /// declines.
    /// </summary>
    private static bool OfferRestore(Copie aReprendre)
    {
        // With no given copy, it scans and takes the newest copy found.
        Copie copie = aReprendre ?? FindCopies().FirstOrDefault();
        if (copie is null)
        {
            return false;
        }
        string message = $"{StringResources.Bzx()}{copie.Dossier}{StringResources.GetString242()}{TextFormatter.FormatCount(copie.Projets, StringResources.GetString276())}{StringResources.Bzv()}{copie.Le:dd/MM/yyyy HH:mm}{StringResources.Ql()}";
        if (MessageBox.Show(Translator.Translate(message + StringResources.BzY()), StringResources.GetString161(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return false;
        }
        try
        {
            // The copy's Xv() file, when present, overwrites the current config. After that the
            // data folder is merged.
            if (File.Exists(Path.Combine(copie.Dossier, StringResources.Xv())))
            {
                File.Copy(Path.Combine(copie.Dossier, StringResources.Xv()), AppPaths.Config, true);
            }
            CopyFolder(Path.Combine(copie.Dossier, StringResources.XW()), AppPaths.Donnees);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
            MessageBox.Show(Translator.Translate(StringResources.Bzy() + ex.Message + StringResources.BzZ()), StringResources.GetString161(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // True is returned here too, although some files may have been copied before the
            // failure and others not.
            return true;
        }
    }

    /// <summary>
    /// Merges the source into the target recursively. Existing target files are kept unless their
    /// name ends with hB(). A subfolder named Pe() is skipped at every level.
    /// </summary>
    private static void CopyFolder(string source, string cible)
    {
        Directory.CreateDirectory(cible);
        foreach (string fichier in Directory.GetFiles(source))
        {
            string destination = Path.Combine(cible, Path.GetFileName(fichier));
            // A file missing from the target is copied. A file already present is overwritten only
            // when its name ends with hB().
            if (!File.Exists(destination) || Path.GetFileName(fichier).EndsWith(StringResources.hB(), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(fichier, destination, true);
            }
        }
        foreach (string sous in Directory.GetDirectories(source))
        {
            if (!Path.GetFileName(sous).Equals(StringResources.Pe(), StringComparison.OrdinalIgnoreCase))
            {
                CopyFolder(sous, Path.Combine(cible, Path.GetFileName(sous)));
            }
        }
    }

    /// <summary>Les projets à adopter lors d'une reprise de copie : inconnus du
    /// projets.json actuel. Les tâches encore en cours redeviennent en attente.</summary>
    public static List<Project> PrepareTasks(Copie copie, IEnumerable<Project> locaux)
    {
        // Local project folders are normalized the same way as in SamePath. In the Where clause,
        // connus.Add drops projects already held locally and also duplicates within the copy.
        // Projects with an empty Dossier are excluded before GetFullPath sees them.
        HashSet<string> connus = locaux.Select(p => Path.GetFullPath(p.Dossier).TrimEnd(Path.DirectorySeparatorChar)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToList runs the Where clause once, and that is where connus gets filled.
        List<Project> adoptes = ProjectStore.ReadProjects(Path.Combine(copie.Dossier, StringResources.XW(), StringResources.Bne())).Where(p =>
            p.Dossier.Length > 0 && connus.Add(Path.GetFullPath(p.Dossier).TrimEnd(Path.DirectorySeparatorChar))).ToList();
        // Task logs in the copy are looked up under this folder, named by task Id plus qH().
        string journaux = Path.Combine(copie.Dossier, StringResources.XW(), StringResources.GetString329());
        // The folder is created before the loop copies logs to each task's Journal path.
        Directory.CreateDirectory(AppPaths.Taches);
        foreach (Config2 tache in adoptes.SelectMany(p => p.Taches))
        {
            // Tasks are changed in place on the returned projects, so a task caught running in the
            // copy is queued again.
            if (tache.Statut == JobState.EnCours)
            {
                tache.Statut = JobState.EnAttente;
            }
            string journal = Path.Combine(journaux, tache.Id + StringResources.qH());
            try
            {
                // An existing log is never overwritten. A failed copy is reported, and the loop
                // moves on to the next task.
                if (File.Exists(journal) && !File.Exists(tache.Journal))
                {
                    File.Copy(journal, tache.Journal);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorReporter.Report(ex, false);
            }
        }
        return adoptes;
    }

    /// <summary>
    /// Shows a modal list and returns the chosen copy, or null when the user cancels or closes the
    /// dialog. At least one copy is needed, because setting SelectedIndex to 0 on an empty list
    /// throws.
    /// </summary>
    public static Copie ChooseCopy(IWin32Window proprio, List<Copie> copies)
    {
        Form fenetre = new Form
        {
            Text = Translator.Translate(StringResources.Bzz()),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Palette2.Fond,
            ForeColor = Palette2.Texte,
            ClientSize = new Size(760, 330),
            Font = new Font(StringResources.GetString162(), 9.5f),
            Icon = Palette2.Icone
        };
        try
        {
            Label texte = new Label
            {
                Dock = DockStyle.Top,
                Height = 58,
                Padding = new Padding(12, 12, 12, 0),
                ForeColor = Palette2.TexteDiscret,
                Text = Translator.Translate(StringResources.bAA())
            };
            ListBox liste = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(28, 28, 31),
                ForeColor = Palette2.Texte,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                HorizontalScrollbar = true,
                ItemHeight = 22,
                DrawMode = DrawMode.Normal
            };
            foreach (Copie copie in copies)
            {
                // Items are added in the same order as the copies list, so SelectedIndex maps
                // straight back into copies.
                liste.Items.Add(copie.Texte);
            }
            liste.SelectedIndex = 0;
            FlowLayoutPanel boutons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8)
            };
            Button reprendre = new Button
            {
                Text = Translator.Translate(StringResources.bAa()), DialogResult = DialogResult.OK, AutoSize = true,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(32, 60, 40), ForeColor = Palette2.Texte
            };
            reprendre.FlatAppearance.BorderColor = Palette2.Vert;
            Button nouveau = new Button
            {
                Text = Translator.Translate(StringResources.GetString210()), DialogResult = DialogResult.Cancel, AutoSize = true,
                FlatStyle = FlatStyle.Flat, ForeColor = Palette2.Texte
            };
            // The right-to-left flow puts the first button added, the resume button, at the far
            // right.
            boutons.Controls.AddRange([reprendre, nouveau]);
            Panel centrale = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 0) };
            centrale.Controls.Add(liste);
            // WinForms docks controls from the back of the collection first. The label and button
            // panel therefore take their edges, and the Fill panel at index 0 gets the remaining
            // space.
            fenetre.Controls.AddRange([centrale, boutons, texte]);
            fenetre.AcceptButton = reprendre;
            fenetre.CancelButton = nouveau;
            // Setting DialogResult on a modal form closes it, so a double-click accepts the
            // selection.
            liste.DoubleClick += (_, _) => fenetre.DialogResult = DialogResult.OK;
            // The selection is read after the dialog closes, but before the finally block disposes
            // the form.
            return fenetre.ShowDialog(proprio) == DialogResult.OK && liste.SelectedIndex >= 0
                ? copies[liste.SelectedIndex]
                : null;
        }
        finally
        {
            // Disposing the form also disposes the child controls added to it.
            fenetre?.Dispose();
        }
    }

    /// <summary>
    /// Dossier is the folder holding the copy, Projets is how many projects it has, and Le is the
    /// projects file's last write time.
    /// </summary>
    public sealed record Copie(string Dossier, int Projets, DateTime Le)
    {
        /// <summary>
        /// This text is shown as the list entry in ChooseCopy.
        /// </summary>
        public string Texte => Translator.Translate($"{Dossier}{StringResources.sk()}{TextFormatter.FormatCount(Projets, StringResources.GetString276())}{StringResources.Bzv()}{Le:dd/MM/yyyy HH:mm}");
    }

    /// <summary>
    /// Keeps launch records as indented JSON in AppPaths.Lancements, capped at the 60 most recent
    /// by Dernier.
    /// </summary>
    public static class LaunchHistory
    {
        private static string Fichier => AppPaths.Lancements;
        private static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true };

        /// <summary>
        /// There is one record per combination of exe, data folder and version. Premier is the
        /// first launch with that combination, and Dernier the latest.
        /// </summary>
        public sealed class LaunchRecord
        {
            public string Exe { get; set; } = String.Empty;
            public string Donnees { get; set; } = String.Empty;
            public string Version { get; set; } = String.Empty;
            public DateTimeOffset Premier { get; set; }
            public DateTimeOffset Dernier { get; set; }
        }

        /// <summary>
        /// A missing, unreadable or malformed file gives an empty list, and so does a file holding
        /// JSON null.
        /// </summary>
        public static List<LaunchRecord> LoadLaunches()
        {
            try
            {
                return File.Exists(Fichier) is false ? [] :
                    System.Text.Json.JsonSerializer.Deserialize<List<LaunchRecord>>(File.ReadAllText(Fichier), Options) ?? [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return [];
            }
        }

        /// <summary>Le lancement sur cet exécutable et ce bureau : le consigner ou
        /// mettre sa date à jour, puis l'écriture atomique pour que l'ouverture
        /// suivante lise un état sain si celle-ci est tuée en cours d'écriture.</summary>
        public static LaunchRecord RegisterLaunch(string version)
        {
            // The draft is merged first, so the load below already includes its records.
            MergePendingDraft();
            List<LaunchRecord> lancements = LoadLaunches();
            // Taken before the current record is updated, so this is the latest launch before this
            // one, possibly with the same combination. It is null when the history is empty.
            LaunchRecord precedent = lancements.MaxBy(l => l.Dernier);
            DateTimeOffset moment = DateTimeOffset.Now;
            const int max = 60;
            // The version must match exactly, so a new version creates a new record even with the
            // same exe and data folder.
            LaunchRecord vif = lancements.FirstOrDefault(l => SamePath(l.Exe, AppPaths.Exe) && SamePath(l.Donnees, AppPaths.Dossier) && l.Version == version);
            if (vif is null)
            {
                vif = new LaunchRecord { Exe = AppPaths.Exe, Donnees = AppPaths.Dossier, Version = version, Premier = moment };
                lancements.Add(vif);
            }
            vif.Dernier = moment;
            try
            {
                // Sorting oldest first and taking the last 60 drops the oldest records. With 61
                // records, the one with the earliest Dernier is lost.
                global::App.Planning.FileWriter.WriteAtomic(Fichier, System.Text.Json.JsonSerializer.Serialize(lancements.OrderBy(l => l.Dernier).TakeLast(max).ToList(), Options));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorReporter.Report(ex, false); // le démarrage ne s'arrête pas pour un journal
            }
            return precedent;
        }

        /// <summary>Un brouillon trouvé à côté du journal : ses lancements absents
        /// du journal y sont ajoutés, puis le brouillon est renommé.</summary>
        private static void MergePendingDraft()
        {
            // When this environment variable is set to a non-empty value, the draft is not merged
            // at all.
            if (Environment.GetEnvironmentVariable(StringResources.Bnc()) is {Length: > 0})
            {
                return;
            }
            // The draft is looked for in the same folder as the launch history file.
            string brouillon = Path.Combine(Path.GetDirectoryName(Fichier), StringResources.CDG());
            if (File.Exists(brouillon) is false)
            {
                return;
            }
            try
            {
                List<LaunchRecord> precedents = LoadLaunches();
                List<LaunchRecord> suivants = System.Text.Json.JsonSerializer.Deserialize<List<LaunchRecord>>(File.ReadAllText(brouillon), Options) ?? [];
                foreach (LaunchRecord lancement in suivants)
                {
                    // A draft record is added only when no record shares its exe, data folder and
                    // version. Existing records are kept as they are.
                    if (precedents.Any(l => SamePath(l.Exe, lancement.Exe) && SamePath(l.Donnees, lancement.Donnees) && l.Version == lancement.Version) is false)
                    {
                        precedents.Add(lancement);
                    }
                }
                global::App.Planning.FileWriter.WriteAtomic(Fichier, System.Text.Json.JsonSerializer.Serialize(precedents.OrderBy(l => l.Dernier).TakeLast(60).ToList(), Options));
                // The draft is renamed, overwriting any earlier renamed draft, so it is not merged
                // again. If the write above fails, the rename is skipped and the merge is retried
                // on the next launch.
                File.Move(brouillon, brouillon + StringResources.CDg(), true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                ErrorReporter.Report(ex, false);
            }
        }
    }
}
