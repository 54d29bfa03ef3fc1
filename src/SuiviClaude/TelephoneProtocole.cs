using System.Text.Json;

namespace SuiviClaude;

/// <summary>
/// Une entrée de la vue téléphone : une tâche en cours avec ses dernières lignes et son résultat.
/// </summary>
internal sealed record VueTelephone(
    string Projet,
    string Tache,
    int Lignes,
    string DerniereLigne,
    int DirectNumero,
    int DirectLongueur,
    string Resultat);

/// <summary>
/// Réponse du service vue téléphone.
/// </summary>
internal sealed record ReponseTelephone(bool Ok, string Message, string Id = null, byte[] Donnees = null);
