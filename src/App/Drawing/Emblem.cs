using System.Drawing;

namespace App.Drawing;

/// <summary>Livrée d'un bateau : un modèle (0..MODELES-1) et une couleur.</summary>
internal readonly record struct Emblem(int Modele, Color Couleur)
{
}
