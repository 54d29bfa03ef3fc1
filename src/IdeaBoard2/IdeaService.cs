/*
 * Keeps the studio's improvement ideas for each project and each of its subjects, asks a text
 * generator for new ones and saves everything in one JSON file. A generation builds a context from
 * the project's tasks, remarks, community feedback and mod files, sends it with one of three
 * prompts, parses the JSON reply and merges it into the stored ideas. Etat, EnCours and Erreurs
 * are static state shared by every call. Every method that changes Etat ends with SaveState. The
 * generation methods guard against running twice for the same key and record their last failure
 * under that key.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AiSelection;
using Animation;
using App.Drawing;
using App.Planning;
using Domain;
using SuiviClaude;

namespace IdeaBoard2;

/// <summary>État des idées du studio : les idées à étudier de chaque projet et de ses sujets,
/// générées par Claude Code à partir de l'analyse du mod, des notes d'analyse et des retours des
/// joueurs.</summary>
internal static class IdeaService
{
    /// <summary>
    /// Shared tail of the three prompts. Its keys match the ones ParseIdeas reads, and an item
    /// without "titre" or "consigne" is dropped. The rule about typographic quotes keeps embedded
    /// quotes from breaking the JSON that ParseIdeas extracts.
    /// </summary>
    private const string FormatReponse =
        "Réponds UNIQUEMENT par un objet JSON : {\"idees\":[{\"titre\":\"…\",\"genre\":\"…\",\"description\":\"…\",\"exemple\":\"…\",\"pour\":[\"…\"],\"contre\":[\"…\"],\"consigne\":\"…\"}]}\r\n" +
        "- titre : 2 à 5 mots, concret et parlant (par exemple « Départ des PNJ fiable »).\r\n" +
        "- genre : « notee » (tirée des idées déjà notées ou des retours des joueurs), « inventive » (idée nouvelle et audacieuse) ou « stable » (idée nouvelle plus sage : fiabilité, stabilité, finition, confort).\r\n" +
        "- description : 1 ou 2 phrases : ce qu'on change et ce que ça apporte.\r\n" +
        "- exemple : une situation précise en jeu ou un cas concret, en une phrase.\r\n" +
        "- pour : 2 ou 3 points positifs courts (8 mots au plus chacun) : gain pour les joueurs, facilité, faible risque…\r\n" +
        "- contre : 1 à 3 points négatifs courts (8 mots au plus chacun) : effort, risque de casser autre chose, intérêt limité, dépendance à un autre mod… Sois honnête : ils doivent aider à trancher.\r\n" +
        "- consigne : la consigne complète et autonome à donner à Claude Code pour réaliser l'idée sur ce mod (objectif, contexte utile, ce qu'il faut vérifier), en français, 3 à 8 phrases.\r\n" +
        "Tout en français. Les idées peuvent être nouvelles, mais n'invente aucun fait sur ce que le mod fait déjà.\r\n" +
        "Dans les textes, cite avec « » et jamais avec des guillemets droits, pour que le JSON reste valide.";

    /// <summary>
    /// Prompt for a whole project, asking for 5 ideas of mixed genres. ParseIdeas keeps at most 6,
    /// so a longer answer is cut.
    /// </summary>
    private const string ConsigneTri =
        "Tu aides l'auteur d'un mod Red Dead Redemption 2 à trouver comment l'améliorer. On te donne ce qu'on sait du mod : sa présentation, les idées brutes notées par Claude Code après ses tâches, les pistes d'une analyse globale, les retours des joueurs sur Nexus et les dernières tâches déjà faites.\r\n" +
        "Ne te contente pas de reformuler les idées brutes. Propose 5 idées variées, de la meilleure à la moins bonne :\r\n" +
        "- 1 ou 2 idées tirées des idées brutes ou des retours (genre « notee ») : fusionne les doublons et reformule clairement ;\r\n" +
        "- 1 ou 2 idées nouvelles et inventives que personne n'a encore notées (genre « inventive ») : audacieuses, mais logiques pour ce mod, dans son esprit et réalisables ;\r\n" +
        "- 1 ou 2 idées nouvelles plus sages (genre « stable ») : rendre le mod plus fiable, plus stable ou plus agréable sans le bouleverser.\r\n" +
        "S'il n'y a pas d'idées brutes, propose seulement des idées nouvelles. Écarte le flou, ce qui est déjà fait et les idées que l'utilisateur a écartées.\r\n" +
        FormatReponse;

    /// <summary>
    /// Prompt for one subject: 4 or 5 ideas about that subject alone.
    /// </summary>
    private const string ConsigneSujet =
        "Tu aides l'auteur d'un mod Red Dead Redemption 2 à étudier un sujet en détail. On te donne le mod, le sujet qu'il veut creuser et le contexte du mod.\r\n" +
        "Propose 4 ou 5 idées concrètes et variées sur ce sujet pour ce mod, de la plus prometteuse à la moins prometteuse : certaines inventives (genre « inventive » : neuves et audacieuses, mais logiques pour le mod), d'autres plus sages (genre « stable » : sûres, sans bouleverser le mod). Si le sujet s'y prête, décline-le en éléments précis : par exemple pour « système d'armes », une idée par arme ou par mécanique, avec ce qui la rendrait intéressante en jeu.\r\n" +
        FormatReponse;

    /// <summary>
    /// Prompt for splitting one idea into 4 sub-ideas. ExpandIdeaAsync stores them as the idea's
    /// Sous.
    /// </summary>
    private const string ConsignePrecision =
        "Tu aides l'auteur d'un mod Red Dead Redemption 2 à préciser une idée d'amélioration. On te donne le mod, l'idée et son contexte.\r\n" +
        "Propose 4 sous-idées plus précises : des façons concrètes de réaliser l'idée, ou ses parties, de la plus utile à la moins utile. Mélange des façons sûres (genre « stable ») et des façons plus inventives (genre « inventive »). Chacune doit pouvoir devenir une tâche à elle seule.\r\n" +
        FormatReponse;

    private static readonly string Fichier = Path.Combine(AppPaths.Donnees, "idees.json");

    /// <summary>
    /// The same options are used to read and to write, so the saved file is indented.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Loaded once, the first time the class is used. Every later change happens on this single
    /// instance.
    /// </summary>
    public static ProjectSelection Etat { get; } = LoadState();

    /// <summary>Projets, sujets et idées dont les idées sont en cours de génération côté Claude.</summary>
    public static HashSet<string> EnCours { get; } = [];

    /// <summary>Le dernier échec de génération par clé (dossier du projet, sujet ou idée → message).
    /// Vidé au premier nouvel essai.</summary>
    public static Dictionary<string, string> Erreurs { get; } = [];

    /// <summary>
    /// Any read or parse failure gives an empty state instead of an exception. A missing file
    /// raises FileNotFoundException, which is an IOException, so a first run starts empty.
    /// </summary>
    private static ProjectSelection LoadState()
    {
        try
        {
            // Deserialize returns null when the file holds the JSON literal null, which also falls
            // back to an empty state.
            return JsonSerializer.Deserialize<ProjectSelection>(File.ReadAllText(Fichier), Options) ?? new ProjectSelection();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new ProjectSelection();
        }
    }

    /// <summary>
    /// Rewrites the whole state on every call, including all projects, subjects and discarded
    /// titles.
    /// </summary>
    public static void SaveState() => FileWriter.WriteAtomic(Fichier, JsonSerializer.Serialize(Etat, Options));

    /// <summary>Les idées à étudier conservées pour un projet, retrouvées par son dossier.</summary>
    public static Folder? FindProject(Project projet) =>
        Etat.Projets.FirstOrDefault(p => string.Equals(p.Dossier, projet.Dossier, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Does not save on its own. Callers save after they have filled in the new folder.
    /// </summary>
    private static Folder GetOrCreateFolder(Project projet)
    {
        var dossier = FindProject(projet);
        if (dossier != null) return dossier;
        dossier = new Folder { Dossier = projet.Dossier };
        Etat.Projets.Add(dossier);
        return dossier;
    }

    /// <summary>Le sujet à étudier actuellement choisi pour ce projet, s'il y en a un.</summary>
    public static Topic? GetChosenSubject(Project projet) =>
        FindProject(projet)?.Sujets.FirstOrDefault(s => s.Id == Etat.SujetChoisi);

    /// <summary>Les idées montrées pour le projet : celles du sujet choisi, sinon celles du projet.</summary>
    public static List<Idea> GetIdeas(Project projet) =>
        GetChosenSubject(projet)?.Idees ?? FindProject(projet)?.Idees ?? [];

    /// <summary>La valeur d'un champ texte d'un objet JSON, sans espaces ; vide si absent ou pas du texte.</summary>
    internal static string GetJsonString(JsonElement e, string nom) =>
        e.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";

    /// <summary>Les textes d'un tableau JSON, sans les vides ; au plus trois.</summary>
    internal static List<string> GetJsonStrings(JsonElement e, string nom) => e.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.Array
        ? [.. v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim()).Where(t => t != "").Take(3)]
        : [];

    /// <summary>L'analyse globale du projet : idées brutes restées dans les tâches, notes d'analyse
    /// du projet (les remarques posées sur un point sont exclues), retours Nexus et bilans des
    /// dernières tâches. Vide s'il n'y a ni idée brute, ni note, ni retour.</summary>
    public static string BuildProjectContext(Project projet, IReadOnlyList<Project> projets)
    {
        // Each section is added only when it has content. The emptiness test further down relies
        // on this.
        var texte = new StringBuilder();
        // Only raw ideas not marked done, taken from every task that has a list.
        var brutes = projet.Taches.Where(t => t.Idees != null)
            .SelectMany(t => t.Idees!.Where(i => !i.Fait).Select(i => i.Texte)).ToList();
        if (brutes.Count > 0)
            texte.AppendLine("Idées brutes notées par Claude Code :").AppendLine(string.Join("\n", brutes.Select(t => "- " + t)));

        // Only remarks for this project with no Point attached, so remarks tied to a specific
        // point are left out.
        var notes = RemarkStore.BuildRemarks(projets).Where(r => r.Point == null && r.Projet == projet)
            .Select(r => r.Texte).ToList();
        if (notes.Count > 0)
            texte.AppendLine("Notes d'analyse du studio :").AppendLine(string.Join("\n", notes.Select(t => "- " + t)));

        // At most 8 community items, and only those with status Nouveau or ATraiter.
        var retours = projet.Communaute.Where(c => c.Etat is ItemStatus.Nouveau or ItemStatus.ATraiter).Take(8).ToList();
        if (projet.NexusSynthese != null || retours.Count > 0)
            texte.AppendLine("Bilan des tahyes NEXUS :").AppendLine(projet.NexusSynthese ?? "")
                .AppendLine(string.Join("\n", retours.Select(c => "- " + c.Type + " — " + c.Titre)));

        // Checked before the task summaries are added. A project with only finished-task summaries
        // therefore yields "", and callers treat that as having no analysis.
        if (texte.Length == 0) return "";

        // The 3 most recent summaries by FinLe, added only as a complement to the other sections.
        var bilans = projet.Taches.Where(t => t.Bilan != null).OrderByDescending(t => t.FinLe).Take(3).ToList();
        if (bilans.Count > 0)
            texte.AppendLine("Bilans des dernières tâches terminées :").AppendLine(string.Join("\n", bilans.Select(t => "- " + t.Bilan)));
        return texte.ToString();
    }

    /// <summary>Le texte d'analyse local des fichiers du mod, d'abord le résumé canonique du studio,
    /// puis les anciens fichiers de vision si besoin.</summary>
    private static string BuildModContext(Project projet, IReadOnlyList<Project> projets)
    {
        var morceaux = new StringBuilder();
        // Files are tried in this order, and the loop stops at the first one that exists and can
        // be read. The second file is therefore only used when the first is missing or unreadable.
        foreach (var nom in new[] { Fichiers.AnalyseModCrew, Fichiers.VisionCrew })
        {
            var chemin = Path.Combine(projet.Dossier, nom);
            try
            {
                if (!File.Exists(chemin)) continue;
                // Each extract is cut to 2500 characters by TextFormatter.Truncate.
                morceaux.AppendLine($"--- Extrait de {nom} ---").AppendLine(TextFormatter.Truncate(File.ReadAllText(chemin), 2500)).AppendLine();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // Reached only after a successful read. A missing file or a caught error goes to the
            // next name instead.
            break;
        }

        // Une seule source de contexte : l'analyse globale du projet, complétée par ses notes. Les
        // bilans des tâches ne sont redonnés ici qu'à défaut d'analyse.
        var analyse = BuildProjectContext(projet, projets);
        // When an analysis exists it is used instead of the task summaries, and it is cut to 6000
        // characters.
        if (analyse != "")
            return morceaux.Append(TextFormatter.Truncate(analyse, 6000)).ToString();
        // Without an analysis the context falls back to the mod's name and the summaries of its 5
        // most recent tasks.
        var taches = projet.Taches.Where(t => t.Bilan != null).OrderByDescending(t => t.FinLe).Take(5).Select(t => "- " + t.Bilan).ToList();
        morceaux.AppendLine($"Projet : {projet.NomMod ?? projet.Nom}.");
        if (taches.Count > 0) morceaux.AppendLine("Tâches en cours ou terminées :").AppendLine(string.Join("\n", taches));
        return morceaux.ToString();
    }

    /// <summary>Les trente derniers titres déjà proposés, sans doublons, pour ne pas les redonner.</summary>
    private static string FormatProposedTitles(IEnumerable<string> titres)
    {
        // Keeps the latest occurrence of each title, ignoring case, and then the 30 most recent in
        // their original order. For example, [a, b, A, c] reversed is [c, A, b, a], after Distinct
        // it is [c, A, b], and reversed again it gives [b, A, c].
        var derniers = titres.Reverse().Distinct(StringComparer.OrdinalIgnoreCase).Take(30).Reverse().ToList();
        return derniers.Count != 0
            ? "Idées déjà proposées, à ne pas redonner :\n" + string.Join("\n", derniers.Select(t => "- " + t))
            : "";
    }

    private static void RememberProposed(List<string> proposees, IEnumerable<Idea> idees)
    {
        proposees.AddRange(idees.Select(i => i.Titre));
        // Caps the history at 60 by dropping the oldest titles. With 58 stored and 5 new ones, the
        // list reaches 63 and the first 3 are removed.
        if (proposees.Count > 60) proposees.RemoveRange(0, proposees.Count - 60);
    }

    /// <summary>
    /// The result holds only the newly proposed ideas, so current ideas that were not proposed
    /// again are dropped, except the selected one. A proposal whose title matches a current idea,
    /// ignoring case, inherits that idea's Id and Sous, so links and sub-ideas survive.
    /// </summary>
    private static List<Idea> MergeIdeas(List<Idea> actuelles, List<Idea> proposees)
    {
        bool estChoisie(Idea idee) => idee.Id == Etat.IdeeChoisie;
        // Index of the selected idea among the current ones, or -1 if none is selected.
        var iChoisie = actuelles.FindIndex(estChoisie);
        var resultat = new List<Idea>();
        foreach (var idee in proposees)
        {
            var ancienne = actuelles.FindIndex(x => string.Equals(x.Titre, idee.Titre, StringComparison.OrdinalIgnoreCase));
            if (ancienne >= 0 && ancienne == iChoisie) continue;  // sélection précédente reproposée : on garde l'ancienne, remise à sa place
            if (ancienne >= 0) (idee.Id, idee.Sous) = (actuelles[ancienne].Id, actuelles[ancienne].Sous);
            resultat.Add(idee);
        }
        // The selected idea is put back at its old index, or at the end if the list is shorter.
        // Example: current [A*, B, C] and proposed [B', A', D]. B' takes B's Id, A' is skipped, D
        // is added, giving [B', D]. A* is then inserted at index 0, giving [A*, B', D].
        if (iChoisie >= 0) resultat.Insert(Math.Min(iChoisie, resultat.Count), actuelles[iChoisie]);
        return resultat;
    }

    /// <summary>
    /// First 16 hex characters, that is 64 bits, of the SHA-1 of the UTF-8 text.
    /// GenerateProjectIdeasAsync stores it as Sources for the analysis text it used.
    /// </summary>
    private static string Fingerprint(string titre) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(titre))).Substring(0, 16);

    private static string ProjectHeader(Project projet) =>
        "Mod : " + projet.Nom + (projet.NomMod == null ? "" : " (" + projet.NomMod + ")") + ".";

    /// <summary>
    /// Only the 30 most recently discarded titles are sent, even though Ecartees keeps every one.
    /// </summary>
    private static string DiscardedIdeas() => Etat.Ecartees.Count == 0 ? ""
        : "Idées écartées par les utilisateurs avant leur développement, encore à éviter :\n" +
          string.Join("\n", Etat.Ecartees.TakeLast(30).Select(t => "- " + t));

    /// <summary>Génère les idées à étudier d'un projet à partir de l'analyse du mod.</summary>
    public static async Task GenerateProjectIdeasAsync(AppSettings config, Project projet, IReadOnlyList<Project> projets)
    {
        // Computed before the in-progress check. It also feeds the fallback and the Sources
        // fingerprint.
        var analyse = BuildProjectContext(projet, projets);
        // A generation already running for this folder makes a second call return without doing
        // anything. The finally block removes the key whatever the outcome.
        if (!EnCours.Add(projet.Dossier)) return;
        // Clears the previous failure message, so the interface no longer shows it during the new
        // attempt.
        Erreurs.Remove(projet.Dossier);
        try
        {
            var dossier = GetOrCreateFolder(projet);
            // The list of titles to avoid covers both the history and the ideas currently shown.
            var contenu = $"{ProjectHeader(projet)}\n\n{BuildModContext(projet, projets)}{FormatProposedTitles(dossier.Proposees.Concat(dossier.Idees.Select(x => x.Titre)))}{DiscardedIdeas()}";
            List<Idea> trouvees;
            try
            {
                trouvees = await RequestIdeasAsync(config, projet, ConsigneTri, contenu);
            }
            catch (InvalidOperationException) when (analyse != "" && dossier.Idees.Count == 0)
            {
                // À défaut de réponse, les lignes de l'analyse donnent de premières idées.
                trouvees = IdeasFromText(analyse);
            }
            // An empty result counts as a failure, so an empty reply never wipes out the existing
            // ideas.
            if (trouvees.Count == 0)
                throw new InvalidOperationException("Claude Code n'a renvoyé aucune idée pour ce mod.");
            dossier.Idees = MergeIdeas(dossier.Idees, trouvees);
            RememberProposed(dossier.Proposees, trouvees);
            dossier.Sources = Fingerprint(analyse);
            dossier.CreatedAt = DateTimeOffset.Now;
            SaveState();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            ErrorReporter.Report(ex, true);
            // Erreurs is shared by projects, subjects and ideas, keyed by folder path or by Id.
            Erreurs[projet.Dossier] = ex.Message;
        }
        finally { EnCours.Remove(projet.Dossier); }
    }

    /// <summary>Crée un sujet à étudier pour le projet et le montre aussitôt, pour que les idées
    /// viennent se ranger dessous.</summary>
    public static Topic AddSubject(Project projet, string titre)
    {
        // Selecting the project and subject and clearing the selected idea makes GetIdeas show the
        // new subject's list, which is empty until RefineSubjectAsync fills it.
        var sujet = new Topic { Titre = titre.Trim(), CreatedAt = DateTimeOffset.Now };
        GetOrCreateFolder(projet).Sujets.Add(sujet);
        (Etat.ProjetChoisi, Etat.SujetChoisi, Etat.IdeeChoisie) = (projet.Dossier, sujet.Id, null);
        SaveState();
        return sujet;
    }

    /// <summary>Génère les idées qu'un sujet peut emmener, à partir de l'analyse du mod.</summary>
    public static async Task RefineSubjectAsync(AppSettings config, Project projet, Topic sujet, IReadOnlyList<Project> projets)
    {
        // Keyed by the subject's Id. This method has no fallback, so a failed request only records
        // the error.
        if (!EnCours.Add(sujet.Id)) return;
        Erreurs.Remove(sujet.Id);
        try
        {
            var contenu = $"{ProjectHeader(projet)}\nSujet à étudier pour cette série : {sujet.Titre}\n{BuildModContext(projet, projets)}{FormatProposedTitles(sujet.Proposees.Concat(sujet.Idees.Select(x => x.Titre)))}{DiscardedIdeas()}";
            var trouvees = await RequestIdeasAsync(config, projet, ConsigneSujet, contenu);
            if (trouvees.Count == 0)
                throw new InvalidOperationException("Claude Code n'a renvoyé aucune idée.");
            // Merged the same way as project ideas, so the selected idea keeps its place.
            sujet.Idees = MergeIdeas(sujet.Idees, trouvees);
            RememberProposed(sujet.Proposees, trouvees);
            sujet.CreatedAt = DateTimeOffset.Now;
            SaveState();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            ErrorReporter.Report(ex, true);
            Erreurs[sujet.Id] = ex.Message;
        }
        finally { EnCours.Remove(sujet.Id); }
    }

    /// <summary>
    /// Also clears the selected idea, even when the removed subject was not the selected one.
    /// </summary>
    public static void RemoveSubject(Project projet, Topic sujet)
    {
        FindProject(projet)?.Sujets.Remove(sujet);
        if (Etat.SujetChoisi == sujet.Id) Etat.SujetChoisi = null;
        Etat.IdeeChoisie = null;
        SaveState();
    }

    /// <summary>Des sous-idées plus précises sur une idée : ce que ça demande en fait, chacune
    /// pouvant devenir une tâche.</summary>
    public static async Task ExpandIdeaAsync(AppSettings config, Project projet, Idea idee, IReadOnlyList<Project> projets)
    {
        // Keyed by the idea's Id, so two different ideas can be expanded at the same time.
        if (!EnCours.Add(idee.Id)) return;
        Erreurs.Remove(idee.Id);
        try
        {
            var contenu = $"{ProjectHeader(projet)}\nIdée à creuser : {idee.Titre}\n{idee.Description}\nExemple : {idee.Exemple}\nComment la mettre en œuvre : {idee.Consigne}\n{BuildModContext(projet, projets)}"
                + FormatProposedTitles(idee.Sous?.Select(s => s.Titre) ?? Enumerable.Empty<string>());
            var trouvees = await RequestIdeasAsync(config, projet, ConsignePrecision, contenu);
            if (trouvees.Count == 0)
                throw new InvalidOperationException("Claude Code n'a renvoyé aucune sous-idée.");
            // Replaces the whole list of sub-ideas, with no merge and no history.
            idee.Sous = trouvees;
            SaveState();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            ErrorReporter.Report(ex, true);
            Erreurs[idee.Id] = ex.Message;
        }
        finally { EnCours.Remove(idee.Id); }
    }

    /// <summary>
    /// The title is added to Ecartees, so later prompts ask the generator to avoid it. Nothing
    /// checks for duplicates, so the same title can be added more than once.
    /// </summary>
    public static void DiscardIdea(Project projet, Idea idee)
    {
        Etat.Ecartees.Add(idee.Titre);
        var cible = FindProject(projet);
        if (cible != null)
        {
            cible.Idees.Remove(idee);
            // The idea is removed from the project's list and from every subject list. The Sous
            // lists of other ideas are not searched.
            foreach (var sujet in cible.Sujets) sujet.Idees.Remove(idee);
        }
        if (Etat.IdeeChoisie == idee.Id) Etat.IdeeChoisie = null;
        SaveState();
    }

    /// <summary>
    /// A JsonException from the first reply triggers exactly one retry with identical arguments. A
    /// second JsonException goes up to the caller.
    /// </summary>
    private static async Task<List<Idea>> RequestIdeasAsync(AppSettings config, Project projet, string consigne, string contenu)
    {
        try
        {
            return ParseIdeas(await ContextResolver.GenerateAsync(
                config, consigne, contenu, 4500, projet, null, false, null, null, true));
        }
        catch (JsonException)
        {
            // Une réponse sans JSON : on retente UNE fois.
            return ParseIdeas(await ContextResolver.GenerateAsync(
                config, consigne, contenu, 4500, projet, null, false, null, null, true));
        }
    }

    private static List<Idea> ParseIdeas(string reponse)
    {
        // Keeps the text from the first '{' to the last '}', so prose around the object does not
        // stop the parse.
        var gauche = reponse.IndexOf('{');
        var droite = reponse.LastIndexOf('}');
        if (gauche < 0 || droite <= gauche) throw new JsonException("Pas de JSON dans la réponse");
        using var doc = JsonDocument.Parse(reponse[gauche..(droite + 1)]);
        // A valid object without an "idees" array yields an empty list, which callers turn into an
        // InvalidOperationException.
        if (!doc.RootElement.TryGetProperty("idees", out var tableau) || tableau.ValueKind != JsonValueKind.Array) return [];
        return tableau.EnumerateArray().Select(e => new Idea
        {
            Titre = GetJsonString(e, "titre"),
            Genre = GetJsonString(e, "genre").ToLowerInvariant() is { Length: > 0 } genre ? genre : null,
            Description = GetJsonString(e, "description"),
            Exemple = GetJsonString(e, "exemple"),
            Consigne = GetJsonString(e, "consigne"),
            Pour = GetJsonStrings(e, "pour"),
            Contre = GetJsonStrings(e, "contre"),
        })
            .Where(i => i.Titre != "" && i.Consigne != "").Take(6).ToList(); // même si le modèle renvoie trop d'éléments, six variantes restent lisibles dans la page.
    }

    /// <summary>De premières idées tirées des lignes à puces de l'analyse du projet.</summary>
    private static List<Idea> IdeasFromText(string texte)
    {
        // Keeps at most 5 bulleted lines, skipping those containing " — " unless they start with
        // "- Suggestion". This removes the community lines built as "- Type — Titre", except
        // suggestions. The title is the first 5 words cut to 40 characters. The full line is used
        // as both description and instruction.
        return texte.Split('\n').Where(l => l.StartsWith("- ") && (!l.Contains(" — ") || l.StartsWith("- Suggestion"))).Take(5)
            .Select(l => l.Substring(2).Trim())
            .Select(l => new Idea
            {
                Titre = TextFormatter.Truncate(string.Join(' ', l.Split(' ').Take(5)), 40),
                Description = l, Consigne = l, Pour = [], Contre = []
            }).ToList();
    }
}
