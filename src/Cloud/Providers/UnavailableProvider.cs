/*
 * Represents a provider that cannot be used: it shows the id, name, color and icon given to its
 * constructor, reports Disponible as false, and fails authentication and session opening with a
 * ProviderException of kind Autre carrying the translated name plus a resource suffix.
 */
using System.Drawing;

using ClaudeRunner;
using IdeaBoard2;
using Resources;

namespace Cloud.Providers;

internal sealed class UnavailableProvider : CloudProvider
{
    private readonly string providerId;
    private readonly string providerName;
    private readonly Color color;
    private readonly Action<Graphics, RectangleF> drawIcon;

    public UnavailableProvider(string id, string name, Color color, Action<Graphics, RectangleF> drawIcon)
    {
        providerId = id;
        providerName = name;
        this.color = color;
        this.drawIcon = drawIcon;
    }

    public override string ProviderId
        => providerId;

    public override string ProviderName
        => providerName;

    public override Color Couleur
        => color;

    public override bool Disponible
        => false;

    public override void Draw(Graphics graphics, RectangleF bounds)
    {
        // Icon drawing is left entirely to the callback given at construction.
        drawIcon(graphics, bounds);
    }

    /// <summary>
    /// Not async, so the exception is thrown at the call itself rather than stored in a returned
    /// Task.
    /// </summary>
    public override Task<ProviderAccount> AuthenticateAsync(CancellationToken cancellation)
        => throw new ProviderException(ErrorKind.Autre, Translator.Translate(providerName + StringResources.bKt()));

    public override IAccountService OpenSession(ProviderAccount account)
        => throw new ProviderException(ErrorKind.Autre, Translator.Translate(providerName + StringResources.bKt()));
}
