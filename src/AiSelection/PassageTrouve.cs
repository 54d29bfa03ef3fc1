using Domain;

namespace SuiviClaude;

/// <summary>
/// Un passage trouvé par la recherche : la tâche et son projet, l'échange où il se trouve
/// (-1 la consigne, null le compte rendu final), sa date, la partie nommée, l'extrait et la
/// place du terme cherché dans l'extrait.
/// </summary>
internal sealed record PassageTrouve(
    Project Projet,
    Config2 Tache,
    int? Message,
    DateTimeOffset Le,
    string Ou,
    string Extrait,
    int Debut,
    int Longueur);
