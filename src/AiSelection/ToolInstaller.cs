/*
 * Works out which external tools the app needs, checks whether each is present on this machine,
 * shows the tool status dialog when something is missing, and can run the install commands in a
 * visible console. BuildTools is the core: it always lists the AI provider and Git, then adds
 * further tools only when a project's folder holds matching files. Presence checks rely on the
 * process path variable, which CleanPath rebuilds from the Process, Machine and User scopes.
 * RunInstallScriptAsync calls CleanPath and resets Git's path after its console exits, so later
 * checks see what the install changed.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;
using SuiviClaude;

namespace AiSelection;

internal static class ToolInstaller
{
    /// <summary>
    /// ShowToolDialog returns Continuer by itself; any other value comes from the dialog's Suite.
    /// </summary>
    public enum ToolAction
    {
        Continuer,

        Quitter,

        Relancer
    }

    /// <summary>
    /// Shared by HasMatchingFile and IsSoftwareInstalled. It recurses to a depth of 2, and
    /// IgnoreInaccessible skips folders that deny access instead of failing the whole search.
    /// </summary>
    private static readonly System.IO.EnumerationOptions DeuxNiveaux = new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 2,
        IgnoreInaccessible = true
    };

    /// <summary>
    /// Allows a first character that is a letter or digit, then only letters, digits, '.', '_', '+'
    /// and '-'. For example, "Foo.Bar" matches, while "-x" and "a b" do not.
    /// </summary>
    private static readonly Regex IdWingetValide = new(@"^[A-Za-z0-9][A-Za-z0-9._+-]*$");

    // Installation de Git for Windows : winget s'il existe, sinon telechargement
    // direct de la derniere version publiee.
    private const string InstallationGit = """
        if (Get-Command winget -ErrorAction SilentlyContinue) {
            winget install --id Git.Git -e --source winget --accept-package-agreements --accept-source-agreements
        } else {
            $version = Invoke-RestMethod 'https://api.github.com/repos/git-for-windows/git/releases/latest' -UseBasicParsing
            $fichier = $version.assets | Where-Object { $_.name -like 'Git-*-64-bit.exe' } | Select-Object -First 1
            $chemin = Join-Path $env:TEMP $fichier.name
            Invoke-WebRequest $fichier.browser_download_url -OutFile $chemin -UseBasicParsing
            $installation = Start-Process $chemin -ArgumentList '/VERYSILENT', '/NORESTART' -Wait -PassThru
            $global:LASTEXITCODE = $installation.ExitCode
        }
        """;

    /// <summary>
    /// With an empty project list, none of the project-based tools in BuildTools are added, so this
    /// returns exactly two entries: the provider and Git.
    /// </summary>
    public static List<Outil> GetTools(AppSettings aa) =>
        BuildTools(aa, []);

    public static ToolAction ShowToolDialog(AppSettings modele)
    {
        List<Outil> outils = GetTools(modele);
        // When DebugOutils is set, the dialog opens even if nothing is missing.
        if (outils.All(outil => outil.Present) && !modele.DebugOutils)
        {
            return ToolAction.Continuer;
        }

        var manquants = outils
            .Where(outil => !outil.Present)
            .Select(outil => outil.Nom)
            .ToList();
        if (manquants.Count > 0)
        {
            // Missing tool names are joined with dB() into a single log entry.
            ErrorLog.WriteLog(StringResources.BSo() + string.Join(StringResources.dB(), manquants), StringResources.BSP(), StringResources.BSp());
        }

        string entete = manquants.Count > 0
            ? StringResources.BSR()
            : StringResources.BSQ() + ModelRouter.ProviderTagline(ModelRouter.ProviderOf(modele)) + StringResources.BSq();
        // The refresh callback reloads settings from disk on each call, so changes made while the
        // dialog is open are picked up when it re-checks.
        using var fenetre = new ToolStatusForm(outils, () => GetTools(AppSettings.LoadSettings()), entete, true);
        fenetre.ShowDialog();
        return fenetre.Suite;
    }

    // PATH du processus : fusion Process + Machine + User, sans doublons.
    public static void CleanPath()
    {
        try
        {
            // Process entries come first, and Distinct keeps the first occurrence, so existing
            // order wins. For example, Process "C:\A;C:\B" with User "c:\a; C:\C" gives
            // "C:\A;C:\B;C:\C". Entries are trimmed before their variables are expanded.
            IEnumerable<string> entrees = new[] { Environment.GetEnvironmentVariable(StringResources.adj()), Environment.GetEnvironmentVariable(StringResources.adj(), EnvironmentVariableTarget.Machine), Environment.GetEnvironmentVariable(StringResources.adj(), EnvironmentVariableTarget.User) }
                .SelectMany(valeur => (valeur ?? StringResources.GetString138()).Split(';', StringSplitOptions.RemoveEmptyEntries))
                .Select(entree => Environment.ExpandEnvironmentVariables(entree.Trim()))
                .Where(entree => entree != StringResources.GetString138())
                .Distinct(StringComparer.OrdinalIgnoreCase);
            // No target is given, so only the current process's variable changes; the Machine and
            // User values stay as they are.
            Environment.SetEnvironmentVariable(StringResources.adj(), string.Join(';', entrees));
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            // On these errors the variable is left unchanged and the report is non-fatal.
            ErrorReporter.Report(e, false);
        }
    }

    public static async Task RunInstallScriptAsync(IReadOnlyList<Outil> outils)
    {
        var texte = new StringBuilder();
        texte.AppendLine(StringResources.Cbm());
        texte.AppendLine(StringResources.CbN());
        texte.AppendLine(StringResources.Cbn() + CleanValue(StringResources.CbO()) + StringResources.auG());
        texte.AppendLine(StringResources.Cbo());
        // Only tools with an Installation command add a block to the script. Each block carries
        // the tool's translated name and the command itself.
        foreach (Outil outil in outils.Where(outil => outil.Installation is not null))
        {
            texte.AppendLine(StringResources.CbP() + CleanValue(StringResources.Cbp() + outil.Nom + StringResources.Gb()) + StringResources.CbQ());
            texte.AppendLine(StringResources.Cbq());
            texte.AppendLine(StringResources.CbR() + outil.Installation + StringResources.Cbr());
            texte.AppendLine(StringResources.CbS());
        }
        texte.AppendLine(StringResources.Cbs());
        texte.AppendLine(StringResources.CbT() + CleanValue(StringResources.Cbt()) + StringResources.CbU());
        texte.AppendLine(StringResources.Cbu() + CleanValue(StringResources.CbV()) + StringResources.Cbv());
        var cmd = new ProcessStartInfo(StringResources.auH())
        {
            UseShellExecute = true
        };
        // The script is sent as the last argument, as Base64 of its UTF-16 little-endian bytes, so
        // its quotes and line breaks need no escaping.
        foreach (var arg in new[] { StringResources.bwq(), StringResources.bwR(), StringResources.bwr(), StringResources.CbW(), Convert.ToBase64String(Encoding.Unicode.GetBytes(texte.ToString())) })
        {
            cmd.ArgumentList.Add(arg);
        }
        // L'installation se passe dans la console visible ; a la fin, le PATH
        // et le chemin de Git sont recalcules.
        using var process = System.Diagnostics.Process.Start(cmd);
        // If Start returns null, there is nothing to wait for, but the path refresh below still
        // runs.
        if (process is not null)
        {
            await process.WaitForExitAsync();
        }
        // This runs after the console closes, so entries added to the Machine or User scope during
        // the script reach this process before Git's path is reset.
        CleanPath();
        GitClient.ResetGitPath();
    }

    public static List<Outil> BuildTools(AppSettings modele, IEnumerable<Project> enregistreurs)
    {
        // The projects are materialized once because they are enumerated several times below.
        List<Project> enregistreursListe = enregistreurs.ToList();
        // The listed provider is the fallback chosen from the configured one, not necessarily the
        // configured provider itself.
        AiProvider fournisseur = ModelRouter.FallbackProvider(modele, ModelRouter.ProviderOf(modele));
        var resultat = new List<Outil>
        {
            new(
                ModelRouter.ProviderTagline(fournisseur),
                StringResources.BSr(),
                fournisseur == AiProvider.Claude ? IsClaudeInstalled(modele) : ModelRouter.FindExecutable(modele, fournisseur) is not null,
                ModelRouter.ProviderUrl(fournisseur),
                ModelRouter.ProviderSignupUrl(fournisseur),
                true,
                true),

            new(
                StringResources.BSS(),
                StringResources.BSs(),
                IsGitInstalled(),
                StringResources.BST(),
                StringResources.BSt(),
                true,
                true)
        };

        // The tools from here on are added only when at least one project needs them, which is
        // judged from its flags or from files within two levels of its folder.
        if (enregistreursListe.Any(NeedsModTool))
        {
            resultat.Add(new Outil(
                StringResources.BSU(),
                StringResources.BSu(),
                IsModToolAvailable(),
                StringResources.BSV(),
                StringResources.BSv(),
                false,
                true));
        }

        if (enregistreursListe.Any(projet => HasMatchingFile(projet, StringResources.BiP())))
        {
            resultat.Add(new Outil(
                StringResources.BSW(),
                StringResources.BSw(),
                HasInstalledVersions(),
                StringResources.BSX(),
                StringResources.BSx(),
                false,
                true));
        }

        if (enregistreursListe.Any(projet => HasMatchingFile(projet, StringResources.CbI())))
        {
            resultat.Add(new Outil(
                StringResources.BjT(),
                StringResources.BSY(),
                IsOnPath(StringResources.Bjt()) || IsOnPath(StringResources.BSy()),
                StringResources.BSZ(),
                StringResources.BSz(),
                false,
                false));
        }

        // Here only the project folder itself is checked for this exact file, with no recursion.
        if (enregistreursListe.Any(projet => File.Exists(Path.Combine(projet.Dossier, StringResources.Cbi()))))
        {
            resultat.Add(new Outil(
                StringResources.BjV(),
                StringResources.BsA(),
                IsOnPath(StringResources.Bjv()) || File.Exists(Path.Combine(ProgramFiles, StringResources.Bsa(), StringResources.Bjv())),
                StringResources.BsB(),
                StringResources.Bsb(),
                false,
                false));
        }
        return resultat;
    }

    /// <summary>
    /// Returns one entry per software item the module mentions. When the item gives no Reason or
    /// Page, a translated default reason and a link built from the escaped display name are used
    /// instead.
    /// </summary>
    public static List<Outil> GetToolsFromModule(ModuleManifest module) =>
        ModuleStore.FindMentionedSoftware(module).Select(enregistreur => new Outil(
            enregistreur.DisplayName,
            enregistreur.Reason ?? Translator.Translate(StringResources.Cbj() + module.Name + StringResources.CbK()),
            IsSoftwareInstalled(enregistreur),
            enregistreur.Page ?? StringResources.Cbk() + Uri.EscapeDataString(enregistreur.DisplayName + StringResources.CbL()),
            enregistreur.Winget is { Length: > 0 } id && IdWingetValide.IsMatch(id) ? StringResources.Cbl() + id + StringResources.CbM() : null,
            false,
            true)).ToList();

    // Sans exe declare, le logiciel est tenu pour present ; sinon on le cherche
    // dans le PATH puis dans les dossiers d'installation habituels.
    private static bool IsSoftwareInstalled(SoftwareRequirement enregistreur)
    {
        if (enregistreur.Exe is not { Length: > 0 } exe)
        {
            return true;
        }
        if (IsOnPath(exe))
        {
            return true;
        }
        string[] racines =
        [
            ProgramFiles,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringResources.BaM()),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringResources.BaO(), StringResources.Bao(), StringResources.BaP())
        ];
        foreach (string racine in racines)
        {
            try
            {
                // GetFolderPath can return an empty string when a folder does not exist, hence the
                // length check. The exe name is used as a search pattern.
                if (racine.Length > 0 && Directory.Exists(racine) && Directory.EnumerateFiles(racine, exe, DeuxNiveaux).Any())
                {
                    return true;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return false;
    }

    /// <summary>
    /// Read again on each access rather than cached.
    /// </summary>
    private static string ProgramFiles =>
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    private static bool IsClaudeInstalled(AppSettings modele)
    {
        string chemin = modele.ResolveClaudeExe();
        // A relative result is treated as a bare command name and looked up on the path under
        // either of two names; a rooted path must exist as a file.
        return !Path.IsPathRooted(chemin)
            ? IsOnPath(StringResources.PA()) || IsOnPath(StringResources.Bal())
            : File.Exists(chemin);
    }

    private static bool IsGitInstalled()
    {
        try
        {
            // Reading GitClient.Chemin can throw; these exceptions are treated as "not installed".
            return File.Exists(GitClient.Chemin);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static string CleanValue(string texte) =>
        Translator.Translate(texte).Replace(StringResources.auG(), StringResources.aug());

    private static bool HasInstalledVersions()
    {
        string dossier = Path.Combine(ProgramFiles, StringResources.Bsf(), StringResources.BsG());
        // The tool counts as present only if this folder has at least one subfolder.
        return Directory.Exists(dossier) && Directory.EnumerateDirectories(dossier).Any();
    }

    /// <summary>
    /// This reads the process variable, so it reflects the latest CleanPath. Entries containing
    /// CbJ() are ignored, and entries are not expanded here, which CleanPath already did.
    /// </summary>
    private static bool IsOnPath(string exe) =>
        (Environment.GetEnvironmentVariable(StringResources.adj()) ?? StringResources.GetString138())
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(entree => !entree.Contains(StringResources.CbJ(), StringComparison.OrdinalIgnoreCase))
            .Any(entree => File.Exists(Path.Combine(entree.Trim(), exe)));

    private static bool IsModToolAvailable()
    {
        string mariaDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringResources.BsC());
        // When the executable is missing, nothing is started.
        if (!File.Exists(mariaDb))
        {
            return false;
        }
        try
        {
            var ps = new ProcessStartInfo(mariaDb)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            foreach (string arg in new[] { StringResources.Bsc(), StringResources.BsD(), StringResources.wy(), StringResources.Bsd(), StringResources.BsE(), StringResources.Bse(), StringResources.BsF() })
            {
                ps.ArgumentList.Add(arg);
            }
            // The output is read in the background while the exit is awaited for up to 10
            // seconds; a query that has not finished by then is stopped and counts as absent.
            using var process = System.Diagnostics.Process.Start(ps)!;
            // Output is read before waiting, so a child that fills the redirected pipe cannot
            // block its own exit.
            Task<string> lecture = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(10000))
            {
                // Kill(true) also stops the child's descendants.
                process.Kill(true);
                return false;
            }
            string flux = lecture.Result;
            // Any output other than GetString138() after trimming counts as available.
            return flux.Trim() != StringResources.GetString138();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A failed start, or use of a process that has already exited, counts as unavailable.
            return false;
        }
    }

    private static bool NeedsModTool(Project enregistreur) =>
        enregistreur.EstMod && !ModLocator.IsSourceOnlyProject(enregistreur) || HasMatchingFile(enregistreur, StringResources.Bio());

    private static bool HasMatchingFile(Project enregistreur, string motif)
    {
        try
        {
            // A missing folder or a failed enumeration gives false, never an exception.
            return Directory.Exists(enregistreur.Dossier) &&
                Directory.EnumerateFiles(enregistreur.Dossier, motif, DeuxNiveaux).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
