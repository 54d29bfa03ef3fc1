/*
 * Handles projects flagged ARanger. It builds a tooltip that lists candidate folders, and turns
 * the text a user types for a task into either a category change or a move of the project's folder
 * on disk. The host sets the static hooks (project list, busy test, category setter, save). Each
 * call site copies a hook to a local and skips it when it is null. ApplyFolderInput sends input to
 * ChoisirDossier, MoveProject or ChangerCategorie. MoveProject runs the checks, moves the
 * directory, updates and saves the project, raises DossierChange and reports the outcome in a
 * message box.
 */
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace AiSelection;

/// <summary>
/// Les tâches à ranger dans un dossier de projet, et ce qu'on peut en faire.
///
///  ·  Changer sa catégorie.
///  ·  Changer de projet pour de bon - c'est déplacer son dossier sur le disque, avec les
///     vérifications qui vont avec. <see cref="DossierChange"/> prévient de l'ancien et du
///     nouveau chemin.
/// </summary>
internal static class ProjectFolderService
{
    public const string Marque = "<<RANGER>>";
    public const string Dossier = "dossier";
    /// <summary>
    /// These hooks are optional: a null hook makes the matching step do nothing, and
    /// AssignTaskFolder finds no project at all while Projets is null.
    /// </summary>
    public static Action<Project, string>? ChangerCategorie;
    public static Func<IReadOnlyList<Project>>? Projets;
    public static Func<Project, bool>? Occupe;
    public static Action? Enregistrer;
    /// <summary>
    /// Arguments are the old folder, then the new full path; it is raised only after Directory.Move
    /// succeeded and the project was saved.
    /// </summary>
    public static event Action<string, string>? DossierChange;

    /// <summary>
    /// Each folder is wrapped between two resource strings and the results are joined. The project
    /// part (its folder and group name) is appended only when the project is still ARanger and
    /// tache is its first task, so among a project's tasks only the first one's tooltip carries it.
    /// </summary>
    public static string BuildTooltip(Project projet, Config2 tache, IReadOnlyList<string> dossiers)
    {
        string text = string.Join(StringResources.GetString366(), dossiers.Select(chemin => StringResources.GetString2176() + chemin + StringResources.GetString614()));
        string result = $"{StringResources.GetString7638()}{StringResources.GetString7639()}{StringResources.GetString1319()}{StringResources.GetString7640()}{text}{StringResources.GetString7641()}";
        if (!projet.ARanger || projet.Taches.FirstOrDefault() != tache)
        {
            return result;
        }
        string str = StringResources.GetString197();
        string detail = $"{StringResources.GetString7642()}{projet.Dossier}{StringResources.GetString7643()}{projet.NomGroupe}{StringResources.GetString7644()}";
        return result + str + detail + StringResources.GetString7645();
    }

    public static void AssignTaskFolder(Config2 tache, string saisie)
    {
        Func<IReadOnlyList<Project>>? projets = Projets;
        // The first project whose Taches contains the task is used; with no match nothing happens.
        Project? projet = projets == null ? null : projets().FirstOrDefault(p => p.Taches.Contains(tache));

        if (projet != null)
        {
            ApplyFolderInput(projet, saisie);
        }
    }

    public static void ApplyFolderInput(Project projet, string saisie)
    {
        // Whitespace goes first, then guillemets, quotes and spaces at both ends: " « D:\Mods\X »
        // " becomes D:\Mods\X.
        saisie = saisie.Trim().Trim(new char[]
        {
            '«',
            '»',
            '"',
            ' '
        });
        // Input equal to this resource string returns at once, leaving ARanger set.
        if (saisie == StringResources.GetString138())
        {
            return;
        }
        // This keyword, matched case-insensitively, opens the folder picker instead of naming a
        // target.
        if (saisie.Equals(StringResources.GetString589(), StringComparison.OrdinalIgnoreCase))
        {
            ChoisirDossier(projet);
            return;
        }
        // A rooted path is a move target; any other text falls through and is taken as a category.
        if (Path.IsPathRooted(saisie))
        {
            MoveProject(projet, saisie);
            return;
        }
        Action<Project, string>? action = ChangerCategorie;
        if (action != null)
        {
            action(projet, saisie);
        }
        // The category path clears ARanger here; MoveProject clears it itself, only on success.
        projet.ARanger = false;
        Action? action2 = Enregistrer;
        if (action2 == null)
        {
            return;
        }
        action2();
    }

    private static void ChoisirDossier(Project projet)
    {
        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        folderBrowserDialog.Description = Translator.Translate(StringResources.GetString7646() + projet.Nom + StringResources.GetString7647());
        // The picker starts in the parent of the current folder, or on a resource path when
        // GetDirectoryName returns null.
        folderBrowserDialog.SelectedPath = (Path.GetDirectoryName(projet.Dossier) ?? StringResources.GetString138());
        using (FolderBrowserDialog folderBrowserDialog2 = folderBrowserDialog)
        {
            if (folderBrowserDialog2.ShowDialog(Form.ActiveForm) != DialogResult.OK)
            {
                return;
            }
            // TrimEnd makes D:\Mods\Proj\ yield Proj rather than an empty name, so picking
            // E:\Archive targets E:\Archive\Proj and keeps the folder name.
            MoveProject(projet, Path.Combine(folderBrowserDialog2.SelectedPath, Path.GetFileName(projet.Dossier.TrimEnd('\\', '/'))));
        }
    }

    /// <summary>
    /// The checks run in order and the first that fails sets text; a non-null text blocks the move
    /// and becomes the warning shown at the end.
    /// </summary>
    public static void MoveProject(Project projet, string cible)
    {
        string dossier = projet.Dossier;
        cible = Path.GetFullPath(cible);
        string? text = null;
        // Full paths are compared without a trailing backslash and case-insensitively:
        // D:\Mods\Proj\ and d:\mods\proj match, and the method returns without any message.
        if (string.Equals(Path.GetFullPath(dossier).TrimEnd('\\'), cible.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        Func<Project, bool>? func = Occupe;
        if (func != null && func(projet))
        {
            text = StringResources.GetString7648();
        }
        else if (projet.Taches.Any(t => t.Espace is string espace && Directory.Exists(espace)))
        {
            text = StringResources.GetString7649();
        }
        else if (Directory.Exists(cible) || File.Exists(cible))
        {
            text = StringResources.GetString2176() + cible + StringResources.GetString7650();
        }
        else if (!string.Equals(Path.GetPathRoot(dossier), Path.GetPathRoot(cible), StringComparison.OrdinalIgnoreCase))
        {
            text = StringResources.GetString7651();
        }
        if (text == null)
        {
            try
            {
                // Directory.Move needs the destination's parent to exist, so it is created first.
                Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
                Directory.Move(dossier, cible);
                // The project changes only after the move succeeded; if Directory.Move throws,
                // Dossier and ARanger keep their old values.
                projet.Dossier = cible;
                projet.ARanger = false;
                Action? action = Enregistrer;
                if (action != null)
                {
                    action();
                }
                DossierChange?.Invoke(dossier, cible);
                GitClient.RunGitSucceedsAsync(cible, new string[] { StringResources.GetString7652(), StringResources.GetString7653() });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Disk and access errors are reported and turned into the warning text instead of
                // escaping.
                ErrorReporter.Report(ex, true);
                text = StringResources.GetString7654();
            }
        }
        Form? activeForm = Form.ActiveForm;
        IWin32Window? owner = activeForm;
        // With no failure text, a success message is built from the project name and the new path.
        string message = text ?? (StringResources.GetString2176() + projet.Nom + StringResources.GetString7655() + cible + StringResources.GetString294());
        // The icon follows the outcome: Information on success, Warning for any refusal or
        // failure.
        MessageDialog.Ask(owner!, Translator.Translate(message), StringResources.GetString161(), MessageBoxButtons.OK, (text == null) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
