using System;
using System.Collections.Generic;
using Domain;

namespace SuiviClaude;

/// <summary>Donnees saisies a la creation d'un projet : scenario, dossier racine (ou nouveau), nom, couleur, consigne de depart et modele d IA.
/// Lies est la liste des autres projets associes a celui-ci.</summary>
internal sealed record ChoixProjet(
    ChangeKind Categorie, bool NouveauMod, bool CreerDossier, string Dossier, string Nom, string Description,
    string Groupe, bool GroupeModRdr2, string NomMod, string Livraison, string LienRetours, string ModeleIa, string EffortIa, string Consigne,
    double? LimiteCredit = null, string LimiteFenetre = null, DateTimeOffset? PauseLe = null, string Couleur = null,
    IReadOnlyList<string> ConsignesTypes = null, IReadOnlyList<string> Lies = null, bool LierCategorie = false, bool EspacesLies = false,
    bool Retenir = true);
