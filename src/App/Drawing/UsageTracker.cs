using System.IO;
using System.Linq;
using System.Text.Json;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

internal static class UsageTracker
{
    public const string HorsTaches = "";

    /// <summary>Durée de conservation des prises, en jours.</summary>
    private const int JoursGardes = 120;

    /// <summary>Prises lues depuis le fichier, null tant qu'elles ne sont pas chargées.</summary>
    private static List<TaskRecord>? prises;

    private static string Chemin => Path.Combine(AppPaths.Donnees, "sessions.json");

    /// <summary>Quota 5 h tel qu'annoncé par Claude, et son instant de reset.</summary>
    public static (double Pourcentage, DateTimeOffset Reset)? Session { get; private set; }

    /// <summary>Quota 7 j tel qu'annoncé par Claude, et son instant de reset.</summary>
    public static (double Pourcentage, DateTimeOffset Reset)? Semaine { get; private set; }

    public static event Action? Change;

    public static void UpdateWeekly(SuiviClaude.Fenetre semaine)
    {
        // An inactive window is kept as 0 % with its reset time, so it is not treated as unknown.
        Semaine = semaine.Active ? (semaine.Pourcentage, semaine.Reset) : (0, semaine.Reset);
        Change?.Invoke();
    }

    /// <summary>Consommation estimée du quota 7 j due au projet, en points de pourcentage :
    /// le pourcentage annoncé, au prorata des points du projet dans la fenêtre en cours. Nul si
    /// le quota 7 j n'est pas connu ou déjà remis à zéro.</summary>
    public static double ProjectWeeklyShare(Project projet)
    {
        // An expired or missing window yields 0 rather than a share of stale data.
        if (Semaine is not (double Pourcentage, DateTimeOffset Reset) || Reset <= DateTimeOffset.Now)
        {
            return 0;
        }

        // The window is rebuilt backward from its reset, so it only lines up with the real quota
        // while the reset is accurate.
        DateTimeOffset debut = Reset - UsageWindows.SeptJours;
        // Records that overlap the window start are counted whole, not trimmed to the window.
        List<TaskRecord> priseDansEnveloppe = [.. Load().Where(p => p.End >= debut)];
        double totalEnveloppe = priseDansEnveloppe.Sum(p => p.Points);
        return totalEnveloppe <= 0
            ? 0
            : Pourcentage * priseDansEnveloppe.Where(p => SameFolder(p.Dossier, projet.Dossier))
                .Sum(p => p.Points) / totalEnveloppe;
    }

    private static List<TaskRecord> Load()
    {
        // Loaded at most once per process. Afterwards memory is the source of truth and the file
        // is only written.
        if (prises is not null)
        {
            return prises;
        }

        try
        {
            if (File.Exists(Chemin))
            {
                prises = JsonSerializer.Deserialize<List<TaskRecord>>(File.ReadAllText(Chemin), Options);
            }
        }
        catch (Exception erreur) when (erreur is IOException or JsonException or UnauthorizedAccessException)
        {
            // A read or parse failure is reported without being fatal. An uncached empty list is
            // returned so the file is read again on the next call and is not overwritten.
            ErrorReporter.Report(erreur, false);
            return [];
        }

        return prises ??= [];
    }

    public static void UpdateSession(SuiviClaude.Fenetre session)
    {
        Session = session.Active ? (session.Pourcentage, session.Reset) : (0, session.Reset);
        Change?.Invoke();
    }

    /// <summary>Intègre les points d'une mesure aux tâches actives, sinon au hors-tâches.</summary>
    public static void RecordUsage(double points, DateTimeOffset reset,
        IReadOnlyList<(Project Projet, Config2 Tache)> enCours)
    {
        // Zero and negative measurements are dropped before the file is touched.
        if (points <= 0)
        {
            return;
        }

        List<TaskRecord> liste = Load();
        DateTimeOffset maintenant = DateTimeOffset.Now;
        // With no running task, the whole measurement goes to a single record outside any task.
        IEnumerable<(string Dossier, string Nom, string? Id, string? Titre)> cibles = enCours.Count != 0
            ? enCours.Select(x => (x.Projet.Dossier, x.Projet.Nom, (string?)x.Tache.Id, (string?)x.Tache.Titre))
            : [(StringResources.GetString138(), StringResources.GetString138(), null, null)];
        // Points are split evenly among running tasks. Math.Max keeps the divisor at least 1 when
        // the list is empty.
        double part = points / Math.Max(1, enCours.Count);
        foreach ((string dossier, string nom, string? id, string? titre) in cibles)
        {
            // A record is extended only if it is the same task, folder and reset, and was last
            // touched under 10 minutes ago. Otherwise a new record begins.
            TaskRecord? prise = liste.LastOrDefault(p =>
                p.Tache == id && SameFolder(p.Dossier, dossier)
                && SameReset(p.Reset, reset) && maintenant - p.End < TimeSpan.FromMinutes(10));
            if (prise is not null)
            {
                prise.Points += part;
                prise.End = maintenant;
                // The display name is refreshed so a renamed project shows its latest name.
                prise.DisplayName = nom;
            }
            else
            {
                liste.Add(new()
                {
                    Start = maintenant,
                    End = maintenant,
                    Dossier = dossier,
                    DisplayName = nom,
                    Tache = id,
                    Titre = titre,
                    Points = part,
                    Reset = reset
                });
            }
        }

        // Records idle for more than 120 days are pruned on every write.
        liste.RemoveAll(p => maintenant - p.End > TimeSpan.FromDays(JoursGardes));
        Save();
        Change?.Invoke();
    }

    private static void Save()
    {
        if (prises is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(AppPaths.Donnees);
            // Load() returns the cached list, so this saves exactly what was just changed.
            FileWriter.WriteAtomic(Chemin, JsonSerializer.Serialize(Load(), Options));
        }
        catch (Exception erreur) when (erreur is IOException or UnauthorizedAccessException)
        {
            ErrorReporter.Report(erreur, false);
        }
    }

    private static bool SameFolder(string premier, string second)
    {
        return string.Equals(premier, second, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameReset(DateTimeOffset premier, DateTimeOffset second)
    {
        // Reset times reported by separate measurements can drift, so values within 5 minutes
        // count as the same window.
        return Math.Abs((premier - second).TotalMinutes) <= 5;
    }

    /// <summary>Prises terminées depuis <paramref name="debut"/>, toutes si null.</summary>
    public static IEnumerable<TaskRecord> RecordsSince(DateTimeOffset? debut)
    {
        return Load().Where(p => !debut.HasValue || p.End >= debut.Value);
    }

    /// <summary>Prises rattachées au reset donné.</summary>
    public static IEnumerable<TaskRecord> RecordsForReset(DateTimeOffset reset)
    {
        return Load().Where(p => SameReset(p.Reset, reset));
    }

    /// <summary>Points du projet dans sa session active, 0 au-delà du reset.</summary>
    public static double ProjectSessionShare(Project projet)
    {
        return Session is not (double Pourcentage, DateTimeOffset Reset) || Reset <= DateTimeOffset.Now
            ? 0
            : RecordsForReset(Reset).Where(p => SameFolder(p.Dossier, projet.Dossier)).Sum(p => p.Points);
    }

    /// <summary>Points de la tâche dans sa session active, 0 au-delà du reset.</summary>
    public static double TaskSessionShare(Config2 tache)
    {
        return Session is not (double Pourcentage, DateTimeOffset Reset) || Reset <= DateTimeOffset.Now
            ? 0
            : RecordsForReset(Reset).Where(p => p.Tache == tache.Id).Sum(p => p.Points);
    }

    /// <summary>Points de la session active par projet, par points décroissants. Le reste du
    /// pourcentage annoncé forme une entrée de plus quand il atteint un demi-point.</summary>
    public static List<(string Dossier, string Nom, double Points)> GetBreakdown()
    {
        // No session is known, or it has already reset, so there is nothing to break down.
        if (Session is not (double Global, DateTimeOffset Reset) || Reset <= DateTimeOffset.Now)
        {
            return [];
        }

        List<(string Dossier, string Nom, double Points)> projets = [.. RecordsForReset(Reset)
            .Where(p => p.Dossier != StringResources.GetString138())
            .GroupBy(p => p.Dossier, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Dossier: g.Key, Nom: g.Last().DisplayName,
                Points: g.Sum(p => p.Points)))
            .OrderByDescending(x => x.Points)];
        // The announced percentage minus the tracked points. For example 30 % against 27.2 tracked
        // points gives 2.8.
        double horsTaches = Global - projets.Sum(p => p.Points);
        // Remainders under half a point, and negative ones, are dropped.
        if (horsTaches >= 0.5)
        {
            projets.Add((StringResources.GetString138(), StringResources.GetString138(), horsTaches));
        }

        return projets;
    }

    /// <summary>Résumé de la consommation des sept derniers jours, une ligne par projet par
    /// points décroissants, puis la session en cours si elle est active. null sans prise ni
    /// session connue.</summary>
    public static string? BuildSummary(IEnumerable<Project> projets)
    {
        DateTimeOffset maintenant = DateTimeOffset.Now;
        List<TaskRecord> enveloppe = [.. RecordsSince(maintenant.AddDays(-7))];
        // Having neither records nor a known session means there is nothing to show.
        if (enveloppe.Count == 0 && Session is null)
        {
            return null;
        }

        List<string> lignes = [];
        foreach (var groupe in enveloppe.GroupBy(p => p.Dossier,
            StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Sum(p => p.Points)))
        {
            string nom = groupe.Key == StringResources.GetString138() ? "horsTaches"
                : "projet" + groupe.Last().DisplayName + "'";
            // Only records tied to a task count as operations for the average.
            int sessions = groupe.Count(p => p.Tache is not null);
            lignes.Add($"• {nom} · {groupe.Sum(p => p.Points):N0} pts"
                + (sessions <= 0 ? StringResources.GetString138()
                    : $", {groupe.Where(p => p.Tache is not null).Average(p => p.Points):N0} pts par opération"));
        }

        if (Session is (double Pourcentage, DateTimeOffset Reset) && Reset > DateTimeOffset.Now)
        {
            lignes.Add($"sessionCours🔥 de la fenêtre {Pourcentage:N0} %, reset {TextFormatter.FormatTimestamp(Reset)}{StringResources.GetString305()}"
                + string.Join(", ", GetBreakdown().Select(r =>
                    $"{(r.Dossier == StringResources.GetString138() ? StringResources.GetOffTaskLabel() : r.Nom)}{StringResources.GetString197()}{r.Points:N0}{StringResources.GetPointsUnit()}")));
        }

        return "quotaSemaine" + string.Join(Environment.NewLine, lignes);
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };
}
