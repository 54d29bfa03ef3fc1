using Resources;
namespace Domain;

/// <summary>Une idée ou piste, faite ou non.</summary>
internal sealed class Idea
{
    public string Texte { get; set; } = StringResources.GetString138();
    /// <summary>
    /// Whether the idea has been carried out.
    /// </summary>
    public bool Fait { get; set; }
}

/// <summary>Une version notée d'un cycle d'amélioration.</summary>
internal sealed class Attempt
{
    public int Numero { get; set; }
    /// <summary>
    /// Null until the version is rated; unrated versions are ignored for the best and latest rated.
    /// </summary>
    public int? Score { get; set; }
    public int? Fonctionnalites { get; set; }
    public int? Design { get; set; }
    public string Commit { get; set; } = StringResources.GetString138();
    /// <summary>
    /// Time the version was recorded, defaulting to creation of the object.
    /// </summary>
    public DateTimeOffset Le { get; set; } = DateTimeOffset.Now;
    public string Changements { get; set; } = StringResources.GetString138();
    public List<string> Corriges { get; set; } = [];
    public List<string> Problemes { get; set; } = [];
}

/// <summary>Un message échangé avec l'IA au sujet d'une tâche.</summary>
internal sealed class Exchange2
{
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string Message { get; set; } = StringResources.GetString138();
    public List<string> Pieces { get; set; } = [];

    public List<string> Boutons { get; set; } = [];
    /// <summary>
    /// Marks a message sent automatically rather than typed.
    /// </summary>
    public bool Auto { get; set; }
    /// <summary>
    /// Set when the message was sent while the task was working.
    /// </summary>
    public bool PendantTravail { get; set; }
    /// <summary>
    /// Progress recorded on this exchange; only an exchange at 0 can be taken back
    /// (ProjectScreen.LoadTaskAsync).
    /// </summary>
    public int Progression { get; set; }

    public string? CompteRenduAvant { get; set; }

    public bool Remplace { get; set; }

    public string? Corrige { get; set; }
    public DateTimeOffset? EnvoyeLe { get; set; }
    /// <summary>
    /// Who sent the message. Every exchange is sent from the project page (its send, OnSelectionChanged), so
    /// that sender is the default, the one the thread's file check reads (TaskTimelinePanel.DateReference).
    /// </summary>
    public string? Emetteur { get; set; } = StringResources.GetString2060();
    public string? Statut { get; set; }
}
