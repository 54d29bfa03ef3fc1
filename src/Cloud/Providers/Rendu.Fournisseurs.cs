using System.Drawing.Drawing2D;
using ClaudeRunner;
using Resources;

namespace Cloud.Providers;

/// <summary>Fournisseur local : aucun compte nécessaire, les données vivent dans le dossier donné à la création.</summary>
internal sealed class StorageProvider : CloudProvider
{
    private static StorageProvider? dernier;  // dernier fournisseur créé, réutilisé tant que le dossier ne change pas
    private readonly string dossier;

    /// <summary>Dossier des données indiqué par la variable d'environnement, sinon <see langword="null"/>.</summary>
    public static string? Dossier
    {
        get
        {
            var e = Environment.GetEnvironmentVariable(StringResources.bKx());
            // An empty variable is treated the same as an unset one.
            if (e is { Length: > 0 }) return e;
            return null;
        }
    }

    /// <summary>Fournisseur local lié au dossier <paramref name="dossier"/> ; réutilise le dernier fournisseur créé si le dossier est le même.</summary>
    public static StorageProvider GetInstance(string dossier)
    {
        // Only the last instance is kept. Asking for another folder replaces it, and a later
        // request for the first folder creates a new instance.
        return dernier is { } d && d.dossier == dossier ? d : dernier = new StorageProvider(dossier);
    }

    public StorageProvider(string dossier) => this.dossier = dossier;

    public override string ProviderId => StringResources.bKY();
    public override string ProviderName => StringResources.bKy();
    public override Color Couleur => Color.FromArgb(170, 176, 186);

    public override void Draw(Graphics g, RectangleF r) => ProviderIcons.DrawCardIcon(g, r);

    public override Task<ProviderAccount> AuthenticateAsync(CancellationToken _)
    {
        // The session files are prepared in the folder before the fixed local account is returned.
        // That account expires one hour after creation.
        new JsonFileStore(new ProviderAccount(), dossier).EnsureSession(true);
        return Task.FromResult(new ProviderAccount
        {
            Email = StringResources.bKZ(),
            NomAffiche = StringResources.afM(),
            Acces = StringResources.bKz(),
            Renouvellement = StringResources.bkA(),
            Expire = DateTimeOffset.UtcNow.AddHours(1),
        });
    }

    public override IAccountService OpenSession(ProviderAccount compte) => new JsonFileStore(compte, dossier);
}
