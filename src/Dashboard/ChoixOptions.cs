using System.Collections.Generic;

namespace SuiviClaude;

/// <summary>Ce que la fenêtre des options rend une fois validée : les réglages à enregistrer
/// (clé → valeur), le suivi des quotas actif ou non et le lancement au démarrage de Windows.</summary>
internal sealed record ChoixOptions(IReadOnlyDictionary<string, string> Config, bool SuiviActif, bool Demarrage);
