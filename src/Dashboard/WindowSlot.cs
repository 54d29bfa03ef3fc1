using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace Dashboard;

/// <summary>
/// Emplacement d'un projet : sa page et ses bureaux.
/// </summary>
internal sealed class WindowSlot
{
    /// <summary>Identifiant de l'emplacement.</summary>
    public required string Cle { get; init; }

    public TaskListPanel? Page { get; set; }

    public required Control Hote { get; set; }

    /// <summary>
    /// The index of the active workspace in Bureaux. It may be out of range, because BureauActif
    /// clamps it.
    /// </summary>
    public int Actif { get; set; }

    /// <summary>Titre libre de l'<b>utilisateur</b> — <c>null</c> = le nom du projet.</summary>
    public string? Titre { get; init; }

    /// <summary>Nom affiché : le titre, sinon le nom du projet.</summary>
    public string Nom => this.Titre ?? Page?.Projet.Nom ?? Translator.Translate(StringResources.GetString4430());

    public List<Workspace> Bureaux { get; } = [];
    /// <summary>
    /// The index is clamped, so a stale Actif never throws. An empty Bureaux still throws, because
    /// the range becomes 0 to -1.
    /// </summary>
    public Workspace BureauActif => Bureaux[Math.Clamp(this.Actif, 0, Bureaux.Count - 1)];
}
