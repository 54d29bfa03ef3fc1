namespace SuiviClaude;

/// <summary>
/// Une fenêtre d'usage relevée (les 5 heures ou les 7 jours) : si elle court, la part utilisée
/// en pour cent, et quand elle se recharge.
/// </summary>
internal sealed record Fenetre(bool Active, double Pourcentage, DateTimeOffset Reset);
