using System.Drawing;
using System.Linq;
using Domain;

namespace Dashboard;

/// <summary>L'amélioration automatique d'un projet (l'« Ia-fabrique ») : son interrupteur, sa couleur et sa référence.</summary>
internal static class AutomationHelper
{
    /// <summary>La couleur des commandes d'amélioration.</summary>
    public static readonly Color Violet = Color.FromArgb(150, 115, 235);

    public static bool IsAutoImprovementOn(Project projet) => projet.AmeliorationAutomatique;

    /// <summary>Allume l'amélioration automatique ; une coupure précédente est levée.</summary>
    public static void EnableAutoImprovement(Project projet)
    {
        projet.AmeliorationAutomatique = true;
        projet.AmeliorationCoupee = false;
    }

    /// <summary>
    /// La référence proposée pour l'amélioration : celle de la dernière amélioration du projet, sinon la
    /// consigne de sa dernière tâche.
    /// </summary>
    public static string GetTaskLabel(Project projet) =>
        projet.Taches.LastOrDefault(t => t.Amelioration is { Reference.Length: > 0 })?.Amelioration!.Reference
        ?? projet.Taches.LastOrDefault()?.Consigne
        ?? string.Empty;
}
