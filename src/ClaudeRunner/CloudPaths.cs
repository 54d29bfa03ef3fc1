/*
 * Resolves addresses of the form "key:rest" against a project's linked spaces, runs bounded cloud
 * operations on them (search, read, write preview, transfer) and finds locally synced cloud
 * folders. ResolveCloudAddress turns the text into an AddressInfo that carries either a path
 * (Chemin) or a link id. The public entry points check that AddressInfo first, then run an async
 * operation through RunWithTimeout with a 90-second bound. Expected exceptions come back as
 * message strings from BuildErrorMessage instead of being thrown. Folder detection takes candidate
 * roots from an EnvironmentInfo snapshot and passes each one to TryAddFolder with a shared result
 * list. LinkDetectedSpaces then creates a project folder under every detected root that the
 * project has not linked yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace ClaudeRunner;

/// <summary>
/// Rôle : adresses et dossiers des espaces cloud liés à un projet (résolution d'adresse,
/// détection des dossiers synchronisés, recherche, lecture et écriture bornées).
/// </summary>
internal static partial class CloudPaths
{
    public const string GoogleDrive = "gdrive";
    public const string OneDrive = "onedrive";
    public const string Dropbox = "dropbox";
    public const string ICloud = "icloud";
    public const string Box = "box";
    public const string NomEcriture = "Écriture";
    public const string Serveur = "espaces_lies";

    [DllImport("kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint bufferLength);

    /// <summary>
    /// Folder for downloaded copies, under AppPaths.Donnees; SaveDownloadedFile recreates it on
    /// each save and DeleteDownloadsFolder removes it with its contents.
    /// </summary>
    public static string DossierTelechargements =>
        Path.Combine(AppPaths.Donnees, StringResources.GetString2738());

    /// <summary>
    /// Produces root key + marker resource + path with leading and trailing slashes trimmed, so
    /// "/a/b/" becomes key + marker + "a/b".
    /// </summary>
    internal static string JoinCloudPath(SyncTarget target, string path) =>
        ResolveRootKey(target) + StringResources.GetString2739() + path.Trim('/');

    /// <summary>
    /// Uses the account's access key when the account is found and the key is non-empty; otherwise
    /// it falls back to the target's provider name, so addresses still resolve for targets without
    /// a known account.
    /// </summary>
    internal static string ResolveRootKey(SyncTarget target)
    {
        // The null-conditional makes a missing account behave like an empty key.
        string key = AccountService.FindAccount(target.Compte)?.AccessKey;
        if (key == null || key.Length <= 0)
            return target.Fournisseur;
        return key;
    }

    /// <summary>
    /// Returns the text that starts two characters after the marker's first occurrence, with
    /// slashes trimmed; an address without the marker yields resource string 138.
    /// </summary>
    private static string ExtractPathAfterMarker(string address)
    {
        int index = address.IndexOf(StringResources.GetString2739(), StringComparison.Ordinal);
        if (index < 0)
            return StringResources.GetString138();
        return address.Substring(index + 2).Trim('/');
    }

    /// <summary>
    /// Accepts both separator styles and drops empty segments, so "/a//b\c/" gives ["a","b","c"].
    /// </summary>
    private static string[] SplitPathSegments(string path) =>
        path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Tests the prefix segment by segment: the path needs at least as many segments, and each
    /// prefix segment must pass SegmentMatches at the same index. For example, "a/b/c" against
    /// "a/b" compares a with a and b with b. An empty prefix matches any path because All over
    /// nothing is true.
    /// </summary>
    private static bool PathStartsWithSegments(string path, string prefix)
    {
        string[] parts = SplitPathSegments(path);
        string[] prefixParts = SplitPathSegments(prefix);
        if (parts.Length >= prefixParts.Length)
            return prefixParts.Select((segment, index) => SegmentMatches(parts, segment, index)).All(match => match);
        return false;
    }

    private static Regex? providerUrlRegexCache;
    /// <summary>
    /// The scheme must be a letter followed by at least one letter or digit, so a drive path like
    /// "C:\x" does not match and is not treated as a cloud address; Singleline lets the rest span
    /// newlines.
    /// </summary>
    private static Regex ProviderUrlRegex() => providerUrlRegexCache ??= new Regex("^([A-Za-z][A-Za-z0-9]+):(.*)$", RegexOptions.Singleline);

    private static Regex? longIdRegexCache;
    /// <summary>
    /// A bare token of 20 or more word characters or hyphens, with no separators, is read as an
    /// item id rather than a path.
    /// </summary>
    private static Regex LongIdRegex() => longIdRegexCache ??= new Regex("^[\\w-]{20,}$");

    /// <summary>
    /// Returns null when the text has no scheme or no space matches the scheme through MatchesKey.
    /// A rest that starts with a separator, or that equals resource 138, is an absolute path. A
    /// long id or either of the two id resources becomes LinkId. Anything else is taken as relative
    /// to the space's write root.
    /// </summary>
    internal static AddressInfo ResolveCloudAddress(List<SpaceEntry> spaces, string address)
    {
        // Trims whitespace first and quotes second, so a quoted address with surrounding spaces
        // still parses.
        string raw = address.Trim().Trim('"');
        Match match = ProviderUrlRegex().Match(raw);
        if (!match.Success)
            return null;
        SpaceEntry space = spaces.FirstOrDefault(entry => MatchesKey(entry, match));
        if (space == null)
            return null;
        string rest = match.Groups[2].Value.Trim();
        var info = new AddressInfo { Espace = space, Brut = raw };
        if (rest.StartsWith('/') || rest.StartsWith('\\') || rest == StringResources.GetString138())
        {
            info.Chemin = string.Join(StringResources.GetString846(), SplitPathSegments(rest));
        }
        else
        {
            bool isId = LongIdRegex().IsMatch(rest)
                || rest == StringResources.GetString2740()
                || rest == StringResources.GetString2741();
            if (isId)
                info.LinkId = rest;
            else
                info.Chemin = string.Join(StringResources.GetString846(),
                    SplitPathSegments(ExtractPathAfterMarker(space.Ecriture)).Concat(SplitPathSegments(rest)));
        }
        // If any segment is a special folder name, both path and id are cleared, which sends
        // callers into their "no target" branch.
        if (info.Chemin != null && SplitPathSegments(info.Chemin).Any(IsSpecialFolderName))
            info.Chemin = info.LinkId = null;
        return info;
    }

    /// <summary>
    /// Runs the operation on the thread pool and blocks the caller until it finishes. The token is
    /// cancelled after the given number of seconds. Any OperationCanceledException becomes a
    /// ProviderException of kind Delai whose message includes the seconds. Other exceptions
    /// propagate unchanged through GetResult.
    /// </summary>
    private static T RunWithTimeout<T>(Func<CancellationToken, Task<T>> operation, int seconds = 90)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try
        {
            return Task.Run(() => operation(timeout.Token)).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            throw new ProviderException(ErrorKind.Delai,
                Translator.Translate(StringResources.GetString2742() + seconds + StringResources.GetString2743()));
        }
    }

    /// <summary>
    /// Throws ProviderException of kind Compte when the space's account has no workspace, so
    /// callers always receive a non-null service.
    /// </summary>
    private static IAccountService GetAccountOrThrow(SpaceEntry space) =>
        AccountService.GetWorkspace(space.Compte)
        ?? throw new ProviderException(ErrorKind.Compte, Translator.Translate(StringResources.GetString2744()));

    /// <summary>
    /// Known MIME values get their own label; otherwise folders get label 589 and everything else
    /// gets resource 138.
    /// </summary>
    private static string GetItemTypeLabel(FileEntry item)
    {
        string mime = item.Mime;
        if (mime == StringResources.GetString2745())
            return StringResources.GetString2749();
        if (mime == StringResources.GetString2746())
            return StringResources.GetString2750();
        if (mime == StringResources.GetString2747())
            return StringResources.GetString2751();
        if (mime == StringResources.GetString2748())
            return StringResources.GetString2752();
        return item.Dossier ? StringResources.GetString589() : StringResources.GetString138();
    }

    private static string GetFileTypeLabel(string path)
    {
        // The extension is lower-cased before comparison, so the case of the file name does not
        // change the label; two extensions share label 2757, and unknown ones fall through to
        // 2761.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == StringResources.GetString999())
            return StringResources.GetString2754();
        if (extension == StringResources.GetString1729())
            return StringResources.GetString2755();
        if (extension == StringResources.GetString782())
            return StringResources.GetString2756();
        if (extension == StringResources.GetString2753() || extension == StringResources.GetString1737())
            return StringResources.GetString2757();
        if (extension == StringResources.GetString1732())
            return StringResources.GetString2758();
        if (extension == StringResources.GetString1736())
            return StringResources.GetString2759();
        if (extension == StringResources.GetString1731())
            return StringResources.GetString2760();
        return StringResources.GetString2761();
    }

    /// <summary>
    /// Writes the exported bytes under the downloads folder and returns the full path; an existing
    /// file with the same name is overwritten.
    /// </summary>
    private static string SaveDownloadedFile(FileEntry item, ExportedFile file)
    {
        Directory.CreateDirectory(DossierTelechargements);
        // Removes characters that are invalid in file names instead of replacing them.
        string name = string.Concat(item.Name.Split(Path.GetInvalidFileNameChars())).Trim();
        if (file.Export == StringResources.GetString2766()
            && !name.EndsWith(StringResources.GetString2767(), StringComparison.OrdinalIgnoreCase))
            name += StringResources.GetString2767();
        // The prefix holds at most the first 8 characters of the id, so "abcdefghij" gives
        // "abcdefgh" and a shorter id is used whole; this keeps same-named items from different
        // ids apart. A name equal to resource 138 is replaced with 588.
        string path = Path.Combine(DossierTelechargements,
            item.Id.Substring(0, Math.Min(8, item.Id.Length)) + StringResources.GetString197()
            + (name == StringResources.GetString138() ? StringResources.GetString588() : name));
        File.WriteAllBytes(path, file.Octets);
        return path;
    }

    /// <summary>
    /// Deletes the folder recursively. IO and access errors are only logged, so cleanup never stops
    /// the caller for those; other exceptions still propagate.
    /// </summary>
    internal static void DeleteDownloadsFolder()
    {
        try
        {
            if (Directory.Exists(DossierTelechargements))
                Directory.Delete(DossierTelechargements, true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            AccountService.Log(StringResources.GetString2768(), ex.GetType().Name, StringResources.GetString2769());
        }
    }

    /// <summary>
    /// A ProviderException message is shown as is. Other errors get a translated generic text plus
    /// the message passed through AccountService.Redact.
    /// </summary>
    private static string BuildErrorMessage(SpaceEntry space, Exception error)
    {
        if (error is ProviderException providerError)
            return space.DisplayName + StringResources.GetString235() + providerError.Message;
        return space.DisplayName + StringResources.GetString235() + Translator.Translate(StringResources.GetString2770())
            + StringResources.GetString262() + AccountService.Redact(error.Message) + StringResources.GetString1096();
    }

    /// <summary>
    /// Defines which failures become user-facing messages in the entry points; any other exception
    /// type escapes to the caller.
    /// </summary>
    private static bool IsExpectedError(Exception error) =>
        error is ProviderException
        || error is IOException
        || error is UnauthorizedAccessException
        || error is JsonException
        || error is InvalidOperationException
        || error is HttpRequestException
        || error is ArgumentException
        || error is FormatException;

    /// <summary>
    /// Removes accents from the query, splits it on spaces and quote or list punctuation, keeps
    /// words that pass HasMultipleChars and drops exact duplicates. "plan, plan" therefore searches
    /// "plan" once, and Distinct is case-sensitive. Each space with a cloud provider is searched in
    /// turn, each with its own 90-second bound.
    /// </summary>
    internal static (List<SearchHit>, List<string>) SearchSpacesForWords(List<SpaceEntry> spaces, string query, bool content, int max, bool excerpts = true)
    {
        List<string> words = RemoveAccents(query)
            .Split(new[] { ' ', ',', ';', '\'', '"', '«', '»' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(HasMultipleChars)
            .Distinct()
            .ToList();
        var hits = new List<SearchHit>();
        var errors = new List<string>();
        // With no usable words, no provider is contacted and both lists come back empty.
        if (words.Count == 0)
            return (hits, errors);
        foreach (SpaceEntry space in spaces.Where(HasCloudProvider))
        {
            try
            {
                hits.AddRange(RunWithTimeout(token => SearchAsync(space, words, content, max, excerpts, token), 90));
            }
            catch (Exception ex) when (IsExpectedError(ex))
            {
                // A failure in one space is recorded and the loop goes on, so the hits from other
                // spaces are kept.
                errors.Add(BuildErrorMessage(space, ex));
            }
        }
        return (hits, errors);
    }

    internal static string ReadAddressContent(AddressInfo address, int max = 60000, string format = null)
    {
        SpaceEntry space = address.Espace;
        // An address with neither a path nor an id, for example after a special-folder name
        // cleared it, gets an explanatory message instead of a provider call.
        if (address.LinkId == null && address.Chemin == null)
            return StringResources.GetString2176() + address.Brut + StringResources.GetString413()
                + Translator.Translate(StringResources.GetString2771());
        try
        {
            return RunWithTimeout(token => DescribeAsync(address, space, max, format, token), 90);
        }
        catch (Exception ex) when (IsExpectedError(ex))
        {
            return BuildErrorMessage(space, ex);
        }
    }

    /// <summary>
    /// Builds the refusal text first; it is returned directly and is also passed to PreviewAsync.
    /// </summary>
    internal static string DescribeWriteRefusal(AddressInfo address, string content)
    {
        SpaceEntry space = address.Espace;
        string refusal = StringResources.GetString2772() + StringResources.GetString1197() + StringResources.GetString2773()
            + space.DisplayName + StringResources.GetString262() + space.Ecriture + StringResources.GetString2774();
        if (address.LinkId == null && address.Chemin == null)
            return refusal;
        string path = address.Chemin;
        if (path != null)
        {
            string root = ExtractPathAfterMarker(space.Ecriture);
            // The path must lie strictly below the write root. With root "Proj/Out", "Proj/Out"
            // itself is refused (same segment count), "Proj/Out/a.txt" passes, and "Proj/Other/a"
            // is refused. Id-only addresses skip this check.
            if (!PathStartsWithSegments(path, root) || SplitPathSegments(path).Length <= SplitPathSegments(root).Length)
                return refusal;
        }
        try
        {
            return RunWithTimeout(token => PreviewAsync(address, space, content, refusal, token), 90);
        }
        catch (Exception ex) when (IsExpectedError(ex))
        {
            return BuildErrorMessage(space, ex);
        }
    }

    /// <summary>
    /// Shared gate for reading and transferring. It returns null when the address may be used: an
    /// id-only address, or a path strictly below the write root. Otherwise it returns a message
    /// naming the space and its Ecriture address.
    /// </summary>
    private static string DescribeAddress(AddressInfo address)
    {
        string root = ExtractPathAfterMarker(address.Espace.Ecriture);
        if (address.LinkId == null && address.Chemin == null)
            return StringResources.GetString2775() + address.Espace.DisplayName + StringResources.GetString232();
        string path = address.Chemin;
        // && binds tighter than ||, so this means a null path, or a path that starts with the root
        // and is longer.
        if (path == null || PathStartsWithSegments(path, root) && SplitPathSegments(path).Length > SplitPathSegments(root).Length)
            return null;
        return StringResources.GetString2776() + address.Espace.DisplayName + StringResources.GetString2777()
            + StringResources.GetString1197() + StringResources.GetString1074() + address.Espace.Ecriture
            + StringResources.GetString1096();
    }

    /// <summary>
    /// Blocks until RunAtAddressAsync completes or the 90-second bound expires; expected failures
    /// become a message string.
    /// </summary>
    internal static string ReadAddressAsync(AddressInfo address)
    {
        SpaceEntry space = address.Espace;
        string refusal = DescribeAddress(address);
        if (refusal != null)
            return refusal;
        try
        {
            return RunWithTimeout(token => RunAtAddressAsync(address, space, token), 90);
        }
        catch (Exception ex) when (IsExpectedError(ex))
        {
            return BuildErrorMessage(space, ex);
        }
    }

    /// <summary>
    /// Uses the same gate as reading, then hands the rules and destination to TransferAddressAsync
    /// under the same timeout and error conversion.
    /// </summary>
    internal static string ResolveAddressVersion(List<SpaceEntry> rules, AddressInfo address, string destination)
    {
        SpaceEntry space = address.Espace;
        string refusal = DescribeAddress(address);
        if (refusal != null)
            return refusal;
        try
        {
            return RunWithTimeout(token => TransferAddressAsync(rules, address, space, destination, token), 90);
        }
        catch (Exception ex) when (IsExpectedError(ex))
        {
            return BuildErrorMessage(space, ex);
        }
    }

    /// <summary>
    /// Mutates the target in place; cloud paths are stored without surrounding slashes, and a
    /// missing parent stores resource 138 as the project id.
    /// </summary>
    public static void ApplyCloudLocation(SyncTarget target, FileEntry folder, string path, FileEntry parent, string projectFolder)
    {
        target.EcritureCloud = path.Trim('/');
        target.EcritureCloudId = folder.Id;
        target.DossierProjet = projectFolder.Trim('/');
        target.ProjetCloudId = parent?.Id ?? StringResources.GetString138();
    }

    /// <summary>
    /// Maps a detected provider key to its folder name; unknown keys are returned unchanged.
    /// </summary>
    public static string MapProviderFolder(string provider)
    {
        if (provider == StringResources.GetString2778())
            return StringResources.GetString2373();
        if (provider == StringResources.GetString2707())
            return StringResources.GetString2371();
        if (provider == StringResources.GetString2708())
            return StringResources.GetString2372();
        if (provider == StringResources.GetString2779())
            return StringResources.GetString2781();
        if (provider == StringResources.GetString2780())
            return StringResources.GetString2782();
        return provider;
    }

    /// <summary>
    /// Case-insensitive and tolerant of trailing separators, so "C:\A\" equals "c:\a".
    /// </summary>
    internal static bool SamePathIgnoringTrailing(string first, string second) =>
        string.Equals(first.TrimEnd('\\', '/'), second.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the root is trimmed. The path must equal the trimmed root or start with it followed by
    /// resource 2783, both without case sensitivity.
    /// </summary>
    internal static bool IsSameOrSubPath(string path, string root)
    {
        string trimmed = root.TrimEnd('\\', '/');
        return path.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(trimmed + StringResources.GetString2783(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes a fresh environment snapshot on each call.
    /// </summary>
    public static List<ProviderInfo> FindAllCloudRoots() => FindCloudRoots(EnvironmentInfo.Detect());

    /// <summary>
    /// Probes sources in a fixed order: marked drives, named subfolders of the profile, environment
    /// variables, registry entries, app-data subfolders, profile defaults and finally labelled
    /// system roots. Each candidate goes to TryAddFolder together with the shared list.
    /// </summary>
    public static List<ProviderInfo> FindCloudRoots(EnvironmentInfo environment)
    {
        var found = new List<ProviderInfo>();
        foreach ((string drive, string _) in environment.Lecteurs.Where(ContainsMarker))
            TryAddFolder(StringResources.GetString2778(), FindMyDriveFolder(drive) ?? drive, environment, found);
        foreach (string name in NomsMonDrive)
            TryAddFolder(StringResources.GetString2778(), Path.Combine(environment.Profil, name), environment, found);
        TryAddFolder(StringResources.GetString2778(), Path.Combine(environment.Profil, StringResources.GetString2373()), environment, found);
        foreach (string variable in new[] { StringResources.GetString2371(), StringResources.GetString2784(), StringResources.GetString2785() })
        {
            // Only variables that are present in the snapshot produce candidates.
            if (environment.Variables.TryGetValue(variable, out string value))
                TryAddFolder(StringResources.GetString2707(), value, environment, found);
        }
        foreach (string path in environment.OneDriveRegistre)
            TryAddFolder(StringResources.GetString2707(), path, environment, found);
        foreach (string baseFolder in new[]
        {
            Path.Combine(environment.Roaming, StringResources.GetString2372(), StringResources.GetString2786()),
            Path.Combine(environment.Local, StringResources.GetString2372(), StringResources.GetString2786()),
        })
        {
            // Every subfolder of both the roaming and the local base folder is a candidate for the
            // same provider key.
            foreach (string folder in EnumerateSubfolders(baseFolder))
                TryAddFolder(StringResources.GetString2708(), folder, environment, found);
        }
        TryAddFolder(StringResources.GetString2708(), Path.Combine(environment.Profil, StringResources.GetString2372()), environment, found);
        TryAddFolder(StringResources.GetString2779(), Path.Combine(environment.Profil, StringResources.GetString2787()), environment, found);
        TryAddFolder(StringResources.GetString2780(), Path.Combine(environment.Profil, StringResources.GetString2782()), environment, found);
        foreach ((string label, string root) in environment.RacinesSysteme)
        {
            string kind = ClassifyRootKind(label);
            // Labels that ClassifyRootKind cannot place are skipped; for the first provider key,
            // an existing named subfolder of the root is preferred.
            if (kind != null)
                TryAddFolder(kind, kind == StringResources.GetString2778() ? FindMyDriveFolder(root) ?? root : root, environment, found);
        }
        return found;
    }

    /// <summary>
    /// Returns the first name in NomsMonDrive order whose folder exists under the root, or null.
    /// </summary>
    private static string FindMyDriveFolder(string root) =>
        NomsMonDrive.Select(name => Path.Combine(root, name)).FirstOrDefault(Directory.Exists);

    /// <summary>
    /// The tests run in order and the first match wins, so a label matching several rules gets the
    /// earliest kind.
    /// </summary>
    private static string ClassifyRootKind(string label)
    {
        if (label.StartsWith(StringResources.GetString2371(), StringComparison.OrdinalIgnoreCase))
            return StringResources.GetString2707();
        if (label.Contains(StringResources.GetString2788(), StringComparison.OrdinalIgnoreCase)
            || label.Contains(StringResources.GetString2789(), StringComparison.OrdinalIgnoreCase))
            return StringResources.GetString2778();
        if (label.StartsWith(StringResources.GetString2372(), StringComparison.OrdinalIgnoreCase))
            return StringResources.GetString2708();
        if (label.Contains(StringResources.GetString2790(), StringComparison.OrdinalIgnoreCase))
            return StringResources.GetString2779();
        if (label.StartsWith(StringResources.GetString2782(), StringComparison.OrdinalIgnoreCase))
            return StringResources.GetString2780();
        return null;
    }

    /// <summary>
    /// Checks the snapshot's process names for each provider key; the first key also counts as
    /// running when a drive passes ContainsMarkerAlt, and unknown keys are never running.
    /// </summary>
    private static bool IsProviderRunning(string provider, EnvironmentInfo environment)
    {
        if (provider == StringResources.GetString2778())
            return environment.Processus.Contains(StringResources.GetString2791())
                || environment.Lecteurs.Any(ContainsMarkerAlt);
        if (provider == StringResources.GetString2707())
            return environment.Processus.Contains(StringResources.GetString2371());
        if (provider == StringResources.GetString2708())
            return environment.Processus.Contains(StringResources.GetString2372());
        if (provider == StringResources.GetString2779())
            return environment.Processus.Contains(StringResources.GetString2787())
                || environment.Processus.Contains(StringResources.GetString2792())
                || environment.Processus.Contains(StringResources.GetString2790());
        if (provider == StringResources.GetString2780())
            return environment.Processus.Contains(StringResources.GetString2782());
        return false;
    }

    public static string SanitizeFolderName(string name)
    {
        // On Windows, "Plan: v2. " becomes "Plan v2": the colon is dropped, the ends are trimmed
        // and the trailing dot is removed. A name with nothing left falls back to resource 261.
        string cleaned = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim().TrimEnd('.', ' ');
        if (cleaned.Length <= 0)
            return StringResources.GetString261();
        return cleaned;
    }

    public static SyncTarget CreateLocalProjectFolder(ProviderInfo provider, string projectName)
    {
        var target = new SyncTarget
        {
            Fournisseur = provider.Fournisseur,
            Racine = provider.Racine,
            DossierProjet = Path.Combine(provider.Racine, SanitizeFolderName(projectName)),
        };
        // Creating the directory can throw IO or access errors; LinkDetectedSpaces catches those.
        Directory.CreateDirectory(target.Ecriture);
        return target;
    }

    /// <summary>
    /// Adds a target to project.EspacesLies for each detected provider that MatchesDetected does
    /// not find among the linked spaces.
    /// </summary>
    public static List<string> LinkDetectedSpaces(Project project, IEnumerable<ProviderInfo> detected)
    {
        var errors = new List<string>();
        foreach (ProviderInfo provider in detected)
        {
            if (project.EspacesLies.Any(linked => MatchesDetected(linked, provider)))
                continue;
            try
            {
                project.EspacesLies.Add(CreateLocalProjectFolder(provider, project.Nom));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ErrorReporter.Report(ex, false);
                errors.Add(Translator.Translate(StringResources.GetString2793() + provider.DisplayName
                    + StringResources.GetString262() + provider.Racine + StringResources.GetString1096()));
            }
        }
        return errors;
    }
}
