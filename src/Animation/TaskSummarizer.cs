using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AiSelection;
using App.Drawing;
using App.Planning;
using Domain;

namespace Animation;

/// <summary>Ce que laisse un projet terminé : ce qui a été fait, ce que l'utilisateur doit faire, et les pistes d'amélioration repérées.</summary>
internal static partial class TaskSummarizer
{
    private const string Consigne =
        """
        Tu résumes pour l'utilisateur le compte rendu d'une tâche faite par Claude Code sur un de ses projets (le plus souvent un mod Red Dead Redemption 2).
        Réponds UNIQUEMENT par un objet JSON : {"fait":"…","pour_toi":["…"],"idees":["…"]}
        - fait : 1 ou 2 phrases courtes en français, ce qui a été fait concrètement (avec la version livrée s'il y en a une). Pas de détail technique inutile (hash, noms de fichiers internes).
        - pour_toi : ce que l'UTILISATEUR doit faire lui-même ensuite, une action par élément, 15 mots au plus, commençant par un verbe à l'infinitif : tester en jeu (dire quoi précisément), fusionner ou recompiler, répondre à un joueur sur Nexus, mettre à jour la page Nexus, fournir une information manquante… 3 éléments au plus : regroupe ce qui va ensemble (tous les tests en jeu en un seul élément), les plus importants d'abord ; liste vide s'il n'y a rien.
        - Ne mets pas dans pour_toi « relire » ou « appliquer les changements » (l'application le rappelle déjà), ni ce que Claude a déjà fait.
        - idees : ce qu'il vaudrait la peine d'améliorer ou de changer dans le projet d'après ce compte rendu (bug voisin repéré, piège à corriger, option utile pour les joueurs, code à simplifier, risque pour les autres mods). Pas les tests ni ce qui est déjà fait. Une phrase de 25 mots au plus par idée, assez précise pour devenir une tâche ; 3 au plus ; liste vide s'il n'y a rien de solide.
        N'invente rien.
        """;

    /// <summary>Vrai si la tâche a un compte rendu sans erreur mais pas encore de bilan ou de pistes, et qu'elle est terminée, en erreur ou appliquée.</summary>
    public static bool NeedsSummary(Config2 t)
        => (t.Bilan is null || t.Idees is null)
           && t.Erreur is null
           && !string.IsNullOrEmpty(t.Resultat)
           && t.Statut is (JobState.Terminee or JobState.Echec or JobState.Appliquee);

    // Repli sans IA : la première ligne utile du compte rendu comme « fait », les puces des sections qui demandent l'intervention de l'utilisateur comme « pour toi ».
    private static Regex? markdownInlineCache;
    private static Regex MarkdownInline() => markdownInlineCache ??= new Regex(@"\*\*|__|`|^#+\s*|^>\s*", RegexOptions.Multiline);

    /// <summary>
    /// A bullet is "-", "*", "•" or a number followed by "." or ")", then whitespace.
    /// </summary>
    private static Regex? puceLigneCache;
    private static Regex PuceLigne() => puceLigneCache ??= new Regex(@"^\s*(?:[-*•]|\d+[.)])\s+");

    private static Regex? lignePourToiCache;
    private static Regex LignePourToi() => lignePourToiCache ??= new Regex(@"v[ée]rifier|tester|test(s)? en jeu|reste|à faire|pour toi|de ton côté", RegexOptions.IgnoreCase);

    private static string Nettoyer(string s) => MarkdownInline().Replace(s, "").Trim();

    /// <summary>Complète <see cref="Config2.Bilan"/>, <see cref="Config2.PourToi"/> et <see cref="Config2.Idees"/> pour une tâche terminée sans bilan (repli local, sans réseau). Ne touche pas au bilan déjà saisi.</summary>
    public static void Remplir(Config2 tache)
    {
        // Setting ideas to empty before the early return leaves both summary and ideas non-null,
        // so NeedsSummary turns false and the task is not processed again.
        tache.Idees ??= [];
        if (tache.Bilan is not null)
        {
            return;
        }
        var lignes = (tache.Resultat ?? "").ReplaceLineEndings("\n").Split('\n');
        // The summary is the first non-blank line that is neither a heading nor a table row, with
        // markdown stripped and capped at 280. On an empty report it falls back to the title.
        tache.Bilan = TextFormatter.Prolonger(Nettoyer(lignes.FirstOrDefault(s => s.Trim() != "" && !s.TrimStart().StartsWith('#') && !s.TrimStart().StartsWith('|')) ?? tache.Titre), 280);
        var pour = new List<Idea>();
        var dansPour = false;
        foreach (var ligne in lignes)
        {
            var sansMarquage = ligne.TrimStart();
            // A heading, a non-bullet line ending in ":", or a rule line such as "---" opens a new
            // section. Bullets are collected only while the last such line matched LignePourToi.
            if (sansMarquage.StartsWith('#') || (ligne.Trim().EndsWith(':') && !PuceLigne().IsMatch(ligne)) || Regex.IsMatch(ligne.Trim(), @"^[-*_\s|]{3,}$"))
            {
                dansPour = LignePourToi().IsMatch(ligne);
            }
            else if (dansPour && PuceLigne().IsMatch(ligne) && pour.Count < 3)
            {
                // At most three follow-ups, each without its bullet marker and capped at 160.
                pour.Add(new Idea { Texte = TextFormatter.Prolonger(Nettoyer(PuceLigne().Replace(ligne, "")), 160) });
            }
        }

        tache.PourToi = pour;
    }

    /// <summary>
    /// Only string items are kept, trimmed, with empty ones skipped, and at most the first three. A
    /// missing or non-array property gives an empty list.
    /// </summary>
    private static List<Idea> Lire(string propriete, JsonElement racine) => racine.TryGetProperty(propriete, out var el) && el.ValueKind == JsonValueKind.Array
        ? el.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!.Trim()).Where(s => s != "").Take(3).Select(s => new Idea { Texte = s }).ToList()
        : [];

    /// <summary>Fait « fait / pour toi » et les pistes par l'IA, ou repli local. Le bilan déjà saisi est gardé ; sans effet si la tâche a été relancée ou annulée pendant l'appel.</summary>
    public static async Task SummarizeAsync(AppSettings config, Project projet, Config2 tache)
    {
        var entree = $"""
            PROJET : {projet.Nom}{(projet.EstMod ? $" — mod RDR2 « {projet.NomMod} »" : "")}
            TÂCHE ({(tache.Statut == JobState.Appliquee ? "livrée et appliquée" : "terminée")}){(tache.VersionLivree is null ? "" : $" — version livrée {tache.VersionLivree}")}
            Demande d'origine : {TextFormatter.Prolonger(tache.Consigne, 1200)}
            Compte rendu :
            {TextFormatter.Prolonger(tache.Resultat, 9000)}
            """;
        var resultat = tache.Resultat;
        string texte;
        try
        {
            texte = await ContextResolver.GenerateAsync(config, Consigne, entree, 1500, projet, null, false, null, null, true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            ErrorReporter.JournaliserErreur(ex, true);
            // The local fallback also runs only if the report is unchanged, so a restarted task is
            // not filled from the old text.
            if (tache.Resultat == resultat)
            {
                Remplir(tache);
            }
            return;
        }
        // The report is captured before the call and compared after it. A changed report means the
        // task was restarted or cancelled meanwhile, so the stale answer is dropped.
        if (tache.Resultat != resultat) // relancée ou annulée pendant l'appel
        {
            return;
        }
        // Taking the span from the first "{" to the last "}" drops any prose or code fence the
        // model puts around the object; with no such pair the reply counts as unreadable and falls
        // back locally.
        var i = texte.IndexOf('{');
        var f = texte.LastIndexOf('}');
        try
        {
            if (i < 0 || f <= i)
            {
                throw new JsonException("pas d'objet JSON dans la réponse");
            }
            using var doc = JsonDocument.Parse(texte[i..(f + 1)]);
            var racine = doc.RootElement;
            var bilan = racine.TryGetProperty("fait", out var f2) && f2.ValueKind == JsonValueKind.String ? f2.GetString()!.Trim() : "";
            // A missing, non-string or blank "fait" is treated like invalid JSON, so the local
            // fallback still gives a summary.
            if (bilan == "")
            {
                throw new JsonException("bilan vide");
            }
            if (tache.Bilan is null) // un compte rendu entré à la main ne se fait pas écraser
            {
                tache.Bilan = bilan;
                tache.PourToi = Lire("pour_toi", racine);
            }
            // Ideas are replaced even when a manual summary is kept, since only the summary and
            // the follow-ups belong to the user.
            tache.Idees = Lire("idees", racine);
        }
        catch (JsonException ex)
        {
            ErrorReporter.JournaliserErreur(ex, true);
            Remplir(tache);
        }
    }
}
