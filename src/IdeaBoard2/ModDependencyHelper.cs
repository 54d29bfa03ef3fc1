/*
 * Works out which other projects a change to one mod also concerns, builds the prompt text that
 * lists them, and reads back the per-mod change requests from a returned summary.
 * GetRelatedProjects combines name mentions in the instruction with a connector rule that links
 * mods to the host project. UsesConnectorApi scans project files for that rule and keeps its
 * answer in the shared utiliseApi cache. BuildOtherModsMessage turns the chosen folders into
 * message text, and ParseOtherModRequests maps each "name : request" line back to a Project
 * through FindProjectByName.
 */
using System.Text.RegularExpressions;
using Domain;
using Resources;

namespace IdeaBoard2;

internal static partial class ModDependencyHelper
{
    /// <summary>
    /// Prompt text that asks for a closing section with one "- &lt;mod&gt; : &lt;change&gt;" line
    /// per mod; ParseOtherModRequests reads lines in that shape.
    /// </summary>
    public const string AutresMods = "Si un autre de mes mods doit changer pour que ton travail marche (par exemple une API qu'il partage avec celui-ci), ne le modifie pas : termine ton résumé par une partie « À faire dans les autres mods », avec une ligne par mod : « - <Nom du mod> : <ce qu'il faut changer> ».";

    /// <summary>
    /// Built on first use and then reused; matches any listed keyword as a whole word, ignoring
    /// case.
    /// </summary>
    private static Regex? connectorKeywordRegexCache;
    private static Regex ConnectorKeywordRegex() => connectorKeywordRegexCache ??= new Regex("\\b(API|connecteur|connector|ConnectorModule|contrat|Parley\\\\API|module Parley)\\b", RegexOptions.IgnoreCase);

    private static Regex? connectorReferenceRegexCache;
    /// <summary>
    /// The Parley and GPTRDR2 patterns match the folder name followed by one or two backslashes, so
    /// both a plain path and a backslash-escaped path in source code count.
    /// </summary>
    private static Regex ConnectorReferenceRegex() => connectorReferenceRegexCache ??= new Regex("Parley\\\\\\\\?API|GPTRDR2\\\\\\\\?API|ConnectorModule|Connector\\.(cpp|h)|_API_GUIDE", RegexOptions.IgnoreCase);

    public static bool IsHostProject(Project project)
    {
        // A project is the host if its mod name or the last segment of its folder matches,
        // ignoring case.
        return string.Equals(project.NomMod, StringResources.BFf(), StringComparison.OrdinalIgnoreCase) || Path.GetFileName(project.Dossier).Equals(StringResources.BFG(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The host always counts as a user. Other projects are scanned once, and the result is cached
    /// by folder.
    /// </summary>
    public static bool UsesConnectorApi(Project project)
    {
        if (IsHostProject(project))
        {
            return true;
        }

        if (utiliseApi.TryGetValue(project.Dossier, out bool value))
        {
            return value;
        }

        var flag = false;
        try
        {
            // Limits the scan to four levels below the project folder.
            var enumerationOptions = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 4
            };
            // Keeps files with one of four endings, skips paths that contain any of three excluded
            // fragments, and reads at most 400 files. Reading stops at the first file that
            // matches.
            flag = Directory.EnumerateFiles(project.Dossier, StringResources.BFg(), enumerationOptions)
                .Where(file => file.EndsWith(StringResources.bsZ()) || file.EndsWith(StringResources.bsz()) || file.EndsWith(StringResources.qj()) || file.EndsWith(StringResources.jf()))
                .Where(file => !file.Contains(StringResources.bTA()) && !file.Contains(StringResources.bTa()) && !file.Contains(StringResources.bTB()))
                .Take(400)
                .Any(file => ConnectorReferenceRegex().IsMatch(File.ReadAllText(file)));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }

        // An IO or access error leaves flag false, and that false result is cached as well.
        return utiliseApi[project.Dossier] = flag;
    }

    public static IEnumerable<string> GetProjectNames(Project project)
    {
        // A null delivery folder is dropped. Names shorter than four characters are also dropped,
        // so a three-letter folder name never counts as a match.
        return new string?[4] { project.Nom, project.NomMod, Path.GetFileName(project.Dossier), project.DossierLivraison == null ? null : Path.GetFileName(project.DossierLivraison) }.OfType<string>().Where(name => name.Length >= 4).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static bool MentionsName(string text, string name)
    {
        // Regex.Escape makes characters such as "." in a project name match literally.
        return Regex.IsMatch(text, StringResources.BFH() + Regex.Escape(name) + StringResources.BFh(), RegexOptions.IgnoreCase);
    }

    public static Project? FindProjectByName(IEnumerable<Project> projects, string name)
    {
        var nom = name;
        // An exact name match in any project wins over a mention. Only if no project matches
        // exactly is the text searched for a project name, so "ModA (API)" still resolves to ModA.
        return projects.FirstOrDefault(NameEquals) ?? projects.FirstOrDefault(NameIsMentioned);

        bool NameEquals(Project project)
        {
            return GetProjectNames(project).Any(candidate => string.Equals(candidate, nom.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        bool NameIsMentioned(Project project)
        {
            return GetProjectNames(project).Any(candidate => MentionsName(nom, candidate));
        }
    }

    /// <summary>
    /// Returns distinct folder paths in order of first addition, ignoring case. A null instruction
    /// is treated as empty text.
    /// </summary>
    public static List<string> GetRelatedProjects(Project project, string? instruction, IReadOnlyList<Project> projects)
    {
        instruction ??= string.Empty;
        var list = projects.Where(MentionsOtherProject).ToList();
        // The connector rule applies only when the project is a mod and the instruction contains a
        // connector keyword.
        if (project.EstMod && ConnectorKeywordRegex().IsMatch(instruction))
        {
            if (IsHostProject(project))
            {
                // The host pulls in every other mod that uses the API; this may start a file scan
                // for each mod that is not yet cached.
                list.AddRange(projects.Where(IsOtherModToUpdate));
            }
            else
            {
                Project? host = projects.FirstOrDefault(IsHostProject);
                if (host != null && host != project)
                {
                    list.Add(host);
                }
            }
        }

        return list.Select(p => p.Dossier).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        bool MentionsOtherProject(Project other)
        {
            return other != project && GetProjectNames(other).Any(candidate => MentionsName(instruction, candidate));
        }

        bool IsOtherModToUpdate(Project other)
        {
            return other != project && other.EstMod && UsesConnectorApi(other);
        }
    }

    public static string FormatProjectNames(IEnumerable<string> folders, IReadOnlyList<Project> projects)
    {
        // Each folder is shown by the Nom of the project that owns it, or by its last path segment
        // if no project owns it.
        return string.Join(StringResources.dB(), folders.Select(ResolveProjectName));

        string ResolveProjectName(string folder)
        {
            return projects.FirstOrDefault(p => p.Dossier.Equals(folder, StringComparison.OrdinalIgnoreCase))?.Nom ?? Path.GetFileName(folder);
        }
    }

    public static string? BuildOtherModsMessage(Project project, Config2 config, IReadOnlyList<Project> projects)
    {
        // Folders that match no project are dropped; if none remain, the result is null.
        var list = config.Concernes.Select(FindProjectByDossier).OfType<Project>().ToList();
        if (list.Count == 0)
        {
            return null;
        }

        var text = string.Join(StringResources.GetString305(), list.Select(p => p.Nom + StringResources.aWz() + p.Dossier + StringResources.aqy()));
        // The BFI wording is used only when this project and every listed project are mods.
        var flag = project.EstMod && list.All(p => p.EstMod);
        var text2 = (flag ? StringResources.BFI() : StringResources.GetString138());
        return $"{StringResources.BFi()}{text}{StringResources.GetString232()}{text2}{StringResources.BFJ()}{project.Nom}{StringResources.GetString232()}";

        Project? FindProjectByDossier(string dossier)
        {
            return projects.FirstOrDefault(p => p.Dossier.Equals(dossier, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static List<(Project Project, string Request)> ParseOtherModRequests(string? resume, Project project, IReadOnlyList<Project> projects)
    {
        var list = new List<(Project, string)>();
        if (resume == null)
        {
            return list;
        }

        // Parsing starts at the section marker, found without regard to case; without the marker
        // the list stays empty.
        var num = resume.IndexOf(StringResources.BFj(), StringComparison.OrdinalIgnoreCase);
        if (num < 0)
        {
            return list;
        }

        // Skip(1) drops the rest of the marker's own line.
        foreach (var item in resume.Substring(num).Split('\n').Skip(1))
        {
            var text = item.Trim().TrimStart('-', '*', '•').Trim();
            // A heading ends the section only after at least one request has been found, so a
            // heading placed right after the marker is skipped.
            if (text.StartsWith('#') && list.Count > 0)
            {
                break;
            }

            // A line needs a colon after at least one character. For "- ModA : changer X", the
            // name is "ModA" and the request is "changer X".
            var num2 = text.IndexOf(':');
            if (num2 <= 0)
            {
                continue;
            }

            var nom = text.Substring(0, num2).Replace(StringResources.wy(), StringResources.GetString138()).Trim();
            var other = FindProjectByName(projects, nom);
            // Names that resolve to no project, or to the current project, are ignored.
            if (other != null && other != project)
            {
                list.Add((other, text.Substring(num2 + 1).Trim()));
            }
        }

        return list;
    }

    private static readonly Dictionary<string, bool> utiliseApi = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
}
