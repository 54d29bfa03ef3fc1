using System.Drawing;

namespace ClaudeRunner;

// Contrat minimal des fournisseurs Cloud.
internal abstract class CloudProvider
{
    public abstract string ProviderId { get; }
    public abstract string ProviderName { get; }
    public abstract Color Couleur { get; }

    // Dessine l'icône du fournisseur.
    public abstract void Draw(Graphics graphics, RectangleF bounds);

    // Authentifie un compte auprès du fournisseur.
    public abstract Task<ProviderAccount> AuthenticateAsync(CancellationToken cancellation);

    // Ouvre le service d'accès aux fichiers du compte.
    public abstract IAccountService OpenSession(ProviderAccount account);

    /// <summary>
    /// Providers are available by default; a subclass overrides this to hide or disable itself.
    /// </summary>
    public virtual bool Disponible
        => true;

    /// <summary>
    /// Null by default; a subclass can return text saying what is missing.
    /// </summary>
    public virtual string? Manque
        => null;

    /// <summary>
    /// Null by default; a subclass can override it to supply its own authorisation text.
    /// </summary>
    public virtual string? Autorisation
        => null;

    // Par défaut, rien à nettoyer à la déconnexion.
    public virtual Task SignOutAsync(ProviderAccount account, CancellationToken cancellation)
        => Task.CompletedTask;

    // Aucun état particulier n’est requis à la construction.
    protected CloudProvider()
    {
    }
}
