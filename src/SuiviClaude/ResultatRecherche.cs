namespace SuiviClaude;

/// <summary>Résultat d'une recherche documentaire — réponse du modèle + renvois.</summary>
/// <param name="Question">La question posée</param>
/// <param name="Texte">Le texte de la réponse du modèle</param>
/// <param name="Sources">Les renvois notés par le modèle</param>
/// <param name="Date">Moment de la recherche</param>
/// <param name="Web">Si la recherche a eu recours à Internet</param>
/// <param name="Rien">Le modèle a répondu qu'il n'a rien trouvé</param>
/// <param name="VersionComparatif">Version du comparatif qui a produit la réponse</param>
internal sealed record ResultatRecherche(
    string? Question, string Texte, List<string> Sources, DateTime Date, bool Web = false, bool Rien = false,
    int? VersionComparatif = null)
{
    /// <summary>Si la réponse est à jour ; vrai par défaut.</summary>
    public bool AJour { get; init; } = true;

    /// <summary>Si la réponse n'est pas à jour, ce qui a depuis été demandé de changer dans le
    /// comparatif.</summary>
    public string? Tache { get; init; }

    /// <summary>Jour où la réponse ne vaut plus ; <c>null</c> tant qu'elle est à jour.</summary>
    public string? Perimee { get; init; }
}
