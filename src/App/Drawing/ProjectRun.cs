/*
 * Tracks one run of a project: start time, a value, a stage label and an optional end time.
 */
using System;

namespace App.Drawing;

internal sealed class ProjectRun(Domain.Project project)
{
    public Domain.Project Projet { get; } = project;

    /// <summary>
    /// Captured once, at construction.
    /// </summary>
    public DateTimeOffset Debut { get; } = DateTimeOffset.Now;

    public double Valeur { get; set; } = 0.03;

    public string Etape { get; set; } = global::Resources.StringResources.GetInitialStage();

    /// <summary>
    /// Null until a caller sets it.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }
}
