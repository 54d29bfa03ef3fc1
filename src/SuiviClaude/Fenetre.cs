namespace SuiviClaude;

/// <summary>
/// Une fenêtre d'usage relevée (les 5 heures ou les 7 jours) : si elle court, la part utilisée
/// en pour cent, et quand elle se recharge.
/// </summary>
internal sealed record Fenetre(bool Active, double Pourcentage, DateTimeOffset Reset)
{
    /// <summary>La fenêtre est pleine : plus rien ne passe avant sa recharge.</summary>
    public bool Bloque => Active && Pourcentage >= 100;

    /// <summary>La recharge d'une fenêtre qui court ; rien pour une fenêtre inactive.</summary>
    public DateTimeOffset? Reinitialisation => Active ? Reset : null;
}
