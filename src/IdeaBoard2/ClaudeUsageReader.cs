using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ClaudeRunner;
using Resources;
using SuiviClaude;

namespace IdeaBoard2;

/// <summary>
/// Les relevés d'usage de Claude Code : les événements de limite que l'outil écrit dans son flux
/// (fenêtre de 5 heures ou de 7 jours, part utilisée, recharge, blocage), et l'activité récente de
/// ses fichiers de session.
/// </summary>
internal static class ClaudeUsageReader
{
    /// <summary>
    /// Un relevé tiré d'un événement de limite : la fenêtre qu'il nomme, ou celle par défaut
    /// (7 jours si <paramref name="septJoursParDefaut"/>), sa part utilisée et sa recharge.
    /// </summary>
    public static Mesure ParseUsage(JsonElement info, bool septJoursParDefaut)
    {
        string? statut = Texte(info, "status");
        string? genre = Texte(info, "rateLimitType");
        DateTimeOffset reset = info.TryGetProperty(StringResources.Bfd(), out JsonElement fin) && fin.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeSeconds(fin.GetInt64())
            : default;
        bool bloque = string.Equals(statut, "rejected", StringComparison.OrdinalIgnoreCase);
        // Utilisation is a share from 0 to 1; a blocked window without it counts as full.
        double pourcentage = info.TryGetProperty("utilization", out JsonElement part) && part.ValueKind == JsonValueKind.Number
            ? Math.Round(part.GetDouble() * 100, 1)
            : bloque ? 100 : 0;
        var fenetre = new Fenetre(reset > DateTimeOffset.Now, pourcentage, reset);
        bool septJours = genre is null ? septJoursParDefaut : genre.Contains("seven", StringComparison.OrdinalIgnoreCase) || genre.Contains("week", StringComparison.OrdinalIgnoreCase);
        return new Mesure(DateTimeOffset.Now, septJours ? null : fenetre, septJours ? fenetre : null, bloque);
    }

    /// <summary>
    /// Demande un relevé à l'outil : ses événements de limite sont réunis en un seul relevé. Sans
    /// aucun événement, l'échec est levé avec ce que l'outil a dit.
    /// </summary>
    public static async Task<Mesure> ReadUsageAsync(string exe)
    {
        var (code, sortie, erreurs, pasConnecte, expire) = await ClaudeRunner2.RunProcessAsync(exe, TimeSpan.FromSeconds(90),
            StringResources.BFY(), StringResources.BFy(), StringResources.BFZ(), StringResources.BFz(), "/usage").ConfigureAwait(false);
        Mesure? releve = null;
        foreach (string ligne in sortie.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("{", StringComparison.Ordinal)))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(ligne);
                JsonElement racine = document.RootElement;
                if (Texte(racine, StringResources.jx()) != StringResources.bmm() || !racine.TryGetProperty(StringResources.bmr(), out JsonElement info))
                    continue;
                Mesure lue = ParseUsage(info, false);
                releve = releve is null ? lue : new Mesure(lue.Timestamp, lue.CinqHeures ?? releve.CinqHeures, lue.SeptJours ?? releve.SeptJours, releve.Bloque || lue.Bloque);
            }
            catch (JsonException)
            {
            }
        }
        return releve ?? throw new InvalidOperationException(pasConnecte || expire || code != 0
            ? (erreurs.Trim().Length > 0 ? erreurs.Trim() : exe + " : " + code)
            : exe + " : " + StringResources.bmm() + " ?");
    }

    /// <summary>Vrai si un fichier de session de Claude Code a changé dans la durée donnée.</summary>
    public static bool HasRecentFiles(TimeSpan duree)
    {
        string? reglages = Environment.GetEnvironmentVariable(StringResources.aEe());
        string dossier = Path.Combine(reglages is { Length: > 0 } ? reglages : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringResources.aEF()), "projects");
        DateTime depuis = DateTime.UtcNow - duree;
        try
        {
            return Directory.Exists(dossier)
                && Directory.EnumerateFiles(dossier, "*.jsonl", SearchOption.AllDirectories).Any(f => File.GetLastWriteTimeUtc(f) >= depuis);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string? Texte(JsonElement element, string cle) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(cle, out JsonElement valeur) && valeur.ValueKind == JsonValueKind.String
            ? valeur.GetString()
            : null;
}
