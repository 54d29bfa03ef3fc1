using Resources;

namespace App.Drawing;

/// <summary>Points de quota consommés par une tâche d'un projet sur une plage de temps.</summary>
internal sealed class TaskRecord
{
    public DateTimeOffset Start { get; set; }

    public DateTimeOffset End { get; set; }

    public string? Tache { get; set; }

    public string? Titre { get; set; }

    public double Points { get; set; }

    /// <summary>
    /// The reset instant of the session window this record counts toward. Records are matched to
    /// windows only through this value.
    /// </summary>
    public DateTimeOffset Reset { get; set; }

    /// <summary>
    /// Records whose folder equals this default are treated as activity outside any task by the
    /// reports.
    /// </summary>
    public string Dossier { get; set; } = StringResources.GetString138();

    public string DisplayName { get; set; } = StringResources.GetString138();
}
