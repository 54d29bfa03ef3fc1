/*
 * Holds the persisted project model and its JSON storage, plus a usage estimate for sessions per
 * week. LoadProjects reads the projects file, retrying on I/O errors and falling back to the
 * newest backup. It then merges projects that point at the same folder, and resets task states
 * left over from the previous run. SaveProjects serializes on the caller's thread but hands the
 * text to one background writer, which keeps only the newest pending snapshot. UsageStatistics
 * reads a history file to work out the sessions-per-week ratio that the cost figures are based on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiSelection;
using App.Planning;
using IdeaBoard2;

namespace Domain;

internal sealed class Project
{
    public const string PorteeProjet = "projet";
    public const string GroupeProjets = "Projets";
    public const string GroupeMods = "Mods de jeux";
    public bool GitGereParApp { get; set; }
    public bool ARanger { get; set; }
    public bool Automatique { get; set; }
    public int? NiveauAutonomie { get; set; }
    public bool? AutonomieAuto { get; set; }
    public int? NiveauAuto { get; set; }
    public string? RaisonAuto { get; set; }
    public bool? ReponsesSimples { get; set; }
    public double? LimiteSession { get; set; }
    public double? LimiteSemaine { get; set; }
    public string? AmeliorationVisibilite { get; set; }
    public bool AmeliorationCoupee { get; set; }
    public bool AmeliorationAutomatique { get; set; }
    public string? AmeliorationPortee { get; set; }
    [JsonIgnore]
    public IEnumerable<Config2> TachesVisibles => Taches.Where(t => !t.Retiree);
    public ChangeKind Categorie { get; set; }
    public string? Description { get; set; }
    public string? Profil { get; set; }
    public string? Groupe { get; set; }
    [JsonIgnore]
    public string NomGroupe => !string.IsNullOrWhiteSpace(Groupe) ? Groupe.Trim() : Categorie == ChangeKind.Mod ? "Mods de jeux" : GroupeProjets;
    public bool OngletFerme { get; set; }
    public string? ModeleIa { get; set; }
    public string? EffortIa { get; set; }
    public string? FournisseurIa { get; set; }
    public string? ModeleFournisseur { get; set; }
    public string? IaSecondaire { get; set; }
    public string? ModeleSecondaire { get; set; }
    public bool SurSecondaire { get; set; }
    public List<string>? IasRelais { get; set; }
    public string? ResolveModel(global::App.Drawing.AppSettings r) => ModeleIa ?? r.ModeleTaches;
    /// <summary>
    /// The value "inherit" defers to Autonomy.DominantEffort with the settings. A null EffortIa
    /// falls back to the settings' EffortTaches, and any other value is used as is.
    /// </summary>
    public string? ResolveEffort(global::App.Drawing.AppSettings r) => EffortIa == "inherit" ? global::Animation.Autonomy.DominantEffort(r) : EffortIa ?? r.EffortTaches;
    public bool? ModeLeger { get; set; }
    public bool? SkillsAuto { get; set; }
    public bool SkillsCoupes { get; set; }
    public double? LimiteCredit { get; set; }
    public double? QuotaSessions { get; set; }
    public string? Couleur { get; set; }
    public bool EspacesLiesAutorises { get; set; }
    public string? LimiteFenetre { get; set; }
    public double? BasculeSession { get; set; }
    public double? BasculeSemaine { get; set; }
    public bool ContinuerAuSeuil { get; set; }
    public DateTimeOffset? PauseLe { get; set; }
    public string? Consigne { get; set; }
    /// <summary>
    /// Loads the instruction types on every call and takes the trimmed text of each name in
    /// ConsignesTypes, matched case-insensitively; unknown names give null and are dropped. The
    /// project's own Consigne is appended last, blanks are removed, and repeated texts keep their
    /// first position. For example, two types with text "x" and a Consigne "y" give "x", a blank
    /// line, then "y". Returns null when nothing is left.
    /// </summary>
    public string? BuildInstructions()
    {
        var types = global::App.Drawing.InstructionStore.Load();
        var morceaux = ConsignesTypes.Select(n => types.FirstOrDefault(t => t.Name.Equals(n, StringComparison.OrdinalIgnoreCase))?.Texte.Trim()).Append(Consigne?.Trim()).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
        if (morceaux.Count == 0) return null;
        return string.Join(Environment.NewLine + Environment.NewLine, morceaux);
    }

    public bool ReplieWorkspace { get; set; }
    public NodeView? ArbreVue { get; set; }
    public string? SignatureArbre { get; set; }
    public string? NomMod { get; set; }
    public string? DossierLivraison { get; set; }
    [JsonIgnore]
    public bool EstMod => Categorie == ChangeKind.Mod && NomMod != null && DossierLivraison != null;
    public string? NexusUrl { get; set; }
    public DateTimeOffset? NexusVerifieLe { get; set; }
    public string? NexusErreur { get; set; }
    public string? NexusSynthese { get; set; }
    public string? PrecisionCommunaute { get; set; }
    public string? ModeleReponse { get; set; }
    public DateTimeOffset? AnalyseCommunauteLe { get; set; }
    public string Nom { get; set; } = string.Empty;
    /// <summary>
    /// An empty Dossier leaves the project out of the duplicate-folder merge in BuildSummaries.
    /// </summary>
    public string Dossier { get; set; } = string.Empty;
    public bool FileActive { get; set; } = true;
    public bool Multitache { get; set; } = true;
    /// <summary>
    /// These initializers are the values a project gets when its JSON lacks the property, because
    /// the deserializer only sets properties that are present.
    /// </summary>
    public int AmeliorationSeuil { get; set; } = 85;
    public int AmeliorationTours { get; set; } = 3;
    public double AmeliorationBudget { get; set; } = 60;
    public bool AmeliorationAuto { get; set; } = true;
    public List<Config2> Taches { get; set; } = new();
    public List<string> Lies { get; set; } = new();
    public List<global::ClaudeRunner.SyncTarget> EspacesLies { get; set; } = new();
    public List<string> ConsignesTypes { get; set; } = new();
    public List<string> SkillsToujours { get; set; } = new();
    public List<global::Animation.TaskNode> Arbre { get; set; } = new();
    public Dictionary<string, int> ArbreVus { get; set; } = new();
    public List<CommunityPost> Communaute { get; set; } = new();
    public List<CommunityPage> PagesCommunaute { get; set; } = new();
    public List<string> RubriquesCommunaute { get; set; } = new();
    public List<string> AuteursBloques { get; set; } = new();
    public bool VerifRapideCommunaute { get; set; } = true;
}
internal sealed class CommunityPage
{
    public string Nom { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
internal sealed class CommunityPost
{
    public string Cle { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Titre { get; set; } = string.Empty;
    public string? Resume { get; set; }
    public string? Auteur { get; set; }
    public string? Date { get; set; }
    public string? StatutNexus { get; set; }
    public string? VersionMod { get; set; }
    public int Reponses { get; set; }
    public ItemStatus Etat { get; set; }
    public DateTimeOffset VuLe { get; set; }
    public string? TacheId { get; set; }
    public string? Rubrique { get; set; }
    public string? Lien { get; set; }
    public string? Extrait { get; set; }
    public string? Message { get; set; }
    public string? Traduction { get; set; }
    public string? TraduitEn { get; set; }
    public string? Reponse { get; set; }
    public DateTimeOffset? ReponduLe { get; set; }
    public string? Suggestion { get; set; }
}
internal static partial class ProjectStore
{
    /// <summary>
    /// Used for both reading and writing. Enums are stored as their names, so renaming an enum
    /// member makes existing files fail with a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Set only when the projects file existed but could not be read. The next save first copies
    /// that file aside.
    /// </summary>
    private static bool lectureRatee;
    /// <summary>
    /// verrouEcriture guards aEcrire and ecrivain, and verrouFichier lets only one thread write the
    /// file at a time. aEcrire holds only the newest unwritten JSON.
    /// </summary>
    private static readonly object verrouEcriture = new();
    private static readonly object verrouFichier = new();
    private static string? aEcrire;
    private static Task? ecrivain;
    public static List<Project> LoadProjects()
    {
        List<Project>? projets = null; string? erreurVraie = null;
        if (File.Exists(AppPaths.Projets))
        {
            // A JsonException stops at once, since rereading the same content cannot help. I/O and
            // access errors are retried up to ten attempts with nine 300 ms pauses, and the tenth
            // failure becomes the error. Other exceptions propagate.
            for (int essai = 1; projets == null && erreurVraie == null; essai++)
            {
                try { projets = ReadProjects(AppPaths.Projets); }
                catch (JsonException erreur) { erreurVraie = erreur.Message; }
                catch (Exception erreur) when (erreur is IOException || erreur is UnauthorizedAccessException) { if (essai < 10) Thread.Sleep(300); else erreurVraie = erreur.Message; }
            }
        }
        // A backup is tried when reading failed, or when the file is absent but a backups folder
        // exists. If the file and the backups folder are both missing, the result is an empty list
        // and nothing is logged.
        if (projets == null && (erreurVraie != null || Directory.Exists(AppPaths.Sauvegardes)))
        {
            lectureRatee = erreurVraie != null;
            var secours = LoadFromBackup();
            if (secours is { } trouve) { projets = trouve.Projets; ErrorLog.WriteLog(erreurVraie != null ? "Projets.json illisible" : "Projets.json absent", erreurVraie ?? AppPaths.Projets, $"Les projets ont été récupérés depuis la sauvegarde du {trouve.Date:g} ({trouve.Dossier}). Ils seront reconstitués au prochain démarrage normal."); }
            else if (erreurVraie != null) ErrorLog.WriteLog("Projets.json illisible", erreurVraie, "Aucune sauvegarde disponible.");
        }
        projets ??= new List<Project>();
        // Any merge is logged and saved at once. A failed save is reported, not thrown, so loading
        // still succeeds.
        var notes = BuildSummaries(projets);
        if (notes.Count > 0)
        {
            ErrorLog.WriteLog("Tâches déplacées", string.Join(Environment.NewLine, notes), "Onglets en double fusionnés.");
            try { SaveProjects(projets); } catch (Exception erreur) when (erreur is IOException || erreur is UnauthorizedAccessException) { ErrorReporter.Report(erreur, false); }
        }
        // Tasks saved as EnCours are moved back to EnAttente on load. Tasks still in improvement
        // get a pause reason only if they have none yet.
        foreach (var t in projets.SelectMany(p => p.Taches).Where(t => t.Statut == JobState.EnCours)) t.Statut = JobState.EnAttente;
        foreach (var t in projets.SelectMany(p => p.Taches).Where(t => t.EnAmelioration)) t.Amelioration.Pause ??= "application fermée pendant l'amélioration";
        return projets;
    }
    /// <summary>
    /// Expands the path to a full path, strips trailing separators and lowercases it, so "C:\Proj\"
    /// and "c:/proj" match on Windows. If the path cannot be expanded, the raw text is trimmed and
    /// lowercased instead.
    /// </summary>
    public static string NormalizePath(string r) { try { return Path.GetFullPath(r).TrimEnd('\\', '/').ToLowerInvariant(); } catch (Exception x) when (x is ArgumentException || x is NotSupportedException || x is PathTooLongException) { return r.TrimEnd('\\', '/').ToLowerInvariant(); } }
    /// <summary>
    /// Merges projects whose folders normalize equal, changing r in place, and returns one note per
    /// merged group. ToList takes the groups before r.Remove runs; without it, removing from the
    /// list during enumeration would throw.
    /// </summary>
    public static List<string> BuildSummaries(List<Project> r)
    {
        var notes = new List<string>();
        foreach (var groupe in r.Where(p => p.Dossier != string.Empty).GroupBy(p => NormalizePath(p.Dossier)).Where(g => g.Count() > 1).ToList())
        {
            // Open tabs sort before closed ones (false before true), then the project with more
            // tasks wins. A tie keeps list order because OrderBy is stable.
            var garde = groupe.OrderBy(p => p.OngletFerme).ThenByDescending(p => p.Taches.Count).First();
            // Only tasks whose Id the kept project lacks are copied over. Description is taken
            // from the first other project that has one, and only when the kept project's
            // Description is null.
            foreach (var ouvert in groupe.Where(p => p != garde)) { garde.Taches.AddRange(ouvert.Taches.Where(t => garde.Taches.All(x => x.Id != t.Id))); garde.Description ??= ouvert.Description; r.Remove(ouvert); }
            // The note lists every member of the group, the kept one included, for example "'A',
            // 'B' -> 'A' (C:\x).".
            notes.Add($"{string.Join(", ", groupe.Select(p => "'" + p.Nom + "'"))} -> '{garde.Nom}' ({garde.Dossier}).");
        }
        return notes;
    }
    /// <summary>
    /// A JSON null literal gives an empty list. I/O and JSON errors are left for the caller to
    /// handle.
    /// </summary>
    public static List<Project> ReadProjects(string r) => JsonSerializer.Deserialize<List<Project>>(File.ReadAllText(r), Options) ?? new List<Project>();
    /// <summary>
    /// Walks the backup folders newest first, by last write time. The first readable, non-empty
    /// projects file wins, and its own write time becomes Date. Unreadable or empty copies are
    /// skipped, and a failed folder listing gives null.
    /// </summary>
    private static (List<Project> Projets, DateTime Date, string Dossier)? LoadFromBackup()
    {
        try
        {
            foreach (var dossier in Directory.GetDirectories(AppPaths.Sauvegardes).OrderByDescending(Directory.GetLastWriteTime))
            {
                var fichier = Path.Combine(dossier, Path.GetFileName(AppPaths.Projets));
                try
                {
                    if (!File.Exists(fichier)) continue;
                    var charge = ReadProjects(fichier);
                    if (charge != null && charge.Count > 0) return (charge, File.GetLastWriteTime(fichier), dossier);
                }
                catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is JsonException) { }
            }
        }
        catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { }
        return null;
    }

    public static void SaveProjects(List<Project> r)
    {
        if (lectureRatee && File.Exists(AppPaths.Projets))
        {
            // The copy never overwrites an existing file; a name clash within the same second
            // throws. If the copy fails, the method returns without saving, so the unreadable file
            // is not replaced.
            try { File.Copy(AppPaths.Projets, $@"{AppPaths.Projets}.illisible-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}", false); lectureRatee = false; }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { ErrorReporter.Report(x, true); return; }
        }
        lock (verrouEcriture)
        {
            // Serialization happens here under the lock, so the list must not change meanwhile. It
            // replaces any snapshot not yet written, which means only the latest state reaches the
            // disk. A writer task starts only when none is running.
            aEcrire = JsonSerializer.Serialize(r, Options);
            if (ecrivain == null || ecrivain.IsCompleted)
                ecrivain = Task.Run(DrainWrites);
        }
    }
    private static void DrainWrites()
    {
        while (true)
        {
            string? dernier;
            // ecrivain is cleared in the same lock as the empty check. A concurrent SaveProjects
            // therefore either leaves text this loop will pick up, or sees no writer and starts a
            // new one.
            lock (verrouEcriture) { dernier = aEcrire; aEcrire = null; if (dernier == null) { ecrivain = null; break; } }
            WriteProjectsFile(dernier);
        }
    }
    private static void WriteProjectsFile(string r)
    {
        // One writer at a time, through a twin file, so the projects file is never left half written.
        lock (verrouFichier)
        {
            // A failed write is reported, not retried. The next save writes the complete state
            // again.
            try { FileWriter.WriteAtomic(AppPaths.Projets, r); }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException) { ErrorReporter.Report(x, false); }
        }
    }
    /// <summary>
    /// Writes any pending snapshot on the calling thread. The empty lock then waits for a write the
    /// background task may be doing right now.
    /// </summary>
    public static void FlushWrites()
    {
        string? dernier;
        lock (verrouEcriture) { dernier = aEcrire; aEcrire = null; }
        if (dernier != null) WriteProjectsFile(dernier);
        lock (verrouFichier) { }
    }
}
/// <summary>
/// A live view over the list that hides closed tabs on every access. Indexes count only open
/// projects, and both the indexer and Count re-enumerate, so each costs O(n).
/// </summary>
internal sealed class VisibleProjects : IReadOnlyList<Project>
{
    private List<Project> projets;
    public VisibleProjects(List<Project> r) => projets = r;
    public Project this[int r] => Ouverts.ElementAt(r);
    public int Count => Ouverts.Count();
    public IEnumerator<Project> GetEnumerator() => Ouverts.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    private IEnumerable<Project> Ouverts => projets.Where(p => !p.OngletFerme);
}
internal sealed class NodeView
{
    public string Forme { get; set; } = string.Empty;
    public float Zoom { get; set; } = 1;
    public float Echelle { get; set; } = 1;
    public float X { get; set; }
    public float Y { get; set; }
}
internal static class UsageStatistics
{
    public const double SessionsParSemaineDefaut = 13;
    private static DateTime luLe;
    /// <summary>
    /// mesure is cached against luLe, the history file's last write time, and starts at the
    /// default.
    /// </summary>
    private static double mesure = 13;
    /// <summary>
    /// Without a history file, returns the default and caches nothing. An unchanged write time
    /// returns the cache. Otherwise the file is reread, skipping its first line, and counts only
    /// the last 28 days; a null result becomes the default.
    /// </summary>
    public static double GetWeeklySessions()
    {
        try
        {
            var fichier = new FileInfo(AppPaths.Historique);
            if (!fichier.Exists) return SessionsParSemaineDefaut;
            if (fichier.LastWriteTimeUtc == luLe) return mesure;
            luLe = fichier.LastWriteTimeUtc;
            mesure = ComputeSessionsPerWeek(File.ReadLines(fichier.FullName).Skip(1), DateTime.Now.AddDays(-28)) ?? SessionsParSemaineDefaut;
        }
        catch (IOException erreur) { ErrorReporter.Report(erreur, false); }
        return mesure;
    }
    /// <summary>
    /// Each line reads date;session;model;week;model, with numbers parsed using TextFormatter.Fr.
    /// Every valid line moves the baseline, but only a line dated at or after s and within 30
    /// minutes of the previous one adds its increase. A drop counts as 0, and a changed model label
    /// counts the new value whole. For example, "12,5" then "30" with the same model adds 17.5.
    /// </summary>
    public static double? ComputeSessionsPerWeek(IEnumerable<string> r, DateTime s)
    {
        double session = 0, semaine = 0; (DateTime Date, double Session, string ModeleSession, double Semaine, string ModeleSemaine)? precedent = null;
        foreach (var ligne in r)
        {
            var c = ligne.Trim().Split(';');
            if (c.Length >= 5 && DateTime.TryParseExact(c[0], "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
                && double.TryParse(c[1], System.Globalization.NumberStyles.Float, TextFormatter.Fr, out var s0) && double.TryParse(c[3], System.Globalization.NumberStyles.Float, TextFormatter.Fr, out var s1))
            {
                if (precedent is { } p0 && date >= s && date - p0.Date <= TimeSpan.FromMinutes(30)) { session += c[2] == p0.ModeleSession ? Math.Max(0, s0 - p0.Session) : s0; semaine += c[4] == p0.ModeleSemaine ? Math.Max(0, s1 - p0.Semaine) : s1; }
                precedent = (date, s0, c[2], s1, c[4]);
            }
        }
        // Below 20 accumulated week units the result is null. Otherwise the ratio is clamped to
        // 4–40, so session 300 over week 25 gives 12.
        return semaine >= 20 ? Math.Clamp(session / semaine, 4, 40) : null;
    }
    public static double GetMonthlySessions()
    {
        // 52/12 weeks per month, so 13 sessions a week gives about 56.3 a month.
        return GetWeeklySessions() * 52d / 12d;
    }
    /// <summary>
    /// The monthly price of the chosen formula divided by monthly sessions. The divisor is at least
    /// 1, which avoids dividing by zero.
    /// </summary>
    public static double GetSessionCost(global::App.Drawing.AppSettings r) => global::Animation.Autonomy.PickFormula(r).PrixMois / Math.Max(1, GetMonthlySessions());
    /// <summary>
    /// The percentage r of one session's cost, so 50 gives half of it.
    /// </summary>
    public static double GetPercentCost(double r, global::App.Drawing.AppSettings s) => r / 100 * GetSessionCost(s);
    /// <summary>
    /// Fills the translated template with the monthly price, the monthly sessions and the weekly
    /// sessions, in that order, each formatted with the same resource string.
    /// </summary>
    public static string FormatCostSummary(global::App.Drawing.AppSettings r) => string.Format(Translator.Translate("~/Math. Cette session consomme {0} % d'absence moyenne: ce rapport s'établit à f{{w1Ts{{L~l|/%-+\""), global::Animation.Autonomy.PickFormula(r).PrixMois.ToString(global::Resources.StringResources.GetString236()), GetMonthlySessions().ToString(global::Resources.StringResources.GetString236()), GetWeeklySessions().ToString(global::Resources.StringResources.GetString236()));
}
