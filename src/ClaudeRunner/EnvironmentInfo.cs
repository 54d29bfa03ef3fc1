/*
 * Collects the user's environment into one object of public fields, either live from this machine
 * (Detect) or from a folder holding a recorded layout (LoadFrom). Both paths fill the profile
 * folders, variables, drives with labels and known processes, so callers can treat a recorded
 * environment like the real one. Only LoadFrom fills RacinesSysteme. Variables and Processus
 * compare keys case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Resources;

namespace ClaudeRunner
{
    /// <summary>
    /// Environnement de l'utilisateur relu depuis un dossier : profil, variables, racines,
    /// processus et lecteurs.
    /// </summary>
    sealed class EnvironmentInfo
    {
        /// <summary>
        /// Keeps only process names listed in CloudPaths.ProcessusConnus, and the case-insensitive
        /// set collapses repeated instances into one entry.
        /// </summary>
        public static HashSet<string> RunningKnownProcesses()
        {
            var vues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Process.GetProcesses())
            {
                // Each Process is disposed after its name is read, whether or not it matched.
                using (p)
                    if (CloudPaths.ProcessusConnus.Contains(p.ProcessName))
                        vues.Add(p.ProcessName);
            }
            return vues;
        }

        /// <summary>
        /// The live environment of this machine: profile folders, environment variables, ready
        /// drives with their volume labels, and the known sync processes that are running.
        /// </summary>
        public static EnvironmentInfo Detect()
        {
            var u = new EnvironmentInfo
            {
                Profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Processus = RunningKnownProcesses(),
            };
            foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
                u.Variables[(string)variable.Key] = (string?)variable.Value ?? StringResources.GetString138();
            foreach (var lecteur in DriveInfo.GetDrives())
            {
                // IsReady or VolumeLabel can throw for some drives; such a drive is skipped and
                // the loop goes on.
                try
                {
                    if (lecteur.IsReady)
                        u.Lecteurs.Add((lecteur.RootDirectory.FullName, lecteur.VolumeLabel));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return u;
        }

        public string Profil = StringResources.GetString138(), Roaming = StringResources.GetString138(), Local = StringResources.GetString138();
        public Dictionary<string, string> Variables = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// In both Detect and LoadFrom, the first item is the drive's root path and the second is
        /// its label.
        /// </summary>
        public List<(string Sel, string Chemin)> Lecteurs = new();
        public List<(string Racine, string Chemin)> RacinesSysteme = new();
        public List<string> OneDriveRegistre = new();
        public HashSet<string> Processus = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// All files are read relative to dossier; the profile folders are built under a fixed
        /// subfolder of it.
        /// </summary>
        public static EnvironmentInfo LoadFrom(string dossier)
        {
            var u = new EnvironmentInfo
            {
                Profil = Path.Combine(dossier, StringResources.GetString258()),
                Roaming = Path.Combine(dossier, StringResources.GetString258(), StringResources.GetString3073(), StringResources.GetString3074()),
                Local = Path.Combine(dossier, StringResources.GetString258(), StringResources.GetString3073(), StringResources.GetString3075()),
            };
            foreach (var vu in ReadLines(StringResources.GetString3076()))
            {
                // Splitting at the first '=' only keeps values that contain '=' whole: "A=b=c"
                // gives key A and value "b=c". Lines without '=' are skipped.
                var deux = vu.Split('=', 2);
                if (deux.Length == 2) u.Variables[deux[0].Trim()] = deux[1].Trim();
            }
            foreach (var vu in ReadLines(StringResources.GetString3077()))
            {
                // Each system root is one line split at the first '|'; lines without '|' are
                // ignored.
                var deux = vu.Split('|', 2);
                if (deux.Length == 2) u.RacinesSysteme.Add((deux[0].Trim(), deux[1].Trim()));
            }
            foreach (var p in ReadLines(StringResources.GetString3078())) u.Processus.Add(p);
            var lecteurs = Path.Combine(dossier, StringResources.GetString3079());
            // Each subfolder is one drive; its label is read from a file inside it, or set to the
            // resource default when that file is absent.
            if (Directory.Exists(lecteurs))
                foreach (var chemin in Directory.GetDirectories(lecteurs))
                {
                    var info = Path.Combine(chemin, StringResources.GetString3080());
                    u.Lecteurs.Add((chemin + StringResources.GetString2783(),
                                    File.Exists(info) ? File.ReadAllText(info).Trim() : StringResources.GetString138()));
                }
            return u;
            // A missing file yields the resource default instead of throwing, so LoadFrom accepts
            // partial folders.
            string ReadText(string fichier) => File.Exists(Path.Combine(dossier, fichier))
                ? File.ReadAllText(Path.Combine(dossier, fichier)) : StringResources.GetString138();
            // Lines are trimmed, which also strips '\r' from CRLF files, and lines equal to the
            // resource default are dropped.
            IEnumerable<string> ReadLines(string fichier) => ReadText(fichier).Split('\n').Select(x => x.Trim())
                .Where(x => x != StringResources.GetString138());
        }
    }
}
