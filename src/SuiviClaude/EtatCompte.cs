namespace SuiviClaude;

/// <summary>
/// L'état du compte Claude lu par l'outil en ligne de commande : relié ou non, son adresse, sa
/// formule, et le libellé montré à l'utilisateur ; <see cref="Erreur"/> quand la lecture a échoué.
/// </summary>
internal sealed record EtatCompte(bool Connecte, string? Email, string? Abonnement, string Libelle, string? Erreur);
