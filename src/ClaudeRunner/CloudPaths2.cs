/*
 * Turns a project's linked spaces into guidance text, a JSON rules file and request checks.
 * GetAuthorizedLinkedSpaces is the shared entry filter: the report, the status line and the rules
 * file all start from it, and each computes access status through GetAccessStatus. WriteRulesFile
 * stores the spaces as JSON under the data folder. LoadSpaceEntries reads that shape back into
 * SpaceEntry records. EvaluateRequest checks a tool name and its JSON input against those records
 * and returns a message text, or null to let the request pass. WriteConfigFiles writes two JSON
 * files next to a given path that point back at ExecutablePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using App.Planning;
using Domain;
using IdeaBoard2;
using static Resources.StringResources;


namespace ClaudeRunner
{
    internal static partial class CloudPaths
    {


        /// <summary>
        /// Gives an empty list when the project disallows linked spaces, otherwise only the active
        /// entries, collected into a new list.
        /// </summary>
        public static List<SyncTarget> GetAuthorizedLinkedSpaces(Project projet)
        {
            if (!projet.EspacesLiesAutorises) return [];
            return [.. projet.EspacesLies.Where(l => l.Actif)];
        }


        /// <summary>
        /// Cloud spaces are skipped. IO and permission failures go to ErrorReporter instead of
        /// propagating, so a report being built keeps going.
        /// </summary>
        private static void EnsureDirectory(SyncTarget p)
        {
            if (p.Cloud) return;
            try { if (!Directory.Exists(p.Ecriture)) Directory.CreateDirectory(p.Ecriture); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErrorReporter.Report(ex, false); }
        }


        /// <summary>
        /// When any space is cloud-backed, the downloads folder is created first. Then the write,
        /// read and root paths of every space are gathered, only those that exist are kept, and
        /// duplicates are dropped ignoring case, so a read path equal to the root appears once.
        /// </summary>
        public static IEnumerable<string> GetExistingPaths(Project projet)
        {
            List<SyncTarget> espaces = GetAuthorizedLinkedSpaces(projet);
            if (espaces.Any(l => l.Cloud))
            {
                try { Directory.CreateDirectory(DossierTelechargements); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErrorReporter.Report(ex, false); }
            }
            return espaces.SelectMany(l => new[] { l.Ecriture, l.Lecture, l.Racine }).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
        }


        /// <summary>
        /// A cloud space reports its account state. A local space whose root is missing gets its
        /// own message. Otherwise the provider's running check decides between two messages, using
        /// a case-insensitive copy of the process names.
        /// </summary>
        public static string GetAccessStatus(SyncTarget p, ISet<string> processus)
        {
            if (p.Cloud) return AccountService.DescribeState(AccountService.FindAccount(p.Compte));
            if (!Directory.Exists(p.Racine)) return Translator.Translate(GetString2794());

            var ev = new EnvironmentInfo { Processus = new HashSet<string>(processus, StringComparer.OrdinalIgnoreCase) };
            // For one provider only, the drive label of the root is read. When the label contains
            // a given text, the drive is added to the environment so the running check can see it.
            // Drive read failures are swallowed and leave the list empty.
            if (p.Fournisseur == GetString2778())
            {
                var racine = Path.GetPathRoot(p.Racine);
                if (racine?.Length > 0)
                {
                    try
                    {
                        var volume = new DriveInfo(racine).VolumeLabel;
                        if (volume?.Contains(GetString2373(), StringComparison.OrdinalIgnoreCase) == true)
                            ev.Lecteurs.Add((racine, volume));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
                }
            }
            return Translator.Translate(IsProviderRunning(p.Fournisseur, ev) ? GetString2796() : GetString2795());
        }


        /// <summary>
        /// Returns null with no authorized spaces. The process list is gathered once when not
        /// supplied and reused for each status. EnsureDirectory runs before each line so local
        /// write folders exist; cloud and local spaces get different line layouts.
        /// </summary>
        public static string BuildReport(Project projet, bool Ollama, ISet<string>? processus = null)
        {
            var espaces = GetAuthorizedLinkedSpaces(projet);
            if (espaces.Count == 0) return null;
            processus ??= EnvironmentInfo.RunningKnownProcesses();

            var t = new StringBuilder();
            t.AppendLine(GetString2797());
            foreach (var l in espaces)
            {
                EnsureDirectory(l);
                t.AppendLine(l.Cloud
                    ? $"{GetString288()}{l.DisplayName}{GetString262()}{GetAccessStatus(l, processus)}{GetString2802()}{l.Lecture}{(l.LireTout ? GetString2800() : GetString2799())}{GetString2803()}{l.Ecriture}"
                    : $"{GetString288()}{l.DisplayName}{GetString262()}{GetAccessStatus(l, processus)}{GetString2798()}{l.Lecture}{(l.LireTout ? GetString2800() : GetString2799())}{GetString305()}{GetString2801()}{l.Ecriture}");
            }
            // True when at least one space is cloud; it selects the text variants appended after
            // the list.
            var ecriture = espaces.Any(l => l.Cloud);
            t.AppendLine(GetString2804() + (ecriture ? GetString2805() : GetString232()));
            if (ecriture) t.AppendLine(GetString2806());
            // With Ollama set, fixed text is added. Otherwise the rules file is written, and its
            // path is embedded together with ExecutablePath; when WriteRulesFile returns null,
            // nothing is added.
            if (Ollama)
                t.AppendLine(GetString2807() + (ecriture ? GetString2809() : GetString2808()));
            else if (WriteRulesFile(projet) is { } regles)
                t.AppendLine($"{GetString2810()}{ExecutablePath}{GetString2811()}{regles}{GetString2812()}{GetString2813()}{ExecutablePath}{GetString2814()}{regles}{GetString2815()}"
                    + (ecriture ? $"{GetString2816()}{ExecutablePath}{GetString2817()}{regles}{GetString2818()}{GetString2819()}{ExecutablePath}{GetString2820()}{regles}{GetString2821()}" : GetString138()));
            t.Append(GetString2822());
            return t.ToString();
        }


        /// <summary>
        /// Uses the running process when its file name matches a given name. Otherwise it uses a
        /// file of that name beside the app base directory if present, else the process path, or
        /// fallback text when the process path is unknown.
        /// </summary>
        public static string ExecutablePath {
            get {
                var processus = Environment.ProcessPath ?? GetString138();
                if (Path.GetFileName(processus).Equals(GetString2823(), StringComparison.OrdinalIgnoreCase)) return processus;
                var voisin = Path.Combine(AppContext.BaseDirectory, GetString2823());
                return File.Exists(voisin) ? voisin : processus;
            }
        }
        private static string DossierRegles => Path.Combine(AppPaths.Donnees, GetString2824());
        /// <summary>
        /// Takes the first 12 hex characters of SHA-256 over the lower-cased project folder. The
        /// same folder with different casing therefore maps to the same rules file.
        /// </summary>
        private static string GetDossierHash(Project projet) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(projet.Dossier.ToLowerInvariant()))).Substring(0, 12);


        /// <summary>
        /// Returns null with no authorized spaces. Each space becomes an object with name, root,
        /// read and write paths and its current status. Cloud spaces also get provider, account,
        /// resolved root key and cloud ids; with LireTout set, the project id is replaced by
        /// fallback text.
        /// </summary>
        public static string WriteRulesFile(Project projet)
        {
            var espaces = GetAuthorizedLinkedSpaces(projet);
            if (espaces.Count == 0) return null;
            var acceptes = EnvironmentInfo.RunningKnownProcesses();
            var liste = new JsonArray();
            foreach (var p in espaces)
            {
                var o = new JsonObject
                {
                    [GetString1147()] = p.DisplayName,
                    [GetString2741()] = p.Racine,
                    [GetString2825()] = p.Lecture,
                    [GetString2826()] = p.Ecriture,
                    [GetString328()] = GetAccessStatus(p, acceptes)
                };
                if (p.Cloud)
                {
                    o[GetString2709()] = p.Fournisseur;
                    o[GetString2827()] = p.Compte;
                    o[GetString2828()] = ResolveRootKey(p);
                    o[GetString2829()] = p.EcritureCloudId;
                    o[GetString2830()] = p.LireTout ? GetString138() : p.ProjetCloudId;
                }
                liste.Add(o);
            }
            var regles = new JsonObject
            {
                [GetString276()] = projet.Nom,
                [GetString2831()] = liste
            }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            var chemin = Path.Combine(DossierRegles, GetDossierHash(projet) + GetString782());
            try
            {
                Directory.CreateDirectory(DossierRegles);
                // Writes only when the content differs, so an unchanged rule set leaves the file
                // untouched; the encoding is UTF-8 without a byte order mark.
                if (!File.Exists(chemin) || File.ReadAllText(chemin) != regles)
                    File.WriteAllText(chemin, regles, new UTF8Encoding(false));
                return chemin;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // After a failure, a file left from an earlier run is still returned; null only
                // when none exists.
                ErrorReporter.Report(ex, false);
                return File.Exists(chemin) ? chemin : null;
            }
        }


        private static string NormalizeSlashes(string chemin) => chemin.Replace('\\', '/');


        /// <summary>
        /// GetShortPathName returns the copied length without the terminator, 0 on failure, or the
        /// needed size when the buffer is too small. Only results from 1 to 1023 are used; anything
        /// else keeps the original path.
        /// </summary>
        private static string GetShortPath(string chemin)
        {
            var tampon = new StringBuilder(1024);
            var lg = GetShortPathName(chemin, tampon, (uint)tampon.Capacity);
            return lg > 0 && lg < 1024 ? tampon.ToString() : chemin;
        }


        /// <summary>
        /// If either short form still contains a space, the long paths are wrapped in quoting
        /// texts; otherwise the short forms are joined by a separator. Both cases turn backslashes
        /// into forward slashes, e.g. C:\App\x.exe becomes C:/App/x.exe.
        /// </summary>
        internal static string BuildCommand(string chemin)
        {
            var exe = GetShortPath(ExecutablePath);
            var arg = GetShortPath(chemin);
            return exe.Contains(' ') || arg.Contains(' ') ? $"{GetString2833()}{NormalizeSlashes(ExecutablePath)}{GetString2834()}{NormalizeSlashes(chemin)}{GetString196()}" : $"{NormalizeSlashes(exe)}{GetString2832()}{NormalizeSlashes(arg)}";
        }


        /// <summary>
        /// Builds two documents: one launches the executable with arguments that include the
        /// normalized project path, the other holds a nested entry whose command is
        /// BuildCommand(projet) with a numeric setting of 30. Both files replace projet's extension
        /// and overwrite existing files. IO errors propagate here, unlike in WriteRulesFile. The
        /// result alternates label texts and values.
        /// </summary>
        public static List<string> WriteConfigFiles(string projet)
        {
            var exe = NormalizeSlashes(ExecutablePath);
            var serveurs = new JsonObject
            {
                [GetString2835()] = new JsonObject
                {
                    [GetString2836()] = new JsonObject
                    {
                        [GetString1035()] = GetString2837(),
                        [GetString2838()] = exe,
                        [GetString2839()] = new JsonArray(GetString2840(), NormalizeSlashes(projet))
                    }
                }
            };
            var crochets = new JsonObject
            {
                [GetString2841()] = new JsonObject
                {
                    [GetString2842()] = new JsonArray(new JsonObject
                    {
                        [GetString2843()] = GetString2844(),
                        [GetString2841()] = new JsonArray(new JsonObject
                        {
                            [GetString1035()] = GetString2838(),
                            [GetString2838()] = BuildCommand(projet),
                            [GetString2659()] = 30,
                        })
                    })
                }
            };
            var chemin = System.IO.Path.ChangeExtension(projet, GetString2845());
            var codex = System.IO.Path.ChangeExtension(projet, GetString2846());
            File.WriteAllText(chemin, serveurs.ToJsonString(), new UTF8Encoding(false));
            File.WriteAllText(codex, crochets.ToJsonString(), new UTF8Encoding(false));
            return
            [
                GetString2847(), chemin,
                GetString2848(), codex,
                GetString2849(), GetString2850()
            ];
        }


        /// <summary>
        /// Null with no spaces; otherwise a translated header followed by "name : status" for each
        /// space, joined by a separator.
        /// </summary>
        public static string GetCommandLine(Project projet)
        {
            var espaces = GetAuthorizedLinkedSpaces(projet);
            if (espaces.Count == 0) return null;
            var processus = EnvironmentInfo.RunningKnownProcesses();
            return GetString2851() + Translator.Translate(GetString2852()) + GetString235()
                + string.Join(GetString314(), espaces.Select(p => $"{p.DisplayName} : {GetAccessStatus(p, processus)}"));
        }


        /// <summary>
        /// Reads the rules file shape. A missing or non-array list yields an empty result, and
        /// absent properties take the fallback text. Read errors and malformed JSON propagate from
        /// File.ReadAllText and JsonNode.Parse. The provider field lands in Cloud.
        /// </summary>
        internal static List<SpaceEntry> LoadSpaceEntries(string chemin)
        {
            var resultat = new List<SpaceEntry>();
            if ((JsonNode.Parse(File.ReadAllText(chemin))?[GetString2831()] as JsonArray) is not { } liste) return resultat;
            foreach (JsonObject o in liste.OfType<JsonObject>())
                resultat.Add(new SpaceEntry {
                    DisplayName = (string)o[GetString1147()] ?? GetString138(), Racine = (string)o[GetString2741()] ?? GetString138(), Lecture = (string)o[GetString2825()] ?? GetString138(),
                    Ecriture = (string)o[GetString2826()] ?? GetString138(), Etat = (string)o[GetString328()] ?? GetString138(), Cloud = (string)o[GetString2709()] ?? GetString138(),
                    Compte = (string)o[GetString2827()] ?? GetString138(), MatchKey = (string)o[GetString2828()] ?? GetString138(), EcritureId = (string)o[GetString2829()] ?? GetString138(),
                    LectureId = (string)o[GetString2830()] ?? GetString138() });
            return resultat;
        }

        /// <summary>
        /// Keeps entries that have a root and an empty provider field, so cloud entries are
        /// excluded.
        /// </summary>
        private static List<SpaceEntry> GetEnabledSpaces(List<SpaceEntry> espaces) => espaces.Where(e => !string.IsNullOrEmpty(e.Racine) && string.IsNullOrEmpty(e.Cloud)).ToList();


        /// <summary>
        /// Trims whitespace and surrounding double quotes before resolving; returns null for paths
        /// GetFullPath rejects.
        /// </summary>
        private static string SafeFullPath(string chemin)
        {
            try { return Path.GetFullPath(chemin.Trim().Trim('"')); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        }


        internal static string EvaluateRequest(List<SpaceEntry> espaces, string outil, JsonElement entree)
        {
            var donnees = new InputHolder { entree = entree };
            var simple = GetEnabledSpaces(espaces);
            // Tool names with a given prefix go to CheckPathAccess with the rest of the name and
            // the input's path value.
            if (outil.StartsWith(GetString2853(), StringComparison.Ordinal))
                return CheckPathAccess(espaces, outil[GetString2853().Length..], ReadJsonString(GetString2854(), ref donnees) ?? GetString138());
            if (outil == GetString2855() || outil == GetString2856() || outil == GetString2857() || outil == GetString2858())
            {
                // The first present of three path properties is used.
                var cle = ReadJsonString(GetString2859(), ref donnees) ?? ReadJsonString(GetString2860(), ref donnees) ?? ReadJsonString(GetString2861(), ref donnees);
                var chemin = cle is null ? null : SafeFullPath(cle);
                if (chemin is null) return null;
                var p = simple.FirstOrDefault(e => IsSameOrSubPath(chemin, e.Racine));
                // Passes when no local root contains the path, or when the path sits under that
                // space's write folder. Otherwise the message suggests the write folder plus the
                // file name: write C:\S\out and path C:\S\doc.txt give C:\S\out\doc.txt.
                if (p is null || IsSameOrSubPath(chemin, p.Ecriture)) return null;
                return $"{GetString2862()}{p.DisplayName}{GetString2863()}{GetString1197()}{GetString2864()}{p.Ecriture}{GetString197()}{GetString2865()}{Path.Combine(p.Ecriture, Path.GetFileName(chemin))}{GetString1096()}";
            }
            if ((outil == GetString2866() || outil == GetString2867())
                && entree.ValueKind == JsonValueKind.Object && entree.TryGetProperty(GetString2838(), out var nom)
                && nom.ValueKind == JsonValueKind.String)
            {
                var commande = nom.GetString() ?? GetString138();
                // Shell-like tools: with any cloud space, a command matching the pattern gets a
                // fixed message; otherwise DescribeMatch checks the command against local spaces.
                return espaces.Any(e => !string.IsNullOrEmpty(e.Cloud)) && Regex.IsMatch(commande, GetString2868(), RegexOptions.IgnoreCase)
                    ? GetString2869() : DescribeMatch(simple, commande);
            }
            return null;
        }

        private static string CheckPathAccess(List<SpaceEntry> espaces, string outil, string chemin)
        {
            // Only three tool names are checked, and a path equal to the fallback text after
            // trimming passes.
            if (!(outil == GetString2870() || outil == GetString2871() || outil == GetString2872()) || chemin.Trim() == GetString138()) return null;
            if (ResolveCloudAddress(espaces, chemin) is { } jeton)
            {
                var racine = ExtractPathAfterMarker(jeton.Espace.Ecriture);
                if (jeton.LinkId is null && jeton.Chemin is null)
                    return GetString2873() + jeton.Espace.DisplayName + GetString232();
                // A cloud address without link id or path gets a message naming the space. A path
                // must extend the write folder's segments by at least one. Write a/b refuses a/b
                // itself and x/y but allows a/b/c.
                if (jeton.Chemin is { } dossier && (!PathStartsWithSegments(dossier, racine) || SplitPathSegments(dossier).Length <= SplitPathSegments(racine).Length))
                    return $"{GetString2862()}{jeton.Espace.DisplayName}{GetString2863()}{GetString1197()}{GetString2864()}{jeton.Espace.Ecriture}{GetString232()}";
                return null;
            }
            var publies = GetEnabledSpaces(espaces);
            // For two of the names, a rooted path under any local root gets a fixed message
            // whatever its write folder; relative or unresolvable paths pass.
            if (outil == GetString2871() || outil == GetString2872())
            {
                if (!Path.IsPathRooted(chemin) || SafeFullPath(chemin) is not { } complet || !publies.Any(e => IsSameOrSubPath(complet, e.Racine))) return null;
                return GetString2874();
            }
            // For the remaining name, a rooted path under a local root but outside that space's
            // write folder gets a message naming the write folder.
            if (Path.IsPathRooted(chemin) && SafeFullPath(chemin) is { } fichier && publies.FirstOrDefault(e => IsSameOrSubPath(fichier, e.Racine)) is { } pn && !IsSameOrSubPath(fichier, pn.Ecriture))
                return $"{GetString2862()}{pn.DisplayName}{GetString2863()}{GetString1197()}{GetString2864()}{pn.Ecriture}{GetString232()}";
            return null;
        }


        /// <summary>
        /// Each regex is built on first use and kept in its static field. The lookarounds match
        /// whole command tokens ignoring case: rm matches in "rm -rf x" but not in "farm" or
        /// "rm-x".
        /// </summary>
        private static Regex? removalCommandRegexCache;
        private static Regex RemovalCommandRegex() => removalCommandRegexCache ??= new Regex(@"(?<![\w.-])(rm|rmdir|del|erase|rd|unlink|shred|Remove-Item|ri|rmtree|os\.remove|\.Delete\()(?![\w-])", RegexOptions.IgnoreCase);
        private static Regex? moveCommandRegexCache;
        private static Regex MoveCommandRegex() => moveCommandRegexCache ??= new Regex(@"(?<![\w.-])(mv|move|Move-Item|mi|ren|rename|Rename-Item|rni|os\.rename|shutil\.move)(?![\w-])", RegexOptions.IgnoreCase);
        private static Regex? writeCommandRegexCache;
        /// <summary>
        /// Besides plain commands, this pattern also matches sed followed by whitespace and -i.
        /// </summary>
        private static Regex WriteCommandRegex() => writeCommandRegexCache ??= new Regex(@"(?<![\w.-])(Set-Content|Add-Content|Out-File|New-Item|ni|mkdir|md|touch|tee|sed\s+-i|cp|copy|Copy-Item|cpi|xcopy|robocopy)(?![\w-])", RegexOptions.IgnoreCase);
        private static Regex? driveLetterRegexCache;
        /// <summary>
        /// Captures the letter of a /c/-style segment only when the slash does not follow a word
        /// character or colon. "/c/Users" captures c, while "x/c/" does not match.
        /// </summary>
        private static Regex DriveLetterRegex() => driveLetterRegexCache ??= new Regex(@"(?<![\w:])/([a-zA-Z])/");
    }
}
