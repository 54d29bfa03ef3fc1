/*
 * Two serializable descriptions of sync locations: SyncTarget gives a project's read and write
 * paths, either local or through a cloud account, and ProviderInfo describes a detected provider
 * folder. The JsonIgnore properties are computed from the stored fields each time they are read,
 * so they are never saved.
 */
using System.Text.Json.Serialization;
using Resources;

namespace ClaudeRunner
{
    // ── Projets ─────────────────────────────────────────────────────────────────

    sealed class SyncTarget
    {
        /// <summary>
        /// A target is cloud when Compte differs from the resource value that is also the default
        /// for every string here, so a target left at its defaults is local.
        /// </summary>
        [JsonIgnore] public bool Cloud => Compte != StringResources.GetString138();

        /// <summary>
        /// For cloud, the write path is built by CloudPaths from EcritureCloud; locally, it is a
        /// fixed subfolder under DossierProjet.
        /// </summary>
        [JsonIgnore] public string Ecriture => Cloud ? CloudPaths.JoinCloudPath(this, EcritureCloud) : System.IO.Path.Combine(DossierProjet, StringResources.GetString1197());
        /// <summary>
        /// LireTout widens reading from the project folder to the whole root: Racine for local, or
        /// the joined cloud root for cloud.
        /// </summary>
        [JsonIgnore] public string Lecture => Cloud ? CloudPaths.JoinCloudPath(this, LireTout ? StringResources.GetString138() : DossierProjet) : (LireTout ? Racine : DossierProjet);

        // Un projet est cloud quand il a un compte.
        [JsonIgnore] public string DisplayName => Cloud ? AccountService.BuildDisplayName(AccountService.FindAccount(Compte), Fournisseur) : CloudPaths.MapProviderFolder(Fournisseur);
        public string Fournisseur { get; set; } = StringResources.GetString138();
        public string Racine { get; set; } = StringResources.GetString138();
        public string DossierProjet { get; set; } = StringResources.GetString138();
        public bool Actif { get; set; } = true;
        public bool LireTout { get; set; } = true;
        /// <summary>Compte du projet : vide = projet local.</summary>
        public string Compte { get; set; } = StringResources.GetString138();
        public string EcritureCloud { get; set; } = StringResources.GetString138();
        public string EcritureCloudId { get; set; } = StringResources.GetString138();
        public string ProjetCloudId { get; set; } = StringResources.GetString138();
    }

    sealed class ProviderInfo
    {
        public bool Synchro { get; set; }
        /// <summary>
        /// Derived only from Fournisseur, so it changes whenever Fournisseur is set.
        /// </summary>
        public string DisplayName => CloudPaths.MapProviderFolder(Fournisseur);
        public string Fournisseur { get; set; } = StringResources.GetString138();
        public string Racine { get; set; } = StringResources.GetString138();
    }
}
