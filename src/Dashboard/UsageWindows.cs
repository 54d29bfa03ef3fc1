using SuiviClaude;

namespace IdeaBoard2;

/// <summary>Les deux fenêtres d'usage de Claude : la session de 5 heures et la semaine.</summary>
internal static class UsageWindows
{
    public static readonly TimeSpan CinqHeures = TimeSpan.FromHours(5);
    public static readonly TimeSpan SeptJours = TimeSpan.FromDays(7);

    /// <summary>
    /// Les lignes d'un relevé, la session puis la semaine : nom de la fenêtre, la fenêtre relevée
    /// (absente si le relevé ne la donnait pas, ou sans relevé) et sa durée.
    /// </summary>
    public static List<(string Nom, Fenetre? Fenetre, TimeSpan Duree)> GetWindowRows(Mesure? mesure) =>
    [
        (FenetreQuota.Noms((int)CinqHeures.TotalMinutes).Nom, mesure?.CinqHeures, CinqHeures),
        (FenetreQuota.Noms((int)SeptJours.TotalMinutes).Nom, mesure?.SeptJours, SeptJours),
    ];
}
