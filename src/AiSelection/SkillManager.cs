/*
 * Finds skill folders, each marked by a SKILL.md with a header block, in the project, personal and
 * catalogue folders, and merges them so that the first source to supply a name wins. It installs
 * skills from a folder or zip archive and copies catalogue skills into the personal folder. It
 * keeps a downloaded catalogue fresh at most once a week, guarded by a semaphore and a marker
 * file. It builds skill instructions for a task and asks a model, through
 * ContextResolver.GenerateAsync, to pick up to three skills for a request. It caches translated
 * descriptions in memory and in a JSON file, and formats stored cost and time comparisons as
 * percent changes.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace AiSelection;

/// <summary>
/// Catalogue des « skills » — les méthodes de travail que reçoit Claude Code.
/// </summary>
internal static class SkillManager
{
    /// <summary>
    /// The one skill that EnsureSkillInstalled installs and that the single built-in entry in
    /// Mesures measures.
    /// </summary>
    public const string Design = "frontend-design";

    // The variable points the catalogue at another site (a stand-in on this machine).
    private static string AdresseCatalogue => Environment.GetEnvironmentVariable("CREWMON_SKILLS_URL") is { Length: > 0 } adresse
        ? adresse
        : "https://codeload.github.com/anthropics/skills/zip/refs/heads/main";

    /// <summary>
    /// System instruction for SuggestSkillsAsync, asking for one line of comma-separated names with
    /// at most three of them; the parser there also splits on semicolons and enforces the limit of
    /// three itself.
    /// </summary>
    private const string ConsigneUtiles =
        "Tu prépares une tâche de Claude Code. Une seule question : pour cette demande, un des skills de la liste la ferait-il mieux ou plus efficacement (documents Word, PDF, Excel, PowerPoint, design d'interface, art, tests web, serveurs MCP, création de skill, marque, méthodes de l'utilisateur…) ? Réponds sur une seule ligne, sans rien d'autre : les noms exacts des skills qui aident vraiment (3 au plus), séparés par des virgules, ou « aucun » : une correction de bug, une question ou un changement qui n'est pas dans leur domaine n'en demande aucun.";

    /// <summary>
    /// Translation cache keyed by CleTraduction. It stays null until ChargerTraductions first runs,
    /// and TranslateSkillsAsync then extends it in place before writing it back to disk.
    /// </summary>
    private static Dictionary<string, string>? traductions;

    /// <summary>
    /// A non-empty environment variable overrides the default ".claude" folder in the user profile.
    /// </summary>
    private static string Racine =>
        Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR") is { Length: > 0 } alternative
            ? alternative
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");

    /// <summary>
    /// Also the target of CopySkillToPersonal; its "created-with-claude.ai" subfolder is scanned as
    /// a separate source.
    /// </summary>
    public static string DossierPerso => Path.Combine(Racine, "skills");

    /// <summary>
    /// One stored run of the same request without (Sans) and with (Avec) a skill: seconds and USD
    /// for each run, plus the model, the request text and Le, which is shown as it stands.
    /// </summary>
    public record Mesure(
        string Skill, string Demande, string Modele,
        double SecondesSans, double SecondesAvec,
        double UsdSans, double UsdAvec, string Le);

    /// <summary>Où le trouve-t-on ?</summary>
    public enum SkillSource
    {
        /// <summary>
        /// Declaration order is the sort key in GetAllSkills, so results list ClaudeAi, then Perso,
        /// Projet and Catalogue, whatever order the scan used.
        /// </summary>
        ClaudeAi,
        Perso,
        Projet,
        Catalogue,
    }

    /// <summary>
    /// Dossier is the folder that holds SKILL.md; the copy helpers take this whole folder.
    /// </summary>
    public sealed record Skill(string Nom, string Description, SkillSource Source, string Dossier);

    /// <summary>
    /// Scans sources in priority order and keeps the first skill seen for each name, compared
    /// case-insensitively. A project skill therefore hides a personal one of the same name, and
    /// both hide catalogue ones; the sort at the end only affects display order.
    /// </summary>
    public static List<Skill> GetAllSkills(Project? projet, bool avecCatalogue = true)
    {
        var trouves = new List<Skill>();

        // The project folder is scanned first so that its skills win name clashes.
        if (projet is not null)
            EnsuiteDansUn(
                Path.Combine(projet.Dossier, ".claude", "skills"),
                SkillSource.Projet,
                permetRecursion: true);
        // This scan of the whole personal tree skips the created-with subfolder through the filter
        // below, so those files get the ClaudeAi source from the next scan instead.
        EnsuiteDansUn(DossierPerso, SkillSource.Perso, permetRecursion: true);
        EnsuiteDansUn(
            Path.Combine(DossierPerso, "created-with-claude.ai"),
            SkillSource.ClaudeAi,
            permetRecursion: true);
        if (avecCatalogue)
        {
            // Two catalogue locations are scanned: one under the configuration root built from
            // resource names, then the downloaded copy; names already found are skipped.
            EnsuiteDansUn(Path.Combine(Racine, StringResources.baA(), StringResources.baa()), SkillSource.Catalogue, permetRecursion: true);
            EnsuiteDansUn(DossierCatalogue, SkillSource.Catalogue, permetRecursion: true);
        }

        // Example: "b" (Perso), "A" (Projet) and "c" (Catalogue) come out as b, A, c, because
        // Perso sorts before Projet.
        return [.. trouves
            .OrderBy(s => s.Source)
            .ThenBy(s => s.Nom, StringComparer.OrdinalIgnoreCase)];

        // Adds to trouves. Read errors are reported without throwing, so a failure ends only the
        // scan of this folder and the other sources are still scanned.
        void EnsuiteDansUn(string dossier, SkillSource source, bool permetRecursion)
        {
            try
            {
                if (!Directory.Exists(dossier))
                    return;

                // Search depth is capped at 6 and inaccessible folders are skipped, so a large or
                // locked tree cannot stall or abort the scan.
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = permetRecursion,
                    MaxRecursionDepth = 6,
                    IgnoreInaccessible = true,
                };
                foreach (var chemin in Directory.EnumerateFiles(dossier, "SKILL.md", options))
                {
                    // Files under the created-with subfolder belong to the ClaudeAi scan and are
                    // skipped while scanning Perso.
                    if (source == SkillSource.Perso
                        && chemin.Contains(
                            Path.DirectorySeparatorChar + "created-with-claude.ai" + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    var skill = SkillDe(chemin, source);
                    // A linear case-insensitive check that keeps the first occurrence of a name.
                    if (skill is not null
                        && !trouves.Any(s => s.Nom.Equals(skill.Nom, StringComparison.OrdinalIgnoreCase)))
                        trouves.Add(skill);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorReporter.Report(ex, false);
            }
        }
    }

    /// <summary>
    /// A call with a single Project argument binds to this overload rather than the one with a
    /// default argument, so GetAllSkills(projet) leaves out catalogue skills; callers pass true
    /// explicitly to include them.
    /// </summary>
    public static List<Skill> GetAllSkills(
        Project projet) => GetAllSkills(projet, avecCatalogue: false);

    /// <summary>
    /// Returns null when the header pattern is missing, or when the name equals the fallback that
    /// Attribut returns for a missing key. Group 1 of the header match holds the header body that
    /// Attribut searches.
    /// </summary>
    private static Skill? SkillDe(string chemin, SkillSource source)
    {
        var texte = File.ReadAllText(chemin);
        var entete = Regex.Match(texte, StringResources.baB(), RegexOptions.Multiline);
        if (!entete.Success)
            return null;

        var nom = Attribut("name");
        if (nom == StringResources.GetString138())
            return null;

        return new Skill(nom, Attribut("description"), source, Path.GetDirectoryName(chemin)!);

        // Builds a multiline pattern around the key and takes its group 1, trimming whitespace and
        // then any surrounding quote characters; for example "\"My skill\"" becomes My skill.
        string Attribut(string cle)
        {
            var trouve = Regex.Match(
                entete.Groups[1].Value,
                StringResources.BeW() + cle + StringResources.baq(),
                RegexOptions.Multiline);
            if (trouve == null || !trouve.Success)
                return StringResources.GetString138();

            return trouve.Groups[1].Value.Trim().Trim('"', '\'');
        }
    }

    /// <summary>
    /// Accepts either a folder or a zip archive. An archive is extracted to a temporary folder with
    /// a random eight-character suffix, which the finally block deletes. Returns the installed
    /// skill's name.
    /// </summary>
    public static string InstallSkillFromSource(string chemin, string destination)
    {
        var travail = Path.Combine(
            Path.GetTempPath(),
            StringResources.bab() + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            string source;
            if (Directory.Exists(chemin))
            {
                source = chemin;
            }
            else
            {
                ZipFile.ExtractToDirectory(chemin, travail);
                source = travail;
            }

            // The shortest path wins, so root/SKILL.md is preferred over root/sub/x/SKILL.md.
            var fichier = Directory.EnumerateFiles(source, "SKILL.md", SearchOption.AllDirectories)
                .OrderBy(f => f.Length)
                .FirstOrDefault();
            if (fichier is null)
                throw new InvalidDataException(StringResources.bac());

            var dossierSkill = Path.GetDirectoryName(fichier)!;
            // The Perso source is used only so the header can be read for its name.
            var skill = SkillDe(fichier, SkillSource.Perso);
            if (skill is null)
                throw new InvalidDataException(StringResources.baD());

            // Characters that are invalid in file names are removed, so a name of "a/b" becomes
            // the folder "ab".
            var pourLeNom = string.Concat(skill.Nom.Split(Path.GetInvalidFileNameChars())).Trim();
            var dossier = Path.Combine(destination, pourLeNom);

            // An empty destination resolves to the current directory. The check requires the
            // target to be a direct child of the destination: a name such as ".." resolves to the
            // destination's parent, fails the comparison and throws.
            var racine = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination.Length > 0 ? destination : "."));
            var complet = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dossier));
            if (pourLeNom.Length == 0
                || !string.Equals(Path.GetDirectoryName(complet), racine, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(StringResources.baD());

            // A skill that already is its own installed copy is left as it is.
            if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dossierSkill)), complet, StringComparison.OrdinalIgnoreCase))
                return skill.Nom;

            // An existing install is removed first, so files dropped from the new version do not
            // linger.
            if (Directory.Exists(dossier))
                Directory.Delete(dossier, recursive: true);

            Copier(dossierSkill, dossier);
            return skill.Nom;
        }
        finally
        {
            // A failed cleanup is ignored so that it cannot replace the result or the original
            // exception.
            try
            {
                if (Directory.Exists(travail))
                    Directory.Delete(travail, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Unlike InstallSkillFromSource, the target is named after the source folder rather than the
    /// skill name. Files are overwritten, but files already in the target are kept.
    /// </summary>
    public static void CopySkillToPersonal(Skill skill)
    {
        Copier(skill.Dossier, Path.Combine(DossierPerso, Path.GetFileName(skill.Dossier)));
    }

    /// <summary>
    /// Copie d'un dossier de skill, fichiers et sous-dossiers compris.
    /// </summary>
    private static void Copier(string source, string cible)
    {
        // The target is created even when the source has no matching files. Relative paths are
        // rebuilt under the target, and existing files are overwritten.
        Directory.CreateDirectory(cible);
        foreach (var fichier in Directory.EnumerateFiles(source, StringResources.wy(), SearchOption.AllDirectories))
        {
            var destination = Path.Combine(cible, Path.GetRelativePath(source, fichier));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(fichier, destination, overwrite: true);
        }
    }

    /// <summary>
    /// SkillsCoupes overrides everything; otherwise the project's SkillsAuto applies when set, and
    /// the app setting applies when it is not.
    /// </summary>
    public static bool IsAutoSkillsEnabled(Project projet, AppSettings config)
    {
        if (projet.SkillsCoupes)
            return false;

        return projet.SkillsAuto ?? config.SkillsAuto;
    }

    /// <summary>
    /// Returns a fixed resource text when skills are cut off, and null when auto mode is off and no
    /// skill is always-on. Otherwise it joins lines for the installed names (catalogue skills are
    /// excluded by the overload, and only the first 40 of the sorted list are kept), the
    /// per-request picks (auto mode only), the always-on names, and a closing line that is always
    /// added.
    /// </summary>
    public static string? BuildSkillsPrompt(Project projet, AppSettings config, IReadOnlyList<string>? pourCetteDemande = null)
    {
        if (projet.SkillsCoupes)
            return StringResources.bad();

        // Blank entries are dropped, and duplicates are removed case-insensitively, keeping the
        // first spelling.
        var toujours = projet.SkillsToujours
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var auto = IsAutoSkillsEnabled(projet, config);
        if (!auto && toujours.Count == 0)
            return null;

        var lignes = new List<string>();
        if (auto)
        {
            var noms = GetAllSkills(projet).Select(s => s.Nom).Take(40).ToList();
            lignes.Add(StringResources.baE() + (noms.Count > 0
                ? StringResources.bae() + string.Join(StringResources.dB(), noms) + StringResources.GetString232()
                : StringResources.GetString138()));
        }
        if (auto && pourCetteDemande != null && pourCetteDemande.Count > 0)
            lignes.Add(StringResources.baF() + string.Join(StringResources.dB(), pourCetteDemande) + StringResources.GetString232());
        if (toujours.Count > 0)
            lignes.Add(StringResources.baf() + string.Join(StringResources.dB(), toujours) + StringResources.GetString232());
        lignes.Add(StringResources.baG());

        return string.Join(StringResources.GetString197(), lignes);
    }

    /// <summary>
    /// Raised only through OnAutoChange; with no subscribers, raising it does nothing.
    /// </summary>
    public static event Action? AutoChange;

    public static void OnAutoChange()
    {
        AutoChange?.Invoke();
    }

    /// <summary>
    /// Category Mod never needs skills. Otherwise the result is cached per folder for ten minutes;
    /// for example, a check at 10:00 is reused until 10:10. Name and description are matched first;
    /// the file walk runs only when they do not match.
    /// </summary>
    public static bool ProjectNeedsSkills(Project projet)
    {
        if (projet.Categorie == ChangeKind.Mod)
            return false;

        if (interfaces.TryGetValue(projet.Dossier, out var connu)
            && DateTime.Now - connu.Item2 < TimeSpan.FromMinutes(10))
            return connu.Item1;

        // Name and description are lowercased before the regex runs.
        var besoin = Regex.IsMatch(
            (projet.Nom + StringResources.GetString197() + projet.Description).ToLowerInvariant(),
            StringResources.bag());
        if (!besoin)
        {
            try
            {
                // Any stops at the first hit, and ParcourirFichiers is lazy, so the walk stops
                // there as well. Only the two content-checked kinds of file are read from disk.
                besoin = ParcourirFichiers(projet.Dossier, 0).Any(fichier =>
                    fichier.EndsWith(StringResources.qk(), StringComparison.OrdinalIgnoreCase)
                    || fichier.EndsWith(StringResources.qh(), StringComparison.OrdinalIgnoreCase)
                    || fichier.EndsWith(StringResources.CDS(), StringComparison.OrdinalIgnoreCase)
                    || fichier.EndsWith(StringResources.CDs(), StringComparison.OrdinalIgnoreCase)
                    || fichier.EndsWith(StringResources.CDT(), StringComparison.OrdinalIgnoreCase)
                    || fichier.EndsWith(StringResources.CDt(), StringComparison.OrdinalIgnoreCase)
                    || fichier.EndsWith(StringResources.CDU(), StringComparison.OrdinalIgnoreCase)
                    || fichier.EndsWith(StringResources.CDu(), StringComparison.OrdinalIgnoreCase)
                    || fichier.EndsWith(StringResources.CDV(), StringComparison.OrdinalIgnoreCase)
                    || fichier.EndsWith(StringResources.CDv(), StringComparison.OrdinalIgnoreCase)
                    || (fichier.EndsWith(StringResources.CDW(), StringComparison.OrdinalIgnoreCase)
                        && Regex.IsMatch(File.ReadAllText(fichier), StringResources.CDw()))
                    || (Path.GetFileName(fichier).Equals(StringResources.Cbi(), StringComparison.OrdinalIgnoreCase)
                        && Regex.IsMatch(File.ReadAllText(fichier), StringResources.CDX())));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        interfaces[projet.Dossier] = (besoin, DateTime.Now);
        return besoin;
    }

    /// <summary>
    /// A lazy walk that yields the files of each folder before descending into it. Level 0 is the
    /// project root and the walk recurses until level 3, so files from four levels are seen;
    /// ignored folder names are skipped at every level.
    /// </summary>
    private static IEnumerable<string> ParcourirFichiers(string dossier, int niveau)
    {
        if (!Directory.Exists(dossier))
            yield break;

        foreach (var fichier in Directory.EnumerateFiles(dossier))
            yield return fichier;

        if (niveau >= 3)
            yield break;

        var sousDossiers = Directory.EnumerateDirectories(dossier)
            .Where(d => !DossiersIgnores.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase));
        foreach (var sousDossier in sousDossiers)
        {
            foreach (var fichier in ParcourirFichiers(sousDossier, niveau + 1))
                yield return fichier;
        }
    }

    /// <summary>
    /// Returns true when the design skill is already installed from a non-catalogue source;
    /// otherwise it copies the catalogue copy into the personal folder. Returns false when there is
    /// no catalogue copy or the copy fails.
    /// </summary>
    public static bool EnsureSkillInstalled(Project projet)
    {
        if (GetAllSkills(projet).Any(s => s.Nom.Equals(Design, StringComparison.OrdinalIgnoreCase)))
            return true;

        var duCatalogue = GetAllSkills(projet, true).FirstOrDefault(s =>
            s.Source == SkillSource.Catalogue && s.Nom.Equals(Design, StringComparison.OrdinalIgnoreCase));
        if (duCatalogue is null)
            return false;

        try
        {
            CopySkillToPersonal(duCatalogue);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
            return false;
        }
    }

    /// <summary>
    /// Downloaded catalogue; UpdateCatalogAsync replaces it as a whole.
    /// </summary>
    public static string DossierCatalogue => Path.Combine(AppPaths.Donnees, StringResources.baH());

    /// <summary>
    /// The write time of this marker file records the last successful refresh.
    /// </summary>
    private static string MarqueCatalogue => Path.Combine(DossierCatalogue, StringResources.bah());

    /// <summary>
    /// Returns at once while the marker is under seven days old. The check is repeated after the
    /// semaphore is taken, so a caller that waited behind a refresh does not download again.
    /// </summary>
    public static async Task UpdateCatalogAsync(CancellationToken annulation = default)
    {
        if (File.Exists(MarqueCatalogue)
            && DateTime.Now - File.GetLastWriteTime(MarqueCatalogue) < TimeSpan.FromDays(7))
            return;

        // Taken before the try, so a cancelled wait throws to the caller without releasing a slot
        // it never acquired.
        await verrouCatalogue.WaitAsync(annulation);
        var travail = Path.Combine(
            Path.GetTempPath(),
            StringResources.CDZ() + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            try
            {
                if (File.Exists(MarqueCatalogue)
                    && DateTime.Now - File.GetLastWriteTime(MarqueCatalogue) < TimeSpan.FromDays(7))
                    return;

                Directory.CreateDirectory(travail);
                var archive = Path.Combine(travail, StringResources.CDz());
                using (var delai = CancellationTokenSource.CreateLinkedTokenSource(annulation))
                {
                    // Caps the download at two minutes, on top of the caller's token.
                    delai.CancelAfter(TimeSpan.FromMinutes(2));
                    using (var flux = await UpdateService.Http.GetStreamAsync(AdresseCatalogue, delai.Token))
                    using (var fichier = File.Create(archive))
                    {
                        await flux.CopyToAsync(fichier, delai.Token);
                    }
                }

                var extrait = Path.Combine(travail, StringResources.jz());
                ZipFile.ExtractToDirectory(archive, extrait);
                // The shortest path among folders named "skills" that hold a SKILL.md somewhere
                // below is chosen, which prefers the shallowest match in the archive.
                var source = Directory.EnumerateDirectories(extrait, "skills", SearchOption.AllDirectories)
                    .OrderBy(d => d.Length)
                    .FirstOrDefault(d => Directory.EnumerateFiles(d, "SKILL.md", SearchOption.AllDirectories).Any());
                // With no such folder, the old catalogue and the marker are left untouched, so the
                // next call tries again.
                if (source is null)
                    return;

                if (Directory.Exists(DossierCatalogue))
                    Directory.Delete(DossierCatalogue, recursive: true);
                Copier(source, DossierCatalogue);
                // The marker is written only after the copy, so a refresh that fails earlier is
                // retried on the next call.
                File.WriteAllText(MarqueCatalogue, DateTime.Now.ToString(StringResources.GetString143()));
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                           or InvalidDataException or OperationCanceledException)
            {
                // Errors, including timeout and cancellation, are reported rather than thrown.
                ErrorReporter.Report(ex, false);
            }
        }
        finally
        {
            // The semaphore is released before the temporary folder is cleaned up, so a slow
            // deletion does not hold back other callers.
            verrouCatalogue.Release();
            try
            {
                if (Directory.Exists(travail))
                    Directory.Delete(travail, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Returns (names to use, names taken from the catalogue). Both lists are empty when auto mode
    /// is off, the request is blank, there are no candidates, the model times out or generation
    /// fails.
    /// </summary>
    public static async Task<(List<string>, List<string>)> SuggestSkillsAsync(
        Project projet, string demande, AppSettings config, bool ajouter = true)
    {
        if (!IsAutoSkillsEnabled(projet, config) || string.IsNullOrWhiteSpace(demande))
            return (new List<string>(), new List<string>());

        try
        {
            using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            // The catalogue refresh is bounded at 90 seconds; a cancelled wait for its semaphore
            // is swallowed here, so the suggestion goes ahead with the catalogue as it is.
            await UpdateCatalogAsync(delai.Token);
        }
        catch (OperationCanceledException)
        {
        }

        // Installed candidates leave out always-on skills, which are already in the prompt.
        // nomsInstalles still includes them, so a catalogue skill with the same name is not
        // offered either.
        var installes = GetAllSkills(projet)
            .Where(s => !projet.SkillsToujours.Contains(s.Nom, StringComparer.OrdinalIgnoreCase))
            .ToList();
        var nomsInstalles = new HashSet<string>(
            GetAllSkills(projet).Select(s => s.Nom),
            StringComparer.OrdinalIgnoreCase);
        var duCatalogue = GetAllSkills(projet, true)
            .Where(s => s.Source == SkillSource.Catalogue && !nomsInstalles.Contains(s.Nom))
            .ToList();
        if (duCatalogue.Count == 0 && installes.Count == 0)
            return (new List<string>(), new List<string>());

        // The request is cut to 1500 characters, and each candidate line carries its localized
        // description cut to 110.
        var invite = StringResources.CDx()
            + TextFormatter.Truncate(demande.Trim(), 1500)
            + StringResources.CDY()
            + string.Join(
                StringResources.GetString242(),
                installes.Concat(duCatalogue).Select(s =>
                    StringResources.GetString288() + s.Nom + StringResources.GetString235()
                    + TextFormatter.Truncate(GetLocalizedDescription(s), 110)));

        string ligne;
        try
        {
            var generation = ContextResolver.GenerateAsync(
                config, ConsigneUtiles, invite, 80, projet, null, false, null, null, true);
            // Generation races a 45-second delay; if the delay finishes first, empty lists are
            // returned.
            if (await Task.WhenAny(generation, Task.Delay(TimeSpan.FromSeconds(45))) != generation)
                return (new List<string>(), new List<string>());

            // Only the first line of the reply is parsed.
            ligne = (await generation).Trim().Split('\n', StringSplitOptions.None)[0];
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException
                                       or TaskCanceledException or Win32Exception)
        {
            ErrorReporter.Report(ex, false);
            return (new List<string>(), new List<string>());
        }

        var retenus = new List<string>();
        var ajoutes = new List<string>();
        // Splits on commas and semicolons and trims decoration characters; for example,
        // "**frontend-design**, pdf." gives frontend-design and pdf.
        var noms = ligne.Split(new[] { ',', ';' })
            .Select(n => n.Trim().Trim('*', '`', '«', '»', '"', ' ', '.'))
            .Where(n => n != StringResources.GetString138());
        foreach (var nom in noms)
        {
            // At most three names are kept; names that match no candidate are ignored.
            if (retenus.Count >= 3)
                break;

            var installe = installes.FirstOrDefault(s => s.Nom.Equals(nom, StringComparison.OrdinalIgnoreCase));
            if (installe is not null)
            {
                if (!retenus.Contains(installe.Nom))
                    retenus.Add(installe.Nom);
            }
            else
            {
                var aAjouter = duCatalogue.FirstOrDefault(s => s.Nom.Equals(nom, StringComparison.OrdinalIgnoreCase));
                if (aAjouter is not null)
                {
                    try
                    {
                        // When ajouter is false nothing is copied, yet the name still goes into
                        // both lists.
                        if (ajouter)
                            CopySkillToPersonal(aAjouter);
                        ajoutes.Add(aAjouter.Nom);
                        retenus.Add(aAjouter.Nom);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // If the copy fails, that name is left out of both lists.
                        ErrorReporter.Report(ex, false);
                    }
                }
            }
        }

        return (retenus, ajoutes);
    }

    /// <summary>
    /// Any value not named here, Catalogue included, gets the last label.
    /// </summary>
    public static string GetSourceLabel(SkillSource source)
    {
        return source switch
        {
            SkillSource.ClaudeAi => StringResources.JL(),
            SkillSource.Perso => StringResources.baI(),
            SkillSource.Projet => StringResources.aMI(),
            _ => StringResources.bai(),
        };
    }

    private static string CheminTraductions => Path.Combine(AppPaths.Donnees, StringResources.baJ());

    /// <summary>
    /// Loaded once. A missing file, an unreadable file or malformed JSON gives an empty dictionary,
    /// which stays cached from then on.
    /// </summary>
    private static Dictionary<string, string> ChargerTraductions()
    {
        if (traductions != null)
            return traductions;

        try
        {
            traductions = !File.Exists(CheminTraductions)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(CheminTraductions))
                  ?? new Dictionary<string, string>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            traductions = new Dictionary<string, string>();
        }

        return traductions;
    }

    private static string CleTraduction(Skill skill)
    {
        // The key joins the current language code, the name and the description, so a changed
        // description or language needs a new translation.
        return $"{Translator.Code}{StringResources.GetString296()}{skill.Nom}{StringResources.GetString296()}{skill.Description}";
    }

    public static string GetLocalizedDescription(Skill skill)
    {
        // The original description is returned when it equals the fallback value, when no
        // translation is stored, or when the stored translation equals that fallback.
        if (skill.Description != StringResources.GetString138()
            && ChargerTraductions().TryGetValue(CleTraduction(skill), out var traduite)
            && traduite != StringResources.GetString138())
            return traduite;

        return skill.Description;
    }

    public static bool HasTranslation(Skill skill)
    {
        // Skills whose description equals the fallback count as translated, so they are never sent
        // for translation.
        return skill.Description == StringResources.GetString138()
               || ChargerTraductions().ContainsKey(CleTraduction(skill));
    }

    /// <summary>
    /// Sends up to 60 untranslated skills, distinct by name, per call, and returns false when there
    /// is nothing to do. Calls are serialized; after waiting, the set is filtered again, and the
    /// method returns true if another call has already covered them.
    /// </summary>
    public static async Task<bool> TranslateSkillsAsync(IEnumerable<Skill> skills, AppSettings config)
    {
        var aTraduire = skills
            .Where(s => !HasTranslation(s))
            .DistinctBy(s => s.Nom, StringComparer.OrdinalIgnoreCase)
            .Take(60)
            .ToList();
        if (aTraduire.Count == 0)
            return false;

        // Acquired before the try, so the finally block releases only a slot that was taken.
        await UneTraduction.WaitAsync();
        try
        {
            aTraduire = aTraduire.Where(s => !HasTranslation(s)).ToList();
            if (aTraduire.Count == 0)
                return true;

            // The target language follows Translator.Anglais.
            var langue = Translator.Anglais ? StringResources.Uz() : StringResources.ua();
            var consigne = StringResources.bgj() + langue + StringResources.Cda();
            // Descriptions are cut to 600 characters and sent as a name-to-description JSON
            // object.
            var donnees = JsonSerializer.Serialize(
                aTraduire.ToDictionary(s => s.Nom, s => TextFormatter.Truncate(s.Description, 600)));
            var reponse = await ContextResolver.GenerateAsync(
                config, consigne, donnees, 6000, ContextResolver.Affiche, null, true, null, null, true);

            // The text from the first "{" to the last "}" is taken, so a reply such as "Here:
            // {...} done" still parses.
            var debut = reponse.IndexOf('{');
            var fin = reponse.LastIndexOf('}');
            if (debut < 0 || fin <= debut)
                return false;

            var recues = JsonSerializer.Deserialize<Dictionary<string, string>>(reponse.Substring(debut, fin + 1 - debut))
                         ?? new Dictionary<string, string>();
            var connues = ChargerTraductions();
            foreach (var skill in aTraduire)
            {
                // Reply keys are matched to names case-insensitively; empty translations are
                // skipped.
                var traduction = recues
                    .FirstOrDefault(p => p.Key.Equals(skill.Nom, StringComparison.OrdinalIgnoreCase))
                    .Value;
                if (!string.IsNullOrEmpty(traduction))
                    connues[CleTraduction(skill)] = traduction.Trim();
            }

            Directory.CreateDirectory(AppPaths.Donnees);
            // The file is written even when no new translation arrived, and the method still
            // returns true in that case.
            FileWriter.WriteAtomic(CheminTraductions, JsonSerializer.Serialize(connues, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException
                                       or TaskCanceledException or JsonException or Win32Exception
                                       or UnauthorizedAccessException)
        {
            ErrorReporter.Report(ex, false);
            return false;
        }
        finally
        {
            UneTraduction.Release();
        }
    }

    /// <summary>
    /// Returns null when there is no measure, or when a baseline cost or time is not above zero
    /// (NaN included), which keeps FormatPercentChange from dividing by zero. With the built-in
    /// entry, cost is 0.205/0.119, a gap of about 72 %, and time is 55.9/27.6, about 103 %.
    /// </summary>
    public static string? FormatMeasureSummary(string nom)
    {
        var mesure = Mesures.FirstOrDefault(m => m.Skill.Equals(nom, StringComparison.OrdinalIgnoreCase));
        if (mesure is null || !(mesure.UsdSans > 0d) || !(mesure.SecondesSans > 0d))
            return null;

        return Translator.Translate(
            FormatPercentChange(mesure.UsdAvec, mesure.UsdSans)
            + StringResources.baj()
            + FormatPercentChange(mesure.SecondesAvec, mesure.SecondesSans)
            + StringResources.baK());
    }

    /// <summary>
    /// Builds the text from fixed resource pieces and the measure's fields, formats the numbers
    /// with resource format strings, and translates the result; no division happens here, so no
    /// zero check is needed.
    /// </summary>
    public static string? FormatMeasureDetails(string nom)
    {
        var mesure = Mesures.FirstOrDefault(m => m.Skill.Equals(nom, StringComparison.OrdinalIgnoreCase));
        if (mesure is null)
            return null;

        var texte = StringResources.bak()
                    + mesure.Le
                    + StringResources.GetString262()
                    + mesure.Modele
                    + StringResources.baL()
                    + mesure.Demande
                    + StringResources.bal()
                    + mesure.SecondesSans.ToString(StringResources.GetString236())
                    + StringResources.baM()
                    + mesure.UsdSans.ToString(StringResources.lf())
                    + StringResources.bam()
                    + StringResources.afv()
                    + mesure.SecondesAvec.ToString(StringResources.GetString236())
                    + StringResources.baM()
                    + mesure.UsdAvec.ToString(StringResources.lf())
                    + StringResources.baN();
        return Translator.Translate(texte + StringResources.ban());
    }

    /// <summary>
    /// Cache for ProjectNeedsSkills: folder path, compared case-insensitively, mapped to the result
    /// and the time it was computed.
    /// </summary>
    private static readonly Dictionary<string, (bool, DateTime)> interfaces =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Folder names that ParcourirFichiers never enters, at any level.
    /// </summary>
    private static readonly string[] DossiersIgnores =
    [
        StringResources.aDX(), StringResources.oz(), StringResources.aDz(), StringResources.aDw(),
        StringResources.aGG(), StringResources.aGg(), StringResources.baO(), StringResources.aWr(),
    ];

    /// <summary>
    /// Lets only one catalogue refresh run at a time.
    /// </summary>
    private static readonly SemaphoreSlim verrouCatalogue = new(1, 1);

    /// <summary>
    /// Lets only one translation request run at a time.
    /// </summary>
    private static readonly SemaphoreSlim UneTraduction = new(1);

    /// <summary>
    /// Holds one built-in comparison, for the design skill: 27.6 s and 0.119 USD without it, 55.9 s
    /// and 0.205 USD with it.
    /// </summary>
    public static readonly Mesure[] Mesures =
    [
        new Mesure(
            Design,
            StringResources.baP(),
            StringResources.bap(),
            27.6, 55.9, 0.119, 0.205,
            StringResources.baQ()),
    ];

    internal static string FormatPercentChange(double avec, double sans)
    {
        // The gap in percent of the baseline: 55.9 against 27.6 gives (2.025 − 1) × 100 ≈ 102.5.
        var ecart = (avec / sans - 1d) * 100d;
        // A gap under one percent in either direction, for example 0.995 against 1 giving −0.5,
        // returns a fixed text instead of a number.
        if (Math.Abs(ecart) < 1d)
            return StringResources.baR();

        // A positive gap takes the first prefix and a negative gap the second; the value itself is
        // printed without its sign.
        return (ecart > 0d ? StringResources.aNt() : StringResources.vn())
               + Math.Abs(ecart).ToString(StringResources.GetString236())
               + StringResources.dj();
    }
}
