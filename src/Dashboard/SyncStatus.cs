using System.Collections.Generic;
using ClaudeRunner;

namespace Dashboard;

/// <summary>
/// Ligne d'un fournisseur d'espace dans la fenêtre des connexions (<see cref="ConnectionForm"/>) :
/// ses comptes, son état en clair, ce qui lui manque, ses boutons et ceux de la section avancée, et
/// les preuves des vérifications réussies.
/// </summary>
internal sealed class SyncStatus
{
    public required CloudProvider Fournisseur { get; init; }

    /// <summary>Fournisseur annoncé mais pas encore disponible.</summary>
    public bool Bientot { get; init; }

    public List<ProviderAccount> Comptes { get; init; } = [];

    public string? Etat { get; set; }

    /// <summary>Ce qui manque pour se connecter ; null si rien.</summary>
    public string? Manque { get; set; }

    /// <summary>Autorisation à demander avant de se connecter ; null si aucune.</summary>
    public string? Autorisation { get; set; }

    /// <summary>Faux quand la connexion automatique n'est pas possible.</summary>
    public bool Pret { get; set; } = true;

    public List<string> Boutons { get; } = [];

    public List<string> Avance { get; } = [];

    public List<string> Preuves { get; } = [];
}
