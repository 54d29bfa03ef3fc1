/*
 * Decides whether a project is public or private and which score its self-improvement loop should
 * aim for. AnalyseAsync builds a prompt from the project's name, description, URL, the original
 * request, root file names and README, then asks Claude through ContextResolver.GenerateAsync. It
 * waits at most 60 seconds and reads a JSON object out of the reply. On timeout, unusable JSON, a
 * missing field or one of the caught exceptions, it falls back to the keyword heuristic Analyse.
 * ComputeIterations is a separate helper that shares no state with them.
 */
using System.Text.Json;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using SuiviClaude;

namespace SuiviClaude
{
    /// <summary>Résultat de l'analyse d'auto-amélioration : visibilité du projet, score visé, raison, et si Claude l'a décidé.</summary>
    internal sealed record AnalyseAmelioration(bool Public, int Score, string Raison, bool ParIA);
}

namespace Dashboard
{
    internal static class ProjectAnalyzer
    {
        /// <summary>
        /// Only the keyword fallback uses these targets; Claude's answer supplies its own score.
        /// </summary>
        public const int ScorePublic = 90;
        public const int ScorePrive = 78;

        /// <summary>
        /// The JSON keys requested here must match the property names read back in AnalyseAsync.
        /// </summary>
        private const string Consigne = "Tu aides à régler l'auto-amélioration d'un projet logiciel : une boucle où Claude note le projet sur 100 (fonctionnalités 60, design et ergonomie 40), corrige les 3 plus gros défauts, et recommence jusqu'à un score à atteindre. " +
            "À partir de la description, de la demande d'origine et des fichiers du projet, décide : 1) le projet est-il PUBLIC (il sera montré, publié, vendu ou donné à d'autres : site, mod publié, application distribuée) ou PRIVÉ (outil perso, prototype, usage seul) ? 2) Quel score viser sur 100 ? " +
            "Public : 88 à 95 selon l'ambition ; privé : 70 à 82 ; prototype ou expérience : 65 à 72. Un score trop haut coûte des tours pour rien, trop bas laisse des défauts visibles. " +
            "Réponds SEULEMENT par un objet JSON : {\"visibilite\":\"public\" ou \"prive\",\"score\":nombre,\"raison\":\"une phrase courte en français\"}.";

        /// <summary>Devine la visibilité et une cible par mots-clés, sans aucun appel.</summary>
        public static AnalyseAmelioration Analyse(Project projet, string reference)
        {
            // Lowercasing makes the keyword search case-insensitive; a null description or name
            // concatenates as empty text.
            string texte = (projet.Description + " " + reference + " " + projet.Nom).ToLowerInvariant();
            // Contains is a substring test, so a keyword counts even inside a longer word. A known
            // URL alone is enough to mark the project public.
            bool estPublic = !string.IsNullOrWhiteSpace(projet.NexusUrl) || new[] { "public", "portfolio", "site ", "mod", "nexus", "publier", "publish", "vendre", "client", "livrer", "deploy", "déploy" }.Any(texte.Contains);
            return new AnalyseAmelioration(estPublic, estPublic ? ScorePublic : ScorePrive, estPublic ? "Mots-clés d'ouvrage public détectés" : "Privé supposé, score modéré", false);
        }

        /// <summary>Demande à Claude de juger le projet ; retombe sur l'heuristique si l'appel échoue.</summary>
        public static async Task<AnalyseAmelioration> AnalyseAsync(AppSettings config, Project projet, string reference)
        {
            try
            {
                string demande = $"Projet : {projet.Nom}\nDescription : {TextFormatter.Truncate(projet.Description ?? "", 600)}\nURL déjà connue : {(string.IsNullOrWhiteSpace(projet.NexusUrl) ? "aucune" : projet.NexusUrl)}\n" +
                    $"Demande d'origine : {TextFormatter.Truncate(reference.Trim(), 1800)}\nFichiers à la racine : {ListRootEntries(projet.Dossier)}\nREADME : {ReadReadme(projet.Dossier)}";
                Task<string> task = ContextResolver.GenerateAsync(config, Consigne, demande, 600, projet, null, false, null, null, true);
                // If the 60-second delay finishes first, the reply is ignored and the heuristic
                // result is returned instead.
                if ((await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(60.0)))) == task)
                {
                    string reponse = await task;
                    // Slicing from the first '{' to the last '}' drops any prose around the
                    // object. For example, "Voici : {...} merci" parses as just "{...}".
                    int debut = reponse.IndexOf('{');
                    int fin = reponse.LastIndexOf('}');
                    if (debut >= 0 && fin > debut)
                    {
                        using JsonDocument document = JsonDocument.Parse(reponse[debut..(fin + 1)]);
                        JsonElement racine = document.RootElement;
                        string visibilite = racine.TryGetProperty("visibilite", out var visibiliteElement) ? (visibiliteElement.GetString() ?? "") : "";
                        // A missing or non-integer score, such as 88.5, becomes 0, which the check
                        // below rejects.
                        int score = ((racine.TryGetProperty("score", out var scoreElement) && scoreElement.TryGetInt32(out int valeur)) ? valeur : 0);
                        string raison = racine.TryGetProperty("raison", out var raisonElement) ? (raisonElement.GetString() ?? "") : "";
                        if (visibilite != "" && score != 0)
                        {
                            // Any visibility not starting with "public" counts as private. The
                            // score is clamped, so 120 becomes 100 and 30 becomes 50.
                            return new AnalyseAmelioration(visibilite.StartsWith("public", StringComparison.OrdinalIgnoreCase), Math.Clamp(score, 50, 100), raison.Trim(), ParIA: true);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or IOException or TaskCanceledException or System.ComponentModel.Win32Exception)
            {
                ErrorReporter.Report(ex, false);
            }
            // Reached on timeout, on a reply without braces, on missing fields, or after a
            // reported exception.
            return Analyse(projet, reference);
        }

        /// <summary>Quotient des deux valeurs, borné entre 2 et 10 ; 6 si la première est nulle ou négative.</summary>
        public static int ComputeIterations(double total, double parTour)
        {
            if (!(total <= 0.0))
            {
                // The divisor is at least 1. For example, total 45 and parTour 8 give floor(5.625)
                // = 5, while total 100 and parTour 0 give 100, clamped to 10.
                return Math.Clamp((int)Math.Floor(total / Math.Max(1.0, parTour)), 2, 10);
            }
            return 6;
        }

        /// <summary>Fichiers de la racine du projet, pour que Claude sache de quoi il retourne.</summary>
        private static string ListRootEntries(string dossier)
        {
            try
            {
                string[] ignores = { "node_modules", ".git", "bin", "obj", ".suivi-claude", ".nexus" };
                // Tooling and build folders are skipped case-insensitively, and at most 25 names
                // are kept, in enumeration order.
                return string.Join(", ", Directory.EnumerateFileSystemEntries(dossier).Select(Path.GetFileName).Where((string? nom) => nom != null && !ignores.Contains(nom, StringComparer.OrdinalIgnoreCase)).Take(25));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An empty list still lets the prompt be built.
                return "";
            }
        }

        /// <summary>Le README, tronqué pour rester sobre dans la requête.</summary>
        private static string ReadReadme(string dossier)
        {
            try
            {
                // Only the first entry matching README* is read.
                string? text = Directory.EnumerateFiles(dossier, "README*").FirstOrDefault();
                // Line breaks become spaces so the README fits on one prompt line, capped at 600
                // characters.
                return (text == null) ? "aucun" : TextFormatter.Truncate(File.ReadAllText(text).Trim().ReplaceLineEndings(" "), 600);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "aucun";
            }
        }
    }
}
