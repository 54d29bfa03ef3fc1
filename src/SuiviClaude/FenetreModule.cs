/*
 * Immutable record pairing a module's text fields with its scope and manifest.
 */
using App.Planning;

namespace SuiviClaude;

/// <summary>
/// Omitted trailing arguments default to false, "app" and null.
/// </summary>
sealed record FenetreModule(string Cle, string Nom, string Description, string Module, ShareScope Lieu, string Ailleurs, ModuleManifest Perso, bool Multiple = false, bool EnPlus = false, string Section = "app", DateTimeOffset? UtiliseLe = null);
