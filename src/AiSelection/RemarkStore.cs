using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Planning;
using Domain;
using IdeaBoard2;
using SuiviClaude;

namespace AiSelection;

/// <summary>
/// Remarques "ouvertes" : à traiter mais pas encore créées.
///   - idées non faites des tâches,
///   - remarques relevées par une analyse et pas encore créées.
/// </summary>
internal static partial class RemarkStore
{
    private static readonly string Fichier = Path.Combine(AppPaths.Donnees, "remarques_traitees.json");
    private static readonly string DossierAnalyses = Path.Combine(AppPaths.Donnees, "analyses");

    private static HashSet<string>? ecartees;
    // Cache de la dernière analyse, indexé sur (fichier le plus récent, date de modif)
    private static (string chemin, DateTime quand, List<(string Cle, string Texte, string? Section)> points)? cache;
    // Les remarques alimentent le badge du gestionnaire : deux tournés
    // rapprochées (une application qui démarre) ne relisent pas le disque.
    private static (long quand, (string chemin, DateTime quand, List<(string Cle, string Texte, string? Section)> points)? points)? recente;

    private static Regex? regexPointCache;
    private static Regex RegexPoint() => regexPointCache ??= new Regex(@"\bP(\d+)\s*[–:\-]\s*(.+)$");

    private static Regex? regexSectionCache;
    private static Regex RegexSection() => regexSectionCache ??= new Regex(@"^\*\*([^*]+)\*\*\s*$");

    private static HashSet<string> Lire()
    {
        if (ecartees is not null) return ecartees;
        // A missing or corrupt file yields an empty set, so no remark counts as dismissed; it is
        // loaded once and kept for the process.
        try { ecartees = JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(Fichier)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { ecartees = new(); }
        return ecartees;
    }

    public static void MarkDone(Remarque remarque)
    {
        // An idea from a task is marked on the task itself; only analysis points, which have no
        // owner, are written to the file.
        if (remarque.Point is { } point) point.Fait = true;
        else
        {
            Lire().Add(remarque.Cle);
            FileWriter.WriteAtomic(Fichier, JsonSerializer.Serialize(Lire()));
        }
    }

    /// <summary>Quand la dernière analyse a-t-elle tourné ? (date du fichier le plus récent)</summary>
    public static DateTime? LatestAnalysisDate()
    {
        if (!Directory.Exists(DossierAnalyses)) return null;
        var dates = Directory.EnumerateFiles(DossierAnalyses, "*.md").Select(File.GetLastWriteTime).ToList();
        return dates.Count == 0 ? null : dates.Max();
    }

    /// <summary>Remarques ouvertes : idées non faites + remarques non encore créées.</summary>
    public static List<Remarque> BuildRemarks(IReadOnlyList<Project> projets)
    {
        var idees = new List<Remarque>();
        foreach (var projet in projets)
            foreach (var tache in projet.Taches.Where(tache => tache.Idees is { Count: > 0 }))
                foreach (var idee in tache.Idees!.Where(idee => !idee.Fait))
                    idees.Add(new Remarque(tache.Id + "|" + idee.Texte, idee.Texte, projet, $"tâche « {tache.Titre} »",
                        tache.FinLe ?? tache.CreeeLe, idee));
        // Newest first by end date, or creation date when unfinished; analysis points are appended
        // after, all with the report date.
        idees.Sort((x, y) => y.Le.CompareTo(x.Le));   // plus récentes d'abord

        if (SeparerRemarques() is { } bloc)
            foreach (var (Cle, Texte, Section) in bloc.points.Where(p => !Lire().Contains(p.Cle)))
            {
                // Without a section, the remark text itself is used to look up the project.
                var projet = ModDependencyHelper.FindProjectByName(projets, Section ?? Texte);
                idees.Add(new Remarque(Cle, Texte, projet,
                    $"analyse du {bloc.quand:dd/MM/yyyy}", bloc.quand, null));
            }
        return idees;
    }

    /// <summary>Remarques d'une analyse, depuis l'analyse la plus récente (points "P..")</summary>
    private static (string chemin, DateTime quand, List<(string Cle, string Texte, string? Section)> points)? SeparerRemarques()
    {
        var maintenant = Environment.TickCount64;
        // The 3000 ms window spares a second disk scan when two rebuilds come close together;
        // TickCount64 is monotonic, so a clock change cannot extend the window.
        if (recente is { } r && maintenant - r.quand < 3000) return r.points;
        var resultat = Remarques();
        recente = (maintenant, resultat);
        return resultat;
    }

    private static (string chemin, DateTime quand, List<(string Cle, string Texte, string? Section)> points)? Remarques()
    {
        if (!Directory.Exists(DossierAnalyses)) return null;
        var dernier = Directory.EnumerateFiles(DossierAnalyses, "*.md").OrderBy(File.GetLastWriteTime).LastOrDefault();
        if (dernier is null) return null;
        var quand = File.GetLastWriteTime(dernier);
        // The cache is reused only when both the newest file and its write time are unchanged, so
        // an edited or newer report is always reread.
        if (cache is { } c && c.chemin == dernier && c.quand == quand) return c;

        var points = new List<(string Cle, string Texte, string? Section)>();
        string? section = null;
        foreach (var ligneBrute in File.ReadLines(dernier))
        {
            var ligne = ligneBrute.Trim();
            // Resetting on any heading stops a bold section label from carrying over to points
            // under the next heading.
            if (ligne.StartsWith('#')) section = null;   // nouveau titre : la section ne se transporte pas
            if (RegexSection().Match(ligne) is { Success: true } m) { section = m.Groups[1].Value.Trim(); continue; }

            if (RegexPoint().Match(ligne) is { Success: true } mp)
            {
                var texte = mp.Groups[2].Value.Replace("**", "").Replace("`", "").Trim();
                // "P6 — Urgence : …" : la section est contenue dans le point lui-même
                string? sectionPoint = section;
                var deux = texte.IndexOf(" : ", StringComparison.Ordinal);
                // A " : " found within the first 39 characters is taken as an inline section, as
                // in "P6 — Urgence : …"; a later colon stays part of the text.
                if (deux is > 0 and < 40)
                {
                    sectionPoint = texte[..deux].Trim();
                    texte = texte[(deux + 3)..].Trim();
                }
                // The key is the file name plus the point number, so a dismissal holds only for
                // that report; the same P number in a newer report shows again.
                points.Add((Path.GetFileName(dernier) + "|" + mp.Groups[1].Value, "P" + mp.Groups[1].Value + " — " + TextFormatter.Tronquer(texte, 260), sectionPoint));
            }
        }
        cache = (dernier, quand, points);
        return cache;
    }
}
