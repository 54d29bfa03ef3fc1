using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;
using Textes = global::Resources.StringResources;

namespace IdeaBoard2;

// Point d'entrée de CrewWorkbench pour son installation : selon les arguments reçus au démarrage,
// il installe, désinstalle ou propose la mise à jour avant que le programme ne s'ouvre.
internal static partial class InstallManager
{
    public const string NomExe = "CrewWorkbench.exe";
    private const string NomRaccourci = "Crew Workbench.lnk";
    private const string CleDemarrage = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string NomDemarrage = "CrewWorkbench";
    private const string AncienRaccourci = "Workbench Claude.lnk";
    private const string AncienDemarrage = "WorkbenchClaude";

    // Dossier d'essai donné par l'environnement : quand il est présent, le bureau, le menu et la clé
    // du programme y sont simulés et le vrai poste n'est pas touché.
    private static readonly string? DossierEssai;

    // Les noms que l'exécutable a portés : le nom courant et l'ancien.
    private static readonly string[] Noms;

    static InstallManager()
    {
        // The variable is read once, when the class is first used, so changing it later has no
        // effect on this run.
        var essai = Environment.GetEnvironmentVariable(Textes.GetString5805());
        // An empty value counts as no test folder, so the real desktop, Start menu and registry
        // key are used.
        DossierEssai = !string.IsNullOrEmpty(essai) ? essai : null;
        // Both names are probed when looking for earlier installations and for executables to
        // replace.
        Noms = new[] { Textes.GetString2823(), Textes.GetString5766() };
    }

    /// <summary>
    /// Every read and write of the installation key goes through this property, so setting the test
    /// folder moves all of them together.
    /// </summary>
    private static string Cle => Textes.GetString5758() + (DossierEssai == null ? Textes.GetString4841() : Textes.GetString5759());

    // La clé que le programme tenait sous son ancien nom : il faut pouvoir la retrouver pour
    // reprendre une installation faite avant le changement de nom.
    private static string AncienneCle => Textes.GetString5758() + (DossierEssai == null ? Textes.GetString5761() : Textes.GetString5760());

    // L'endroit où s'installe CrewWorkbench par défaut, propre à chaque personne qui se sert du poste.
    public static string DossierParDefaut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Textes.GetString5484(), Textes.GetString161());

    private static string Bureau => DossierEssai == null ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : Path.Combine(DossierEssai, Textes.GetString5762());

    private static string MenuDemarrer => DossierEssai == null ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(DossierEssai, Textes.GetString5763());

    // L'adresse du dépôt, lue dans les métadonnées de l'assembly.
    private static string Depot => typeof(InstallManager).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == Textes.GetString6119())?.Value ?? Textes.GetString138();

    // Le dossier inscrit dans la clé du programme (ou dans l'ancienne), avec la version notée.
    // Null quand aucune installation n'est inscrite.
    public static (string, string)? FindInstallation()
    {
        // The current key is tried before the old one, so when both name a folder the current one
        // wins.
        foreach (var cle in new[] { Cle, AncienneCle })
        {
            using var cleInstallation = Registry.CurrentUser.OpenSubKey(cle);
            // A key that is missing, or whose folder value is not a string or equals the fallback
            // text, is skipped and the next key is tried.
            if (cleInstallation?.GetValue(Textes.GetString5764()) is not string adresse || adresse == Textes.GetString138())
                continue;
            // The version is optional; when it is absent the fallback text is returned instead of
            // null.
            return (adresse, cleInstallation.GetValue(Textes.GetString5765()) is string installation ? installation : Textes.GetString138());
        }
        return null;
    }

    /// <summary>
    /// Vrai quand l'exécutable lancé est celui du dossier inscrit, sous son nom courant ou sous l'ancien.
    /// </summary>
    public static bool EstInstallee
    {
        get
        {
            var installation = FindInstallation();
            var moi = Environment.ProcessPath;
            // Full paths are compared without regard to case, so a relative or differently cased
            // folder in the registry still matches the running executable.
            return installation is { } trouvee && moi != null
                && new[] { Textes.GetString2823(), Textes.GetString5766() }.Any(nom => string.Equals(Path.GetFullPath(Path.Combine(trouvee.Item1, nom)), Path.GetFullPath(moi), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>CrewWorkbench s'est lancé sous l'un des noms de son exécutable.</summary>
    private static bool EstCrewWorkbench()
    {
        // ProcessPath can be null; the name test then runs on the fallback text.
        var nom = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? Textes.GetString138());
        return nom.Contains(Textes.GetString5767(), StringComparison.OrdinalIgnoreCase) || nom.Contains(Textes.GetString5768(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Déroule la mission donnée au lancement ; faux quand il n'y en a pas et que le programme doit s'ouvrir normalement.
    /// </summary>
    public static bool RunFromArguments(string[] Arguments)
    {
        // The launcher sees the arguments first; when it handles them, nothing below runs.
        if (global::App.Planning.Launcher.Run(Arguments))
            return true;

        // Uninstalling is checked before installing, so when both arguments are given,
        // uninstalling wins.
        if (Arguments.Contains(Textes.GetString5769()))
        {
            InitializeUi();
            Desinstaller(Arguments.Contains(Textes.GetString5770()), Arguments.Contains(Textes.GetString5771()));
            return true;
        }

        // Une installation demandée avec son dossier et ses choix.
        var indiceBascule = Array.IndexOf(Arguments, Textes.GetString5772());
        // The folder is the argument right after the switch; a switch given last, with no folder
        // after it, is ignored and execution falls through.
        if (indiceBascule >= 0 && indiceBascule + 1 < Arguments.Length)
        {
            InitializeUi();
            Application.Run(new InstallForm(new Choix(
                Arguments[indiceBascule + 1],
                Arguments.Contains(Textes.GetString5773()),
                Arguments.Contains(Textes.GetString5774()),
                Arguments.Contains(Textes.GetString5775())), false));
            return true;
        }

        // Any other executable name means the program opens normally.
        if (!EstCrewWorkbench())
            return false;

        InitializeUi();
        // The update dialog needs both a registered installation and at least one copy found by
        // the launcher; otherwise the install form opens.
        if (FindInstallation() != null && global::App.Planning.Launcher.FindCopies().Count > 0)
            Application.Run(new global::App.Planning.UpdateDialog(null));   // Une installation existe déjà : proposer la mise à jour.
        else
            Application.Run(new InstallForm(null, false));              // Faire ou refaire l'installation chez soi.

        return true;
    }

    /// <summary>Ce qui s'applique avant le premier écran : le rendu des menus et la langue enregistrée dans les réglages.</summary>
    public static void InitializeUi()
    {
        global::Patterns.AppBootstrapper.Initialize();
        ToolStripManager.Renderer = new global::App.Planning.DarkMenuRenderer();

        // This default stays unless the settings file holds a matching line.
        var langue = Textes.GetString622();
        try
        {
            var fichier = Path.Combine(global::App.Planning.AppPaths.Dossier, Textes.GetString2435());
            if (File.Exists(fichier))
            {
                // The first trimmed line that starts with the key (ignoring case) and holds '=' is
                // used; everything after the first '=' is the value, so "key = fr" gives "fr".
                var ligne = File.ReadLines(fichier).Select(ligne => ligne.Trim()).FirstOrDefault(ligne => ligne.StartsWith(Textes.GetString1532(), StringComparison.OrdinalIgnoreCase) && ligne.Contains('='));
                if (ligne != null)
                    langue = ligne[(ligne.IndexOf('=') + 1)..].Trim();
            }
        }
        catch (Exception Error) when (Error is IOException or UnauthorizedAccessException) { } // sans préférence lisible, le défaut.

        Translator.SetLanguage(langue);
    }

    /// <summary>Vrai si l'on peut écrire dans le dossier (qui est créé au besoin).</summary>
    public static bool CanWriteToFolder(string dossier)
    {
        try
        {
            Directory.CreateDirectory(dossier);
            // A fresh name for each check, so two checks never hit the same file; both creating
            // and deleting it must succeed.
            var test = Path.Combine(dossier, Textes.GetString5776() + Guid.NewGuid().ToString(Textes.GetString2765()));
            File.WriteAllText(test, Textes.GetString138());
            File.Delete(test);
            return true;
        }
        catch (Exception Error) when (Error is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }

    public static bool IsAdministrator()
    {
        // Under Mono, root is a process's plain state (no split token as under UAC), not an elevation to drop.
        if (Type.GetType("Mono.Runtime") is not null) return false;
        using var identite = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identite).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Lance un fichier ; en administrateur, il passe par le shell pour ne pas hériter de l'élévation.</summary>
    public static void LaunchFile(string chemin, string arguments = "")
    {
        if (IsAdministrator())
        {
            Process.Start(new ProcessStartInfo(Textes.GetString4810(), Textes.GetString196() + chemin + Textes.GetString196()) { UseShellExecute = false });
            return;
        }

        // The working directory is the executable's own folder.
        Process.Start(new ProcessStartInfo(chemin, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(chemin)! });
    }

    internal static string NormalizeFolderPath(string dossier)
    {
        // The trailing separator is dropped so "C:\a\" and "C:\a" compare equal.
        return Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar);
    }
}
