namespace SuiviClaude;

/// <summary>
/// Un relevé d'usage de Claude : quand il a été pris, les fenêtres de 5 heures et de 7 jours
/// (absentes si le relevé ne les donnait pas) et si l'usage était bloqué à ce moment.
/// </summary>
internal sealed record Mesure(DateTimeOffset Timestamp, Fenetre? CinqHeures, Fenetre? SeptJours, bool Bloque);
