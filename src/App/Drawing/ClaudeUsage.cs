/*
 * Keeps a local JSON Lines log of Claude Code usage records and turns it into session-based
 * figures, reports, rankings and colours. AppendRecord adds one line per analysed task.
 * ReadProjectRecords reads the lines back for a project and adds synthetic records for tasks that
 * have a cost but no line yet, so each task is counted once. The quota helpers, ranking and report
 * all build on those records. They convert dollar costs to sessions with the formula's
 * dollars-per-session, floored at 1.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using Animation;
using App.Planning;
using Domain;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

// Véritable consommation Claude Code : un relevé local par session analysée,
// clé par session : pas de double comptage.
static class ClaudeUsage
{
    /// <summary>
    /// Fixed French instruction text for a language model: express everything as a share of a
    /// 5-hour session, never dollars, in at most three short sentences, inventing no figures.
    /// </summary>
    public const string Consigne = "Tu analyses la consommation Claude Code d'un projet, en abonnement : "
        + "tout se compte en % de session de 5 h, jamais en dollars. En français, tutoiement, "
        + "3 phrases courtes maximum, sans markdown : dis en quoi ça a le plus consommé "
        + "(modèle, tâche, conversation trop longue) et, s'il y a mieux à faire pour "
        + "consommer moins (Sonnet ou Haiku pour les tâches simples, mode Éco, conversation "
        + "neuve, tâches plus petites), un conseil concret. N'invente aucun chiffre ; "
        + "s'il y a peu de données, dis-le simplement.";

    /// <summary>
    /// Only the append in AppendRecord takes this lock; reads in ReadProjectRecords do not.
    /// </summary>
    static readonly object Verrou = new();
    /// <summary>
    /// One serialized SuiviClaude.Releve per line, shared by all projects and filtered by project
    /// name on read.
    /// </summary>
    static string Fichier => Path.Combine(AppPaths.Dossier, "obs-claude-code.jsonl");

    public static string GetModelFamily(string modele)
    {
        string m = (modele ?? "Inconnu").ToLowerInvariant();
        // Keeps only the part after the last '/', so a provider prefix is dropped.
        m = m[(m.LastIndexOf('/') + 1)..];
        // First matching family wins, e.g. "anthropic/Claude-Sonnet-4" becomes "claude-sonnet-4"
        // and then "sonnet"; an unmatched name falls back to its first token before a space or
        // '·'.
        foreach (string v in new[] { "opus", "sonnet", "haiku", "gpt" })
            if (m.Contains(v))
                return v;
        return m.Equals("Inconnu", StringComparison.Ordinal)
            ? "gpt"
            : m.Split([' ', '·'])[0];
    }

    public static void AppendRecord(string projet, Config2 t, string modele, double pourcentage, bool plafond = false)
    {
        // Zero or negative amounts write nothing.
        if (pourcentage <= 0)
            return;
        try
        {
            string ligne = JsonSerializer.Serialize(new SuiviClaude.Releve(
                DateTimeOffset.Now,
                projet,
                t.Id,
                t.Titre ?? "Inconnu",
                GetModelFamily(modele),
                pourcentage,
                t.ContexteFin,
                plafond ? pourcentage : null));
            lock (Verrou)
                File.AppendAllText(Fichier, ligne + Environment.NewLine);
        }
        catch (Exception e)
        {
            // Failures are reported rather than thrown, so a failed write loses only that record.
            ErrorReporter.Report(e, true);
        }
    }

    // Relevés d'un projet : ceux déjà notés + les tâches qui n'ont pas encore leur relevé.
    public static List<SuiviClaude.Releve> ReadProjectRecords(Project p, AppSettings config)
    {
        // Floored at 1 so the conversion below never divides by or multiplies with zero or a
        // negative.
        double dollarsParSession = Math.Max(1, Autonomy.PickFormula(config).DollarsParSession);
        var releves = new List<SuiviClaude.Releve>();
        try
        {
            if (File.Exists(Fichier))
            {
                // Each line is parsed separately, so one bad line does not discard the rest.
                foreach (string ligne in File.ReadLines(Fichier))
                {
                    try
                    {
                        SuiviClaude.Releve r = JsonSerializer.Deserialize<SuiviClaude.Releve>(ligne);
                        if (r is not null && r.Projet == p.Nom)
                            releves.Add(r);
                    }
                    catch (JsonException)
                    {
                        // Ligne corrompue ignorée : l'historique reste lisible dans sa majorité.
                    }
                }
            }
        }
        catch (IOException e)
        {
            // On a read failure the records gathered so far are kept and the synthetic ones are
            // still added.
            ErrorReporter.Report(e, true);
        }

        // Task ids that already have a logged line; their task fields are skipped to avoid
        // counting them twice.
        var deja = releves.Select(r => r.Tache).ToHashSet();
        foreach (Config2 t in p.Taches.Where(t => (t.CoutUsd > 0 || t.Consommation > 0) && !deja.Contains(t.Id)))
        {
            // Consommation is a session percentage, e.g. 20 with 40 dollars per session gives 20 ×
            // 40 / 100 = 8 dollars; otherwise CoutUsd is used as is.
            double dollars = t.Consommation is > 0 ? t.Consommation.Value * dollarsParSession / 100 : t.CoutUsd;
            releves.Add(new SuiviClaude.Releve(
                t.FinLe ?? t.DebutLe ?? t.CreeeLe,
                p.Nom,
                t.Id,
                t.Titre ?? "Inconnu",
                GetModelFamily(t.Ia),
                dollars,
                t.ContexteFin));
        }
        // Chronological order, which BuildUsageReport relies on when it takes a group's last
        // record.
        return releves.OrderBy(r => r.Le).ToList();
    }

    public static string BuildUsageReport(string projet, IReadOnlyList<SuiviClaude.Releve> releves, double dollarsParSession)
    {
        string Pourcent(double dollars) =>
            (dollars * 100 / dollarsParSession).ToString(StringResources.GetString236()) + StringResources.GetString1639();

        double total = releves.Sum(r => r.Cout);
        var texte = new StringBuilder(StringResources.GetString1619() + projet + StringResources.GetString1620()
            + Pourcent(total) + StringResources.GetString1621() + releves.Count + StringResources.GetString1622());

        foreach (IGrouping<string, SuiviClaude.Releve> g in releves.GroupBy(r => r.Modele).OrderByDescending(x => x.Sum(r => r.Cout)))
        {
            // Share of the overall total, set to 0 when the total is 0.
            double part = total > 0 ? g.Sum(r => r.Cout) * 100 / total : 0;
            texte.AppendLine(StringResources.GetString288() + g.Key + StringResources.GetString235()
                + Pourcent(g.Sum(r => r.Cout)) + StringResources.GetString262()
                + part.ToString(StringResources.GetString236()) + StringResources.GetString1623()
                + g.Count() + StringResources.GetString1624());
        }

        texte.AppendLine(StringResources.GetString1625());
        // Only the three tasks with the highest summed cost are listed.
        foreach (IGrouping<string, SuiviClaude.Releve> g in releves.GroupBy(r => r.Tache).OrderByDescending(x => x.Sum(r => r.Cout)).Take(3))
        {
            // The latest record supplies the title and model shown for the task.
            SuiviClaude.Releve dernier = g.Last();
            texte.AppendLine(StringResources.GetString1626() + dernier.Titre + StringResources.GetString413()
                + Pourcent(g.Sum(r => r.Cout)) + StringResources.GetString366()
                + g.Count() + StringResources.GetString1627()
                + dernier.Modele + StringResources.GetString1628()
                + (g.Max(r => r.Contexte) / 1000) + StringResources.GetString1629());
        }
        return texte.ToString();
    }

    public static string FormatPercentOfSession(double fraction)
    {
        // Below 0.995 the value is shown as a percentage, and below 0.5 % a fixed text replaces
        // it.
        if (fraction < 0.995)
        {
            if (fraction * 100 < 0.5)
                return Translator.Translate(StringResources.GetString1631());
            return string.Format(Translator.Translate(StringResources.GetString1630()),
                (fraction * 100).ToString(StringResources.GetString236()));
        }
        // From 0.995 upward the value is shown as a session count, with the template chosen by the
        // 1.95 threshold.
        return string.Format(
            Translator.Translate(fraction < 1.95 ? StringResources.GetString1633() : StringResources.GetString1632()),
            FormatNumber(fraction));
    }

    public static string FormatCost(double valeur)
    {
        // Positive costs under 0.05 are shown as a prefix plus 0.1 instead of their own value.
        if (valeur > 0 && valeur < 0.05)
            return StringResources.GetString1634() + 0.1.ToString(StringResources.GetString1635());
        return FormatNumber(valeur);
    }

    public static double ToSessionFraction(double sessions) =>
        sessions / Math.Max(1, UsageStatistics.GetWeeklySessions());

    public static string FormatSessionFraction(double sessions, bool enSessions)
    {
        double fraction = ToSessionFraction(sessions);
        // A session count is shown only when asked for and at least 0.05; otherwise a percentage,
        // with a different number format under 1 %.
        if (enSessions && fraction >= 0.05)
            return string.Format(
                Translator.Translate(fraction < 1.95 ? StringResources.GetString1638() : StringResources.GetString1637()),
                fraction.ToString(StringResources.GetString387()));
        return string.Format(Translator.Translate(StringResources.GetString1636()),
            (fraction * 100).ToString(fraction < 0.01 ? StringResources.GetString387() : StringResources.GetString236()));
    }

    /// <summary>
    /// Midnight six days ago, so the window spans today plus the six previous calendar days.
    /// </summary>
    public static DateTime DebutQuota => DateTime.Now.Date.AddDays(-6);

    public static double GetQuotaSessions(Project p, AppSettings config) =>
        Math.Max(0, p.QuotaSessions ?? config.QuotaProjetSessions);

    public static double SessionsFromRecords(IEnumerable<SuiviClaude.Releve> releves, AppSettings config) =>
        releves.Sum(r => r.Cout) / Math.Max(1, Autonomy.PickFormula(config).DollarsParSession);

    public static double GetProjectSessionsUsed(Project p, AppSettings config) =>
        SessionsFromRecords(ReadProjectRecords(p, config).Where(r => r.Le.LocalDateTime >= DebutQuota), config);

    public static List<SuiviClaude.Releve> LoadAllRecords(IEnumerable<Project> projets, AppSettings config) =>
        projets.SelectMany(p => ReadProjectRecords(p, config)).OrderBy(r => r.Le).ToList();

    public static List<(Project, double, double)> RankProjectsByCost(IEnumerable<Project> projets, AppSettings config) =>
        projets.Select(p => (p, GetProjectSessionsUsed(p, config), GetQuotaSessions(p, config)))
            .Where(x => x.Item2 > 0.005)
            .OrderByDescending(x => x.Item2)
            .ToList();

    public static string FormatNumber(double valeur) =>
        valeur.ToString(valeur >= 100 ? StringResources.GetString236() : StringResources.GetString387());

    /// <summary>
    /// A ratio above 1 is red, from 0.8 to 1 inclusive orange, otherwise green; e.g. 0.8 and 1.0
    /// are both orange.
    /// </summary>
    public static Color ColorForUsage(double ratio)
    {
        if (ratio > 1)
            return Palette2.Rouge;
        if (ratio >= 0.8)
            return Palette2.Orange;
        return Palette2.Vert;
    }
}
