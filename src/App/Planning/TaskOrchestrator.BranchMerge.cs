/*
 * Serializes git work on a task's branch per project folder, using one semaphore per folder kept
 * in the shared `fusions` dictionary. It raises a `DuplicateFileException` carrying the extracted
 * file names when the git error text contains a given marker. The helpers list large files from
 * NUL-separated git output, and get a model answer either through `ModelRouter` or by running an
 * external process and reading its JSON reply. The last helper walks sibling folders of the
 * project that neither git output nor any task workspace accounts for.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Animation;
using App.Drawing;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Planning
{
    internal sealed partial class TaskOrchestrator
    {
        internal static async Task MergeTaskBranchAsync(Project projet, Config2 tache, string message)
        {
            SemaphoreSlim verrou;
            // The dictionary is locked so two concurrent callers for the same folder can't each
            // create their own semaphore; entries are added here and never removed by this method.
            lock (fusions)
            {
                if (!fusions.TryGetValue(projet.Dossier, out verrou))
                {
                    // A count of 1 with a maximum of 1 lets only one caller per folder past
                    // `WaitAsync` at a time.
                    verrou = fusions[projet.Dossier] = new SemaphoreSlim(1, 1);
                }
            }
            await verrou.WaitAsync();
            try
            {
                // Only when the app manages git is a commit made first, with the task id appended
                // to a resource prefix.
                if (projet.GitGereParApp)
                {
                    await GitClient.CommitAsync(projet.Dossier, StringResources.byj() + tache.Id);
                }
                try
                {
                    await GitClient.RunGitAsync(projet.Dossier, new string[] { StringResources.byK(), StringResources.byk(), StringResources.byL(), StringResources.bMM(), message, tache.Branche });
                }
                catch (InvalidOperationException ex)
                {
                    // Before rethrowing, a second git command is run in the same folder while the
                    // semaphore is still held.
                    await GitClient.RunGitSucceedsAsync(projet.Dossier, new string[] { StringResources.byK(), StringResources.byl() });
                    if (ex.Message.Contains(StringResources.byM(), StringComparison.Ordinal))
                    {
                        // Every regex match in the error text becomes a file name; `Distinct`
                        // drops repeats, so a name reported twice appears once.
                        List<string> fichiers = Regex.Matches(ex.Message, StringResources.bym()).Cast<Match>()
                            .Select(Lookups.Instance.GetFileNameFromMatch)
                            .Distinct()
                            .ToList();
                        // Both thrown exceptions wrap the git exception as the inner exception and
                        // carry the text from `BuildStatusMessage`.
                        throw new DuplicateFileException(BuildStatusMessage(ex.Message), fichiers, ex);
                    }
                    throw new InvalidOperationException(BuildStatusMessage(ex.Message), ex);
                }
            }
            finally
            {
                // Releasing in `finally` keeps a failed run from leaving the folder blocked for
                // later callers.
                verrou.Release();
            }
            // This runs outside the semaphore and only when the earlier command succeeded, so
            // `tache.Branche` is cleared only when both commands succeed.
            await GitClient.RunGitSucceedsAsync(projet.Dossier, new string[] { StringResources.byN(), StringResources.byn(), tache.Branche });
            tache.Branche = null;
        }

        private static async Task<List<string>> ListLargeFilesAsync(string espace)
        {
            string sortie = await GitClient.RunGitAsync(espace, new string[] { StringResources.byO(), StringResources.bTt(), StringResources.byo(), StringResources.byP(), StringResources.byp(), StringResources.bXN() });
            List<string> fichiers = new List<string>();
            // Output records are NUL-separated; within each record, space-separated fields come
            // before the first tab and the path comes after it.
            foreach (string ligne in sortie.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                int tabulation = ligne.IndexOf('\t');
                if (tabulation < 0)
                {
                    continue;
                }
                string[] champs = ligne.Substring(0, tabulation).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string chemin = ligne.Substring(tabulation + 1);
                // A record is kept only when it has at least four fields, the second field equals
                // a resource value, and the fourth parses as a size of at least
                // `TailleGrosFichier`. For example, a fourth field of "-" fails `TryParse`, a path
                // "a[1].bin" fails the character check, and " a.bin" fails the `Trim` comparison.
                if (champs.Length >= 4
                    && champs[1] == StringResources.JO()
                    && long.TryParse(champs[3], out long taille)
                    && taille >= TailleGrosFichier
                    && chemin.IndexOfAny(new char[] { '*', '?', '[', '\\', '!', '#' }) < 0
                    && chemin == chemin.Trim())
                {
                    fichiers.Add(chemin);
                }
            }
            return fichiers;
        }

        private static async Task<string> AskModelAsync(AppSettings config, string consigne, string contenu, TimeSpan delai, CancellationToken jeton)
        {
            string consigneIa = Translator.ConsigneIA;
            if (consigneIa != null)
            {
                // When `Translator.ConsigneIA` is set, it is appended to the instruction behind a
                // resource separator.
                consigne = consigne + StringResources.GetString274() + consigneIa;
            }
            // When a fallback provider exists, the whole request goes through `AskQuickAsync` and
            // no process is started.
            if (ModelRouter.FallbackProvider(config, ModelRouter.ProviderOf(config)) != default)
            {
                return await ModelRouter.AskQuickAsync(config, consigne, contenu, delai, jeton, null);
            }
            // With the default provider and no access, the `ClaudeIndisponible` callback's
            // message, when non-null, ends the call before any process starts.
            if (ModelRouter.ProviderOf(config) == default && !ModelRouter.HasAccessToCurrent(config))
            {
                string indisponible = ClaudeClient.ClaudeIndisponible?.Invoke();
                if (indisponible != null)
                {
                    throw new InvalidOperationException(indisponible);
                }
            }
            // Each call runs the process from a newly built temporary folder.
            string dossier = AppPaths.BuildTempPath();
            Directory.CreateDirectory(dossier);
            ProcessStartInfo demarrage = new ProcessStartInfo(config.ResolveClaudeExe())
            {
                WorkingDirectory = dossier,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            foreach (string argument in new string[]
            {
                StringResources.BFY(),
                StringResources.BEJ(),
                StringResources.GetString223(),
                StringResources.BFy(),
                StringResources.byQ(),
                StringResources.BfA(),
                StringResources.GetString138(),
                StringResources.Bfa(),
                StringResources.BfB(),
                StringResources.Bfb(),
                consigne
            })
            {
                demarrage.ArgumentList.Add(argument);
            }
            // The `ReflexionDecoupe` value is passed through the environment in invariant culture,
            // so the number format doesn't depend on the user's locale.
            demarrage.Environment[StringResources.bDZ()] = ReflexionDecoupe.ToString(CultureInfo.InvariantCulture);
            ProviderGateway.ConfigureEnvironment(demarrage, config);
            using Process processus = Process.Start(demarrage) ?? throw new InvalidOperationException(StringResources.bda());
            using CancellationTokenSource annulation = CancellationTokenSource.CreateLinkedTokenSource(jeton);
            // The linked source ends the wait when either the caller's token fires or `delai`
            // elapses, whichever comes first.
            annulation.CancelAfter(delai);
            try
            {
                // Reading stderr starts before stdin is written, so a child that fills its stderr
                // pipe can't stall while this side is blocked writing input.
                Task<string> erreurs = processus.StandardError.ReadToEndAsync(annulation.Token);
                // Input goes out as UTF-8 without a byte order mark.
                using (var entree = new StreamWriter(processus.StandardInput.BaseStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), 4096, true))
                {
                    await entree.WriteAsync(contenu);
                }
                // Closing stdin signals end of input to the child; the writer above left the
                // stream open (`leaveOpen` true).
                processus.StandardInput.Close();
                string sortieBrute = await processus.StandardOutput.ReadToEndAsync(annulation.Token);
                await processus.WaitForExitAsync(annulation.Token);
                // Any text before the first '{' is skipped. For "note\n{...}", parsing starts at
                // index 5.
                int debut = sortieBrute.IndexOf('{');
                if (debut < 0)
                {
                    // When the output holds no '{', the stderr text, trimmed, goes into the
                    // exception message instead.
                    string erreur = await erreurs;
                    throw new InvalidOperationException(StringResources.bdF() + erreur.Trim());
                }
                using JsonDocument document = JsonDocument.Parse(sortieBrute.Substring(debut));
                JsonElement racine = document.RootElement;
                // An error flag set to true, a missing result property, or a non-string result all
                // give the same exception.
                if ((racine.TryGetProperty(StringResources.bdd(), out JsonElement estErreur) && estErreur.ValueKind == JsonValueKind.True)
                    || !racine.TryGetProperty(StringResources.adA(), out JsonElement resultat)
                    || resultat.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidOperationException(StringResources.byq());
                }
                return resultat.GetString();
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // On a timeout or caller cancellation, the whole process tree is killed.
                    // Failures from a process that has already exited or can't be killed are
                    // ignored, and the cancellation is rethrown.
                    processus.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                }
                catch (Win32Exception)
                {
                }
                throw;
            }
        }

        private static async Task CleanOrphanDirectoriesAsync(Project projet)
        {
            // `GetDirectoryName` returns null for a root path, so a project at a drive root is
            // skipped.
            string dossierParent = Path.GetDirectoryName(projet.Dossier);
            if (dossierParent == null || !Directory.Exists(dossierParent))
            {
                return;
            }
            string sortie;
            try
            {
                sortie = await GitClient.RunGitAsync(projet.Dossier, new string[] { StringResources.BvE(), StringResources.byR(), StringResources.bSS() });
            }
            catch (InvalidOperationException)
            {
                // If the git command fails, the method returns without touching any folder.
                return;
            }
            // Both sets compare full paths case-insensitively, so folders differing only in letter
            // case count as the same.
            HashSet<string> copiesConnues = sortie.Split('\n', StringSplitOptions.None)
                .Where(Lookups.Instance.StartsWithHeaderPrefix)
                .Select(Lookups.Instance.ToFullPathAfterPrefix)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            HashSet<string> espacesTaches = projet.Taches
                .Where(Lookups.Instance.HasEspace)
                .Select(Lookups.Instance.GetEspaceFullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only siblings whose names start with the project folder's name followed by the
            // resource pattern are examined.
            foreach (string dossier in Directory.EnumerateDirectories(dossierParent, Path.GetFileName(projet.Dossier) + StringResources.byr()))
            {
                PathHolder candidat = new PathHolder();
                candidat.chemin = Path.GetFullPath(dossier);
                if (copiesConnues.Contains(candidat.chemin) || espacesTaches.Contains(candidat.chemin))
                {
                    continue;
                }
                // Each unmatched folder is handled by `IsPathEmpty` on the thread pool, one folder
                // at a time.
                await Task.Run<bool>(candidat.IsPathEmpty);
            }
        }
    }
}
