using SuiviClaude;

namespace SuiviClaude;

/// <summary>Les modèles conseillés pour une IA d’après le palmarès : le léger, le défaut, ceux plus chers que le défaut, et la date du palmarès.</summary>
internal sealed record RangsModeles(ModeleIa? Leger, ModeleIa? Defaut, IReadOnlyList<ModeleIa> HautDeGamme, DateTime? Comparatif);
