/*
 * Decides whether the process should act as an update launcher, and finds and overwrites other
 * copies of the executable. Run checks for a marker argument or a matching process file name
 * before showing UpdateDialog. FindCopies gathers candidate paths from the installation folder,
 * from running processes named after either entry in Noms, and from launch history, then filters,
 * merges and sorts them. InstallAsync closes anything running from a chosen copy and then copies
 * the current executable onto it.
 */
using AiSelection;
using IdeaBoard2;
using Resources;
using System.Diagnostics;

namespace App.Planning
{
    internal static class Launcher
    {
        public static bool Run(string[] args)
        {
            // If there is no marker argument and the file name does not match, Run returns false
            // and does nothing else; with no marker, the dialog gets null instead of an argument
            // list.
            int index = Array.IndexOf(args, StringResources.Bgs());
            if (index < 0 && !IsLauncherExecutable())
                return false;
            InstallManager.InitializeUi();
            // Only arguments after the marker are passed on, minus any that start with the aUz()
            // prefix.
            Application.Run(new UpdateDialog(index < 0 ? null : args.Skip(index + 1).Where(a => !a.StartsWith(StringResources.aUz())).ToList()));
            return true;
        }

        private static bool IsLauncherExecutable()
        {
            // The name is normalized before matching: for example "My_App à" becomes "my-app-a".
            string name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? StringResources.GetString138()).ToLowerInvariant().Replace(' ', '-').Replace('_', '-').Replace('à', 'a');
            return name.Contains(StringResources.BgT()) || name.Contains(StringResources.Bgt()) || name.Contains(StringResources.BgU());
        }

        private static readonly string[] Noms = [StringResources.aBh(), StringResources.BDX()];

        public static List<Copie> FindCopies()
        {
            // Each entry pairs a path with whether it came from the installation folder.
            var candidates = new List<(string, bool)>();
            if (InstallManager.FindInstallation() is var installation and not null)
                foreach (string nom in Noms)
                    candidates.Add((Path.Combine(installation.Value.Item1, nom), true));

            foreach (Process process in Noms.SelectMany(a => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(a))))
                using (process)
                    if (process.Id != Environment.ProcessId && InstallManager.GetProcessExePath(process) is string exePath)
                        candidates.Add((exePath, false));

            // Launches are read newest first. A recorded Exe ending in Bgu() is used as is;
            // otherwise it is treated as a folder and combined with each name.
            foreach (BackupRecovery.LaunchHistory.LaunchRecord launch in BackupRecovery.LaunchHistory.LoadLaunches().OrderByDescending(a => a.Dernier))
                foreach (string nom in Noms)
                    candidates.Add((launch.Exe.EndsWith(StringResources.Bgu(), StringComparison.OrdinalIgnoreCase) ? launch.Exe : Path.Combine(launch.Exe, nom), false));

            string tempPath = Path.GetFullPath(Path.GetTempPath());
            var copies = new List<Copie>();
            foreach ((string candidate, bool installee) in candidates)
            {
                string chemin;
                try
                {
                    chemin = Path.GetFullPath(candidate);
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    continue;
                }

                // Missing files, files under the temp folder and the running executable itself are
                // skipped.
                if (File.Exists(chemin) && !chemin.StartsWith(tempPath, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(chemin, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Paths are compared case-insensitively. The first occurrence is kept, but a
                    // later installed duplicate still marks it Installee.
                    int existing = copies.FindIndex(copie => string.Equals(copie.Exe, chemin, StringComparison.OrdinalIgnoreCase));
                    if (existing >= 0)
                    {
                        if (installee)
                            copies[existing] = copies[existing] with { Installee = true };
                        continue;
                    }

                    // Copies whose version cannot be read are dropped.
                    if (UpdateService.GetFileVersion(chemin) is not Version version)
                        continue;
                    List<Process> processes = InstallManager.FindProcessesByExe(chemin);
                    // Ouverte records whether any process runs from this file; the processes are
                    // disposed once counted.
                    copies.Add(new Copie(chemin, version, installee, processes.Count > 0));
                    foreach (Process process in processes)
                        process.Dispose();
                }
            }

            // Installed copies come first, then open ones; ties keep discovery order because the
            // sort is stable.
            return copies.OrderByDescending(a => a.Installee).ThenByDescending(a => a.Ouverte).ToList();
        }

        public sealed record Copie(string Exe, Version Version, bool Installee, bool Ouverte)
        {
            public bool AJour { get => Version is not null && Version >= UpdateService.Actuelle; }
        }

        public static async Task<string> InstallAsync(Copie copie, IProgress<string> etat, IProgress<double> avancement)
        {
            // The found processes are only disposed; closing goes through
            // CloseProcessesRunningFrom, and a false result raises an IOException.
            if (InstallManager.FindProcessesByExe(copie.Exe) is { Count: > 0 } running)
            {
                foreach (Process process in running)
                    process.Dispose();
                etat.Report(StringResources.bul());
                if (!await Task.Run(() => InstallManager.CloseProcessesRunningFrom(copie.Exe, 180)))
                    throw new IOException(Translator.Translate(StringResources.buM()));
            }

            etat.Report(StringResources.bum());
            // A copy named after Noms' second entry is not overwritten directly. The new file is
            // written beside it under the first name and then passed to ReplaceFileWithRetry, and
            // that new path is returned.
            bool replace = Path.GetFileName(copie.Exe).Equals(StringResources.BDX(), StringComparison.OrdinalIgnoreCase);
            var cible = replace ? Path.Combine(Path.GetDirectoryName(copie.Exe)!, StringResources.aBh()) : copie.Exe;
            await InstallManager.CopyWithProgressAsync(Environment.ProcessPath, cible, avancement);
            if (replace)
                await Task.Run(() => InstallManager.ReplaceFileWithRetry(copie.Exe, cible));
            return cible;
        }
    }
}
