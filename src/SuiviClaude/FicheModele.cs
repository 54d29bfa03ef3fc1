namespace SuiviClaude;


/// <summary>La fiche d'un modèle, exposée sous forme immuable (record) pour que la comparaison et l'affichage restent triviaux.</summary>
internal sealed record FicheModele(ModeleIa Modele, string Etage, double? Niveau, double? Vitesse, string VitesseTexte, string Bon, string Moins, string Quota);
