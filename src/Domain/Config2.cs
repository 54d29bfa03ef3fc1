/*
 * Persisted record of one project task: its instruction, timestamps, AI exchanges, session and
 * workspace data, costs and child-task links. Members marked JsonIgnore are computed from stored
 * values and not serialized. A parent's title is built by finding itself in the shared Projets
 * list, so that list must be filled for child summaries to show.
 */
using System.Text.Json.Serialization;
using AiSelection;
using Animation;
using App.Planning;
using IdeaBoard2;
using Resources;
namespace Domain;

/// <summary>Une tâche d'un projet, persistée avec son état.</summary>
internal sealed class Config2
{
    /// <summary>
    /// Shared by all tasks. ResumeEnfants searches it for the list holding this exact instance.
    /// When it is null, parent titles fall back to the last message or the instruction.
    /// </summary>
    internal static List<Project>? Projets;

    /// <summary>
    /// The first eight characters of a freshly generated GUID. Journal also uses it to name the
    /// task's log file.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString(StringResources.GetString2765()).Substring(0, 8);
    public string Consigne { get; set; } = StringResources.GetString138();
    public JobState Statut { get; set; }
    public DateTimeOffset CreeeLe { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? DebutLe { get; set; }
    public DateTimeOffset? FinLe { get; set; }
    public double MinutesTravail { get; set; }
    public double? MinutesPrevues { get; set; }
    public List<Exchange2> Echanges { get; set; } = [];
    public DateTimeOffset? RepriseApres { get; set; }
    public string? RaisonPause { get; set; }
    public string? Branche { get; set; }
    public string? BaseCommit { get; set; }
    public string? Espace { get; set; }
    public string? SessionId { get; set; }
    public string? DerniereSession { get; set; }
    public string? IaSession { get; set; }
    public List<string> Concernes { get; set; } = [];

    public List<string> Separees { get; set; } = [];

    public List<Meeting>? Reunies { get; set; }

    public string? Resultat { get; set; }

    public string? Erreur { get; set; }
    public double CoutUsd { get; set; }

    public double CoutSessionVu { get; set; }

    public string? SessionCoutee { get; set; }
    public long ContexteFin { get; set; }

    public string? Choix { get; set; }
    public bool ChoixMultitache { get; set; }

    /// <summary>Modèle exact qui a répondu.</summary>
    public string? Ia { get; set; }

    public int? Cran { get; set; }
    public bool? EtaitAuto { get; set; }
    public bool? EtaitEconome { get; set; }

    public double? Consommation { get; set; }

    public int FichiersModifies { get; set; }

    public string? Version { get; set; }

    public string? VersionLivree { get; set; }

    public string? Bilan { get; set; }

    public string? ReponseCommunaute { get; set; }

    public string? ConclusionAvant { get; set; }

    public List<string> Refus { get; set; } = [];

    public double BudgetFois { get; set; } = 1d;
    public List<string> SkillsDemande { get; set; } = [];

    public List<Idea> PourToi { get; set; } = [];

    public bool ToutAutoriser { get; set; }

    public string? Apres { get; set; }

    public bool ALaSuite { get; set; }

    public DateTimeOffset? PasAvant { get; set; }

    public DateTimeOffset? RappelEfface { get; set; }
    public bool Retiree { get; set; }
    public bool Finie { get; set; }
    public bool Prioritaire { get; set; }

    public bool RefusSecurite { get; set; }

    public Improvement? Amelioration { get; set; }

    /// <summary>
    /// Only true while an improvement cycle is attached and has not reached Fini; a null
    /// Amelioration gives false.
    /// </summary>
    [JsonIgnore] public bool EnAmelioration => Amelioration is { Etape: not ReviewStep.Fini };

    /// <summary>Tâche terminée dont le rappel n'a pas été effacé depuis sa fin.</summary>
    [JsonIgnore] public bool ARelire => Statut == JobState.Terminee && !(RappelEfface >= FinLe);

    /// <summary>Première ligne de la consigne, ou pour un parent le résumé de ses tâches enfants actives.</summary>
    [JsonIgnore] public string Titre => Separees.Count > 0 && Parent is null ? StringResources.GetString8230() + ResumeEnfants() : TextFormatter.Truncate(Consigne.Trim().Split('\n')[0], 44);

    [JsonIgnore] public string Journal => Path.Combine(AppPaths.Taches, Id + StringResources.GetString1730());

    /// <summary>
    /// Needs a recorded session and a workspace path whose folder still exists on disk; a deleted
    /// workspace makes this false even with a session.
    /// </summary>
    [JsonIgnore] public bool PeutReprendre => SessionId is not null && Espace is not null && Directory.Exists(Espace);

    public List<Idea>? Idees { get; set; }

    public List<string> BoutonsAvant { get; set; } = [];
    public string? Parent { get; set; }

    public List<string> Pieces { get; set; } = [];

    public List<string> Boutons { get; set; } = [];

    public string? Origine { get; set; }

    public Dictionary<string, string> ResumesEquipe { get; set; } = new();

    public List<string> Propositions { get; set; } = [];

    /// <summary>Modèle, mode automatique, cran d'autonomie et mode économe retenus pour la tâche.</summary>
    public string DescribeOptions()
    {
        // Options are added in a fixed order: model, automatic mode, autonomy step, economy mode.
        // With none set, the join yields an empty string.
        List<string> options = [];
        if (!string.IsNullOrEmpty(Ia)) { options.Add(Ia); }
        if (EtaitAuto == true) { options.Add(StringResources.GetString3417() + Translator.Translate(StringResources.GetString460())); }
        // The stored step is clamped into the Crans range, so 99 shows the last entry and -1 the
        // first instead of throwing.
        if (Cran is int cran) { options.Add(Translator.Translate(Autonomy.Crans[Math.Clamp(cran, 0, Autonomy.Crans.Length - 1)].Nom)); }
        if (EtaitEconome == true) { options.Add(StringResources.GetString8155() + Translator.Translate(StringResources.GetString6155())); }
        return string.Join(StringResources.GetString314(), options);
    }

    private string ResumeEnfants()
    {
        List<Config2>? liste = Projets?.Select(p => p.Taches).FirstOrDefault(taches => taches.Contains(this));
        // OfType drops child ids that no longer resolve. Retired children and those outside
        // waiting, running or awaiting-reset are skipped. Running ones come first, and the rest
        // keep their Separees order.
        List<Config2> actives = liste is null ? [] : Separees
            .Select(id => liste.FirstOrDefault(t => t.Id == id))
            .OfType<Config2>()
            .Where(t => !t.Retiree && t.Statut is JobState.EnAttente or JobState.EnCours or JobState.AttenteReset)
            .OrderBy(t => t.Statut == JobState.EnCours ? 0 : 1)
            .ToList();
        // With no active child, the first line of the last exchange is used, or of the instruction
        // if there are no exchanges.
        if (actives.Count == 0) { return TextFormatter.Truncate((Echanges.LastOrDefault()?.Message ?? Consigne).Trim().Split('\n')[0], 44); }
        // At most three names are shown. Each is cut to 44 characters for a single child and to 22
        // otherwise.
        string noms = string.Join(StringResources.GetString366(), actives.Take(3).Select(t => TextFormatter.Truncate(t.Consigne.Trim().Split('\n')[0], actives.Count == 1 ? 44 : 22)));
        // Beyond three, the remaining count follows a suffix: five active children show three
        // names, then 2.
        return noms + (actives.Count <= 3 ? StringResources.GetString138() : $"{StringResources.GetString8231()}{actives.Count - 3}");
    }
}
