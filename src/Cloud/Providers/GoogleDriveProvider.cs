/*
 * Connects a Google Drive backend to the cloud provider framework. Client credentials come from
 * the account store, or from the bundled pair when none are stored, and configure an
 * OAuthAuthorizer. The tokens it returns become a ProviderAccount, whose email and display name
 * are then read from a DriveProvider root-info request. Sessions are opened as DriveProvider
 * objects over a saved account. Sign-out posts a token to the revocation address, and
 * ParseCredentials checks a JSON credentials file on its own.
 */
using ClaudeRunner;
using IdeaBoard2;
using Resources;
using Storage.GoogleDrive;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cloud.Providers;

internal sealed class GoogleDriveProvider : CloudProvider
{
    public static readonly GoogleDriveProvider Instance = new GoogleDriveProvider();

    /// <summary>Bundled credentials; the credentials stored for this provider take precedence.</summary>
    internal static (string Id, string Secret)? Integre = StringResources.GetString138().Trim() is { Length: > 0 } b ? (b, StringResources.GetString138().Trim()) : null;

    internal static string AdresseAutorisation = StringResources.bkP();
    internal static string AdresseJeton = StringResources.bkp();
    internal static string AdresseRevocation = StringResources.bkQ();
    internal static string Api = StringResources.bkq();
    internal static string Envoi = StringResources.bkR();
    public const string Portee = "https://www.googleapis.com/auth/drive";
    public override string ProviderId => StringResources.aaL();
    public override string ProviderName => StringResources.wq();
    public override System.Drawing.Color Couleur => System.Drawing.Color.FromArgb(66, 133, 244); // Google blue
    public override void Draw(System.Drawing.Graphics e, System.Drawing.RectangleF f) => ProviderIcons.DrawDriveLogo(e, f);

    // ----- jeton --------------------------------------------------------------

    internal static (string Id, string Secret)? Client => AccountStore.GetCredentials(StringResources.aaL()) ?? Integre;

    /// <summary>
    /// This translated message is used both as the Manque text and as the exception text in
    /// CreateSettings, so the UI and the error show the same wording.
    /// </summary>
    internal static string TexteManque => Translator.Translate(StringResources.bkI());
    /// <summary>
    /// A non-null value means no credentials are available from either source, so the provider
    /// cannot sign in yet.
    /// </summary>
    public override string? Manque => Client == null ? TexteManque : null;
    public override string Autorisation => Translator.Translate(StringResources.bki());

    /// <summary>
    /// This throws a Refus ProviderException when Client is null, so callers that skip the Manque
    /// check must handle that exception.
    /// </summary>
    internal static OAuthAuthorizer CreateSettings()
    {
        var (id, secret) = Client ?? throw new ProviderException(ErrorKind.Refus, TexteManque);
        return new OAuthAuthorizer
        {
            Autorisation = AdresseAutorisation,
            Jeton = AdresseJeton,
            ClientId = id,
            ClientSecret = secret,
            Portees = StringResources.bkJ(),
            NomFournisseur = StringResources.wq(),
            EnPlus = new()
            {
                [StringResources.bkj()] = StringResources.bkK(),
                [StringResources.bkk()] = StringResources.bkL(),
            },
        };
    }

    public override async Task<ProviderAccount> AuthenticateAsync(CancellationToken e)
    {
        var f = await CreateSettings().AuthorizeAsync(e);
        // The scope check runs only when the server reports granted scopes, split on spaces. If
        // the required scope is not among them, the scopes are logged and sign-in is refused; when
        // Portees is null, the check is skipped.
        if (f.Portees is { } k && !k.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(StringResources.bkJ()))
        {
            AccountService.Log(StringResources.CgQ(), k, null);
            throw new ProviderException(ErrorKind.Refus, PorteeManquante);
        }
        var g = new ProviderAccount { Fournisseur = ProviderId, Acces = f.Acces, Renouvellement = f.Renouvellement, Expire = f.Expire };
        // The account is built first because DriveProvider needs its tokens to fetch the root info
        // used for the identity fields.
        var h = await new DriveProvider(g).FetchRootInfo(e);
        g.Email = h?[StringResources.Cgq()]?.GetValue<string>() ?? StringResources.GetString138();
        g.NomAffiche = h?[StringResources.BUM()]?.GetValue<string>() ?? g.Email;
        // When no email came back, the display name takes its place. Since the display name itself
        // falls back to the email, both keep the fallback value if the response has neither.
        if (g.Email == StringResources.GetString138()) g.Email = g.NomAffiche;
        return g;
    }

    internal static string PorteeManquante => Translator.Translate(StringResources.bkl());

    // ----- API ----------------------------------------------------------------

    public override IAccountService OpenSession(ProviderAccount e) => new DriveProvider(e);

    public override async Task SignOutAsync(ProviderAccount e, CancellationToken f)
    {
        // The refresh token is preferred and the access token used otherwise. If both equal the
        // fallback value, nothing is sent. The response is disposed unread, so only exceptions or
        // cancellation reach the caller.
        var g = e.Renouvellement != StringResources.GetString138() ? e.Renouvellement : e.Acces;
        if (g == StringResources.GetString138()) return;
        using var h = new FormUrlEncodedContent(new Dictionary<string, string> { [StringResources.CgR()] = g });
        using var k = await OAuthAuthorizer.Http.PostAsync(AdresseRevocation, h, f);
    }

    // ----- le fichier d'identifiants ------------------------------------------

    /// <summary>Reads a client credentials file. Returns null when the file is malformed or unsuitable.</summary>
    internal static (string Id, string Secret)? ParseCredentials(string e, out string? probleme)
    {
        probleme = null;
        try
        {
            var f = JsonNode.Parse(e);
            // The credentials object may sit under either of two wrapper keys or at the top level,
            // tried in that order.
            var g = f?[StringResources.bkM()] ?? f?[StringResources.fk()] ?? f;
            var h = ((string?)g?[StringResources.aAH()] ?? StringResources.GetString138()).Trim();
            var k = ((string?)g?[StringResources.bkm()] ?? StringResources.GetString138()).Trim();
            // A client id without the expected suffix is rejected before the second wrapper key is
            // checked.
            if (!h.EndsWith(StringResources.bkN(), StringComparison.OrdinalIgnoreCase))
            {
                probleme = Translator.Translate(StringResources.bkn());
                return null;
            }
            // A file using the second wrapper key parses but is refused with its own message, so
            // it yields null.
            if (f?[StringResources.fk()] != null) probleme = Translator.Translate(StringResources.bkO());
            return probleme == null ? (h, k) : null;
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are caught here and turned into a problem message.
            probleme = Translator.Translate(StringResources.bko());
            return null;
        }
    }
}
