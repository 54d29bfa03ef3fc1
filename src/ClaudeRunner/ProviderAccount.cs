/*
 * Keeps one account's identity and token data in settable properties; every string property starts
 * from one shared resource string.
 */
using Resources;

namespace ClaudeRunner;

// Compte autorisé auprès d'un fournisseur, avec ses jetons.
internal sealed class ProviderAccount
{
    public string AccountId { get; set; } = StringResources.GetString138();
    public string Fournisseur { get; set; } = StringResources.GetString138();
    public string AccessKey { get; set; } = StringResources.GetString138();
    public string Email { get; set; } = StringResources.GetString138();
    public string NomAffiche { get; set; } = StringResources.GetString138();
    public string Acces { get; set; } = StringResources.GetString138();
    public string Renouvellement { get; set; } = StringResources.GetString138();
    /// <summary>
    /// Expire and Ajoute hold default(DateTimeOffset) until assigned, so an unset expiry reads as
    /// the earliest possible moment.
    /// </summary>
    public DateTimeOffset Expire { get; set; }
    public DateTimeOffset Ajoute { get; set; }
    public string Erreur { get; set; } = StringResources.GetString138();
}
