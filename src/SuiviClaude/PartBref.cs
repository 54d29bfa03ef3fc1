using System.Drawing;
using IdeaBoard2;

namespace SuiviClaude;

/// <summary>Un segment de barre : texte, couleur, pastille et bord éventuels, IA associée.</summary>
internal sealed record PartBref(
    string Texte,
    Color Couleur,
    Color? Pastille = null,
    int Ecart = 0,
    AiProvider? Provider = null,
    int Cadre = -1,
    Color? Bord = null);
